/*
 * The program's start window: opens the flash window, the login dialog and the battery status
 * window, each owned by it.
 */
using System.Windows;
using ObriNo;

namespace PelbeZo
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void FlashFirmware_Click(object sender, RoutedEventArgs e)
        {
            new FlashFirmwareWindow { Owner = this }.ShowDialog();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // The dialog only reports the choice; the sign-in itself happens here.
            var login = new LoginWindow { Owner = this };
            if (login.ShowDialog() != true) return;

            string? token = PelberenLoginUtil.SimpleLogin(login.EmailTextBox.Text, login.PasswordBox.Password);
            if (token != null)
                MessageBox.Show("Login successful.", "Login", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Login failed. Check your email and password.", "Login", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void BatteryStatus_Click(object sender, RoutedEventArgs e)
        {
            new BatteryStatusWindow { Owner = this }.Show();
        }
    }
}
