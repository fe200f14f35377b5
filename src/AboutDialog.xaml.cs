/*
 * Backs the about window with two command handlers: one launches the link stored in the
 * application resources through the shell, the other closes the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;

namespace activemonitor
{
	public partial class AboutDialog : Window
	{
        public static readonly RoutedUICommand OpenURI = new RoutedUICommand();

        public AboutDialog()
		{
            InitializeComponent();
		}

        private void ExecOpenURI(object sender, ExecutedRoutedEventArgs e)
        {
            Process.Start(Properties.Resources.GarvilinURL);
        }

        private void ExecClose(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
    }
}
