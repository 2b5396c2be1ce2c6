/*
 * Shows the product that a looked-up item maps to, as lines of text, using the ItemView lookup.
 * ShowItem maps the found ItemInventoryRet element through ProductMapper.LoadQBProduct with a new
 * SyncProfile, whose PropertyMaps start empty, and writes one line per field. Say puts its message
 * in the same read-only box, replacing any product shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Intuit.QBPOS.AddonContracts;
using LorlaVel.VSFramework.DataSync;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Shows an item as the product that a sync would send, mapped with a profile that maps no
    /// further fields.
    /// </summary>
    public class ProductView : ItemView
    {
        private TextBox productTextBox;

        public ProductView(IRequestProcessor service)
            : base(service, "lorlaVel Product View")
        {
            productTextBox = new TextBox { Name = "productTextBox", Multiline = true, ReadOnly = true, Location = new Point(12, 45), Size = new Size(360, 185) };
            Controls.Add(productTextBox);
        }

        protected override void Say(string message)
        {
            productTextBox.Text = message;
        }

        protected override void ShowItem(XElement item)
        {
            var product = ProductMapper.LoadQBProduct(new SyncProfile(), item);
            // Assigning Lines replaces all of the text, so each Find shows only its own product.
            // Levels of 10, 9 and 8 appear as Price Levels A/B/C: 10 / 9 / 8.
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
