/*
 * Test scaffolding that gives each test its own temporary company file and Director data file,
 * builds a Host over them, and drives the add-on's WinForms dialogs without a person. A Scratch
 * writes both files, points the process-wide DIRECTOR_DATA variable at its Director file and only
 * then builds its Host, so any DataSyncWse created during the test reads and saves that file. Its
 * Company and Director properties read the files anew on each access, so assertions see what the
 * sync wrote. Ui.Drive runs a call that shows a modal dialog and, from a timer, hands each newly
 * visible form to the next scripted step; Scratch.Sync uses it to tick the check boxes, press the
 * buttons and read the log viewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using Example;
using LorlaVel.VSFramework.DataSync;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A company file and Director data made by a test, in a folder of their own, with the add-on
    /// composed over them as the example composes it.
    /// </summary>
    public class Scratch
    {
        static Scratch()
        {
            // Runs once, before the first Scratch is made or any of its static members is used, so
            // the process-wide XDG_CONFIG_HOME already names one config folder under the shared
            // temp test folder when any Host is built.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "qbposhooks-tests", "config"));
        }

        /// <summary>
        /// Records that every company file starts with: store 1 with code MAIN, department ListID
        /// 1, and item ListID 10 with ALU KITE, price 20 and 12 on hand in store 01. Tests lean on
        /// these values: FindQBProductId("KITE") gives "10", on hand 12 becomes 18 after a count of
        /// 6, and a new product lands in department 1.
        /// </summary>
        public const string Store = "<CompanyRet><StoreNumber>1</StoreNumber><StoreCode>MAIN</StoreCode></CompanyRet>"
            + "<DepartmentRet><ListID>1</ListID><DepartmentCode>Und</DepartmentCode></DepartmentRet>"
            + "<ItemInventoryRet><ListID>10</ListID><TimeModified>2026-12-01T09:00:00</TimeModified><ItemNumber>1001</ItemNumber><ALU>KITE</ALU>"
            + "<Desc1>Kite</Desc1><Desc2>Red</Desc2><Price1>20</Price1><OnHandStore01>12</OnHandStore01></ItemInventoryRet>";

        /// <summary>
        /// A fresh GUID folder per Scratch keeps one test's files apart from another's.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "qbposhooks-tests", Guid.NewGuid().ToString());
        public readonly Host Host;

        public Scratch(string company, DirectorData director = null)
        {
            Directory.CreateDirectory(_folder);
            // The test's own records follow the shared Store records inside one Company root, so
            // an empty string gives a company with just the store, the department and the KITE
            // item.
            File.WriteAllText(CompanyFile, "<Company>" + Store + company + "</Company>");
            // DIRECTOR_DATA is process-wide, so it names the file of the most recently made
            // Scratch; DataSyncWse reads the variable when it is created, and tests running one at
            // a time keep another test from repointing it mid-sync.
            Environment.SetEnvironmentVariable("DIRECTOR_DATA", Path.Combine(_folder, "director.xml"));
            using (var file = File.Create(Path.Combine(_folder, "director.xml")))
            {
                // With no Director given, NewDirector() is written, which has the store and the
                // device but no sync profiles and no access keys.
                new XmlSerializer(typeof(DirectorData)).Serialize(file, director ?? NewDirector());
            }
            // The Host is built last, once both files and the variable are in place.
            Host = new Host(CompanyFile);
        }

        public string CompanyFile => Path.Combine(_folder, "company.xml");

        /// <summary>
        /// Loaded from disk on each get, so it shows what the add-on has written so far.
        /// </summary>
        public XElement Company => XElement.Load(CompanyFile);

        /// <summary>
        /// Deserialized from the file on each get rather than cached, so a test sees every Save
        /// made by DataSyncWse; the DirectorData passed to the constructor is only written into the
        /// file and is never updated afterwards.
        /// </summary>
        public DirectorData Director
        {
            get
            {
                using (var file = File.OpenRead(Path.Combine(_folder, "director.xml")))
                {
                    return (DirectorData)new XmlSerializer(typeof(DirectorData)).Deserialize(file);
                }
            }
        }

        /// <summary>
        /// The store MAIN with its replication location and register 1, and the profiles given.
        /// </summary>
        public static DirectorData NewDirector(params SyncProfile[] profiles)
        {
            // LastId starts at 100, so ids handed out by DataSyncWse (101 upward) never collide
            // with the small fixed ids that tests give their own records.
            var director = new DirectorData { LastId = 100 };
            director.Stores.Add(new Store
            {
                Id = 1, Code = "MAIN", ReplicationLocationId = 1,
                Locations = new[] { new Location { Id = 1, Code = "MAIN-STOCK", ReplicationAllowed = true, TransactionMasterStoreId = 2 } },
            });
            // The only device: register "1" of store 1. SubmitTransaction rejects a transaction
            // whose DeviceId and StoreId match no device, and a receipt from any other workstation
            // finds no device at all.
            director.Devices.Add(new Device { Id = 1, StoreId = 1, RegisterNumber = "1" });
            director.Profiles.AddRange(profiles);
            return director;
        }

        public static SyncProfile Profile(SyncEntityName entity, SyncEntityDirection direction, SyncMaster master)
        {
            // Both dates start well before every TimeModified and ChangeDate the tests use, so all
            // their records count as changed since the last run.
            var since = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return new SyncProfile { Entity = entity, Direction = direction, Master = master, LastImportDate = since, LastExportDate = since };
        }

        /// <summary>
        /// Runs the Synchronization button with the check boxes named, and returns its log.
        /// </summary>
        public string[] Sync(params string[] checkBoxes)
        {
            string[] log = null;
            Ui.Drive(() => Host.AccessPoint("lorlaVel Synchronization").Execute(null),
                form =>
                {
                    // All four boxes are set, not only the named ones, so the state the dialog
                    // opens with cannot leave an extra step enabled.
                    foreach (var name in new[] { "syncCustomerCheckBox", "syncProductsCheckBox", "syncSalesTransCheckBox", "syncInventoryTransCheckBox" })
                    {
                        form.Get<CheckBox>(name).Checked = checkBoxes.Contains(name);
                    }
                    // Sync, log and cancel are pressed in this order within one step: Drive hands
                    // the log viewer that the log button opens to the second step, and cancel
                    // closes the dialog so that show returns.
                    form.Get<Button>("syncButton").PerformClick();
                    form.Get<Button>("logButton").PerformClick();
                    form.Get<Button>("cancelButton").PerformClick();
                },
                logViewer =>
                {
                    // Items are read before Close, while the list box still holds the log lines;
                    // log stays null if no log viewer opens, and Drive then fails its step-count
                    // check.
                    log = logViewer.Get<ListBox>("logListBox").Items.Cast<string>().ToArray();
                    logViewer.Close();
                });
            return log;
        }
    }

    public static class Ui
    {
        /// <summary>
        /// Find with searchAllChildren true also searches nested containers; Single throws when the
        /// name matches no control or several, and the cast throws if the control is of another
        /// type.
        /// </summary>
        public static T Get<T>(this Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Runs show, and hands each dialog that opens meanwhile, in turn, to the next step.
        /// </summary>
        public static void Drive(Action show, params Action<Form>[] steps)
        {
            // Forms already handed to a step, or already rejected, are never picked again, so each
            // tick can only pick up a newly opened dialog.
            var seen = new HashSet<Form>();
            var next = 0;
            // The first exception thrown by a step; once it is set, every later dialog is closed
            // without running a step.
            Exception failure = null;
            // A WinForms timer ticks on the UI thread through the message loop, which keeps
            // running inside the modal dialog that show opens; the timer is disposed once show
            // returns.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // At most one form per tick, 50 ms apart: the last visible, unseen form in
                    // Application.OpenForms.
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !seen.Contains(f));
                    if (form == null)
                    {
                        return;
                    }
                    seen.Add(form);
                    // Steps are used in the order the dialogs appear; once they are used up, or
                    // after a failure, step is null and the dialog is closed through the exception
                    // below.
                    var step = failure == null && next < steps.Length ? steps[next++] : null;
                    // Posted rather than run in the tick, so that the timer ticks again for a
                    // dialog that the step opens.
                    form.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            if (step == null)
                            {
                                // Rethrowing an earlier failure and reporting an unexpected dialog
                                // both end in the catch, which closes the form so that its modal
                                // loop exits instead of waiting for a person.
                                throw failure ?? new InvalidOperationException("Unexpected dialog: " + form.Text);
                            }
                            step(form);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            form.Close();
                        }
                    }));
                };
                timer.Start();
                // Blocks until the dialog it shows is closed; every step runs from a timer tick
                // within that time.
                show();
            }
            if (failure != null)
            {
                // A step's exception was caught in the posted call and is rethrown only here, on
                // the test's own path after show has returned, as the inner exception.
                throw new Exception("A dialog step failed.", failure);
            }
            // Fails if fewer dialogs appeared than steps were given, for example when the log
            // viewer never opened.
            Assert.Equal(steps.Length, next);
        }
    }
}
