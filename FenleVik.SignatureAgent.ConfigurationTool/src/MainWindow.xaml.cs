/*
 * Loads the shared AgentConfiguration.Current into the form when the window loads, and on Save and
 * Exit writes the form back, validates it and saves it. When the Exchange agent is enabled, saving
 * then starts a DownloadServiceController worker. The worker's progress and completion events
 * drive a modal ProgressWindow and, if it finishes without error, close this window. Download All
 * runs the same kind of worker on the unsaved form values and records the download times
 * afterwards. The two checkboxes enable or disable their dependent controls, and the interval box
 * is kept to digits and never left empty.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FenleVik.SignatureAgent.BusinessLogic;
using FenleVik.SignatureAgent.BusinessLogic.SignatureDownload;

namespace FenleVik.SignatureAgent.ConfigurationTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Created fresh for each worker run; the shared progress and completion handlers update
        /// and close whichever instance is current.
        /// </summary>
        private ProgressWindow progressWindow;
        /// <summary>
        /// Read by the completion handler. It is true after Save and Exit, so the whole tool closes
        /// when the worker succeeds, and false for Download All, so the form stays open.
        /// </summary>
        private bool closeAppWhenCompleted;

        public MainWindow()
        {
            InitializeComponent();

            // The handler is attached to the up-down control itself and receives paste events
            // raised inside its text part, so pasted text can be filtered before the control
            // parses it.
            DataObject.AddPastingHandler(this.downloadIntervalIntegerUpDown, this.downloadIntervalTextBox_Paste);
        }

        private void EnableDisableOnPremises()
        {
            // An indeterminate (null) check state counts as unchecked. The same method serves both
            // Checked and Unchecked, so it reads the current state rather than relying on which
            // event fired.
            this.internalDomainsLabel.IsEnabled = this.useOnPremisesAgentCheckBox.IsChecked ?? false;
            this.internalDomainsTextBox.IsEnabled = this.useOnPremisesAgentCheckBox.IsChecked ?? false;
            this.internalDomainsTextBlock.IsEnabled = this.useOnPremisesAgentCheckBox.IsChecked ?? false;
        }

        private void EnableDisableOffice365()
        {
            // Same rule as the on-premises group: all five Office 365 controls follow the
            // checkbox, with null meaning off.
            this.office365EmailAddressLabel.IsEnabled = this.syncOffice365CheckBox.IsChecked ?? false;
            this.office365EmailAddressTextBox.IsEnabled = this.syncOffice365CheckBox.IsChecked ?? false;
            this.office365PasswordLabel.IsEnabled = this.syncOffice365CheckBox.IsChecked ?? false;
            this.office365PasswordBox.IsEnabled = this.syncOffice365CheckBox.IsChecked ?? false;
            this.office365SecurityLabel.IsEnabled = this.syncOffice365CheckBox.IsChecked ?? false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once the window is loaded. Setting IsChecked to true below raises Checked and
            // enables the dependent controls, while setting false raises no event; the markup
            // starts those controls disabled so that case still shows them off.
            this.signatureDownloadUrlTextBox.Text = AgentConfiguration.Current.SignatureDownloadUrl;
            this.signatureFilesFolderTextBox.Text = AgentConfiguration.Current.SignatureFilesFolder;
            
            // On-Prem Exchange Settings
            this.useOnPremisesAgentCheckBox.IsChecked = AgentConfiguration.Current.UseExchangeAgent;
            // Domains are joined with CRLF, the same separator Save and Exit splits on, so loading
            // and saving again keeps the list apart from blank lines.
            this.internalDomainsTextBox.Text = String.Join("\r\n", AgentConfiguration.Current.InternalDomains.ToArray());

            // Office 365 Settings
            this.syncOffice365CheckBox.IsChecked = !string.IsNullOrEmpty(AgentConfiguration.Current.Office365Password);
            this.office365EmailAddressTextBox.Text = AgentConfiguration.Current.Office365EmailAddress;
            this.office365PasswordBox.Password = AgentConfiguration.Current.Office365PasswordDecrypted;

            this.downloadIntervalIntegerUpDown.Value = AgentConfiguration.Current.DownloadIntervalHours;
        }

        private void downloadIntervalTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            // Only text pastes are filtered; other formats pass through untouched.
            if (e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
            {
                string text = e.SourceDataObject.GetData(DataFormats.Text) as string;

                StringBuilder stringBuilder = new StringBuilder();
                // Keeps only characters Char.IsNumber accepts, so pasting "12 h" yields "12".
                foreach (var c in text)
                {
                    if (Char.IsNumber(c))
                    {
                        stringBuilder.Append(c);
                    }
                }

                // The pasted data is replaced only when something was removed; a paste of "24"
                // keeps its original data object.
                if (stringBuilder.Length != text.Length)
                {
                    e.DataObject = new DataObject(DataFormats.Text, stringBuilder.ToString());
                }
            }
        }


        private void downloadIntervalIntegerUpDown_LostFocus(object sender, RoutedEventArgs e)
        {
            // An emptied box has no value; restoring the saved interval when focus leaves keeps
            // the field from staying blank.
            if (!this.downloadIntervalIntegerUpDown.Value.HasValue)
            {
                this.downloadIntervalIntegerUpDown.Value = AgentConfiguration.Current.DownloadIntervalHours;
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void saveAndExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate and save all inputs, then close.
            var internalDomains = this.internalDomainsTextBox.Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            AgentConfiguration.Current.SignatureDownloadUrl = this.signatureDownloadUrlTextBox.Text;
            AgentConfiguration.Current.SignatureFilesFolder = this.signatureFilesFolderTextBox.Text;
            AgentConfiguration.Current.UseExchangeAgent = this.useOnPremisesAgentCheckBox.IsChecked ?? false;

            // On-Premises settings
            AgentConfiguration.Current.InternalDomains.Clear();
            // The stored domains are replaced, not merged: the collection is cleared first and
            // then filled from the lines split above. RemoveEmptyEntries drops blank lines, so
            // "a.com\r\n\r\nb.com" gives two domains.
            AgentConfiguration.Current.InternalDomains.UnionWith(internalDomains);


            // The address and password are stored only while synchronization is checked.
            if (this.syncOffice365CheckBox.IsChecked ?? false)
            {
                // Office 365
                AgentConfiguration.Current.Office365EmailAddress = this.office365EmailAddressTextBox.Text;
                AgentConfiguration.Current.Office365PasswordDecrypted = this.office365PasswordBox.Password;
            }
            else
            {
                // Office 365
                AgentConfiguration.Current.Office365EmailAddress = null;
                // Clearing the password also clears the checkbox next time, because Window_Loaded
                // checks it only when a stored password is non-empty.
                AgentConfiguration.Current.Office365Password = null;
            }

            // general configuration.
            if (this.downloadIntervalIntegerUpDown.Value.HasValue)
            {
                // With no value, the previous interval stays in the configuration.
                AgentConfiguration.Current.DownloadIntervalHours = this.downloadIntervalIntegerUpDown.Value.Value;
            }

            // Validate returns null when every setting passes, otherwise the error text shown
            // below. Nothing is saved until it passes, and the form stays open for correction.
            var validationResult = AgentConfiguration.Current.Validate();
            if (validationResult == null)
            {
                AgentConfiguration.Current.SaveChanges();

                // Only with the Exchange agent enabled does saving go on to the service worker;
                // otherwise the window closes straight after saving.
                if (AgentConfiguration.Current.UseExchangeAgent)
                {
                    var messageBoxResult = MessageBox.Show("The Microsoft Exchange Transport Service (MsExchangeTransport) needs to be restarted to apply the changes. Would you like to restart the service now?",
                        "Signature Agent Configuration Tool", MessageBoxButton.OKCancel, MessageBoxImage.Question);   

                    // The progress window and the close flag are set before the worker starts,
                    // because its event handlers use both.
                    this.progressWindow = new ProgressWindow();
                    this.progressWindow.Owner = this;
                    this.closeAppWhenCompleted = true;
                    if (messageBoxResult == MessageBoxResult.OK)
                    {
                        // Both answers start a worker with the saved URL and credentials. They
                        // differ only in the fourth constructor argument, which is true when the
                        // user agreed to the restart.
                        var monitorService = new BusinessLogic.SignatureDownload.DownloadServiceController(AgentConfiguration.Current.SignatureDownloadUrl, AgentConfiguration.Current.Office365EmailAddress, AgentConfiguration.Current.Office365PasswordDecrypted, true, true);
                        monitorService.ProgressChanged += serviceRestarter_ProgressChanged;
                        monitorService.RunWorkerCompleted += serviceRestarter_RunWorkerCompleted;
                        monitorService.RestartServices();

                        // ShowDialog blocks here until the completion handler closes the dialog
                        // with force.
                        this.progressWindow.ShowDialog();
                    }
                    else
                    {
                        // Just start the monitor.
                        var monitorService = new BusinessLogic.SignatureDownload.DownloadServiceController(AgentConfiguration.Current.SignatureDownloadUrl, AgentConfiguration.Current.Office365EmailAddress, AgentConfiguration.Current.Office365PasswordDecrypted, false, true);
                        monitorService.ProgressChanged += serviceRestarter_ProgressChanged;
                        monitorService.RunWorkerCompleted += serviceRestarter_RunWorkerCompleted;
                        monitorService.RestartServices();

                        this.progressWindow.ShowDialog();
                    }
                }
                else
                {
                    this.Close();
                }
            }
            else
            {
                // The form keeps the values for correction; the shared configuration goes back to
                // what was saved, so that Download All does not save them.
                AgentConfiguration.DiscardChanges();
                MessageBox.Show("The Configuration changes cannot be saved until the following errors are corrected:\r\n" + validationResult, "Signature Agent Configuration Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void serviceRestarter_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // UserState carries the task text as a string; the progress window moves the update
            // onto the UI thread when needed.
            string currentTask = (string) e.UserState;

            this.progressWindow.UpdateStatusText(e.ProgressPercentage, currentTask);
        }

        private void serviceRestarter_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // An error thrown by the worker is shown on its own. Otherwise Result, when set, is a
            // string array of non-fatal download errors, shown together only if there is at least
            // one.
            if (e.Error != null)
            {
                System.Windows.MessageBox.Show(e.Error.Message, "Configuration Tool", MessageBoxButton.OK, MessageBoxImage.Error);

            } else if (e.Result != null)
            {
                // if there were any non-fatal errors show them.
                var downloadErrors = (string[]) e.Result;

                if (downloadErrors.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Some errors occurred while downloading signatures:\r\n");
                    foreach (var downloadError in downloadErrors)
                    {
                        sb.Append(downloadError + "\r\n");
                    }

                    System.Windows.MessageBox.Show(sb.ToString(), "Configuration Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Forced close, because the progress window cancels any close it was not asked for.
            this.progressWindow.Close(true);

            // Now close/remove
            if (e.Error == null && this.closeAppWhenCompleted)
            {
                // After an error the form stays open even for Save and Exit, so the user can
                // retry; on that path the settings were already saved by this point.
                this.Close();
            }
        }

        private void downloadAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Keeps this window open after the worker completes.
            this.closeAppWhenCompleted = false;
            try
            {
                // Reads the text boxes, not the saved configuration, so a download can be tried
                // before saving.
                var downloadService = new BusinessLogic.SignatureDownload.DownloadServiceController(this.signatureDownloadUrlTextBox.Text, this.office365EmailAddressTextBox.Text, this.office365PasswordBox.Password, false, true);
                downloadService.ProgressChanged += serviceRestarter_ProgressChanged;
                Exception downloadError = null;
                downloadService.RunWorkerCompleted += (workerSender, workerArgs) => downloadError = workerArgs.Error;
                downloadService.RunWorkerCompleted += serviceRestarter_RunWorkerCompleted;
                downloadService.DownloadSignatures();

                this.progressWindow = new ProgressWindow();
                this.progressWindow.Owner = this;
                this.progressWindow.UpdateStatusText(10, "Downloading signatures...");
                this.progressWindow.Title = "Downloading Signatures";
                // Blocks until the completion handler force-closes the dialog, so the lines below
                // run only after the worker has finished.
                this.progressWindow.ShowDialog();

                // After a successful download the server and local download times are saved at
                // once, independent of Save and Exit, with the local time recorded in UTC.
                if (downloadError == null)
                {
                    AgentConfiguration.Current.LastDownloadServerTime = downloadService.LastDownloadServerTime;
                    AgentConfiguration.Current.LastDownloadLocalTime = DateTime.UtcNow;
                    AgentConfiguration.Current.SaveChanges();
                }

            } catch (WebException ex)
            {
                // Only WebException and ProtocolViolationException thrown in the block above are
                // reported here; errors reported by the worker reach
                // serviceRestarter_RunWorkerCompleted as e.Error.
                MessageBox.Show("An error occurred while attempting to download signatures. Details: " + ex.Message, "Download All", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (ProtocolViolationException ex)
            {
                MessageBox.Show("An error occurred while attempting to download signatures. Details: " + ex.Message, "Download All", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void signatureDownloadUrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any non-empty URL enables Download All; the address is not checked further here.
            this.downloadAllButton.IsEnabled = this.signatureDownloadUrlTextBox.Text.Length > 0;
        }

        private void useOnPremisesAgentCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            EnableDisableOnPremises();
        }

        private void useOnPremisesAgentCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            EnableDisableOnPremises();
        }

        private void syncOffice365CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            EnableDisableOffice365();
        }

        private void syncOffice365CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            EnableDisableOffice365();
        }
    }
}
