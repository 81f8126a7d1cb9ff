/*
 * Read-only window that only initializes its monospaced status report text box.
 */
using System.Windows;

namespace PelbeZo
{
    public partial class BatteryStatusWindow : Window
    {
        public BatteryStatusWindow()
        {
            InitializeComponent();
        }
    }
}
