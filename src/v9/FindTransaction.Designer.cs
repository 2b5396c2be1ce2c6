namespace QBPOSHooks.v9
{
    partial class FindTransaction
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FindTransaction));
            this.transactionTypeLabel = new System.Windows.Forms.Label();
            this.transactionTypeComboBox = new System.Windows.Forms.ComboBox();
            this.transactionNumberLabel = new System.Windows.Forms.Label();
            this.transactionNumberTextBox = new System.Windows.Forms.TextBox();
            this.transactionIdLabel = new System.Windows.Forms.Label();
            this.transactionIdTextBox = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.searchButton = new System.Windows.Forms.Button();
            this.storeNumberTextBox = new System.Windows.Forms.TextBox();
            this.storeLabel = new System.Windows.Forms.Label();
            this.toCheckBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // transactionTypeLabel
            // 
            this.transactionTypeLabel.AutoSize = true;
            this.transactionTypeLabel.Location = new System.Drawing.Point(31, 24);
            this.transactionTypeLabel.Name = "transactionTypeLabel";
            this.transactionTypeLabel.Size = new System.Drawing.Size(107, 16);
            this.transactionTypeLabel.TabIndex = 0;
            this.transactionTypeLabel.Text = "Transaction Type";
            // 
            // transactionTypeComboBox
            // 
            this.transactionTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.transactionTypeComboBox.FormattingEnabled = true;
            this.transactionTypeComboBox.Location = new System.Drawing.Point(159, 21);
            this.transactionTypeComboBox.Name = "transactionTypeComboBox";
            this.transactionTypeComboBox.Size = new System.Drawing.Size(216, 24);
            this.transactionTypeComboBox.TabIndex = 1;
            this.transactionTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.transactionTypeComboBox_SelectedIndexChanged);
            // 
            // transactionNumberLabel
            // 
            this.transactionNumberLabel.AutoSize = true;
            this.transactionNumberLabel.Location = new System.Drawing.Point(31, 54);
            this.transactionNumberLabel.Name = "transactionNumberLabel";
            this.transactionNumberLabel.Size = new System.Drawing.Size(124, 16);
            this.transactionNumberLabel.TabIndex = 2;
            this.transactionNumberLabel.Text = "Transaction Number";
            // 
            // transactionNumberTextBox
            // 
            this.transactionNumberTextBox.Location = new System.Drawing.Point(159, 51);
            this.transactionNumberTextBox.Name = "transactionNumberTextBox";
            this.transactionNumberTextBox.Size = new System.Drawing.Size(216, 23);
            this.transactionNumberTextBox.TabIndex = 3;
            this.transactionNumberTextBox.TextChanged += new System.EventHandler(this.transactionNumberTextBox_TextChanged);
            // 
            // transactionIdLabel
            // 
            this.transactionIdLabel.AutoSize = true;
            this.transactionIdLabel.Location = new System.Drawing.Point(32, 149);
            this.transactionIdLabel.Name = "transactionIdLabel";
            this.transactionIdLabel.Size = new System.Drawing.Size(91, 16);
            this.transactionIdLabel.TabIndex = 4;
            this.transactionIdLabel.Text = "Transaction ID";
            // 
            // transactionIdTextBox
            // 
            this.transactionIdTextBox.Location = new System.Drawing.Point(160, 146);
            this.transactionIdTextBox.Name = "transactionIdTextBox";
            this.transactionIdTextBox.ReadOnly = true;
            this.transactionIdTextBox.Size = new System.Drawing.Size(216, 23);
            this.transactionIdTextBox.TabIndex = 5;
            this.transactionIdTextBox.TextChanged += new System.EventHandler(this.transactionIdTextBox_TextChanged);
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Enabled = false;
            this.okButton.Location = new System.Drawing.Point(220, 185);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 29);
            this.okButton.TabIndex = 6;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(301, 185);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 29);
            this.cancelButton.TabIndex = 7;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // searchButton
            // 
            this.searchButton.Enabled = false;
            this.searchButton.Location = new System.Drawing.Point(139, 185);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(75, 29);
            this.searchButton.TabIndex = 8;
            this.searchButton.Text = "Search";
            this.searchButton.UseVisualStyleBackColor = true;
            this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
            // 
            // storeNumberTextBox
            // 
            this.storeNumberTextBox.Location = new System.Drawing.Point(160, 83);
            this.storeNumberTextBox.Name = "storeNumberTextBox";
            this.storeNumberTextBox.Size = new System.Drawing.Size(216, 23);
            this.storeNumberTextBox.TabIndex = 10;
            // 
            // storeLabel
            // 
            this.storeLabel.AutoSize = true;
            this.storeLabel.Location = new System.Drawing.Point(32, 86);
            this.storeLabel.Name = "storeLabel";
            this.storeLabel.Size = new System.Drawing.Size(88, 16);
            this.storeLabel.TabIndex = 9;
            this.storeLabel.Text = "Store Number";
            // 
            // toCheckBox
            // 
            this.toCheckBox.AutoSize = true;
            this.toCheckBox.Location = new System.Drawing.Point(160, 112);
            this.toCheckBox.Name = "toCheckBox";
            this.toCheckBox.Size = new System.Drawing.Size(83, 20);
            this.toCheckBox.TabIndex = 11;
            this.toCheckBox.Text = "To Store?";
            this.toCheckBox.UseVisualStyleBackColor = true;
            // 
            // FindTransaction
            // 
            this.AcceptButton = this.searchButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(399, 241);
            this.Controls.Add(this.toCheckBox);
            this.Controls.Add(this.storeNumberTextBox);
            this.Controls.Add(this.storeLabel);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.transactionIdTextBox);
            this.Controls.Add(this.transactionIdLabel);
            this.Controls.Add(this.transactionNumberTextBox);
            this.Controls.Add(this.transactionNumberLabel);
            this.Controls.Add(this.transactionTypeComboBox);
            this.Controls.Add(this.transactionTypeLabel);
            this.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "FindTransaction";
            this.Text = "Find Transaction";
            this.Load += new System.EventHandler(this.FindTransaction_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label transactionTypeLabel;
        private System.Windows.Forms.ComboBox transactionTypeComboBox;
        private System.Windows.Forms.Label transactionNumberLabel;
        private System.Windows.Forms.TextBox transactionNumberTextBox;
        private System.Windows.Forms.Label transactionIdLabel;
        private System.Windows.Forms.TextBox transactionIdTextBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button searchButton;
        private System.Windows.Forms.TextBox storeNumberTextBox;
        private System.Windows.Forms.Label storeLabel;
        private System.Windows.Forms.CheckBox toCheckBox;
    }
}
