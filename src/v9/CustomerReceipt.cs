/*
 * Exports an empty customer-area edit state through MEF, as IEditState and as itself.
 */
using System.ComponentModel.Composition;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    [EditStateMetadata(Area = POSArea.Customer)]
    [Export(typeof(IEditState))]
    [Export]
    public class CustomerReceipt : EditStateImpl
    {
        public CustomerReceipt()
        {
        }
    }
}
