/*
 * Shows the back end's listening port once the window loads, and disposes the server when the
 * window closes.
 */
using System.Windows;

namespace PresentSync
{
    public partial class MainWindow : Window
    {
        private readonly BackendServer _server = new();

        public MainWindow()
        {
            InitializeComponent();
            Loaded += async (_, _) => StatusText.Text = $"Back end listening on port {await _server.StartAsync()}";
            Closed += (_, _) => _server.Dispose();
        }
    }
}
