// The start: it does the point of sale's part and no more. It composes the add-on's parts with
// MEF, hands them the request processor over a company file and an application, gives the
// Customer area's edit state an entity writer for the open receipt, loads each access point's
// image, and executes the access point with the caption given.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Intuit.QBPOS.AddonContracts;
using QBPOSHooks.v9;
using Stubs;

namespace Example
{
    public class PosApplication : IPOSApplication
    {
    }

    /// <summary>
    /// The add-on's parts, composed over one company file.
    /// </summary>
    public class Host
    {
        public readonly CompanyFileProcessor Processor;
        public readonly EntityWriter Receipt = new EntityWriter();
        public readonly List<IAccessPoint> AccessPoints;

        public Host(string companyFile)
        {
            Processor = new CompanyFileProcessor(companyFile);
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var container = new CompositionContainer(new DirectoryCatalog(directory, "QBPOSHooks.dll"));
            container.ComposeExportedValue<IRequestProcessor>(Processor);
            container.ComposeExportedValue<IPOSApplication>(new PosApplication());
            foreach (var editState in container.GetExports<IEditState, IDictionary<string, object>>())
            {
                if ((POSArea)editState.Metadata["Area"] == POSArea.Customer)
                {
                    editState.Value.EntityWriter = Receipt;
                }
            }
            AccessPoints = container.GetExportedValues<IAccessPoint>().ToList();
            foreach (var accessPoint in AccessPoints)
            {
                using (Image.FromFile(Path.Combine(directory, accessPoint.ImageFileNameProperty)))
                {
                }
            }
        }

        public IAccessPoint AccessPoint(string caption)
        {
            return AccessPoints.FirstOrDefault(a => a.CaptionProperty == caption);
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe COMPANY_FILE CAPTION (or \"Find Transaction\")");
                return 2;
            }
            var host = new Host(args[0]);
            if (args[1] == "Find Transaction")
            {
                using (var dialog = new FindTransaction(host.Processor))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        Console.WriteLine(dialog.TransactionId);
                    }
                }
                return 0;
            }
            var accessPoint = host.AccessPoint(args[1]);
            if (accessPoint == null)
            {
                Console.Error.WriteLine("No access point has that caption. The captions: " + string.Join(", ", host.AccessPoints.Select(a => a.CaptionProperty)));
                return 2;
            }
            accessPoint.Execute(null);
            foreach (var field in host.Receipt.Fields)
            {
                Console.WriteLine("{0} = {1}", field.Key, field.Value);
            }
            return 0;
        }
    }
}
