using System;
using System.Drawing;
using System.Windows.Forms;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Looks an item up by lookup code and shows its description and its on-hand quantity at each
    /// store that has one.
    /// </summary>
    public class InventoryView : Form
    {
        private readonly ProductMapper _productMapper;
        private TextBox lookupCodeTextBox;
        private Button findButton;
        private Label descriptionLabel;
        private ListBox quantityListBox;
        private Button closeButton;

        public InventoryView(IRequestProcessor service)
        {
            _productMapper = new ProductMapper(service);

            Controls.Add(new Label { Text = "Lookup Code", Location = new Point(12, 15), AutoSize = true });
            lookupCodeTextBox = new TextBox { Name = "lookupCodeTextBox", Location = new Point(110, 12), Width = 180 };
            findButton = new Button { Name = "findButton", Text = "Find", Location = new Point(300, 10) };
            findButton.Click += findButton_Click;
            descriptionLabel = new Label { Name = "descriptionLabel", Location = new Point(12, 45), Size = new Size(360, 20) };
            quantityListBox = new ListBox { Name = "quantityListBox", Location = new Point(12, 70), Size = new Size(360, 160) };
            closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(297, 240) };
            Controls.AddRange(new Control[] { lookupCodeTextBox, findButton, descriptionLabel, quantityListBox, closeButton });
            AcceptButton = findButton;
            CancelButton = closeButton;
            ClientSize = new Size(384, 275);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "lorlaVel Inventory View";
        }

        private void findButton_Click(object sender, EventArgs e)
        {
            quantityListBox.Items.Clear();
            var lookupCode = lookupCodeTextBox.Text.Trim();
            if (lookupCode.Length == 0)
            {
                descriptionLabel.Text = "Enter a lookup code.";
                return;
            }
            var listId = _productMapper.FindQBProductId(lookupCode);
            var item = listId == null ? null : _productMapper.FindQBProductElement(listId);
            if (item == null)
            {
                descriptionLabel.Text = "No item has the lookup code " + lookupCode + ".";
                return;
            }
            descriptionLabel.Text = item.GetQBString("Desc1");
            for (int store = 1; store <= 20; store++)
            {
                var quantity = item.GetQBDecimal(String.Format("OnHandStore{0:00}", store));
                if (quantity != null)
                {
                    quantityListBox.Items.Add(String.Format("Store {0}: {1}", store, quantity));
                }
            }
        }
    }
}
