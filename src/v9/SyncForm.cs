/*
 * Drives a user-started synchronization between the point-of-sale system and a remote data-sync
 * web service. The point-of-sale side is reached through an IRequestProcessor that takes and
 * returns QBPOS XML strings. syncButton_Click registers the connector first and, only if that
 * succeeds, runs each pass whose check box is ticked, in a fixed order: customers, products, sales
 * transactions, then inventory transactions. Each pass either pages through POS query results with
 * an iterator or walks a change list from the service, maps each record through a lazily created
 * mapper and submits it, then saves an advanced last-sync date only when the pass ends with no
 * errors and no cancel. The passes share the trace log, the cancel flag, the progress bar and the
 * running Processed, Updated and Errors totals, and they run on the UI thread, pumping messages
 * with Application.DoEvents so the Cancel button can be clicked mid-pass.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Linq;
using LorlaVel.POSConnector.Core;
using LorlaVel.VSFramework.DataSync;
using LorlaVel.VSFramework.Services;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Dialog that hosts the whole sync run. The service proxy, the mappers and the store record
    /// are created on first use and kept for the life of the form instance, so a second run on the
    /// same form reuses them; only the log and the counters are renewed per run.
    /// </summary>
    public class SyncForm : Form
    {
        public enum TransferDirection
        {
            From,
            To
        }
        /// <summary>
        /// Designer component container, released in Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Point-of-sale request channel supplied by the constructor; every POS query in this form
        /// goes through its ProcessRequest, and each mapper is built over this same instance.
        /// </summary>
        private readonly IRequestProcessor _posService;
        /// <summary>
        /// Created on the first access through SyncService and then kept for the life of the form,
        /// so connector settings changed afterwards are not picked up by this instance.
        /// </summary>
        private DataSyncWse _syncService;
        /// <summary>
        /// Replaced with a new TraceLog at the start of each sync click; it stays null until the
        /// first run, which is why logButton_Click checks it before opening the viewer.
        /// </summary>
        private TraceLog _log;
        /// <summary>
        /// True only while syncButton_Click is running; cancelButton_Click reads it to decide
        /// whether a click cancels the run or is left to close the form.
        /// </summary>
        private bool _processing;
        /// <summary>
        /// Set by cancelButton_Click during a run and cleared at the start of each run. Every pass
        /// checks it on entry and before each record, and a pass that sees it skips saving its
        /// last-sync date.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Store record loaded by GetStore and cached once found; it is never refreshed, so every
        /// pass and every later run on this form reuse the same store and its Locations.
        /// </summary>
        private Store _currentStore;
        /// <summary>
        /// Backing fields for the lazily created mapper properties below; each is built over
        /// _posService on first use and reused afterwards.
        /// </summary>
        private CustomerMapper _customerMapper;
        private ProductMapper _productMapper;
        private SalesTransMapper _salesTransMapper;
        private InvTransMapper _invTransMapper;
        private StoreMapper _storeMapper;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncForm));
            this.cancelButton = new System.Windows.Forms.Button();
            this.syncButton = new System.Windows.Forms.Button();
            this.lblStoreInfo = new System.Windows.Forms.Label();
            this.syncProgress = new System.Windows.Forms.ProgressBar();
            this.syncCustomerCheckBox = new System.Windows.Forms.CheckBox();
            this.syncProductsCheckBox = new System.Windows.Forms.CheckBox();
            this.syncSalesTransCheckBox = new System.Windows.Forms.CheckBox();
            this.statusLabel = new System.Windows.Forms.Label();
            this.syncInventoryTransCheckBox = new System.Windows.Forms.CheckBox();
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.titleLabel = new System.Windows.Forms.Label();
            this.versionLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            this.logButton = new System.Windows.Forms.Button();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(353, 344);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(87, 28);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Close";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // syncButton
            // 
            this.syncButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.syncButton.Location = new System.Drawing.Point(260, 344);
            this.syncButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.syncButton.Name = "syncButton";
            this.syncButton.Size = new System.Drawing.Size(87, 28);
            this.syncButton.TabIndex = 5;
            this.syncButton.Text = "Sync";
            this.syncButton.UseVisualStyleBackColor = false;
            this.syncButton.Click += new System.EventHandler(this.syncButton_Click);
            // 
            // lblStoreInfo
            // 
            this.lblStoreInfo.AutoSize = true;
            this.lblStoreInfo.BackColor = System.Drawing.Color.Transparent;
            this.lblStoreInfo.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStoreInfo.ForeColor = System.Drawing.Color.White;
            this.lblStoreInfo.Location = new System.Drawing.Point(33, 22);
            this.lblStoreInfo.Name = "lblStoreInfo";
            this.lblStoreInfo.Size = new System.Drawing.Size(0, 14);
            this.lblStoreInfo.TabIndex = 0;
            // 
            // syncProgress
            // 
            this.syncProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.syncProgress.Location = new System.Drawing.Point(61, 276);
            this.syncProgress.Name = "syncProgress";
            this.syncProgress.Size = new System.Drawing.Size(372, 23);
            this.syncProgress.TabIndex = 4;
            // 
            // syncCustomerCheckBox
            // 
            this.syncCustomerCheckBox.AutoSize = true;
            this.syncCustomerCheckBox.Location = new System.Drawing.Point(61, 91);
            this.syncCustomerCheckBox.Name = "syncCustomerCheckBox";
            this.syncCustomerCheckBox.Size = new System.Drawing.Size(161, 20);
            this.syncCustomerCheckBox.TabIndex = 1;
            this.syncCustomerCheckBox.Text = "Synchronize Customers";
            this.syncCustomerCheckBox.UseVisualStyleBackColor = true;
            // 
            // syncProductsCheckBox
            // 
            this.syncProductsCheckBox.AutoSize = true;
            this.syncProductsCheckBox.Location = new System.Drawing.Point(61, 117);
            this.syncProductsCheckBox.Name = "syncProductsCheckBox";
            this.syncProductsCheckBox.Size = new System.Drawing.Size(149, 20);
            this.syncProductsCheckBox.TabIndex = 2;
            this.syncProductsCheckBox.Text = "Synchronize Products";
            this.syncProductsCheckBox.UseVisualStyleBackColor = true;
            // 
            // syncSalesTransCheckBox
            // 
            this.syncSalesTransCheckBox.AutoSize = true;
            this.syncSalesTransCheckBox.Checked = true;
            this.syncSalesTransCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.syncSalesTransCheckBox.Location = new System.Drawing.Point(61, 143);
            this.syncSalesTransCheckBox.Name = "syncSalesTransCheckBox";
            this.syncSalesTransCheckBox.Size = new System.Drawing.Size(208, 20);
            this.syncSalesTransCheckBox.TabIndex = 3;
            this.syncSalesTransCheckBox.Text = "Synchronize Sales Transactions";
            this.syncSalesTransCheckBox.UseVisualStyleBackColor = true;
            // 
            // statusLabel
            // 
            this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(58, 245);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(74, 16);
            this.statusLabel.TabIndex = 7;
            this.statusLabel.Text = "Status: Idle";
            // 
            // syncInventoryTransCheckBox
            // 
            this.syncInventoryTransCheckBox.AutoSize = true;
            this.syncInventoryTransCheckBox.Checked = true;
            this.syncInventoryTransCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.syncInventoryTransCheckBox.Location = new System.Drawing.Point(61, 169);
            this.syncInventoryTransCheckBox.Name = "syncInventoryTransCheckBox";
            this.syncInventoryTransCheckBox.Size = new System.Drawing.Size(230, 20);
            this.syncInventoryTransCheckBox.TabIndex = 8;
            this.syncInventoryTransCheckBox.Text = "Synchronize Inventory Transactions";
            this.syncInventoryTransCheckBox.UseVisualStyleBackColor = true;
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pnlHeader.BackgroundImage")));
            this.pnlHeader.Controls.Add(this.titleLabel);
            this.pnlHeader.Controls.Add(this.versionLabel);
            this.pnlHeader.Controls.Add(this.label3);
            this.pnlHeader.Controls.Add(this.PictureBox1);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(452, 54);
            this.pnlHeader.TabIndex = 10;
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.BackColor = System.Drawing.Color.Transparent;
            this.titleLabel.ForeColor = System.Drawing.Color.White;
            this.titleLabel.Location = new System.Drawing.Point(39, 20);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(154, 16);
            this.titleLabel.TabIndex = 12;
            this.titleLabel.Text = "Synchronize with Director";
            // 
            // versionLabel
            // 
            this.versionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.versionLabel.AutoSize = true;
            this.versionLabel.BackColor = System.Drawing.Color.Transparent;
            this.versionLabel.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.versionLabel.ForeColor = System.Drawing.Color.White;
            this.versionLabel.Location = new System.Drawing.Point(272, 40);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(34, 10);
            this.versionLabel.TabIndex = 11;
            this.versionLabel.Text = "Version";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Location = new System.Drawing.Point(33, 22);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0, 14);
            this.label3.TabIndex = 0;
            // 
            // PictureBox1
            // 
            this.PictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("PictureBox1.Image")));
            this.PictureBox1.Location = new System.Drawing.Point(301, 0);
            this.PictureBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(151, 53);
            this.PictureBox1.TabIndex = 10;
            this.PictureBox1.TabStop = false;
            // 
            // logButton
            // 
            this.logButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.logButton.Location = new System.Drawing.Point(167, 344);
            this.logButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.logButton.Name = "logButton";
            this.logButton.Size = new System.Drawing.Size(87, 28);
            this.logButton.TabIndex = 11;
            this.logButton.Text = "View Log";
            this.logButton.UseVisualStyleBackColor = false;
            this.logButton.Click += new System.EventHandler(this.logButton_Click);
            // 
            // SyncForm
            // 
            this.AcceptButton = this.syncButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(452, 385);
            this.ControlBox = false;
            this.Controls.Add(this.logButton);
            this.Controls.Add(this.syncInventoryTransCheckBox);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.syncSalesTransCheckBox);
            this.Controls.Add(this.syncProductsCheckBox);
            this.Controls.Add(this.syncCustomerCheckBox);
            this.Controls.Add(this.syncProgress);
            this.Controls.Add(this.syncButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.pnlHeader);
            this.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "SyncForm";
            this.Text = "Veltrix QuickLink™ for QuickBooks POS";
            this.Load += new System.EventHandler(this.SyncForm_Load);
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        internal Label lblStoreInfo;
        private Button cancelButton;
        private Button syncButton;
        private ProgressBar syncProgress;
        private CheckBox syncCustomerCheckBox;
        private CheckBox syncProductsCheckBox;
        private CheckBox syncSalesTransCheckBox;
        internal Panel pnlHeader;
        private Label titleLabel;
        internal Label versionLabel;
        internal Label label3;
        internal PictureBox PictureBox1;
        private Label statusLabel;
        private CheckBox syncInventoryTransCheckBox;
        private Button logButton;
        #region Progress
        
        /// <summary>
        /// Running totals across all passes of one run. syncButton_Click resets them to zero, each
        /// pass adds its own counts at its end, including after an exception, and the completion
        /// status shows them.
        /// </summary>
        private int Processed { get; set; }
        private int Updated { get; set; }
        private int Errors { get; set; }
        #endregion

        /// <summary>
        /// The service is only stored here; the mappers and the sync service proxy are created
        /// lazily, so nothing contacts either side until a sync starts.
        /// </summary>
        public SyncForm(IRequestProcessor service)
        {
            this.InitializeComponent();
            _posService = service;
        }

        /// <summary>
        /// Lazy-create pattern shared by all the mapper properties: the first get builds the mapper
        /// over _posService and later gets return the cached one.
        /// </summary>
        protected CustomerMapper CustomerMapper
        {
            get
            {
                if (_customerMapper == null)
                {
                    _customerMapper = new CustomerMapper(_posService);
                }
                return _customerMapper;
            }
        }
        protected ProductMapper ProductMapper
        {
            get
            {
                if (_productMapper == null)
                {
                    _productMapper = new ProductMapper(_posService);
                }
                return _productMapper;
            }
        }
        protected SalesTransMapper SalesTransMapper
        {
            get
            {
                if (_salesTransMapper == null)
                {
                    _salesTransMapper = new SalesTransMapper(_posService);
                }
                return _salesTransMapper;
            }
        }
        protected InvTransMapper InvTransMapper
        {
            get
            {
                if (_invTransMapper == null)
                {
                    _invTransMapper = new InvTransMapper(_posService);
                }
                return _invTransMapper;
            }
        }
        /// <summary>
        /// Supplies the POS store number and store code that identify this store on both sides;
        /// GetStore, the sales pass and the inventory passes read them through it.
        /// </summary>
        protected StoreMapper StoreMapper
        {
            get
            {
                if (_storeMapper == null)
                {
                    _storeMapper = new StoreMapper(_posService);
                }
                return _storeMapper;
            }
        }

        /// <summary>
        /// Builds the web service proxy on first use from the current ConnectorSettings: the
        /// built-in endpoint is used unless UseDefaultUrl is false, in which case the custom base
        /// URL gets the service path appended. The device key and password from the same settings
        /// are handed to GetService.
        /// </summary>
        protected DataSyncWse SyncService
        {
            get
            {
                if (_syncService == null)
                {
                    string url = "http://ws.veltrix.example/1.4/DataSync.asmx";
                    if (!ConnectorSettings.Current.UseDefaultUrl)
                    {
                        // The path is concatenated to CustomUrl as it stands, with no trimming or
                        // separator handling.
                        url = ConnectorSettings.Current.CustomUrl + "/1.4/DataSync.asmx";
                    }
                    // Timeout value handed unchanged to GetService for the proxy.
                    int timeOut = 60000;

                    _syncService = DataSyncService.GetService(url, timeOut, ConnectorSettings.Current.DeviceKey, ConnectorSettings.Current.DevicePassword);
                }

                return _syncService;
            }
        }

        /// <summary>
        /// Sync button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void syncButton_Click(object sender, EventArgs e)
        {
            // A fresh log per run, so View Log shows only the most recent run's messages.
            _log = new TraceLog();

            // The button states change before the long work starts so that cancelButton_Click acts
            // as Cancel during the run; because the passes call Application.DoEvents, that click
            // can be handled while this method is still on the stack.
            _processing = true;
            _cancelled = false;
            this.syncButton.Enabled = false;
            this.cancelButton.Text = "Cancel";

            // Totals are cleared here so the completion status reflects this run only.
            Processed = 0;
            Updated = 0;
            Errors = 0;

            try
            {
                // No pass runs unless registration succeeds; on failure the status label keeps its
                // previous text and the reasons are found only in the log.
                if (RegisterConnector())
                {
                    // The passes run in this fixed order. Each checks _cancelled on entry, so
                    // after a cancel the remaining passes return at once without contacting either
                    // side.
                    if (syncCustomerCheckBox.Checked)
                    {
                        SyncCustomers();
                    }
                    if (syncProductsCheckBox.Checked)
                    {
                        SyncProducts();
                    }
                    if (syncSalesTransCheckBox.Checked)
                    {
                        SyncSalesTransactions();
                    }
                    if (syncInventoryTransCheckBox.Checked)
                    {
                        SyncInventoryTransactions();
                    }

                    // Reached after a cancel or after passes with errors as well, so Complete here
                    // means the run finished, not that every record succeeded; the counts show the
                    // rest.
                    this.statusLabel.Text = string.Format("Status: Complete (Processed: {0}, Updated: {1}, Errors: {2})", Processed, Updated, Errors);
                    // The timestamp is format argument {3}, placed after the three counts to match
                    // the order of the arguments.
                    _log.TraceMessage(TraceLevel.Status, "Sync Complete at {3} (Processed: {0}, Updated: {1}, Errors: {2})", Processed, Updated, Errors, DateTime.Now);
                }
            }
            finally
            {
                // Restored after completion, cancel or an exception so the form can run again or
                // be closed.
                _processing = false;
                this.cancelButton.Text = "Close";
                this.syncButton.Enabled = true;
            }
        }

        /// <summary>
        /// Register the connector with the sync service
        /// </summary>
        private bool RegisterConnector()
        {
            // The assembly version and the first address resolved for this host are reported to
            // the service along with the machine name and the current UTC time.
            string version = this.GetType().Assembly.GetName().Version.ToString();
            string ip = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();

            DateTime srvcStartDateTime;
            string newAccessKey;
            ProblemReport[] registrationProblemReports;

            // The stored access key is offered first; the service may hand back a replacement key
            // in newAccessKey.
            RegisterStatus returnStatus = SyncService.RegisterConnector(
                QBConnectorSettings.Current.AccessKey,
                System.Environment.MachineName,
                version,
                ip,
                DateTime.UtcNow,
                out srvcStartDateTime,
                out newAccessKey,
                out registrationProblemReports);

            // On a rejected key the problem reports are logged and registration is tried once more
            // with an empty key; the second result replaces the first and no further retry
            // follows.
            if (returnStatus == RegisterStatus.InvalidConnectorKey)
            {
                // try with no key - for 1.9 release upgrade - if manually deleted.
                _log.TraceMessage(TraceLevel.Warning, "Access key was rejected - will retry blank key.");
                foreach (var rpt in registrationProblemReports)
                {
                    _log.TraceMessage(TraceLevel.Warning, 2, "Problem {0}: {1}", rpt.Number, rpt.Message);
                }
                returnStatus = SyncService.RegisterConnector(
                    "",
                    System.Environment.MachineName,
                    version,
                    ip,
                    DateTime.UtcNow,
                    out srvcStartDateTime,
                    out newAccessKey,
                    out registrationProblemReports);
            }

            // A returned key that is non-empty and differs from the stored one is persisted at
            // once, so the next run registers with it; an empty returned key leaves the stored key
            // alone.
            if (returnStatus == RegisterStatus.Success)
            {
                if (!string.IsNullOrEmpty(newAccessKey) && newAccessKey != QBConnectorSettings.Current.AccessKey)
                {
                    QBConnectorSettings.Current.AccessKey = newAccessKey;
                    QBConnectorSettings.Current.Save();
                }
                return true;
            }
            // Lockout and service-busy outcomes are logged as warnings without the problem
            // details; any other non-success status logs each problem report as an error.
            if (returnStatus == RegisterStatus.ConnectorLockedOut)
            {
                _log.TraceMessage(TraceLevel.Warning, "Connector is locked out.  Check configuration and unlock the store connector if necessary.");
            }
            else if (returnStatus == RegisterStatus.ServiceNotReady)
            {
                _log.TraceMessage(TraceLevel.Warning, "Veltrix is currently busy, retry synchronization later.");
            }
            else
            {
                _log.TraceMessage(TraceLevel.Error, "Unable to registering connector:");
                foreach (var rpt in registrationProblemReports)
                {
                    _log.TraceMessage(TraceLevel.Error, 2, "Problem {0}: {1}", rpt.Number, rpt.Message);
                }
            }
            // False makes syncButton_Click skip every pass.
            return false;

        }

        /// <summary>
        /// Imports POS sales receipts modified after the profile's LastImportDate into the sync
        /// service, one transaction per receipt. A receipt is submitted only if it is in Normal
        /// state, has a TxnID, belongs to this POS store, has a known register device and is not
        /// already on the service.
        /// </summary>
        private void SyncSalesTransactions()
        {
            if (_cancelled)
            {
                return;
            }

            statusLabel.Text = "Status: Synchronizing transactions...";
            _log.TraceMessage(TraceLevel.Status, "Sales Transaction synchronization - starting.");

            syncProgress.Value = 0;
            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();

            // A null profile means the entity is not configured for this store; the pass shows a
            // message box and returns before touching the POS, adding nothing to the totals.
            SyncProfile profile = SyncService.GetEntitySyncProfile(SyncEntityName.SalesTransaction);
            if (profile == null)
            {
                MessageBox.Show("Sales transaction synchronization is not enabled in Veltrix for this store.");
                _log.TraceMessage(TraceLevel.Warning, "Sales transaction synchronization is not enabled in Veltrix for this store.");
                return;
            }

            // Direction is a flag set; the import bit must be present for this pass to run.
            if ((profile.Direction & SyncEntityDirection.Import) != SyncEntityDirection.Import)
            {
                MessageBox.Show("SalesTransaction import is not enabled in Veltrix for this store.");
                _log.TraceMessage(TraceLevel.Warning, "SalesTransaction import is not enabled in Veltrix for this store.");
                return;
            }

            // May not want to start too far back at start.
            if (profile.LastImportDate == new DateTime(2000, 1, 1))
            {
                // Only the default start date is replaced, moving the start to January 1 of the
                // previous year; for a run in year Y the query starts at the beginning of Y-1. The
                // change is made on the local profile object, and it reaches the service only if
                // the pass ends by saving lastSyncDate, which starts from this value.
                profile.LastImportDate = new DateTime(DateTime.Today.Year - 1, 1, 1);
            }

            // lastSyncDate starts at the query start and only moves forward, to the latest UTC
            // time of a receipt that was submitted or found already present; it is saved only at
            // the end of an error-free, uncancelled pass.
            DateTime lastSyncDate = profile.LastImportDate;
            _log.TraceMessage(TraceLevel.Detail, "Syncing sales transactions from {0}", profile.LastImportDate);

            // Per-pass cache from register number to device id, filled by GetDeviceId; lookups
            // that return 0 are not cached, so they are retried for each receipt from that
            // register.
            Dictionary<string, int> registerDevices = new Dictionary<string, int>();

            try
            {
                // A null iterator key makes GetQueryRequest start a new iterator; after the first
                // page it holds the POS iteratorID so later requests continue the same result set.
                string iteratorKey = null;
                int count = 0;
                do
                {
                    // Every page repeats the same LastImportDate filter; it is the iterator, not
                    // the date, that moves through the results.
                    string response = _posService.ProcessRequest(GetQueryRequest("SalesReceiptQueryRq", null, iteratorKey, profile.LastImportDate));
                    XElement responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);

                    // The element lookups expect this response shape; a missing element raises an
                    // exception that the catch below logs and counts as one error.
                    var requestElement = responseXml.Element("QBPOSXMLMsgsRs").Element("SalesReceiptQueryRs");
                    // Any non-zero status ends paging. The log treats it as nothing found, and the
                    // pass still goes on to save lastSyncDate if no errors were counted.
                    if (requestElement.Attribute("statusCode").Value != "0")
                    {
                        _log.TraceMessage(TraceLevel.Verbose, "Found no sales transactions in this timeframe. No sales transactions submitted.");
                        _log.TraceMessage(TraceLevel.Debug, "Status Code = {0}", requestElement.Attribute("statusCode").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Severity = {0}", requestElement.Attribute("statusSeverity").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Message = {0}", requestElement.Attribute("statusMessage").Value);
                        break;
                    }

                    // count is the number of records still waiting after this page; the do-while
                    // repeats while it is above zero.
                    count = int.Parse(requestElement.Attribute("iteratorRemainingCount").Value);
                    if (iteratorKey == null)
                    {
                        // The progress maximum is set from the first page only, as the records
                        // returned plus the records remaining. Example: a first page of 100 with
                        // 250 remaining gives a maximum of 350.
                        syncProgress.Maximum = count + int.Parse(requestElement.Attribute("retCount").Value);
                    }

                    // The iterator id from each response is sent with the next request.
                    iteratorKey = requestElement.Attribute("iteratorID").Value;

                    var items = requestElement.Elements("SalesReceiptRet");

                    foreach (var item in items)
                    {
                        // A cancel stops the current page, and the loop condition then ends paging
                        // as well.
                        if (_cancelled)
                        {
                            break;
                        }
                        // processCnt counts every receipt seen, including those skipped below, so
                        // Processed can exceed Updated plus Errors.
                        ++processCnt;
                        syncProgress.Increment(1);
                        Application.DoEvents();

                        // Check state - skip ended and deleted.
                        if (item.GetQBString("TxnState") != "Normal")
                        {
                            continue;
                        }
                        var txnId = item.GetQBString("TxnID");
                        if (txnId == null)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Transaction ID was not found, skipping receipt.");
                            continue;
                        }
                        // The receipt number serves only in log messages; the transaction id
                        // stands in for it when it is missing.
                        var receiptNumber = item.GetQBString("SalesReceiptNumber");
                        if (receiptNumber == null)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Sales Receipt Number was not found - using transaction id {0}.", txnId);
                            receiptNumber = txnId;
                        }
                        var storeNumber = item.GetQBInt32("StoreNumber");
                        // Receipts from other POS store numbers are skipped with a warning and are
                        // not counted as errors, so they do not block the checkpoint.
                        if (storeNumber != StoreMapper.QBStoreNumber)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Unable to get QBPOS store information for QBPOS store number {0}, sales receipt {1} will be skipped.",
                                storeNumber, receiptNumber);
                            continue;
                        }
                        // GetStore caches a found store, so after the first success this is no
                        // service call; a null result is not cached and is looked up again for the
                        // next receipt.
                        var store = GetStore();
                        if (store == null)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Unable to get Veltrix store information for store code {0}, sales receipt {1} will be skipped.",
                                StoreMapper.QBStoreCode, receiptNumber);
                            continue;
                        }

                        var registerNumber = item.GetQBString("Workstation");
                        var deviceId = GetDeviceId(registerDevices, registerNumber);
                        // Zero means the service has no device for this register; such receipts
                        // are skipped, are not counted as errors and do not advance lastSyncDate.
                        if (deviceId == 0)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Unable to get Veltrix device for register number {0} at store {1}, sales receipt {2} will be skipped.",
                                registerNumber, StoreMapper.QBStoreCode, receiptNumber);
                            continue;
                        }
                        // Returns take their time primarily from TimeModified and other receipts
                        // from TimeCreated, with the other field as fallback. If both are missing
                        // the receipt is still submitted but cannot move lastSyncDate.
                        var isReturn = item.GetQBString("SalesReceiptType") == "Return";
                        var timePrime = (isReturn ? "TimeModified" : "TimeCreated");
                        var timeBackup = (isReturn ? "TimeCreated" : "TimeModified");


                        var dateTime = item.GetQBTime(timePrime);

                        if (dateTime == null)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Sales Receipt {0} has an invalid primary time of {1}.",
                                receiptNumber, item.GetQBString(timePrime) ?? "<null>");
                            dateTime = item.GetQBTime(timeBackup);
                            if (dateTime == null)
                            {
                                _log.TraceMessage(TraceLevel.Warning, "Sales Receipt {0} has an invalid backup time of {1}.",
                                    receiptNumber, item.GetQBString(timeBackup) ?? "<null>");
                            }
                        } 

                        // The business key joins the service store id and the POS TxnID with a
                        // dot, e.g. store 12 and TxnID ABC-1 give 12.ABC-1; the lookup below uses
                        // it to recognise a receipt submitted in an earlier run.
                        var businessKey = store.Id + "." + txnId;

                        var transId = SyncService.TransactionIdFromBusinessKey(businessKey);
                        // A non-zero id means the receipt is already on the service; it is not
                        // resubmitted but still moves lastSyncDate forward.
                        if (transId != 0)
                        {
                            // Already processed, just adjust start date if necessary
                            if (dateTime != null && lastSyncDate < dateTime.Value.ToUniversalTime())
                            {
                                lastSyncDate = dateTime.Value.ToUniversalTime();
                            }
                            continue;
                        }

                        // The mapper builds the service transaction from the receipt XML, with the
                        // store id, device id and business key attached.
                        var trans = SalesTransMapper.LoadQBTransaction(store.Id, deviceId, businessKey, item);

                        ProblemReport[] reports;
                        // A null result signals failure, and reports then hold the reasons. A
                        // failed receipt counts as an error, and any error stops the pass from
                        // saving lastSyncDate, so the same window is queried again on the next
                        // run.
                        var returnTrans = SyncService.SubmitTransaction(trans, false, true, true,  out reports);
                        if (returnTrans == null)
                        {
                            _log.TraceMessage(TraceLevel.Error, "Error (Sales Transaction): Unable to submit sales receipt {0}", receiptNumber);
                            foreach (var rpt in reports)
                            {
                                _log.TraceMessage(TraceLevel.Error, 2, "Problem: {0} ({1})", rpt.Message, rpt.Code);
                            }
                            errorCnt++;
                            continue;
                        }
                        ++updateCnt;

                        // Adjust starting date if successful
                        if (dateTime != null && lastSyncDate < dateTime.Value.ToUniversalTime())
                        {
                            lastSyncDate = dateTime.Value.ToUniversalTime();
                        }
                    } // Sales receipts elements

                } while (count > 0 && !_cancelled);
                _log.TraceMessage(TraceLevel.Status, "Sales transaction sync {3}: Processed: {0}, Updates: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                // Fills the progress bar in case skipped records, an early break or a cancel left
                // it short.
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);

                // The checkpoint is saved only when each receipt either succeeded or was skipped
                // without an error, which keeps failed receipts inside the next run's query
                // window. lastSyncDate goes in the last date position, as in the other import
                // passes.
                if (errorCnt == 0 && !_cancelled)
                {
                    SyncService.SetEntitySyncStatus(SyncEntityName.SalesTransaction, null, null, lastSyncDate);
                }
            }
            catch (Exception e)
            {
                // Any exception, such as an XML parse or service failure, ends the whole pass,
                // counts one error and skips the checkpoint.
                _log.TraceMessage(TraceLevel.Error, "Sales transaction sync exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            // Totals are added after the try, so work done before an exception is still reported.
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }

 

        private void SyncForm_Load(object sender, EventArgs e)
        {
            // Shows the executing assembly version in the header label.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            versionLabel.Text = "Version: " + version;
        }

        /// <summary>
        /// Imports POS customers modified after LastImportDate. Each customer is matched on the
        /// service first by its POS ListID as external id, then by its CustomerID as business key.
        /// Unless the profile is Master, a match is only linked or skipped, and only unmatched
        /// customers are saved; with a Master profile every customer is saved, carrying any matched
        /// id.
        /// </summary>
        private void SyncCustomers()
        {
            if (_cancelled)
            {
                return;
            }
            statusLabel.Text = "Status: Synchronizing customers...";
            _log.TraceMessage(TraceLevel.Status, "Synchronizing customer - starting.");

            syncProgress.Value = 0;
            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();
            // Unlike the sales pass, the profile checks sit inside the try, so a failure while
            // fetching the profile is logged and counted as an error.
            try
            {
                string iteratorKey = null;
                int count = 0;

                SyncProfile profile = SyncService.GetEntitySyncProfile(SyncEntityName.Customer);
                if (profile == null)
                {
                    MessageBox.Show("Customer synchronization is not enabled in Veltrix for this store.");
                    _log.TraceMessage(TraceLevel.Warning, "Customer synchronization is not enabled in Veltrix for this store.");
                    return;
                }

                if ((profile.Direction & SyncEntityDirection.Import) != SyncEntityDirection.Import)
                {
                    MessageBox.Show("Customer import is not enabled in Veltrix for this store.");
                    _log.TraceMessage(TraceLevel.Warning, "Customer import is not enabled in Veltrix for this store.");
                    return;
                }

                var lastSyncDate = profile.LastImportDate;
                _log.TraceMessage(TraceLevel.Detail, "Syncing customers from {0}", profile.LastImportDate);
                do
                {
                    string response = _posService.ProcessRequest(GetQueryRequest("CustomerQueryRq", null, iteratorKey, profile.LastImportDate));
                    XElement responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);

                    var requestElement = responseXml.Element("QBPOSXMLMsgsRs").Element("CustomerQueryRs");
                    if (requestElement.Attribute("statusCode").Value != "0")
                    {
                        _log.TraceMessage(TraceLevel.Verbose, "Found no customer changes in this timeframe. No customers will be added to Veltrix.");
                        _log.TraceMessage(TraceLevel.Debug, "Status Code = {0}", requestElement.Attribute("statusCode").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Severity = {0}", requestElement.Attribute("statusSeverity").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Message = {0}", requestElement.Attribute("statusMessage").Value);
                        break;
                    }

                    count = int.Parse(requestElement.Attribute("iteratorRemainingCount").Value);
                    if (iteratorKey == null)
                    {
                        syncProgress.Maximum = count + int.Parse(requestElement.Attribute("retCount").Value);
                    }

                    iteratorKey = requestElement.Attribute("iteratorID").Value;

                    var items = requestElement.Elements("CustomerRet");

                    foreach (var item in items)
                    {
                        if (_cancelled)
                        {
                            break;
                        }
                        ++processCnt;
                        syncProgress.Increment(1);
                        Application.DoEvents();

                        var dateTime = item.GetQBTime("TimeModified");
                        // TimeModified is converted to UTC before it is compared with
                        // lastSyncDate.
                        var timeModified = dateTime.Value.ToUniversalTime();

                        // Check if qb customer exists given list id - if no match, then check account number...
                        int bCustomerId = SyncService.CustomerIdFromExternalId(item.GetQBString("ListID"));
                        // A ListID match on a non-Master profile means the customer is already
                        // linked; it is skipped but still advances lastSyncDate.
                        if (bCustomerId != 0 && profile.Master != SyncMaster.Master)
                        {
                            if (lastSyncDate < timeModified)
                            {
                                lastSyncDate = timeModified;
                            }
                            continue;
                        }
                        // see if it matches by account number...
                        if (bCustomerId == 0)
                        {
                            // Fallback match by the POS CustomerID element as business key, run
                            // only when the ListID lookup found nothing.
                            bCustomerId = SyncService.CustomerIdFromBusinessKey(item.Element("CustomerID").Value);
                        }
                        // On a non-Master profile only a fallback match can reach this branch,
                        // since a ListID match has already been skipped above; storing the ListID
                        // lets the next run match on the first lookup.
                        if (bCustomerId != 0 && profile.Master != SyncMaster.Master)
                        {
                            // Found, matched, add external id and move on.
                            SyncService.SetCustomerExternalId(bCustomerId, item.GetQBString("ListID"));
                            if (lastSyncDate < timeModified)
                            {
                                lastSyncDate = timeModified;
                            }
                            continue;
                        }
                        var newCustomer = CustomerMapper.LoadQBCustomer(item);
                        // Id carries the matched service id, or 0 when neither lookup matched.
                        newCustomer.Id = bCustomerId;

                        ProblemReport[] reports;
                        // On failure reports holds the reasons; the customer counts as an error,
                        // does not advance lastSyncDate and blocks the checkpoint.
                        var submittedCustomer = SyncService.SaveCustomer(newCustomer, true, true, 0, out reports);
                        if (submittedCustomer == null)
                        {
                            _log.TraceMessage(TraceLevel.Error, "Unable to submit customer {0}", newCustomer.AccountNumber);
                            foreach (var rpt in reports)
                            {
                                _log.TraceMessage(TraceLevel.Error, "Problem: {0} ({1})", rpt.Message, rpt.Code);
                            }
                            errorCnt++;
                            continue;
                        }

                        if (lastSyncDate < timeModified)
                        {
                            lastSyncDate = timeModified;
                        }

                        ++updateCnt;
                    }
                } while (count > 0 && !_cancelled);
                _log.TraceMessage(TraceLevel.Status, "Customer sync {3}: Processed: {0}, Updates: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);
                // The checkpoint is saved only after an error-free, uncancelled pass, as in the
                // sales pass.
                if (errorCnt == 0 && !_cancelled)
                {
                    SyncService.SetEntitySyncStatus(SyncEntityName.Customer, null, null, lastSyncDate);
                }
            }
            catch (Exception e)
            {
                _log.TraceMessage(TraceLevel.Error, "Customer sync exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }

        /// <summary>
        /// Synchronize products
        /// </summary>
        private void SyncProducts()
        {
            if (_cancelled)
            {
                return;
            }

            // Runs up to three sub-passes with one profile: with the import bit, POS changes and
            // then POS deletions go to the service; with the export bit, service changes are
            // written into the POS. A profile with both bits runs all three, imports first.
            SyncProfile profile = SyncService.GetEntitySyncProfile(SyncEntityName.Product);
            if (profile == null)
            {
                MessageBox.Show("Product synchronization is not enabled in Veltrix for this store.");
                _log.TraceMessage(TraceLevel.Warning, "Product synchronization is not enabled in Veltrix for this store.");
                return;
            }

            if ((profile.Direction & SyncEntityDirection.Import) == SyncEntityDirection.Import)
            {
                SyncProductsToDirector(profile);
                SyncProductDeletesToDirector(profile);
            }

            if ((profile.Direction & SyncEntityDirection.Export) == SyncEntityDirection.Export)
            {
                SyncProductsFromDirector(profile);
            }
        }

        /// <summary>
        /// Synchronizes the products to the Veltrix Director.
        /// </summary>
        private void SyncProductsToDirector(SyncProfile profile)
        {
            if (_cancelled)
            {
                return;
            }
            statusLabel.Text = "Status: Synchronizing products to Veltrix Director...";
            syncProgress.Value = 0;
            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();
            try
            {
                string iteratorKey = null;
                int count = 0;
                // lastSyncDate follows the same forward-only rule as in the customer pass.
                var lastSyncDate = profile.LastImportDate;
                _log.TraceMessage(TraceLevel.Detail, "Syncing product changes from {0}", profile.LastImportDate);
                do
                {
                    // Request/Response Start
                    string response = _posService.ProcessRequest(GetQueryRequest("ItemInventoryQueryRq", new List<string>() { "0" }, iteratorKey, profile.LastImportDate));
                    // The request above adds a single OwnerID element with the value 0 to the item
                    // query, while the other queries in this form pass no owners.
                    XElement responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);

                    var requestElement = responseXml.Element("QBPOSXMLMsgsRs").Element("ItemInventoryQueryRs");
                    if (requestElement.Attribute("statusCode").Value != "0")
                    {
                        _log.TraceMessage(TraceLevel.Verbose, "Found no product changes in this timeframe. No products will be added.");
                        _log.TraceMessage(TraceLevel.Debug, "Status Code = {0}", requestElement.Attribute("statusCode").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Severity = {0}", requestElement.Attribute("statusSeverity").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Message = {0}", requestElement.Attribute("statusMessage").Value);
                        break;
                    }

                    count = int.Parse(requestElement.Attribute("iteratorRemainingCount").Value);
                    if (iteratorKey == null)
                    {
                        syncProgress.Maximum = count + int.Parse(requestElement.Attribute("retCount").Value);
                    }
                    // request/Response End

                    iteratorKey = requestElement.Attribute("iteratorID").Value;

                    var items = requestElement.Elements("ItemInventoryRet");
                    foreach (var item in items)
                    {
                        if (_cancelled)
                        {
                            break;
                        }
                        ++processCnt;
                        syncProgress.Increment(1);
                        Application.DoEvents();
                        // The ALU is used as the product id unless it is empty or
                        // IsLookupCodeAllDigits accepts it; then ItemNumber is used instead, with
                        // a warning logged in the second case.
                        string productId = item.GetQBString("ALU");
                        if (!string.IsNullOrEmpty(productId))
                        {
                            if (ProductMapper.IsLookupCodeAllDigits(productId))
                            {
                                var qbPosItemNumber = item.GetQBString("ItemNumber");
                                _log.TraceMessage(TraceLevel.Warning, "Product {0} has an all numeric ALU, using Item Number {1} as the Lookup Code.", productId, qbPosItemNumber);
                                productId = qbPosItemNumber;
                            }
                        }
                        else
                        {
                            productId = item.GetQBString("ItemNumber");
                        }
                      
                        var dateTime = item.GetQBTime("TimeModified");

                        var timeModified = dateTime.Value.ToUniversalTime();

                        // Matching mirrors the customer pass: the ListID as external id first,
                        // then the product id as business key.
                        int bProdId = SyncService.ProductIdFromExternalId(item.GetQBString("ListID"));
                        if (bProdId != 0)
                        {
                            // If master, still load below - otherwise skip over
                            if (profile.Master != SyncMaster.Master)
                            {
                                if (lastSyncDate < timeModified)
                                {
                                    lastSyncDate = timeModified;
                                }
                                continue;
                            }
                        }
                        else
                        {
                            // If not found, try a product id match - if the master is qb pos - we may need to add product id value
                            bProdId = SyncService.ProductIdFromBusinessKey(productId);
                            // A business-key match on a non-Master profile is linked by storing
                            // the ListID and then skipped; on a Master profile it falls through
                            // and is saved over the matched id.
                            if (bProdId != 0 && profile.Master != SyncMaster.Master)
                            {
                                // found match for this product.
                                SyncService.SetProductExternalId(bProdId, item.GetQBString("ListID"));
                                if (lastSyncDate < timeModified)
                                {
                                    lastSyncDate = timeModified;
                                }
                                continue;
                            }
                        }
                        // LoadQBProduct receives the profile as well as the item XML; the matched
                        // id, or 0, is set afterwards.
                        var newProduct = ProductMapper.LoadQBProduct(profile, item);
                        newProduct.Id = bProdId;

                        ProblemReport[] reports;
                        // Failure handling follows the customer pass: a failed save counts an
                        // error, does not advance lastSyncDate and blocks the checkpoint.
                        var submittedProduct = SyncService.SaveProduct(newProduct, true, true, out reports);
                        if (submittedProduct == null)
                        {
                            _log.TraceMessage(TraceLevel.Error, "Unable to submit product {0}", newProduct.LookupCode);
                            foreach (var rpt in reports)
                            {
                                _log.TraceMessage(TraceLevel.Error, 2, "Problem: {0} ({1})", rpt.Message, rpt.Code);
                            }
                            errorCnt++;
                            continue;
                        }

                        if (lastSyncDate < timeModified)
                        {
                            lastSyncDate = timeModified;
                        }
                        ++updateCnt;
                    }
                } while (count > 0 && !_cancelled);
                _log.TraceMessage(TraceLevel.Status, "Product sync to director {3}: Processed: {0}, Updates: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);
                if (errorCnt == 0 && !_cancelled)
                {
                    SyncService.SetEntitySyncStatus(SyncEntityName.Product, null, null, lastSyncDate);
                }
            }
            catch (Exception e)
            {
                _log.TraceMessage(TraceLevel.Error, "Product sync to director exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }

        /// <summary>
        /// Synchronizes the product deletions to the Veltrix Director.
        /// </summary>
        private void SyncProductDeletesToDirector(SyncProfile profile)
        {
            if (_cancelled)
            {
                return;
            }

            statusLabel.Text = "Status: Synchronizing deleted products to Veltrix Director...";
            syncProgress.Value = 0;
            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();
            try
            {
                // Sends one ListDeletedQuery for inventory items deleted since LastImportDate;
                // this request has no iterator, so a single response is processed.
                _log.TraceMessage(TraceLevel.Detail, "Syncing product deletes from {0}", profile.LastImportDate);
                string response = _posService.ProcessRequest(GetDeletedQueryRequest("ItemInventory", profile.LastImportDate));
                XElement responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);

                var requestElement = responseXml.Element("QBPOSXMLMsgsRs").Element("ListDeletedQueryRs");
                if (requestElement.Attribute("statusCode").Value != "0")
                {
                    // Status code 1 is logged as a finished pass with zero counts; any other
                    // non-zero code is logged as an error but is not added to Errors.
                    if (requestElement.Attribute("statusCode").Value == "1")
                    {
                        _log.TraceMessage(TraceLevel.Status, "Product deletes to director complete: Processed: 0, Deletes: 0, Errors: 0");
                    }
                    else
                    {
                        _log.TraceMessage(TraceLevel.Error, "Unable to get deleted products.");
                    }
                    return;
                }

                // The progress maximum comes from retCount of the single response.
                syncProgress.Maximum = int.Parse(requestElement.Attribute("retCount").Value);
                var items = requestElement.Elements("ListDeletedRet");
                foreach (var item in items)
                {
                    if (_cancelled)
                    {
                        break;
                    }
                    ++processCnt;
                    syncProgress.Increment(1);
                    Application.DoEvents();

                    // A deleted POS item is removed from the service only when it is linked by
                    // ListID and the profile is Master; otherwise it is counted as processed and
                    // nothing else happens.
                    int bProdId = SyncService.ProductIdFromExternalId(item.GetQBString("ListID"));
                    if (bProdId != 0)
                    {
                        // Deleting from Director... so if not master, not allowed

                        if (profile.Master == SyncMaster.Master)
                        {
                            SyncService.DeleteProduct(bProdId);
                            updateCnt++;
                        }
                    }
                }
                // This pass saves no checkpoint of its own; its date window comes from the profile
                // object fetched in SyncProducts, which the preceding save does not alter.
                _log.TraceMessage(TraceLevel.Status, "Product deletes to director {3}: Processed: {0}, Deletes: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);
            }
            catch (Exception e)
            {
                _log.TraceMessage(TraceLevel.Error, "Product deletes to director exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }

        /// <summary>
        /// Synchronizes the products from the Veltrix Director.
        /// </summary>
        private void SyncProductsFromDirector(SyncProfile profile)
        {
            if (_cancelled)
            {
                return;
            }
            statusLabel.Text = "Status: Synchronizing products from Veltrix Director...";
            syncProgress.Value = 0;
            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();
  
            try
            {
                // Pulls product change notices since LastExportDate and loads each product with
                // pricing. A product with an external id updates its POS item only when the
                // profile is Slave. A product without one is looked up in the POS by lookup code:
                // a found item is updated unless the profile is Slave, a missing item is added,
                // and any resulting POS id is stored as the external id and counted as an update,
                // even when the item itself was left unchanged.
                var changes = SyncService.GetProductChangeList(ChangeType.ProductChange, profile.LastExportDate);
                // Progress is sized to the whole change list, which comes back in one call.
                syncProgress.Maximum = changes.Length;
                var lastSyncDate = profile.LastExportDate;
                foreach (var change in changes)
                {
                    if (_cancelled)
                    {
                        break;
                    }
                    ++processCnt;
                    syncProgress.Increment(1);
                    Application.DoEvents();
                    var product = SyncService.LoadProduct(change.Id, ProductEntities.Pricing);

                    // A change whose product does not load is counted as processed and does not
                    // move lastSyncDate.
                    if (product != null)
                    {
                        if (!String.IsNullOrEmpty(product.ExternalId))
                        {
                            // If slave, update product.
                            if (profile.Master == SyncMaster.Slave)
                            {
                                // Lookup codes are validated before any POS write; an invalid code
                                // counts as an error and blocks the checkpoint.
                                if (!IsLookupCodeValid(product.LookupCode))
                                {
                                    errorCnt++;
                                    continue;
                                }

                                // UpdateQBProduct reports success as a bool and is given the log
                                // for its own messages.
                                if (!ProductMapper.UpdateQBProduct(profile, product.ExternalId, product, _log))
                                {
                                    errorCnt++;
                                    continue;
                                }
                                ++updateCnt;
                            }
                        }
                        else
                        {
                            var productId = ProductMapper.FindQBProductId(product.LookupCode); 
                            if (productId != null)
                            {
                                // If not slave, update product.
                                if (profile.Master != SyncMaster.Slave)
                                {
                                    if (!IsLookupCodeValid(product.LookupCode))
                                    {
                                        errorCnt++;
                                        continue;
                                    }
                                    if (!ProductMapper.UpdateQBProduct(profile, productId, product, _log))
                                    {
                                        errorCnt++;
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // Adding, too.
                                if (!IsLookupCodeValid(product.LookupCode))
                                {
                                    errorCnt++;
                                    continue;
                                }
                                productId = ProductMapper.AddQBProduct(profile, product, _log);
                            }

                            // A null id here can come only from AddQBProduct, because the update
                            // path runs only with a non-null id.
                            if (productId == null)
                            {
                                errorCnt++;
                                continue;
                            }
                            SyncService.SetProductExternalId(product.Id, productId);
                            ++updateCnt;
                        }
                        // lastSyncDate advances for each loaded product handled without error,
                        // including products with an external id that were left untouched because
                        // the profile is not Slave.
                        if (lastSyncDate < change.ChangeDate)
                        {
                            lastSyncDate = change.ChangeDate;
                        }
                    }
                }
                _log.TraceMessage(TraceLevel.Status, "Product sync from director {3}: Processed: {0}, Updates: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);
                if (errorCnt == 0 && !_cancelled)
                {
                    // The date goes in the first position here, which the export passes use, while
                    // the import passes use the last.
                    SyncService.SetEntitySyncStatus(SyncEntityName.Product, lastSyncDate, null, null);
                }
            }
            catch (Exception e)
            {
                _log.TraceMessage(TraceLevel.Error, "Product sync from director exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }

        /// <summary>
        /// Accepts a non-empty code of at most 20 characters and logs why any other code is
        /// rejected. Example: a 21-character code is rejected and a 20-character code passes.
        /// </summary>
        private bool IsLookupCodeValid(string lookupCode)
        {
            if (string.IsNullOrEmpty(lookupCode))
            {
                _log.TraceMessage(TraceLevel.Error, "Invalid lookup code - lookup code cannot be empty.");
                return false;
            }
            if (lookupCode.Length > 20)
            {
                _log.TraceMessage(TraceLevel.Error, "Invalid lookup code ({0}) - lookup code cannot be more than 20 characters.", lookupCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the request xml, optionally filtered by owners and modification date.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <param name="owners">The owners.</param>
        /// <param name="iteratorKey">The iterator key.</param>
        /// <param name="syncTime">The sync time.</param>
        /// <returns></returns>
        private string GetQueryRequest(string schema, List<string> owners, string iteratorKey, DateTime? syncTime)
        {
            // Builds a QBPOSXML message holding one query element named by schema. Example:
            // ItemInventoryQueryRq with no owners, no iterator key and a sync time gives iterator
            // Start, MaxReturned 100 and a TimeModifiedFilter with GreaterThan and that time.
            XElement root = new XElement("QBPOSXML");
            XElement message = new XElement("QBPOSXMLMsgsRq");
            root.Add(message);
            message.Add(new XAttribute("onError", "stopOnError"));
            XElement query = new XElement(schema);
            message.Add(query);
            query.Add(new XAttribute("requestID", "1"));
            // A null key starts a new iterator; a non-null key continues it, and Continue must
            // carry the iteratorID taken from the previous response.
            if (iteratorKey == null)
            {
                query.Add(new XAttribute("iterator", "Start"));
            } else
            {
                query.Add(new XAttribute("iterator", "Continue"));
                query.Add(new XAttribute("iteratorID", iteratorKey));
            }
            
            if (owners != null)
            {
                foreach (var owner in owners)
                {
                    query.Add(new XElement("OwnerID", owner));
                }
            }
            // Pages hold up to 100 records, which is why callers loop while iteratorRemainingCount
            // is above zero.
            query.Add(new XElement("MaxReturned", "100"));
            if (syncTime != null)
            {
                // The time is written in the sortable s format with a zero offset appended, e.g.
                // 14:30 becomes ...T14:30:00-00:00; the DateTime Kind is not examined, so the
                // caller's value is sent as given.
                query.Add(new XElement("TimeModifiedFilter",
                    new XElement("MatchNumericCriterion", "GreaterThan"),
                    new XElement("TimeModified", syncTime.Value.ToString("s") + "-00:00")));
            }

            // The XML declaration and the qbposxml processing instruction are prepended as raw
            // text, since XElement.ToString emits only the element itself.
            return "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root.ToString();
        }

        /// <summary>
        /// Creates the deleted list request xml, optionally filtered by deletion date.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="syncTime">The sync time.</param>
        /// <returns></returns>
        private string GetDeletedQueryRequest(string objectType, DateTime? syncTime)
        {
            // Builds a ListDeletedQueryRq for one ListDelType, with no iterator and no page size.
            XElement root = new XElement("QBPOSXML");
            XElement message = new XElement("QBPOSXMLMsgsRq");
            root.Add(message);
            message.Add(new XAttribute("onError", "stopOnError"));
            XElement query = new XElement("ListDeletedQueryRq");
            message.Add(query);
            query.Add(new XAttribute("requestID", "1"));

            query.Add(new XElement("ListDelType", objectType));

            if (syncTime != null)
            {
                // The upper bound is the current local time, and both bounds are written in s
                // format without an offset, unlike the TimeModified filter in GetQueryRequest.
                var endTime = DateTime.Now;
                query.Add(new XElement("DeletedDateRangeFilter",
                                       new XElement("FromDeletedDate", syncTime.Value.ToString("s")),
                                       new XElement("ToDeletedDate", endTime.ToString("s"))));
            }

            return "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root.ToString();
        }

        /// <summary>
        /// Synchronize inventory transactions
        /// </summary>
        private void SyncInventoryTransactions()
        {
            if (_cancelled)
            {
                return;
            }

            Application.DoEvents();
            // Export runs before import. After each sub-pass this method also writes the inventory
            // sync status with the current UTC time through the six-argument overload, whether or
            // not that sub-pass had errors or was cancelled.
            SyncProfile profile = SyncService.GetEntitySyncProfile(SyncEntityName.Inventory);
            if (profile == null)
            {
                MessageBox.Show("Inventory synchronization is not enabled in Veltrix for this store.");
                _log.TraceMessage(TraceLevel.Warning, "Inventory synchronization is not enabled in Veltrix for this store.");
                return;
            }

            if ((profile.Direction & SyncEntityDirection.Export) == SyncEntityDirection.Export)
            {
                SyncInventoryTransactionsFromDirector(profile);
                SyncService.SetEntitySyncStatus(SyncEntityName.Inventory, null, null, DateTime.UtcNow, 0, null);
            }

            if ((profile.Direction & SyncEntityDirection.Import) == SyncEntityDirection.Import)
            {
                SyncInventoryExternalResets();
                SyncService.SetEntitySyncStatus(SyncEntityName.Inventory, null, null, DateTime.UtcNow, 0, null);
            }
        }


        /// <summary>
        /// Sync external reset counts
        /// </summary>
        private void SyncInventoryExternalResets()
        {
            if (_cancelled)
            {
                return;
            }

            // Sends the current on-hand quantity of every POS inventory item to the service as an
            // external-count transaction. The item query carries no time filter, so each run pages
            // through the whole item list.
            statusLabel.Text = "Status: Sending inventory counts to director...";
            syncProgress.Value = 0;
            _log.TraceMessage(TraceLevel.Status, "Sending inventory counts to director...");
            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();
            try
            {
                string iteratorKey = null;
                int count = 0;
                do
                {
                    // A null sync time leaves TimeModifiedFilter out of the request.
                    string response = _posService.ProcessRequest(GetQueryRequest("ItemInventoryQueryRq", null, iteratorKey, null));
                    XElement responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);

                    var requestElement = responseXml.Element("QBPOSXMLMsgsRs").Element("ItemInventoryQueryRs");
                    if (requestElement.Attribute("statusCode").Value != "0")
                    {
                        _log.TraceMessage(TraceLevel.Verbose, "Found no products. No inventory reset transactions submitted.");
                        _log.TraceMessage(TraceLevel.Debug, "Status Code = {0}", requestElement.Attribute("statusCode").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Severity = {0}", requestElement.Attribute("statusSeverity").Value);
                        _log.TraceMessage(TraceLevel.Debug, "Status Message = {0}", requestElement.Attribute("statusMessage").Value);
                        break;
                    }

                    count = int.Parse(requestElement.Attribute("iteratorRemainingCount").Value);
                    if (iteratorKey == null)
                    {
                        syncProgress.Maximum = count + int.Parse(requestElement.Attribute("retCount").Value);
                    }

                    iteratorKey = requestElement.Attribute("iteratorID").Value;

                    var items = requestElement.Elements("ItemInventoryRet");
                    foreach (var item in items)
                    {
                        if (_cancelled)
                        {
                            break;
                        }
                        String lookupCode = item.GetQBString("ALU");
                        // The lookup code rule matches the product passes, except that the
                        // fallback here reads ItemNumber as an integer and turns it back into
                        // text.
                        if (string.IsNullOrEmpty(lookupCode) || ProductMapper.IsLookupCodeAllDigits(lookupCode))
                        {
                            var itemNumber = item.GetQBInt32("ItemNumber");
                            lookupCode = itemNumber.ToString();
                        }
                        ++processCnt;
                        syncProgress.Increment(1);
                        Application.DoEvents();

                        // Store and location are resolved per item but come from the cached store
                        // after the first success; a missing store or replication location skips
                        // the item without counting an error.
                        var store = GetStore();
                        if (store == null)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Unable to get Veltrix store information for store {0}, inventory reset will not be sent for {1}.",
                                StoreMapper.QBStoreCode, lookupCode);
                            continue;
                        }
                        var location = GetReplicationLocation(store);
                        if (location == null)
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Unable to get Veltrix inventory location for store {0}, inventory reset will not be sent for {1}.",
                                StoreMapper.QBStoreCode, lookupCode);
                            continue;
                        }
                        // The quantity field name is built from the POS store number padded to two
                        // digits: store 3 gives OnHandStore03 and store 12 gives OnHandStore12.
                        var fieldName = String.Format("OnHandStore{0}", StoreMapper.QBStoreNumber.ToString("00"));

                        // A missing quantity is sent as 0.
                        decimal quantity = item.GetQBDecimal(fieldName) ?? 0;

                        // ExternalId joins the service store id, the text ExReset, the POS
                        // ItemNumber and the current UTC tick count, e.g. 12.ExReset/1005/ticks;
                        // the tick part differs on each run, so each run's id for the same item is
                        // new.
                        var trans = new InventoryTransactionEx()
                                        {
                                            LocationCode = location.Code,
                                            SourceStoreCode = store.Code,
                                            Movement = InventoryMovementType.ExternalCount,
                                            OrderId = 0,
                                            ExternalId = String.Format("{0}.{1}/{2}/{3}", store.Id, "ExReset",
                                                                       item.GetQBString("ItemNumber"),
                                                                       DateTime.UtcNow.Ticks)
                                        };
                        trans.TransactionDate = DateTime.UtcNow;
                        // Each reset transaction carries exactly one product line.
                        trans.Products = new InventoryTransactionProduct[1];
                        trans.Products[0] = new InventoryTransactionProduct();
                        trans.Products[0].Quantity = quantity;
                        trans.Products[0].LookupCode = lookupCode;

                        ProblemReport[] reports;
                        // A null result is a failed submit and reports explain it; this pass saves
                        // no checkpoint, so failures only show in the counts.
                        var returnTrans = SyncService.SubmitInventoryTransactionEx(trans, false, true, out reports);
                        if (returnTrans == null)
                        {
                            _log.TraceMessage(TraceLevel.Error, "Unable to submit reset transaction for product {0}", lookupCode);
                            foreach (var rpt in reports)
                            {
                                _log.TraceMessage(TraceLevel.Error, 2, "Problem: {0} ({1})", rpt.Message, rpt.Code);
                            }
                            errorCnt++;
                            continue;
                        }
                        ++updateCnt;
                    }
                } while (count > 0 && !_cancelled);
                _log.TraceMessage(TraceLevel.Status, "Inventory reset {3}: Processed: {0}, Updates: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);
            }
            catch (Exception e)
            {
                _log.TraceMessage(TraceLevel.Error, "Inventory reset sync to director exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }


        /// <summary>
        /// Synchronizes the inventory transactions from the Veltrix Director.
        /// </summary>
        private void SyncInventoryTransactionsFromDirector(SyncProfile profile)
        {
            if (_cancelled)
            {
                return;
            }

            statusLabel.Text = "Status: Synchronizing inventory transactions from director...";
            _log.TraceMessage(TraceLevel.Status, "Synchronizing inventory transactions from director...");
            syncProgress.Value = 0;

            int errorCnt = 0;
            int updateCnt = 0;
            int processCnt = 0;
            Application.DoEvents();

            try
            {
                statusLabel.Text = "Status: Synchronizing inventory transactions from director...";
                _log.TraceMessage(TraceLevel.Status, "Synchronizing inventory transactions from director...");
                syncProgress.Value = 0;

                // Store and replication location must both resolve; if either is missing the pass
                // returns early, adds zero counts and saves no checkpoint.
                var store = GetStore();
                if (store == null)
                {
                    _log.TraceMessage(TraceLevel.Warning, "Unable to get Veltrix store information for store code {0}, inventory transactions from director will be skipped for this store.", StoreMapper.QBStoreCode);
                    return;
                }
                var location = GetReplicationLocation(store);
                if (location == null)
                {
                    _log.TraceMessage(TraceLevel.Warning, "Unable to get Veltrix inventory location information for store code {0}, inventory transactions from director will be skipped for this store.", store.Code);
                    return;
                }

                // Fetches change notices for the store's replication location since
                // LastExportDate, passing 10000 as the last argument.
                var changes = SyncService.GetInventoryTransactionChangeNoticeByLocation(location.Code, profile.LastExportDate, 10000);
                var lastSyncDate = profile.LastExportDate;
                syncProgress.Maximum = changes.Length;

                foreach (var change in changes)
                {
                    if (_cancelled)
                    {
                        break;
                    }
                    syncProgress.Increment(1);
                    // lastSyncDate is set from every notice reached, including ones skipped below,
                    // so it ends at the LastChange of the last notice handled before the loop
                    // ends.
                    lastSyncDate = change.LastChange;
                    ++processCnt;
                    Application.DoEvents();

                    var trans = SyncService.LoadInventoryTransactionEx(change.Id, InventoryTransactionEntities.InventoryTransDetails);
                    // A transaction that does not load is skipped with a warning and is not
                    // counted as an error.
                    if (trans == null)
                    {
                        _log.TraceMessage(TraceLevel.Warning, "Veltrix Inventory transaction {0} was not found.", change.Id);
                        continue;
                    }

                    // Transactions that came from this same store are skipped, so the store's own
                    // changes are not applied back to it.
                    if (trans.SourceStoreCode != null && trans.SourceStoreCode == store.Code)
                    {
                        continue;
                    }

                    // Also skipped are transactions that already have an external id, such as ones
                    // this pass has linked before, and MovementOut or SalesProcessed movements.
                    if (!string.IsNullOrEmpty(trans.ExternalId) || trans.Movement == InventoryMovementType.MovementOut
                        || trans.Movement == InventoryMovementType.SalesProcessed)
                    {
                        continue;
                    }

                    if (trans.Movement == InventoryMovementType.ExternalCount && store.Id == location.TransactionMasterStoreId)
                    {
                        // don't add adjustments, if we are the store that manages this location and this was a transaction from another store.
                        continue;
                    }

                    // The mapper writes the adjustment into the POS store given by QBStoreNumber
                    // and returns its POS id, or null on failure, which counts as an error.
                    var externalId = InvTransMapper.AddQBInventoryAdjustment(_log, StoreMapper.QBStoreNumber, trans);
                    // The POS id is stored on the service with an InvAdj/ prefix, e.g. id 57
                    // becomes InvAdj/57; if storing it fails, only a warning is logged and the
                    // adjustment still counts as an update.
                    if (externalId != null)
                    {
                        // Check success..
                        if (!SyncService.SetInventoryTransactionExternalId(trans.Id, "InvAdj/" + externalId))
                        {
                            _log.TraceMessage(TraceLevel.Warning, "Unable to set external id {0} on transaction {1}.", "InvAdj/" + externalId, trans.Id);
                        }
                        ++updateCnt;
                    }
                    else
                    {
                        ++errorCnt;
                    }
                } // Loop Inventory Transactions

                _log.TraceMessage(TraceLevel.Status, "Inventory transaction sync from director {3}: Processed: {0}, Updates: {1}, Errors: {2}", processCnt, updateCnt, errorCnt, _cancelled ? "cancelled" : "complete");
                syncProgress.Increment(syncProgress.Maximum - syncProgress.Value);
                if (errorCnt == 0 && !_cancelled)
                {
                    // The checkpoint goes in the first date position, like the product export
                    // pass; SyncInventoryTransactions then makes its own status call after this
                    // returns.
                    SyncService.SetEntitySyncStatus(SyncEntityName.Inventory, lastSyncDate, null, null);
                }
            }
            catch (Exception e)
            {
                _log.TraceMessage(TraceLevel.Error, "Inventory transaction sync from director exception: {0} @ {1}", e.Message, e.StackTrace);
                errorCnt++;
            }
            Processed += processCnt;
            Updated += updateCnt;
            Errors += errorCnt;
        }

        /// <summary>
        /// Gets the cached store.
        /// </summary>
        /// <returns></returns>
        private Store GetStore()
        {
            // Loads the store by the POS store code together with its Locations and caches a
            // non-null result for the life of the form; a null result is looked up again on the
            // next call.
            if (_currentStore == null)
            {
                _currentStore = SyncService.LoadStoreByBusinessKey(StoreMapper.QBStoreCode, StoreEntities.Locations);
            }
            return _currentStore;
        }

        /// <summary>
        /// Gets the cached device id for a give register number.
        /// </summary>
        /// <param name="registerDevices"></param>
        /// <param name="registerNumber"></param>
        /// <returns></returns>
        private int GetDeviceId(Dictionary<string, int> registerDevices, string registerNumber)
        {
            // Checks the per-pass cache first; a service miss returns 0 and is not cached.
            // Example: register 2 resolving to device 40 is cached, so later receipts from
            // register 2 skip the service call.
            if (!registerDevices.TryGetValue(registerNumber, out int id))
            {
                id = SyncService.DeviceIdFromRegisterNumber(GetStore().Id, registerNumber);
                if (id != 0)
                {
                    registerDevices.Add(registerNumber, id);
                }
            }
            return id;
        }

        /// <summary>
        /// Gets the replication location for a store.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        private Location GetReplicationLocation(Store store)
        {
            // Returns the store location whose id equals ReplicationLocationId and that allows
            // replication, or null if no location meets both conditions.
            foreach (Location location in store.Locations)
            {
                if (location.ReplicationAllowed && location.Id == store.ReplicationLocationId)
                {
                    return location;
                }
            }
            return null;
        }


        private void logButton_Click(Object sender, EventArgs e)
        {
            // Nothing to show before the first run, since _log is created by syncButton_Click.
            if (_log == null)
            {
                return;
            }
            // The viewer is modal and disposed when closed; it receives the log entries as they
            // stand at the moment of the click.
            using (LogViewer form = new LogViewer())
            {
                form.Logs = _log.GetLogs();
                form.ShowDialog(this);
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // During a run the click only raises the cancel flag, and setting DialogResult to None
            // keeps the form open despite the button's Cancel result. The passes notice the flag
            // at their next record or their next start. Outside a run the button's own
            // DialogResult closes the form.
            if (_processing)
            {
                _processing = false;
                _cancelled = true;
                this.DialogResult  = DialogResult.None;
            }
        }
    }
}
