/*
 * Fills the ItemView dialog with an item's Desc1 text and a line for each store that reports an
 * on-hand quantity. Say clears the list before it sets the label, so ShowItem, which uses Say for
 * the description, always starts from an empty list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Shows an item's description and its on-hand quantity at each store that has one.
    /// </summary>
    public class InventoryView : ItemView
    {
        private Label descriptionLabel;
        private ListBox quantityListBox;

        public InventoryView(IRequestProcessor service)
            : base(service, "lorlaVel Inventory View")
        {
            descriptionLabel = new Label { Name = "descriptionLabel", Location = new Point(12, 45), Size = new Size(360, 20) };
            quantityListBox = new ListBox { Name = "quantityListBox", Location = new Point(12, 70), Size = new Size(360, 160) };
            Controls.AddRange(new Control[] { descriptionLabel, quantityListBox });
        }

        protected override void Say(string message)
        {
            quantityListBox.Items.Clear();
            descriptionLabel.Text = message;
        }

        protected override void ShowItem(XElement item)
        {
            Say(item.GetQBString("Desc1"));
            // Stores 1 to 20 are read as OnHandStore01 to OnHandStore20. A null quantity adds no
            // line, and store 3 with 12 on hand shows as Store 3: 12.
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
