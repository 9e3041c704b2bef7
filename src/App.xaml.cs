/*
 * Starts the WPF launcher: it registers the custom URL scheme, keeps a single running instance,
 * optionally self-updates, builds the shared services and opens the main window. A second launch
 * does not start a second UI. It forwards its first argument, or an activation marker, over a
 * named pipe to the first instance and exits. The first instance listens on that pipe and handles
 * each forwarded line on the UI thread. Auth links carry a one-time code, which is exchanged for a
 * user and session token, and the backend account is then registered.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Windows;

using Launcher.Services;
using Launcher.Services.DraleDor;
using Microsoft.Win32;
using Velopack;

namespace Launcher
{
    /// <summary>
    /// Точка входа WPF-приложения.
    /// Отвечает за сборку зависимостей лаунчера и обработку обратного входа через gta4one://.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Every launch opens this mutex by the same name, so the first process to create it
        /// becomes the primary instance.
        /// </summary>
        private const string MutexName = "BRIRELIO_Launcher_SingleInstance_v1";
        /// <summary>
        /// The pipe name has to match between the listening primary and the sending secondary.
        /// </summary>
        private const string PipeName = "BRIRELIO_Launcher_SingleInstance_Pipe_v1";
        /// <summary>
        /// Sent when a second launch has no arguments, so the primary only brings its window
        /// forward.
        /// </summary>
        private const string ActivateMessage = "__ACTIVATE__";

        /// <summary>
        /// Held for the whole process lifetime. It is released and disposed in OnExit.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        /// <summary>
        /// True only when this process created the mutex and so owns it. OnExit releases the mutex
        /// only in that case.
        /// </summary>
        private bool _ownsSingleInstanceMutex;
        /// <summary>
        /// Cancelled in OnExit to stop the pipe listener loop.
        /// </summary>
        private CancellationTokenSource? _pipeCancellation;

        #region Services

        /// <summary>
        /// These are null until OnStartup assigns them, and the windows and view models read them
        /// through App. MainWindow's constructor needs SettingsService and LauncherSessionService,
        /// so the window is created only after both exist.
        /// </summary>
        public static ISettingsService SettingsService { get; private set; } = null!;
        public static IServerListService ServerListService { get; private set; } = null!;
        public static IGameLauncherService GameLauncherService { get; private set; } = null!;
        public static IUpdateService UpdateService { get; private set; } = null!;
        public static IAuthService AuthService { get; private set; } = null!;
        public static ILauncherSessionService LauncherSessionService { get; private set; } = null!;
        public static IBackendAccountService BackendAccountService { get; private set; } = null!;
        public static IServerProcessService ServerProcessService { get; private set; } = null!;

        #endregion

        [STAThread]
        private static void Main(string[] args)
        {
            // Velopack's hook handling runs first, before any registry writes or windows.
            VelopackApp.Build().Run();
            // Runs on every launch, including secondary and elevated ones, so the registered
            // command always points at the current executable path.
            RegisterProtocolHandler();

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Записывает в реестр обработчик кастомного URL-протокола gta4one://.
        /// </summary>
        private static void RegisterProtocolHandler()
        {
            try
            {
                // No scheme is registered when the process path is unknown or the file is gone.
                var exePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    return;
                }

                // Writing under the current user's Software\Classes registers the scheme for this
                // user only.
                using var rootKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\gta4one");
                rootKey?.SetValue("", "URL:BRIRELIO Launcher");
                rootKey?.SetValue("URL Protocol", "");

                using var commandKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\gta4one\shell\open\command");
                // The %1 placeholder makes Windows pass the clicked URL as the first argument,
                // which OnStartup reads as e.Args[0].
                commandKey?.SetValue("", $"\"{exePath}\" \"%1\"");
            }
            catch (Exception)
            {
            }
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // This check comes before the mutex. When DraleDorElevatedEntry.TryRun returns true,
            // the process exits with its code and never touches the mutex or the pipe.
            if (DraleDorElevatedEntry.TryRun(e.Args, out var elevatedExitCode))
            {
                Shutdown(elevatedExitCode);
                return;
            }

            // The out value is whether the mutex was newly created. With initiallyOwned true, the
            // calling thread owns the mutex only in that case.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, name: MutexName, out _ownsSingleInstanceMutex);
            if (!_ownsSingleInstanceMutex)
            {
                // Only the first argument is forwarded, for example the auth URL passed by the
                // scheme handler. The send waits up to three seconds, and this process shuts down
                // whether or not it succeeds.
                await SendToPrimaryInstanceAsync(e.Args.Length > 0 ? e.Args[0] : ActivateMessage);
                Shutdown();
                return;
            }

            SettingsService = new SettingsService();
            // Settings are loaded before the update check, because the check is gated on
            // AutoCheckUpdates.
            SettingsService.Load();
            ServerListService = new ServerListService();
            UpdateService = new UpdateService();

            var updateAvailable = false;
            try
            {
                // When AutoCheckUpdates is off, the && short-circuit skips CheckForUpdatesAsync. A
                // throwing check counts as no update.
                updateAvailable = SettingsService.Current.AutoCheckUpdates && await UpdateService.CheckForUpdatesAsync();
            }
            catch
            {
            }

            if (updateAvailable)
            {
                // The update window reads only theme keys, and MainWindow, which applies the theme,
                // is not created yet.
                ThemeManager.ApplyTheme(Resources, SettingsService.Current.IsDarkTheme);
                var progressWindow = new UpdateProgressWindow();
                progressWindow.Show();
                try
                {
                    // On success the process shuts down here, before the remaining services or the
                    // main window exist. If the update throws, startup continues with the current
                    // version.
                    await UpdateService.DownloadAndApplyUpdateAsync(new Progress<double>(progressWindow.SetProgress));
                    Shutdown();
                    return;
                }
                catch
                {
                    progressWindow.Close();
                    MessageBox.Show("Не удалось установить обновление. Запускаем текущую версию лаунчера.", "BRIRELIO Launcher",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            AuthService = new AuthService();
            LauncherSessionService = new LauncherSessionService(AuthService);
            ServerProcessService = new ServerProcessService();
            // The name provider prefers GameName and falls back to Nickname when GameName is null
            // or empty. For example, GameName "" with Nickname "Ivan" yields "Ivan". It yields
            // null when no user is signed in.
            GameLauncherService = new DraleDorGameLauncherService(
                SettingsService,
                ServerProcessService,
                () =>
                {
                    var gameName = LauncherSessionService?.CurrentUser?.GameName;
                    return string.IsNullOrEmpty(gameName)
                        ? LauncherSessionService?.CurrentUser?.Nickname
                        : gameName;
                });
            BackendAccountService = new BackendAccountService();

            // Created after all services, because its view model subscribes to
            // LauncherSessionService.
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();

            _pipeCancellation = new CancellationTokenSource();
            // The listener runs unawaited for the life of the app, one pipe connection at a time.
            _ = ListenForSecondaryInstancesAsync(_pipeCancellation.Token);

            // A launch that carries a URL handles that URL directly, and in that case the saved
            // session is not restored. The restore is also left unawaited.
            if (e.Args.Length > 0)
            {
                await HandleIncomingMessageAsync(e.Args[0]);
            }
            else
            {
                _ = RestoreLauncherSessionAsync();
            }
        }

        /// <summary>
        /// Восстанавливает лаунчер-сессию из локальной сохранённой ClientSession.
        /// </summary>
        private async Task RestoreLauncherSessionAsync()
        {
            // Registration is attempted only when a stored session was restored and yields a user.
            if (!await LauncherSessionService.TryRestoreAsync() || LauncherSessionService.CurrentUser == null)
            {
                return;
            }

            await EnsureBackendAccountAsync(LauncherSessionService.CurrentUser);
        }

        private async Task ListenForSecondaryInstancesAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Each pass creates a fresh server stream that serves exactly one client, then
                    // loops back to accept the next one.
                    await using var pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await pipe.WaitForConnectionAsync(cancellationToken);

                    using var reader = new StreamReader(pipe);
                    // Only the first line is read. The sender writes a single line per connection.
                    var message = await reader.ReadLineAsync();

                    if (string.IsNullOrWhiteSpace(message))
                    {
                        continue;
                    }

                    // The message touches windows and dialogs, so it is marshalled to the UI
                    // dispatcher.
                    await Dispatcher.InvokeAsync(async () => await HandleIncomingMessageAsync(message));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from OnExit ends the loop. Any other error is ignored, and the
                    // loop opens a new pipe.
                    break;
                }
                catch
                {
                }
            }
        }

        private static async Task SendToPrimaryInstanceAsync(string message)
        {
            try
            {
                await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);

                // This bounds the wait for a primary that exists but is not accepting connections.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await pipe.ConnectAsync(timeout.Token);

                // With AutoFlush on, the line is written before the writer and pipe are disposed.
                await using var writer = new StreamWriter(pipe) { AutoFlush = true };
                await writer.WriteLineAsync(message);
            }
            catch
            {
            }
        }

        private async Task HandleIncomingMessageAsync(string message)
        {
            // The window is brought forward first, even for the activation marker or an
            // unrecognised message.
            BringMainWindowToFront();

            if (message == ActivateMessage)
            {
                return;
            }

            if (!Uri.TryCreate(message, UriKind.Absolute, out var uri))
            {
                return;
            }

            if (!string.Equals(uri.Scheme, "gta4one", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, "auth", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var code = GetQueryParameter(uri.Query, "code");
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("Ссылка авторизации не содержит одноразовый код.", "BRIRELIO Auth",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var authResult = await AuthService.ExchangeCodeAsync(code);
            // Success needs a non-null result with Ok set and a User. Anything else falls through
            // to the error mapping below.
            if (authResult != null && authResult.Ok && authResult.User != null)
            {
                var sessionToken = authResult.Session?.Token;
                // A confirmed login without a session token is treated as an error, and no session
                // is stored.
                if (string.IsNullOrWhiteSpace(sessionToken))
                {
                    MessageBox.Show(
                        "Сервер подтвердил вход, но не вернул Launcher session token.\n" +
                        "Проверьте актуальную версию exchange-launcher-code.",
                        "BRIRELIO Auth",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                var launcherUser = new Launcher.Models.LauncherUser
                {
                    Id = authResult.User.Id,
                    Nickname = authResult.User.Nickname,
                    GameName = authResult.User.GameName,
                    Role = authResult.User.Role
                };

                // The session is stored before backend registration, so the UI updates even if
                // registration is slow.
                LauncherSessionService.SetAuthenticatedUser(launcherUser, sessionToken);
                await EnsureBackendAccountAsync(launcherUser);
                // The window is raised again after the awaited exchange and registration.
                BringMainWindowToFront();
                return;
            }

            // A null result maps to "unknown", which reaches the default branch and is shown after
            // the generic text.
            var reason = authResult?.Reason ?? "unknown";
            var errorMessage = reason switch
            {
                "invalid_code" => "Код авторизации недействителен.",
                "expired_code" => "Код авторизации истёк. Попробуйте подключить лаунчер ещё раз.",
                "code_already_used" => "Этот код авторизации уже был использован.",
                "profile_not_found" => "Профиль пользователя не найден.",
                "profile_lookup_failed" => "Не удалось получить профиль пользователя.",
                "launcher_access_denied" => "Для этого аккаунта отключён доступ к BRIRELIO Launcher.",
                "network_error" => "Не удалось связаться с сервером авторизации.",
                _ => "Авторизация не выполнена.\nПричина: " + reason
            };

            MessageBox.Show(errorMessage, "BRIRELIO Auth", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Регистрирует пользователя на игровом бэкенде, если у него есть идентификатор и никнейм.
        /// </summary>
        private static async Task EnsureBackendAccountAsync(Launcher.Models.LauncherUser user)
        {
            // Registration is skipped when either the id or the nickname is blank, so a partial
            // profile never reaches the backend.
            if (string.IsNullOrWhiteSpace(user.Id) || string.IsNullOrWhiteSpace(user.Nickname))
            {
                return;
            }

            await BackendAccountService.EnsureAccountRegisteredAsync(user.Id, user.Nickname);
        }

        private void BringMainWindowToFront()
        {
            if (MainWindow == null)
            {
                return;
            }

            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }

            MainWindow.Show();
            MainWindow.Activate();
            MainWindow.Topmost = true;
            MainWindow.Topmost = false;
            MainWindow.Focus();
        }

        private static string? GetQueryParameter(string query, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return null;
            }

            // Example: "?code=a%2Bb+c&x=1" is trimmed to "code=a%2Bb+c&x=1" and split at '&' into
            // two pairs.
            var trimmed = query.TrimStart('?');
            var pairs = trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries);

            foreach (var pair in pairs)
            {
                // The limit of 2 keeps later '=' in the value, so "code=ab==" gives "ab==". A pair
                // with no '=' is skipped.
                var parts = pair.Split('=', 2);
                if (parts.Length != 2)
                {
                    continue;
                }

                var key = Uri.UnescapeDataString(parts[0]);
                // '+' is turned into a space before unescaping, so an encoded %2B still survives.
                // For example, "a%2Bb+c" becomes "a+b c".
                var value = Uri.UnescapeDataString(parts[1].Replace("+", " "));

                // The key match ignores case, and the first matching pair wins.
                if (string.Equals(key, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }

            return null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Stops the pipe listener, whose pending wait then throws OperationCanceledException.
            _pipeCancellation?.Cancel();
            _pipeCancellation?.Dispose();

            // The null check matters for elevated and secondary runs, which exit before
            // SettingsService is assigned.
            SettingsService?.Save();

            if (_ownsSingleInstanceMutex && _singleInstanceMutex != null)
            {
                try
                {
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex. That exception is swallowed so shutdown can continue.
                    _singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }

            // The handle is disposed whether or not this process owned the mutex.
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
