using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// View раздела "Настройки" лаунчера.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Contains no code-behind logic; its data comes from SettingsViewModel.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
