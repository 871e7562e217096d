/*
 * Gives a plain text editor for one file, whose path is fixed at construction. The text is read as
 * UTF-8 when the window opens, and the dirty flag tracks edits made since the last load or
 * successful save. Closing the window with unsaved edits asks for confirmation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// A plain text editor for the AutoPilot plan (Autopilot.txt) that MainWindow's
    /// ScenarioAutopilotPlan reads. The file is saved as UTF-8 without a byte order mark.
    /// </summary>
    public partial class AutoPilotEditorWindow : Window
    {
        private readonly string path;
        private bool dirty;

        public AutoPilotEditorWindow(string path)
        {
            InitializeComponent();
            this.path = path;
            Title = "AutoPilot - " + path;
            try
            {
                // If reading fails, the error is shown and the window still opens, so a later Save
                // can create or overwrite the file.
                PlanTextBox.Text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read Autopilot.txt: " + ex.Message);
            }
            // Cleared after the load so that putting the file's text into the box does not count
            // as an unsaved change.
            dirty = false;
        }

        private void PlanTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            dirty = true;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                File.WriteAllText(path, PlanTextBox.Text, new UTF8Encoding(false));
                // Cleared only after a successful write, so a failed save still triggers the
                // prompt on close.
                dirty = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save Autopilot.txt: " + ex.Message);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Anything other than Yes cancels the close and keeps the edits.
            if (dirty && MessageBox.Show("Close without saving the changes?", "AutoPilot", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        }
    }
}
