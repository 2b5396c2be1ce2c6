/*
 * Base dialog for item lookups. The user enters a lookup code, and Find looks it up through a
 * ProductMapper built on the point of sale's request processor. Find trims the code, asks the
 * mapper for the item's list id and then for its element, and hands the element to the subclass's
 * ShowItem, or a reason to its Say. Subclasses supply both abstract methods and reach the same
 * mapper through the ProductMapper property.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// A dialog that looks an item up by lookup code through ProductMapper; InventoryView and
    /// ProductView each show what they tell of it.
    /// </summary>
    public abstract class ItemView : Form
    {
        private TextBox lookupCodeTextBox;
        private Button findButton;
        private Button closeButton;

        protected ItemView(IRequestProcessor service, string title)
        {
            // The mapper is made before any subclass constructor body runs, so ProductMapper is
            // already set when a subclass adds its own controls.
            ProductMapper = new ProductMapper(service);

            Controls.Add(new Label { Text = "Lookup Code", Location = new Point(12, 15), AutoSize = true });
            lookupCodeTextBox = new TextBox { Name = "lookupCodeTextBox", Location = new Point(110, 12), Width = 180 };
            findButton = new Button { Name = "findButton", Text = "Find", Location = new Point(300, 10) };
            findButton.Click += findButton_Click;
            closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(297, 240) };
            Controls.AddRange(new Control[] { lookupCodeTextBox, findButton, closeButton });
            // Enter runs Find; Escape and Close both cancel the dialog.
            AcceptButton = findButton;
            CancelButton = closeButton;
            ClientSize = new Size(384, 275);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = title;
        }

        protected ProductMapper ProductMapper { get; private set; }

        /// <summary>
        /// Shows the item found, an ItemInventoryRet element.
        /// </summary>
        protected abstract void ShowItem(XElement item);

        /// <summary>
        /// Says why no item is shown.
        /// </summary>
        protected abstract void Say(string message);

        private void findButton_Click(object sender, EventArgs e)
        {
            var lookupCode = lookupCodeTextBox.Text.Trim();
            if (lookupCode.Length == 0)
            {
                Say("Enter a lookup code.");
                return;
            }
            var listId = ProductMapper.FindQBProductId(lookupCode);
            // A code with no list id skips the second lookup. Either lookup failing gives the same
            // no-item message.
            var item = listId == null ? null : ProductMapper.FindQBProductElement(listId);
            if (item == null)
            {
                Say("No item has the lookup code " + lookupCode + ".");
                return;
            }
            ShowItem(item);
        }
    }
}
