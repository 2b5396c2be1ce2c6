using System;
using System.Drawing;
using System.Windows.Forms;
using Intuit.QBPOS.AddonContracts;
using LorlaVel.VSFramework.DataSync;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Looks an item up by lookup code and shows it as the product that a sync would send, mapped
    /// with a profile that maps no further fields.
    /// </summary>
    public class ProductView : Form
    {
        private readonly ProductMapper _productMapper;
        private TextBox lookupCodeTextBox;
        private Button findButton;
        private TextBox productTextBox;
        private Button closeButton;

        public ProductView(IRequestProcessor service)
        {
            _productMapper = new ProductMapper(service);

            Controls.Add(new Label { Text = "Lookup Code", Location = new Point(12, 15), AutoSize = true });
            lookupCodeTextBox = new TextBox { Name = "lookupCodeTextBox", Location = new Point(110, 12), Width = 180 };
            findButton = new Button { Name = "findButton", Text = "Find", Location = new Point(300, 10) };
            findButton.Click += findButton_Click;
            productTextBox = new TextBox { Name = "productTextBox", Multiline = true, ReadOnly = true, Location = new Point(12, 45), Size = new Size(360, 185) };
            closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(297, 240) };
            Controls.AddRange(new Control[] { lookupCodeTextBox, findButton, productTextBox, closeButton });
            AcceptButton = findButton;
            CancelButton = closeButton;
            ClientSize = new Size(384, 275);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "lorlaVel Product View";
        }

        private void findButton_Click(object sender, EventArgs e)
        {
            var lookupCode = lookupCodeTextBox.Text.Trim();
            if (lookupCode.Length == 0)
            {
                productTextBox.Text = "Enter a lookup code.";
                return;
            }
            var listId = _productMapper.FindQBProductId(lookupCode);
            var item = listId == null ? null : _productMapper.FindQBProductElement(listId);
            if (item == null)
            {
                productTextBox.Text = "No item has the lookup code " + lookupCode + ".";
                return;
            }
            var product = _productMapper.LoadQBProduct(new SyncProfile(), item);
            productTextBox.Lines = new[]
            {
                "Lookup Code: " + product.LookupCode,
                "Name: " + product.CoreContent.Name,
                "Description: " + product.CoreContent.Description,
                "Price: " + product.CoreData.BasePrice,
                String.Format("Price Levels A/B/C: {0} / {1} / {2}", product.CoreData.PriceLevelA, product.CoreData.PriceLevelB, product.CoreData.PriceLevelC),
                "MSRP: " + product.CoreData.MSRP,
                "Type: " + product.CoreData.Type,
                "Department: " + product.CoreData.DepartmentCode,
                "Supplier: " + product.CoreData.PrimarySupplier,
            };
        }
    }
}
