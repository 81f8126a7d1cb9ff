/*
 * Shows a modal message with a caller-chosen button set through whichever UI stack the process has
 * loaded: WPF, WinForms or a text console. ShowDialog detects the environment on every call and
 * dispatches. The WPF and WinForms paths load the framework by reflection, map the button set and
 * icon onto that framework's MessageBox enums, and translate the clicked result back. Any failure
 * in those paths falls back to the console renderer, which draws a box and reads a numbered
 * choice. The convenience methods and Grift only build button arrays and call ShowDialog.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObriNo
{
    public static class PelberenUi
    {
        /// <summary>
        /// Outcome of DetectUIEnvironment, used only to choose the renderer.
        /// </summary>
        private enum UIEnvironment
        {
            WinForms,
            WPF,
            Console
        }

        /// <summary>
        /// Framework-neutral result so callers never touch WPF or WinForms types; None covers
        /// unmapped framework results and ended console input.
        /// </summary>
        public enum DialogResult
        {
            None,
            OK,
            Cancel,
            Yes,
            No,
            Retry,
            Abort,
            Ignore
        }

        public enum DialogIcon
        {
            None,
            Information,
            Warning,
            Error,
            Question
        }

        /// <summary>
        /// Text and IsDefault are only used by the console renderer; the WPF and WinForms paths
        /// derive a standard button set from the count and Results, and those frameworks show their
        /// own captions.
        /// </summary>
        public class DialogButton
        {
            public string Text { get; set; }
            public DialogResult Result { get; set; }
            public bool IsDefault { get; set; }

            public DialogButton(string text, DialogResult result, bool isDefault = false)
            {
                Text = text;
                Result = result;
                IsDefault = isDefault;
            }
        }

        #region WIN32 imports (for console attachment)
        /// <summary>
        /// Returns the handle of the console attached to the process, or zero when there is none;
        /// it is only called after the Windows check.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        #endregion

        /// <summary>
        /// A null button array becomes a single default OK button; an empty array is passed on
        /// unchanged.
        /// </summary>
        public static DialogResult ShowDialog(string title, string message,
            DialogButton[] buttons = null, DialogIcon icon = DialogIcon.Information)
        {
            if (buttons == null)
            {
                buttons = new[] { new DialogButton("OK", DialogResult.OK, true) };
            }

            // Detection is repeated for each dialog, so assemblies loaded since the last call are
            // taken into account.
            var env = DetectUIEnvironment();

            switch (env)
            {
                case UIEnvironment.WPF:
                    return ShowWpfDialog(title, message, buttons, icon);

                case UIEnvironment.WinForms:
                    return ShowWinFormsDialog(title, message, buttons, icon);

                case UIEnvironment.Console:
                default:
                    return ShowConsoleDialog(title, message, buttons, icon);
            }
        }


        /// <summary>
        /// Simple information message
        /// </summary>
        public static void ShowMessage(string title, string message, DialogIcon icon = DialogIcon.Information)
        {
            // The result is dropped; with one button there is nothing to choose.
            ShowDialog(title, message, null, icon);
        }

        /// <summary>
        /// Yes/No question
        /// </summary>
        public static bool ShowYesNo(string title, string message, DialogIcon icon = DialogIcon.Question)
        {
            // Yes is the default, so in the console a blank Enter answers Yes.
            var buttons = new[]
            {
                new DialogButton("Yes", DialogResult.Yes, true),
                new DialogButton("No", DialogResult.No, false)
            };

            var result = ShowDialog(title, message, buttons, icon);
            // No, Cancel and None (console input ended) all map to false.
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Simple message with error styling
        /// </summary>
        public static void ShowError(string title, string message)
        {
            ShowDialog(title, message, null, DialogIcon.Error);
        }


        #region Private Methods

        /// <summary>
        /// Returns Console on any non-Windows platform before the kernel32 import is reached.
        /// </summary>
        private static UIEnvironment DetectUIEnvironment()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return UIEnvironment.Console;
            }

            try
            {
                // First, check if we have a console window (prefer console over WPF if both exist)
                bool hasConsole = GetConsoleWindow() != IntPtr.Zero;

                // Get all loaded assemblies
                var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                
                // Check for framework-specific assemblies
                bool hasWpfAssembly = loadedAssemblies.Any(a => 
                    a.FullName?.StartsWith("PresentationFramework,") ?? false);
                
                // Matching the full name up to the comma accepts only the assembly named exactly
                // System.Windows.Forms, not others whose names merely start with it.
                bool hasWinFormsAssembly = loadedAssemblies.Any(a => 
                    a.FullName?.StartsWith("System.Windows.Forms,") ?? false);

                // Priority logic:
                // 1. If we have WPF and no console, use WPF
                // 2. Otherwise, if WinForms is loaded, use WinForms
                // 3. If neither, fall back to console

                if (hasWpfAssembly && !hasConsole)
                {
                    // A console app that loaded WPF skips this branch and gets WinForms if that is
                    // also loaded, otherwise Console.
                    return UIEnvironment.WPF;
                }
                
                // The console window only blocks WPF, so WinForms wins even when a console is
                // attached.
                if (hasWinFormsAssembly)
                {
                    return UIEnvironment.WinForms;
                }

                return UIEnvironment.Console;
            }
            catch
            {
                // Any failure during detection, such as the native call, falls back to the
                // console.
                return UIEnvironment.Console;
            }
        }

        /// <summary>
        /// Reflection avoids a compile-time WPF reference; if loading the assembly by full name
        /// throws, the catch below shows the console dialog instead.
        /// </summary>
        private static DialogResult ShowWpfDialog(string title, string message,
            DialogButton[] buttons, DialogIcon icon)
        {
            try
            {
                // Dynamically load WPF types
                var wpfAssembly = System.Reflection.Assembly.Load("PresentationFramework, Version=8.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                var messageBoxType = wpfAssembly.GetType("System.Windows.MessageBox");
                var messageBoxButtonType = wpfAssembly.GetType("System.Windows.MessageBoxButton");
                var messageBoxImageType = wpfAssembly.GetType("System.Windows.MessageBoxImage");
                var messageBoxResultType = wpfAssembly.GetType("System.Windows.MessageBoxResult");

                // A missing type means the loaded assembly does not match what the mapping
                // expects, so the console is used.
                if (messageBoxType == null || messageBoxButtonType == null || 
                    messageBoxImageType == null || messageBoxResultType == null)
                {
                    return ShowConsoleDialog(title, message, buttons, icon);
                }

                // Map to WPF buttons
                object wpfButton;
                // Maps by button count: one gives OK, two containing Yes give YesNo (as from
                // ShowYesNo), two containing OK give OKCancel, and three containing Yes give
                // YesNoCancel. Every other set, including three without Yes, falls back to a lone
                // OK.
                switch (buttons.Length)
                {
                    case 1:
                        wpfButton = Enum.Parse(messageBoxButtonType, "OK");
                        break;
                    case 2:
                        if (buttons.Any(b => b.Result == DialogResult.Yes))
                            wpfButton = Enum.Parse(messageBoxButtonType, "YesNo");
                        else if (buttons.Any(b => b.Result == DialogResult.OK))
                            wpfButton = Enum.Parse(messageBoxButtonType, "OKCancel");
                        else
                            wpfButton = Enum.Parse(messageBoxButtonType, "OK");
                        break;
                    case 3 when buttons.Any(b => b.Result == DialogResult.Yes):
                        wpfButton = Enum.Parse(messageBoxButtonType, "YesNoCancel");
                        break;
                    default:
                        wpfButton = Enum.Parse(messageBoxButtonType, "OK");
                        break;
                }

                // Map icon
                object wpfIcon;
                // The enum value is parsed by name from the framework's own enum type, and
                // DialogIcon.None maps to the framework's None.
                switch (icon)
                {
                    case DialogIcon.Error:
                        wpfIcon = Enum.Parse(messageBoxImageType, "Error");
                        break;
                    case DialogIcon.Warning:
                        wpfIcon = Enum.Parse(messageBoxImageType, "Warning");
                        break;
                    case DialogIcon.Question:
                        wpfIcon = Enum.Parse(messageBoxImageType, "Question");
                        break;
                    case DialogIcon.Information:
                        wpfIcon = Enum.Parse(messageBoxImageType, "Information");
                        break;
                    default:
                        wpfIcon = Enum.Parse(messageBoxImageType, "None");
                        break;
                }

                // Invoke MessageBox.Show(string, string, MessageBoxButton, MessageBoxImage)
                var showMethod = messageBoxType.GetMethod("Show", 
                    new[] { typeof(string), typeof(string), messageBoxButtonType, messageBoxImageType });
                
                if (showMethod == null)
                {
                    return ShowConsoleDialog(title, message, buttons, icon);
                }

                // The framework's Show takes the message text before the caption, which is why
                // message comes first here.
                var result = showMethod.Invoke(null, new object[] { message, title, wpfButton, wpfIcon });
                // The returned enum is compared by its name, so no reference to the framework type
                // is needed.
                var wpfResult = result?.ToString();

                // Map result back to our enum
                switch (wpfResult)
                {
                    case "OK":
                        return DialogResult.OK;
                    case "Cancel":
                        return DialogResult.Cancel;
                    case "Yes":
                        return DialogResult.Yes;
                    case "No":
                        return DialogResult.No;
                    default:
                        // Any result name not listed, such as None, becomes DialogResult.None.
                        return DialogResult.None;
                }
            }
            catch
            {
                // If WPF fails, fall back to console
                return ShowConsoleDialog(title, message, buttons, icon);
            }
        }

        /// <summary>
        /// Same reflection flow as the WPF path, with WinForms type names and its own assembly
        /// identity.
        /// </summary>
        private static DialogResult ShowWinFormsDialog(string title, string message,
            DialogButton[] buttons, DialogIcon icon)
        {
            try
            {
                // Dynamically load WinForms types
                var winformsAssembly = System.Reflection.Assembly.Load("System.Windows.Forms, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                var messageBoxType = winformsAssembly.GetType("System.Windows.Forms.MessageBox");
                var messageBoxButtonsType = winformsAssembly.GetType("System.Windows.Forms.MessageBoxButtons");
                var messageBoxIconType = winformsAssembly.GetType("System.Windows.Forms.MessageBoxIcon");
                var dialogResultType = winformsAssembly.GetType("System.Windows.Forms.DialogResult");

                if (messageBoxType == null || messageBoxButtonsType == null || 
                    messageBoxIconType == null || dialogResultType == null)
                {
                    return ShowConsoleDialog(title, message, buttons, icon);
                }

                // Map to WinForms buttons
                object winformsButton;
                switch (buttons.Length)
                {
                    case 1:
                        winformsButton = Enum.Parse(messageBoxButtonsType, "OK");
                        break;
                    case 2:
                        if (buttons.Any(b => b.Result == DialogResult.Yes))
                            winformsButton = Enum.Parse(messageBoxButtonsType, "YesNo");
                        else if (buttons.Any(b => b.Result == DialogResult.OK))
                            winformsButton = Enum.Parse(messageBoxButtonsType, "OKCancel");
                        else
                            winformsButton = Enum.Parse(messageBoxButtonsType, "OK");
                        break;
                    // Three buttons allow a wider mapping than the WPF path: a set containing
                    // Abort becomes AbortRetryIgnore and is checked before Yes, so a set holding
                    // both Abort and Yes gets AbortRetryIgnore.
                    case 3:
                        if (buttons.Any(b => b.Result == DialogResult.Abort))
                            winformsButton = Enum.Parse(messageBoxButtonsType, "AbortRetryIgnore");
                        else if (buttons.Any(b => b.Result == DialogResult.Yes))
                            winformsButton = Enum.Parse(messageBoxButtonsType, "YesNoCancel");
                        else
                            winformsButton = Enum.Parse(messageBoxButtonsType, "OK");
                        break;
                    default:
                        winformsButton = Enum.Parse(messageBoxButtonsType, "OK");
                        break;
                }

                // Map icon
                object winformsIcon;
                switch (icon)
                {
                    case DialogIcon.Error:
                        winformsIcon = Enum.Parse(messageBoxIconType, "Error");
                        break;
                    case DialogIcon.Warning:
                        winformsIcon = Enum.Parse(messageBoxIconType, "Warning");
                        break;
                    case DialogIcon.Question:
                        winformsIcon = Enum.Parse(messageBoxIconType, "Question");
                        break;
                    case DialogIcon.Information:
                        winformsIcon = Enum.Parse(messageBoxIconType, "Information");
                        break;
                    default:
                        winformsIcon = Enum.Parse(messageBoxIconType, "None");
                        break;
                }

                // Invoke MessageBox.Show(string, string, MessageBoxButtons, MessageBoxIcon)
                var showMethod = messageBoxType.GetMethod("Show", 
                    new[] { typeof(string), typeof(string), messageBoxButtonsType, messageBoxIconType });
                
                if (showMethod == null)
                {
                    return ShowConsoleDialog(title, message, buttons, icon);
                }

                // Same order as the WPF call: message text, then caption.
                var result = showMethod.Invoke(null, new object[] { message, title, winformsButton, winformsIcon });
                var winformsResult = result?.ToString();

                // Map result back to our enum
                switch (winformsResult)
                {
                    case "OK":
                        return DialogResult.OK;
                    case "Cancel":
                        return DialogResult.Cancel;
                    case "Yes":
                        return DialogResult.Yes;
                    case "No":
                        return DialogResult.No;
                    // Retry, Abort and Ignore can only come back through this path, since the WPF
                    // mapping never offers those buttons.
                    case "Retry":
                        return DialogResult.Retry;
                    case "Abort":
                        return DialogResult.Abort;
                    case "Ignore":
                        return DialogResult.Ignore;
                    default:
                        return DialogResult.None;
                }
            }
            catch
            {
                // If WinForms fails, fall back to console
                return ShowConsoleDialog(title, message, buttons, icon);
            }
        }

        /// <summary>
        /// Width is the longest of the title and each message line. Example: title "Hi" and message
        /// "abc\nde" give width 3, so the borders carry 7 dashes. The title row is "│ ", the icon,
        /// a space, the title padded to 4, then "│", and each message row is "│  " plus the line
        /// padded to 5, so every row has 7 characters between its edges.
        /// </summary>
        private static DialogResult ShowConsoleDialog(string title, string message,
            DialogButton[] buttons, DialogIcon icon)
        {

            // Console doesn't have real dialogs, so we simulate with numbered choices
            int width = Math.Max(title.Length, message.Split('\n').Max(l => l.Length));
            Console.WriteLine();
            Console.WriteLine("┌" + new string('─', width + 4) + "┐");
            Console.WriteLine($"│ {GetIconChar(icon)} {title.PadRight(width + 1)}│");
            Console.WriteLine("├" + new string('─', width + 4) + "┤");
            foreach (var line in message.Split('\n'))
            {
                Console.WriteLine("│  " + line.PadRight(width + 2) + "│");
            }
            Console.WriteLine("└" + new string('─', width + 4) + "┘");
            Console.WriteLine();

            // Options are listed from 1, and each default button is prefixed with '*'.
            for (int i = 0; i < buttons.Length; i++)
            {
                var button = buttons[i];
                var marker = button.IsDefault ? "*" : " ";
                Console.WriteLine($"{marker}[{i + 1}] {button.Text}");
            }
            Console.WriteLine();

            Console.Write($"Select option (1-{buttons.Length}): ");
            // The checks run in a fixed order: a valid number, then a blank line taking the
            // default, then end of input, otherwise a new prompt.
            while (true)
            {
                var input = Console.ReadLine();
                // Only 1 to buttons.Length is accepted, so "0" or "3" with two buttons prompts
                // again.
                if (int.TryParse(input, out int choice) && choice >= 1 && choice <= buttons.Length)
                {
                    return buttons[choice - 1].Result;
                }

                // Enter key = default button
                if (string.IsNullOrWhiteSpace(input) && buttons.Length == 1)
                {
                    // A single button is taken on a blank line whether or not it is marked
                    // default.
                    return buttons[0].Result;
                }
                else if (string.IsNullOrWhiteSpace(input))
                {
                    // With several buttons marked default, the first one in the array wins; with
                    // none, a blank line falls through to a new prompt.
                    var defaultButton = buttons.FirstOrDefault(b => b.IsDefault);
                    if (defaultButton != null)
                        return defaultButton.Result;
                }

                // Input has ended and no button can be chosen any more
                if (input == null)
                {
                    // ReadLine returns null once input is exhausted. Null also counts as blank, so
                    // a single button or a default button is still returned first; None results
                    // only when no default exists.
                    return DialogResult.None;
                }

                Console.Write($"Invalid choice. Please select 1-{buttons.Length}: ");
            }
        }

        /// <summary>
        /// None maps to a space so the title row keeps the same layout as with an icon.
        /// </summary>
        private static char GetIconChar(DialogIcon icon)
        {
            switch (icon)
            {
                case DialogIcon.Error: return '✖';
                case DialogIcon.Warning: return '⚠';
                case DialogIcon.Question: return '?';
                case DialogIcon.Information: return 'ℹ';
                default: return ' ';
            }
        }

        #endregion

        /// <summary>
        /// Offers a two-button prompt whose default is "Maybe Later". In WPF or WinForms this set
        /// maps to a standard Yes/No box, so the custom captions appear only in the console.
        /// </summary>
        public static void Grift()
        {

            var message = "Finding value in this tool?\n\nIf this product helps you earn revenue, consider supporting its development. We offer work-hours in our store – each purchase includes actual hours that can be redeemed for custom development, support, or any technical assistance you might need.\n\nIt's not a donation – you're getting real value for your investment. Would you like to check it out?";
            var buttons = new[]
            {
                new DialogButton("Visit Store", DialogResult.Yes, false),
                new DialogButton("Maybe Later", DialogResult.No, true)
            };

            // Yes comes back only from an explicit choice of the first button, since a blank Enter
            // in the console picks the default No.
            var result = PelberenUi.ShowDialog("Support Development", message, buttons, PelberenUi.DialogIcon.Information);

            if (result == PelberenUi.DialogResult.Yes)
            {
                try
                {
                    // UseShellExecute lets the operating system open the web address in its
                    // registered handler, because a URL is not an executable file.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://store.vendor.example/work-hour-software-or-hardware",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // If the launch throws, the address is shown in a message instead, so the user
                    // can still open it by hand.
                    PelberenUi.ShowMessage("Visit Our Store", "Please visit: https://store.vendor.example/work-hour-software-or-hardware\n\n(Unable to open browser automatically)", PelberenUi.DialogIcon.Information);
                }
            }
        }
    }
}
