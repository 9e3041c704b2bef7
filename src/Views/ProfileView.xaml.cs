using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// View раздела "Профиль" лаунчера.
    /// </summary>
    public partial class ProfileView : UserControl
    {
        /// <summary>
        /// Contains no code-behind logic; its data comes from ProfileViewModel.
        /// </summary>
        public ProfileView()
        {
            InitializeComponent();
        }
    }
}
