using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using TalleDex.ViewModels;

namespace TalleDex.Views
{
    /// <summary>
    /// MainWindowView.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowView : Window
    {
        public MainWindowView(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            ((App)Application.Current).AddExitCallback(() => viewModel.DisconnectCommand.Execute(null));
            _ = ListenForOtherCopies();
        }

        /// <summary>
        /// A second copy connects to the pipe and quits; each connection brings this window to the front.
        /// </summary>
        private async Task ListenForOtherCopies()
        {
            while (true)
            {
                using var server = new NamedPipeServerStream(App.SingleInstanceId, PipeDirection.InOut);
                await server.WaitForConnectionAsync();
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            }
        }
    }
}
