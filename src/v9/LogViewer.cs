using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Shows the messages of the last sync run, a line each.
    /// </summary>
    public class LogViewer : Form
    {
        private TextBox logTextBox;
        private Button closeButton;

        public LogViewer()
        {
            logTextBox = new TextBox { Name = "logTextBox", Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
            closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.Add(logTextBox);
            Controls.Add(closeButton);
            CancelButton = closeButton;
            ClientSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Synchronization Log";
        }

        public ICollection<string> Logs
        {
            get { return logTextBox.Lines; }
            set { logTextBox.Lines = new List<string>(value).ToArray(); }
        }
    }
}
