using Launcher.Services;

namespace Launcher.ViewModels
{
    /// <summary>
    /// ViewModel раздела "Профиль".
    /// Объединяет данные пользователя и список серверов на одной странице:
    /// профиль сверху, доступные игровые миры снизу.
    /// </summary>
    public class ProfileViewModel : BaseViewModel
    {
        /// <summary>ViewModel списка серверов, встроенный в профиль.</summary>
        public ServerListViewModel ServerList { get; }

        /// <summary>Никнейм пользователя.</summary>
        public string Nickname => App.LauncherSessionService.CurrentUser?.Nickname ?? "—";

        /// <summary>Игровое имя пользователя.</summary>
        public string GameName => App.LauncherSessionService.CurrentUser?.GameName ?? "—";

        /// <summary>Роль пользователя.</summary>
        public string Role => App.LauncherSessionService.CurrentUser?.Role ?? "—";

        /// <summary>Идентификатор аккаунта.</summary>
        public string AccountId => App.LauncherSessionService.CurrentUser?.Id ?? "—";

        /// <summary>Текущий статус аккаунта.</summary>
        public string AccountStatus => App.LauncherSessionService.IsAuthenticated
            ? "Аккаунт BRIRELIO подключён"
            : "Аккаунт не подключён";

        /// <summary>Уровень персонажа.</summary>
        public string Level => "—";

        /// <summary>Фракция персонажа.</summary>
        public string Faction => "—";

        /// <summary>Отыгранные часы.</summary>
        public string HoursPlayed => "—";

        /// <summary>Баланс аккаунта.</summary>
        public string Money => "—";

        /// <summary>
        /// Создаёт ViewModel профиля и встраивает уже созданную ViewModel списка серверов.
        /// </summary>
        public ProfileViewModel(ServerListViewModel serverList)
        {
            // Shared with MainViewModel, not copied: both pages see the same server list state.
            ServerList = serverList;

            // Kept in addition to the call from MainViewModel so the profile updates even if it is
            // hosted elsewhere.
            App.LauncherSessionService.SessionChanged += OnSessionChanged;
        }

        /// <summary>
        /// Обновляет все данные, зависящие от текущей лаунчер-сессии.
        /// Вызывается после входа и выхода из аккаунта.
        /// </summary>
        public void RefreshSessionData()
        {
            OnPropertyChanged(nameof(Nickname));
            OnPropertyChanged(nameof(GameName));
            OnPropertyChanged(nameof(Role));
            OnPropertyChanged(nameof(AccountId));
            OnPropertyChanged(nameof(AccountStatus));
        }

        private void OnSessionChanged(object? sender, EventArgs e)
        {
            RefreshSessionData();
        }
    }
}
