/*
 * Login dialog that reports the user's choice only through DialogResult; its buttons do not read
 * the email or password fields.
 */
using System.Diagnostics;
using System.Windows;

namespace PelbeZo
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CreateAccountLink_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute opens the registration page in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://community.example/register",
                UseShellExecute = true
            });
        }
    }
}
