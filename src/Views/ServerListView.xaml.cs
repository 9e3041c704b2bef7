using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// View раздела "Список серверов" лаунчера.
    /// </summary>
    public partial class ServerListView : UserControl
    {
        /// <summary>
        /// Contains no code-behind logic; its data comes from ServerListViewModel.
        /// </summary>
        public ServerListView()
        {
            InitializeComponent();
        }
    }
}
