/*
 * Dialog that lists sync log messages, one line each, in a resizable list that fills the form
 * above a docked Close button.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Shows the messages of the last sync run, a line each.
    /// </summary>
    public class LogViewer : Form
    {
        private ListBox logListBox;
        private Button closeButton;

        public LogViewer()
        {
            logListBox = new ListBox { Name = "logListBox", HorizontalScrollbar = true, IntegralHeight = false, Dock = DockStyle.Fill };
            closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.Add(logListBox);
            Controls.Add(closeButton);
            CancelButton = closeButton;
            ClientSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Synchronization Log";
        }

        /// <summary>
        /// Reading copies the items into a new list, so changes made to that list don't reach the
        /// dialog. Setting appends to what is already shown rather than replacing it.
        /// </summary>
        public ICollection<string> Logs
        {
            get { return logListBox.Items.Cast<string>().ToList(); }
            set { logListBox.Items.AddRange(value.ToArray()); }
        }
    }
}
