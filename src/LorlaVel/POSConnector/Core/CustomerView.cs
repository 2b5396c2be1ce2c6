/*
 * Lets the point of sale pick a loyalty customer from the Director, and sets up the Director
 * client that the lookup needs. RegisterConnector shows a settings dialog, saves what is entered
 * and calls Register. Register builds a client, registers this machine with it and, only on
 * success, keeps it in the static CurrentClient. A CustomerView then uses that shared client: Find
 * turns an account number into an id and loads the customer, and OK passes the result out through
 * BeforeSelectCustomer and then CustomerChanged. RegisterConnector must have succeeded before Find
 * is used, because Find reads CurrentClient.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LorlaVel.VSFramework.DataSync;
using LorlaVel.VSFramework.Services;

namespace LorlaVel.POSConnector.Core
{
    /// <summary>
    /// Carries the customer chosen in a CustomerView to CustomerChanged handlers; the property is
    /// set only by this constructor.
    /// </summary>
    public class CustomerChangedEventArgs : EventArgs
    {
        public CustomerChangedEventArgs(VSFramework.OrderProcessing.Customer customer)
        {
            Customer = customer;
        }

        public VSFramework.OrderProcessing.Customer Customer { get; private set; }
    }

    /// <summary>
    /// Looks a loyalty customer up in the Director by account number. OK raises
    /// BeforeSelectCustomer, and unless that is cancelled, CustomerChanged with the customer found.
    /// </summary>
    public class CustomerView : Form
    {
        private TextBox accountNumberTextBox;
        private Button findButton;
        private Label customerLabel;
        private Button okButton;
        private Button cancelButton;
        /// <summary>
        /// Holds the customer that the last Find loaded, or null after a Find that stopped early.
        /// OK is enabled only while this holds a loaded customer, so OK never passes an earlier or
        /// empty result.
        /// </summary>
        private Customer _customer;

        /// <summary>
        /// The Director client of the last successful registration; null until then.
        /// </summary>
        public static DataSyncWse CurrentClient { get; private set; }

        /// <summary>
        /// Raised first when OK is clicked. A handler that sets Cancel keeps the dialog open, and
        /// CustomerChanged is then not raised.
        /// </summary>
        public event CancelEventHandler BeforeSelectCustomer;
        public event EventHandler<CustomerChangedEventArgs> CustomerChanged;

        public CustomerView()
        {
            Controls.Add(new Label { Text = "Account Number", Location = new Point(12, 15), AutoSize = true });
            accountNumberTextBox = new TextBox { Name = "accountNumberTextBox", Location = new Point(120, 12), Width = 170 };
            findButton = new Button { Name = "findButton", Text = "Find", Location = new Point(300, 10) };
            findButton.Click += findButton_Click;
            customerLabel = new Label { Name = "customerLabel", Location = new Point(12, 45), Size = new Size(360, 40) };
            okButton = new Button { Name = "okButton", Text = "OK", Enabled = false, Location = new Point(216, 95) };
            okButton.Click += okButton_Click;
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 95) };
            Controls.AddRange(new Control[] { accountNumberTextBox, findButton, customerLabel, okButton, cancelButton });
            // Enter runs Find rather than OK, so a customer is chosen only by clicking OK after a
            // lookup has succeeded.
            AcceptButton = findButton;
            CancelButton = cancelButton;
            ClientSize = new Size(384, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "lorlaVel QuickLink™";
        }

        private void findButton_Click(object sender, EventArgs e)
        {
            // Clearing the result and disabling OK first means a lookup that stops early can't
            // leave an earlier customer selectable.
            _customer = null;
            okButton.Enabled = false;
            var accountNumber = accountNumberTextBox.Text.Trim();
            if (accountNumber.Length == 0)
            {
                customerLabel.Text = "Enter an account number.";
                return;
            }
            // CurrentClient is set only by a successful Register, so a lookup needs
            // RegisterConnector to have succeeded first. An id of 0 is taken to mean that no
            // customer matched.
            var id = CurrentClient.CustomerIdFromBusinessKey(accountNumber);
            if (id == 0)
            {
                customerLabel.Text = "No customer has the account number " + accountNumber + ".";
                return;
            }
            _customer = CurrentClient.LoadCustomer(id);
            // Trim drops the space left when either name is empty: a FirstName of Ann with no
            // LastName shows as Ann.
            customerLabel.Text = (_customer.FirstName + " " + _customer.LastName).Trim();
            okButton.Enabled = true;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            var args = new CancelEventArgs();
            BeforeSelectCustomer?.Invoke(this, args);
            if (args.Cancel)
            {
                return;
            }
            CustomerChanged?.Invoke(this, new CustomerChangedEventArgs(_customer));
            // Setting DialogResult closes the modal dialog and hands OK back to the caller of
            // ShowDialog.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shows the connector settings; OK saves them and registers with the Director, and the
        /// dialog stays open, saying why, until that succeeds or is cancelled.
        /// </summary>
        public static DialogResult RegisterConnector()
        {
            var settings = ConnectorSettings.Current;
            // The dialog is built in code and disposed when ShowDialog returns. Its fields start
            // from the saved settings.
            using (var form = new Form { Text = "Register Connector", ClientSize = new Size(384, 210), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var useDefaultUrlCheckBox = new CheckBox { Name = "useDefaultUrlCheckBox", Text = "Use the default URL", Checked = settings.UseDefaultUrl, Location = new Point(12, 12), AutoSize = true };
                form.Controls.Add(useDefaultUrlCheckBox);
                Func<string, string, string, int, TextBox> addField = (label, name, value, top) =>
                {
                    form.Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), AutoSize = true });
                    var textBox = new TextBox { Name = name, Text = value, Location = new Point(120, top), Width = 250 };
                    form.Controls.Add(textBox);
                    return textBox;
                };
                var customUrlTextBox = addField("Custom URL", "customUrlTextBox", settings.CustomUrl, 40);
                var deviceKeyTextBox = addField("Device Key", "deviceKeyTextBox", settings.DeviceKey, 70);
                var devicePasswordTextBox = addField("Device Password", "devicePasswordTextBox", settings.DevicePassword, 100);
                devicePasswordTextBox.UseSystemPasswordChar = true;
                var statusLabel = new Label { Name = "statusLabel", Location = new Point(12, 130), Size = new Size(360, 40) };
                // OK has no DialogResult of its own, so clicking it runs the handler below without
                // closing the dialog.
                var okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(216, 175) };
                var cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 175) };
                form.Controls.AddRange(new Control[] { statusLabel, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                okButton.Click += (sender, e) =>
                {
                    settings.UseDefaultUrl = useDefaultUrlCheckBox.Checked;
                    settings.CustomUrl = customUrlTextBox.Text;
                    settings.DeviceKey = deviceKeyTextBox.Text;
                    settings.DevicePassword = devicePasswordTextBox.Text;
                    // The settings are saved before Register, which reads them through
                    // ConnectorSettings.Current. They stay saved even when registration then
                    // fails.
                    settings.Save();
                    var problem = Register();
                    // Only success sets DialogResult and so closes the dialog. On failure the
                    // reason is shown, and the user can change the fields and press OK again.
                    if (problem == null)
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                    // On success problem is null, which clears any message from an earlier
                    // attempt.
                    statusLabel.Text = problem;
                };
                return form.ShowDialog();
            }
        }

        /// <summary>
        /// Registers a new Director client, made as SyncForm makes its own, and keeps it as
        /// CurrentClient; returns why it failed, or null.
        /// </summary>
        private static string Register()
        {
            string url = "http://ws.veltrix.example/1.4/DataSync.asmx";
            if (!ConnectorSettings.Current.UseDefaultUrl)
            {
                // A custom URL is taken as a base that gets the service path appended: a base X
                // becomes X/1.4/DataSync.asmx.
                url = ConnectorSettings.Current.CustomUrl + "/1.4/DataSync.asmx";
            }
            var client = DataSyncService.GetService(url, 60000, ConnectorSettings.Current.DeviceKey, ConnectorSettings.Current.DevicePassword);

            string version = typeof(CustomerView).Assembly.GetName().Version.ToString();
            // The first address that the host name resolves to is sent, whatever its address
            // family.
            string ip = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
            DateTime srvcStartDateTime;
            string newAccessKey;
            ProblemReport[] reports;
            var status = client.RegisterConnector(QBConnectorSettings.Current.AccessKey, Environment.MachineName, version, ip, DateTime.UtcNow,
                out srvcStartDateTime, out newAccessKey, out reports);
            if (status != RegisterStatus.Success)
            {
                // The message names the status and joins the server's report messages with spaces.
                return "Unable to register the connector (" + status + "). " + string.Join(" ", reports.Select(r => r.Message));
            }
            // A returned access key is stored and saved only when it is not empty and differs from
            // the current one.
            if (!string.IsNullOrEmpty(newAccessKey) && newAccessKey != QBConnectorSettings.Current.AccessKey)
            {
                QBConnectorSettings.Current.AccessKey = newAccessKey;
                QBConnectorSettings.Current.Save();
            }
            // CurrentClient changes only here, after a successful registration, so a failed
            // attempt keeps the client from before.
            CurrentClient = client;
            return null;
        }
    }
}
