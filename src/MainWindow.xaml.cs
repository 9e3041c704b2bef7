/*
 * Code-behind for the frameless main window. The constructor shows the assembly version, sets a
 * MainViewModel as DataContext and applies the saved theme to the application-wide resources. The
 * click handlers toggle and persist the theme, start login or logout through App's services, open
 * external links and replace the standard window chrome. Construction reads App.SettingsService
 * and, through the view model, App.LauncherSessionService, so both must be assigned first.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Launcher.Services;
using Launcher.ViewModels;

namespace Launcher
{
    /// <summary>
    /// Главное окно BRIRELIO Launcher.
    /// Используется как контейнер (shell) для навигации между разделами:
    /// Профиль, Список серверов, Настройки.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string WebsiteUrl = "https://www.gameportal.example/";

        /// <summary>Создаёт главное окно и подключает ViewModel.</summary>
        public MainWindow()
        {
            InitializeComponent();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            LauncherVersionText.Text = version is null
                ? "BRIRELIO Launcher"
                : $"v{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

            // Creating MainViewModel subscribes it to session changes and opens the profile
            // section.
            DataContext = new MainViewModel();

            var isDark = App.SettingsService.Current.IsDarkTheme;
            // Applying the theme to Application.Current.Resources restyles every window that uses
            // those keys, not only this one.
            ThemeManager.ApplyTheme(Application.Current.Resources, isDark);
            UpdateThemeToggle(isDark);
        }

        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            var newIsDark = !App.SettingsService.Current.IsDarkTheme;
            App.SettingsService.Current.IsDarkTheme = newIsDark;
            // The flipped value is saved immediately instead of waiting for the save in
            // App.OnExit.
            App.SettingsService.Save();
            ThemeManager.ApplyTheme(Application.Current.Resources, newIsDark);
            UpdateThemeToggle(newIsDark);
        }

        /// <summary>
        /// Обновляет иконку и подсказку переключателя темы: показываем солнце в тёмной теме
        /// («перейти в светлую»), луну — в светлой («перейти в тёмную»).
        /// </summary>
        private void UpdateThemeToggle(bool isDark)
        {
            ThemeToggleGlyph.Text = isDark ? "☀" : "☾";
            ThemeToggleButton.ToolTip = isDark ? "Включить светлую тему" : "Включить тёмную тему";
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from opening the login page is shown in a themed dialog instead of
                // escaping the click handler.
                App.AuthService.OpenLoginPage();
            }
            catch (Exception ex)
            {
                ThemedDialog.Show(
                    "Не удалось открыть ссылку.\n" + ex.Message,
                    "BRIRELIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            App.LauncherSessionService.Logout();
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            // The support button opens the fixed site address through the shared link helper.
            OpenExternalUrl(WebsiteUrl);
        }

        private void NotificationsButton_Click(object sender, RoutedEventArgs e)
        {
            ThemedDialog.Show(
                "Новых уведомлений пока нет.",
                "BRIRELIO",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // The window has no system caption, so these buttons provide minimize,
            // maximize/restore and close.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Перетаскивание окна за верхнюю панель.
        /// Двойной клик разворачивает/восстанавливает окно — схема стандартная для лаунчеров.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag or a toggle.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                // Returning here keeps a double click from also starting DragMove.
                return;
            }

            try
            {
                // DragMove throws when the left button is no longer pressed. The empty catch
                // discards that exception.
                DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Открывает внешнюю ссылку в системном обозревателе пользователя
        /// (сайт, поддержка и т.п.). Любая ошибка открытия показывается в диалоге,
        /// чтобы пользователь понимал, почему ничего не произошло по клику.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser. Without
                // it, the URL is treated as an executable path and the start fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ThemedDialog.Show(
                    "Не удалось открыть ссылку.\n" + ex.Message,
                    "BRIRELIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
