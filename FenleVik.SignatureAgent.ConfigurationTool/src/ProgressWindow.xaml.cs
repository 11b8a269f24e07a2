/*
 * Shows a modal progress bar and task text that the worker's handlers can update and close from
 * any thread. Calls made off the UI thread are re-sent through Dispatcher.Invoke, so the caller
 * waits until the UI thread has applied them. The window refuses to close until closeRequested is
 * set, either by Close(true) when the work ends or by the Close button, which is enabled only at
 * 100 percent.
 */
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;

namespace FenleVik.SignatureAgent.ConfigurationTool
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : System.Windows.Window
    {
        /// <summary>
        /// While this is false, Window_Closing cancels every close, including the title-bar X.
        /// </summary>
        private bool closeRequested;

        public ProgressWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Provides update percentage value and task indicator
        /// </summary>
        public void UpdateStatusText(int percentComplete, string currentTaskStatus)
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.taskLabel.Content = currentTaskStatus;
                this.progressBar.Value = percentComplete;

                // Only exactly 100 enables the Close button; for example, the 10 sent by Download
                // All leaves it disabled.
                if (percentComplete == 100)
                {
                    this.closeButton.IsEnabled = true;
                }

                // Lets the bar and label repaint before returning, even when the caller keeps the
                // UI thread busy.
                DoEvents();
            }
            else
            {
                UpdateStatusTextDelegate updateStatusTextDelegate = new UpdateStatusTextDelegate(UpdateStatusText);
                Dispatcher.Invoke(updateStatusTextDelegate, new object[] { percentComplete, currentTaskStatus });
            }
        }

        private delegate void CloseDelegate(bool force);

        public void Close(bool force)
        {
            if (this.Dispatcher.CheckAccess())
            {
                if (force)
                {
                    // Normally dialog cannot be closed via the "X" in the upper right corner, but since
                    // the work is completed, this operation is considered to be safe.
                    this.closeRequested = true;
                }

                // Without force, this still passes through Window_Closing, so the window closes
                // only if the Close button has already set the flag.
                base.Close();
            }
            else
            {
                CloseDelegate closeDelegate = new CloseDelegate(this.Close);
                Dispatcher.Invoke(closeDelegate, new object[] { force });
            }
        }

        /// <summary>
        /// Delegates for updating status text.
        /// </summary>
        private delegate void UpdateStatusTextDelegate(int percentComplete, string currentTaskStatus);

        /// <summary>
        /// Pushes a nested dispatcher frame and queues ExitFrame at Background priority, which runs
        /// after pending higher-priority work such as rendering. ExitFrame then ends the frame so
        /// that PushFrame returns.
        /// </summary>
        private static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        private static object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }

        /// <summary>
        /// Property provides the current task
        /// </summary>
        public string CurrentTask
        {

            get { return (string)this.taskLabel.Content; }
            set { this.taskLabel.Content = value; }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!this.closeRequested)
            {
                e.Cancel = true;
            }
            
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.closeRequested = true;
            // Setting the flag first lets the parameterless Window.Close pass Window_Closing.
            this.Close();
        }
    }
}
