using Launcher.Services;

namespace Launcher.ViewModels
{
    /// <summary>
    /// ViewModel главного окна лаунчера.
    /// Отвечает за то, какой раздел (View) сейчас отображается в shell'е приложения.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Set directly in the constructor, bypassing CurrentView, so no change notifications fire
        /// before bindings exist.
        /// </summary>
        private BaseViewModel _currentViewModel;

        /// <summary>ViewModel раздела "Профиль".</summary>
        public ProfileViewModel ProfileViewModel { get; }

        /// <summary>ViewModel раздела "Список серверов". Используется и самостоятельно, и как часть ProfileViewModel.</summary>
        public ServerListViewModel ServerListViewModel { get; }

        /// <summary>ViewModel раздела "Настройки".</summary>
        public SettingsViewModel SettingsViewModel { get; }

        /// <summary>Текущая отображаемая ViewModel (раздел лаунчера).</summary>
        public BaseViewModel CurrentView
        {
            get => _currentViewModel;
            private set
            {
                // The Is*Selected flags are derived from CurrentView, so they are notified only
                // when the view actually changes.
                if (SetField(ref _currentViewModel, value))
                {
                    OnPropertyChanged(nameof(IsProfileSelected));
                    OnPropertyChanged(nameof(IsServersSelected));
                    OnPropertyChanged(nameof(IsSettingsSelected));
                }
            }
        }

        /// <summary>Команда перехода в раздел "Профиль".</summary>
        public RelayCommand ShowProfileCommand { get; }

        /// <summary>Команда перехода в раздел "Список серверов".</summary>
        public RelayCommand ShowServerListCommand { get; }

        /// <summary>Команда перехода в раздел "Настройки".</summary>
        public RelayCommand ShowSettingsCommand { get; }

        /// <summary>Авторизован ли пользователь на портале BRIRELIO.</summary>
        public bool IsAuthenticated => App.LauncherSessionService.IsAuthenticated;

        /// <summary>Обратный признак авторизации.</summary>
        public bool IsNotAuthenticated => !IsAuthenticated;

        /// <summary>Признак того, что активен раздел "Профиль".</summary>
        public bool IsProfileSelected => CurrentView == ProfileViewModel;

        /// <summary>Признак того, что активен раздел "Сервера".</summary>
        public bool IsServersSelected => CurrentView == ServerListViewModel;

        /// <summary>Признак того, что активен раздел "Настройки".</summary>
        public bool IsSettingsSelected => CurrentView == SettingsViewModel;

        /// <summary>Текущий никнейм пользователя.</summary>
        public string UserNickname => App.LauncherSessionService.CurrentUser?.Nickname ?? "BRIRELIO User";

        /// <summary>Игровое имя пользователя.</summary>
        public string UserGameName => App.LauncherSessionService.CurrentUser?.GameName ?? "—";

        /// <summary>Роль пользователя.</summary>
        public string UserRole => App.LauncherSessionService.CurrentUser?.Role ?? "—";

        /// <summary>Статус подключения лаунчера: "Онлайн", если авторизован; иначе "Не авторизован".</summary>
        public string ConnectionStatus => IsAuthenticated ? "Онлайн" : "Не авторизован";

        /// <summary>
        /// Создаёт главный ViewModel, инициализирует все подразделы и сразу открывает профиль.
        /// </summary>
        public MainViewModel()
        {
            // Must be created first: ProfileViewModel embeds this same instance, so both pages
            // share one server list.
            ServerListViewModel = new ServerListViewModel();
            ProfileViewModel = new ProfileViewModel(ServerListViewModel);
            SettingsViewModel = new SettingsViewModel();

            _currentViewModel = ProfileViewModel;

            ShowProfileCommand = new RelayCommand(() => CurrentView = ProfileViewModel);
            ShowServerListCommand = new RelayCommand(() => CurrentView = ServerListViewModel);
            ShowSettingsCommand = new RelayCommand(() => CurrentView = SettingsViewModel);

            // Subscribed for the whole app lifetime and never removed; the view model lives as
            // long as the main window.
            App.LauncherSessionService.SessionChanged += OnSessionChanged;
        }

        private void OnSessionChanged(object? sender, EventArgs e)
        {
            // Все зависимые свойства нужно дёрнуть вместе, иначе биндинги покажут старое значение.
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(IsNotAuthenticated));
            OnPropertyChanged(nameof(UserNickname));
            OnPropertyChanged(nameof(UserGameName));
            OnPropertyChanged(nameof(UserRole));
            OnPropertyChanged(nameof(ConnectionStatus));

            // ProfileViewModel also listens to SessionChanged itself, so its properties get
            // refreshed twice; that is harmless.
            ProfileViewModel.RefreshSessionData();

            // После успешного входа сразу переключаемся в профиль, чтобы пользователь
            // увидел свой аккаунт.
            if (IsAuthenticated)
            {
                // On logout the current page is left unchanged.
                CurrentView = ProfileViewModel;
            }
        }
    }
}
