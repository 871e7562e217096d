using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// The assistant: a small window beside its owner that shows advice for what the user does.
    /// The texts come from Assistant.txt beside the program, one "key=text" line per message,
    /// where {name} is replaced by the value passed under that name.
    /// </summary>
    public static class CopilotService
    {
        private static Window window;
        private static TextBlock messageText;
        private static Action<string> automationSink;

        public static event EventHandler Stopped;

        /// <summary>True while the assistant window is open.</summary>
        public static bool IsRunning
        {
            get { return window != null; }
        }

        public static string AdvicePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assistant.txt"); }
        }

        /// <summary>
        /// Opens the assistant window beside owner; false when Assistant.txt is missing.
        /// </summary>
        public static bool Start(Window owner)
        {
            if (!File.Exists(AdvicePath))
                return false;
            if (window != null)
                return true;

            messageText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
            var manualButton = new Button { Content = "Manual", Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            manualButton.Click += (sender, e) => OpenManual();
            var panel = new DockPanel();
            DockPanel.SetDock(manualButton, Dock.Bottom);
            panel.Children.Add(manualButton);
            panel.Children.Add(new ScrollViewer { Content = messageText, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            window = new Window
            {
                Title = "Assistant",
                Width = 320,
                Height = 240,
                Content = panel,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            if (owner != null)
            {
                window.Owner = owner;
                window.Left = owner.Left + owner.ActualWidth;
                window.Top = owner.Top;
            }
            window.Closed += (sender, e) =>
            {
                window = null;
                messageText = null;
                Stopped?.Invoke(null, EventArgs.Empty);
            };
            window.Show();
            return true;
        }

        public static void Stop()
        {
            if (window != null)
                window.Close();
        }

        /// <summary>
        /// Shows the text of key, with each {name} of the name/value pairs filled in, while the
        /// assistant runs, or hands it to the automation sink while one is set.
        /// </summary>
        public static void ShowMessage(string key, Window owner, params string[] nameValuePairs)
        {
            string text = GetText(key);
            if (text == null)
                return;
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                text = text.Replace("{" + nameValuePairs[i] + "}", nameValuePairs[i + 1] ?? "");
            Show(text);
        }

        public static void ShowSpreadsheetMessage(string key, Window owner)
        {
            ShowMessage(key, owner);
        }

        /// <summary>
        /// While set, messages go to sink instead of the assistant window; null clears it.
        /// </summary>
        public static void SetAutomationMessageSink(Action<string> sink)
        {
            automationSink = sink;
        }

        private static void Show(string text)
        {
            Action<string> sink = automationSink;
            if (sink != null)
            {
                sink(text);
                return;
            }
            Window current = window;
            if (current == null)
                return;
            current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (messageText != null)
                    messageText.Text = text;
            }));
        }

        // Each "key=text" line of Assistant.txt; "\n" in a text is a line break.
        private static string GetText(string key)
        {
            if (string.IsNullOrEmpty(key) || !File.Exists(AdvicePath))
                return null;
            var messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(AdvicePath, Encoding.UTF8))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && !messages.ContainsKey(line.Substring(0, separator).Trim()))
                    messages[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim().Replace("\\n", "\n");
            }
            string text;
            return messages.TryGetValue(key, out text) ? text : null;
        }

        private static void OpenManual()
        {
            string path = AppConfig.GetCopilotManualPath();
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else
                MessageBox.Show("The manual was not found:\n" + path, "Assistant", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
