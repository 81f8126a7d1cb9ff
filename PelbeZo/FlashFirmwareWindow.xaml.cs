/*
 * Dialog that collects a serial port, a chip type and a packed firmware file, then drives
 * DeviceFlasher and mirrors its progress events into a status line, a progress bar and a
 * timestamped log. One DeviceFlasher is created lazily and kept for the window's lifetime, so a
 * firmware file picked with the Select button is reused by later Flash clicks. While a flash runs,
 * _isFlashing turns the Close button into a cancel request and the Flash button and port list are
 * disabled. The finally block in FlashDeviceAsync restores these controls and unsubscribes from
 * progress events.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObriNo;
using Microsoft.Win32;

namespace PelbeZo;

public partial class FlashFirmwareWindow : Window
{
    /// <summary>
    /// Created on first use by either button handler and kept, so loaded firmware survives between
    /// attempts.
    /// </summary>
    private DeviceFlasher? _flasher;
    /// <summary>
    /// True only while FlashDeviceAsync runs; CancelButton_Click reads it to choose between
    /// cancelling and closing.
    /// </summary>
    private bool _isFlashing;

    public FlashFirmwareWindow()
    {
        InitializeComponent();
        LoadComPorts();
        // The Python probe starts processes synchronously, so a slow interpreter start delays the
        // window's first display.
        CheckPrerequisites();
    }

    private void CheckPrerequisites()
    {
        bool pythonInstalled = DeviceFlasher.IsPythonInstalled();
        
        // Only a warning is shown here; the same check in FlashButton_Click is what blocks
        // flashing.
        if (!pythonInstalled)
        {
            string warningMsg = "⚠️ Python is not installed. Required for ESP32 flashing.";
            LogTextBlock.Text += warningMsg + Environment.NewLine;
            StatusTextBlock.Text = warningMsg;
            StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }

    private void LoadComPorts()
    {
        // Clearing first lets Refresh rebuild the list; any earlier selection is replaced by the
        // first port found.
        ComPortComboBox.Items.Clear();
        var ports = PELBERENDeviceConnector.PELBERENConnector.GetPorts();
        foreach (var port in ports)
        {
            ComPortComboBox.Items.Add(port);
        }
        
        // With no ports the combo box stays unselected, and FlashButton_Click rejects that state.
        if (ComPortComboBox.Items.Count > 0)
        {
            ComPortComboBox.SelectedIndex = 0;
        }
    }

    private void RefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        LoadComPorts();
    }

    private void UpdateFirmwareStatusText()
    {
        // Before a flasher exists no file can have been loaded, so the default warning text from
        // the XAML still applies.
        if (_flasher == null) return;

        if (_flasher.HasFirmwareFile())
        {
            FirmwareStatusText.Text = "✓ ESP32 firmware file selected";
            FirmwareStatusText.Foreground = System.Windows.Media.Brushes.Green;
        }
        else
        {
            FirmwareStatusText.Text = "⚠ No ESP32 firmware file selected";
            FirmwareStatusText.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }

    private void SelectFirmware_Click(object sender, RoutedEventArgs e)
    {
        if (_flasher == null)
        {
            _flasher = new DeviceFlasher();
        }

        if (_flasher.SelectESP32FirmwareFile())
        {
            UpdateFirmwareStatusText();
            LogTextBlock.Text += $"[{DateTime.Now:HH:mm:ss}] Firmware file selected successfully." + Environment.NewLine;
        }
        else
        {
            LogTextBlock.Text += $"[{DateTime.Now:HH:mm:ss}] Firmware file selection was cancelled." + Environment.NewLine;
        }
    }

    private async void FlashButton_Click(object sender, RoutedEventArgs e)
    {
        if (ComPortComboBox.SelectedItem == null)
        {
            MessageBox.Show("Please select a COM port.", "No COM Port Selected", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The port name comes from the item's ToString, so the items returned by GetPorts must
        // render as port names.
        string selectedPort = ComPortComboBox.SelectedItem.ToString() ?? string.Empty;
        
        // Get selected chip type
        string chipType = string.Empty;
        // The chip identifier is kept in each item's Tag; the Auto-detect item has an empty Tag,
        // which DeviceFlasher treats as no chip type.
        if (ChipTypeComboBox.SelectedItem is ComboBoxItem selectedChipItem)
        {
            chipType = selectedChipItem.Tag?.ToString() ?? string.Empty;
        }
        
        // Check Python installation
        if (!DeviceFlasher.IsPythonInstalled())
        {
            // Python is checked again on every click rather than relying on the constructor's
            // result.
            var result = MessageBox.Show(
                "Python is not installed or not in PATH.\n\n" +
                "Python is required to flash ESP32 devices. Would you like to open the Python download page?\n\n" +
                "After installing Python:\n" +
                "1. Restart this application\n" +
                "2. Make sure to check 'Add Python to PATH' during installation",
                "Python Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                DeviceFlasher.OpenPythonDownloadPage();
            }
            // Returns whatever the answer, so the user must click Flash again after installing
            // Python.
            return;
        }

        // Create flasher instance and pass chip type
        if (_flasher == null)
        {
            _flasher = new DeviceFlasher();
        }
        
        // Applied before every flash, so a changed chip selection takes effect on the reused
        // flasher.
        _flasher.SetChipType(chipType);

        // Check if firmware file is selected
        if (!_flasher.HasFirmwareFile())
        {
            // The file dialog is offered only when nothing is loaded; an already loaded file is
            // flashed without asking again.
            if (!_flasher.SelectESP32FirmwareFile())
            {
                MessageBox.Show("Firmware file selection was cancelled.", "Cancelled", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UpdateFirmwareStatusText();
        }

        // Confirm flash operation
        string chipInfo = string.IsNullOrEmpty(chipType) ? "auto-detect" : chipType;
        var confirmation = MessageBox.Show(
            $"This will flash the firmware to ESP32 ({chipInfo}) on {selectedPort}.\n\n" +
            "⚠️ WARNING: Make sure:\n" +
            "• The correct ESP32 device is connected\n" +
            "• No other program is using the COM port\n" +
            "• The device will be erased and reprogrammed\n\n" +
            "Continue with flashing?",
            "Confirm Flash Operation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer but Yes aborts before any state changes.
        if (confirmation != MessageBoxResult.Yes)
            return;

        await FlashDeviceAsync(selectedPort);
    }

    private async Task FlashDeviceAsync(string comPort)
    {
        // Controls are locked before the await, so neither a second Flash click nor a port change
        // can happen during the operation.
        _isFlashing = true;
        FlashButton.IsEnabled = false;
        CancelButton.Content = "Cancel";
        ComPortComboBox.IsEnabled = false;
        
        // The log is cleared here, so the selection lines written earlier disappear when a flash
        // starts.
        LogTextBlock.Text = string.Empty;
        FlashProgressBar.Value = 0;
        ProgressPercentText.Text = "0%";

        // Create flasher instance if not exists
        if (_flasher == null)
        {
            _flasher = new DeviceFlasher();
        }

        // Subscribe to progress events
        _flasher.ProgressChanged += Flasher_ProgressChanged;

        try
        {
            StatusTextBlock.Text = "Starting flash operation for ESP32...";
            StatusTextBlock.Foreground = System.Windows.Media.Brushes.Blue;

            // DeviceFlasher reports its own failures through events and returns a bool, which
            // decides the message box below; the catch handles anything that still escapes.
            bool success = await _flasher.FlashDeviceAsync(comPort);

            if (success)
            {
                MessageBox.Show(
                    "✓ Firmware flashed successfully!\n\n" +
                    "Next steps:\n" +
                    "1. Disconnect and reconnect your ESP32 device\n" +
                    "2. Wait a few seconds for the device to initialize\n" +
                    "3. Use the main application to connect to it\n" +
                    "4. Send SCAN command to detect the battery",
                    "Flash Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Closing with DialogResult true tells the opener that flashing succeeded.
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show(
                    "❌ Flash operation failed.\n\n" +
                    "Troubleshooting:\n" +
                    "• Verify ESP32 device is properly connected\n" +
                    "• Confirm correct COM port is selected\n" +
                    "• Ensure no other program is using the port\n" +
                    "• Check that USB cable supports data transfer (not charge-only)\n" +
                    "• Try a different USB port\n" +
                    "• Try holding BOOT button while flashing\n\n" +
                    "Check the log above for detailed error messages.",
                    "Flash Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"An error occurred during flashing:\n\n{ex.Message}\n\nPlease check the log for more details.",
                "Flash Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            
            // The stack trace goes only to the log, not to the message box.
            LogTextBlock.Text += $"\n\nEXCEPTION: {ex.Message}\n{ex.StackTrace}";
        }
        finally
        {
            // Runs on every path and restores the controls disabled at the start.
            _isFlashing = false;
            FlashButton.IsEnabled = true;
            CancelButton.Content = "Close";
            ComPortComboBox.IsEnabled = true;
            
            if (_flasher != null)
            {
                // Unsubscribing matters because the flasher is reused; without it each flash would
                // add another handler, and every event would be logged several times.
                _flasher.ProgressChanged -= Flasher_ProgressChanged;
            }
        }
    }

    private void Flasher_ProgressChanged(object? sender, DeviceFlasher.FlashProgress e)
    {
        // Dispatcher.Invoke moves the update onto the UI thread, because DeviceFlasher may raise
        // events from process output threads; the raising thread waits until the update is done.
        Dispatcher.Invoke(() =>
        {
            FlashProgressBar.Value = e.ProgressPercentage;
            ProgressPercentText.Text = $"{e.ProgressPercentage}%";

            // Percentage-only events carry an empty StatusMessage, so they add nothing to the log.
            if (!string.IsNullOrEmpty(e.StatusMessage))
            {
                StatusTextBlock.Text = e.StatusMessage;
                
                // Add to log with timestamp
                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                LogTextBlock.Text += $"[{timestamp}] {e.StatusMessage}{Environment.NewLine}";
                
                // Auto-scroll to bottom
                var scrollViewer = FindVisualChild<ScrollViewer>(LogTextBlock.Parent);
                scrollViewer?.ScrollToEnd();
            }

            // Errors override the status text and colour and are logged with an [ERROR] prefix;
            // error events carry no StatusMessage, so each is logged once.
            if (e.IsError)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                if (!string.IsNullOrEmpty(e.ErrorMessage))
                {
                    StatusTextBlock.Text = $"❌ {e.ErrorMessage}";
                    LogTextBlock.Text += $"[ERROR] {e.ErrorMessage}{Environment.NewLine}";
                }
            }
            else if (e.IsComplete)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
                // The completion event's own message is shown again, prefixed with a check mark.
                StatusTextBlock.Text = $"✓ {e.StatusMessage}";
            }
            else
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Black;
            }
        });
    }

    /// <summary>
    /// Returns the element itself when it is a T, else the first T among its visual descendants.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is T found) return found;
        for (int i = 0; parent != null && i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = FindVisualChild<T>(System.Windows.Media.VisualTreeHelper.GetChild(parent, i));
            if (child != null) return child;
        }
        return null;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // While flashing, this button reads Cancel and only requests cancellation; the window
        // stays open until FlashDeviceAsync finishes.
        if (_isFlashing)
        {
            if (MessageBox.Show(
                "⚠️ Are you sure you want to cancel the flash operation?\n\n" +
                "WARNING: This may leave your device in an unusable state that requires recovery.\n\n" +
                "It's recommended to let the flash operation complete.",
                "Cancel Flash",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _flasher?.CancelFlash();
                StatusTextBlock.Text = "Flash operation cancelled by user";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }
        else
        {
            // DialogResult false tells the opener that nothing was flashed.
            this.DialogResult = false;
            this.Close();
        }
    }
}
