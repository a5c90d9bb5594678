/*
 * Shows a window with the given message in its header and lets the user close it with a button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Resto.Front.Api.FenleTia
{
    /// <summary>
    /// Логика взаимодействия для wait.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));

        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand,
    (s, e) =>
    {
    });

        public WaitWindow(string message)
        {
            InitializeComponent();
            txtHeader.Text = message;
        }

        /// <summary>
        /// Closing goes through the application's dispatcher with Invoke, so it runs on the UI
        /// thread and the caller waits for it.
        /// </summary>
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }
    }
}
