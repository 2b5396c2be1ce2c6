// Stand-in for the client of the Director's DataSync web service, which can't be had here:
// instead of calling its URL it keeps the Director's data in one XML file, named by the
// DIRECTOR_DATA environment variable, loaded when it is created and saved after each change, and
// does each call's work on that data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LorlaVel.VSFramework.DataSync;

namespace LorlaVel.VSFramework.DataSync
{
    /// <summary>
    /// The Director's data as the stand-in keeps it in its file.
    /// </summary>
    public class DirectorData
    {
        public int LastId { get; set; }
        public List<string> AccessKeys { get; set; } = new List<string>();
        public List<SyncProfile> Profiles { get; set; } = new List<SyncProfile>();
        public List<Store> Stores { get; set; } = new List<Store>();
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<Customer> Customers { get; set; } = new List<Customer>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<ProductChange> ProductChanges { get; set; } = new List<ProductChange>();
        public List<Transaction> Transactions { get; set; } = new List<Transaction>();
        public List<InventoryTransactionEx> InventoryTransactions { get; set; } = new List<InventoryTransactionEx>();
    }

    public class DataSyncWse
    {
        readonly string _path = Environment.GetEnvironmentVariable("DIRECTOR_DATA");
        readonly DirectorData _data = new DirectorData();

        public DataSyncWse()
        {
            if (File.Exists(_path))
            {
                using (var file = File.OpenRead(_path))
                {
                    _data = (DirectorData)new XmlSerializer(typeof(DirectorData)).Deserialize(file);
                }
            }
        }

        void Save()
        {
            if (_path != null)
            {
                using (var file = File.Create(_path))
                {
                    new XmlSerializer(typeof(DirectorData)).Serialize(file, _data);
                }
            }
        }

        /// <summary>
        /// What the service sends is a copy, as a web service's answer is.
        /// </summary>
        static T Copy<T>(T value) where T : class
        {
            if (value == null)
            {
                return null;
            }
            var serializer = new XmlSerializer(typeof(T));
            var buffer = new MemoryStream();
            serializer.Serialize(buffer, value);
            buffer.Position = 0;
            return (T)serializer.Deserialize(buffer);
        }

        static ProblemReport[] Problem(string message)
        {
            return new[] { new ProblemReport { Number = 1, Code = "Invalid", Message = message } };
        }

        public RegisterStatus RegisterConnector(string accessKey, string machineName, string version, string ip, DateTime utcNow,
            out DateTime serviceStart, out string newAccessKey, out ProblemReport[] reports)
        {
            serviceStart = DateTime.UtcNow;
            newAccessKey = accessKey;
            reports = new ProblemReport[0];
            if (string.IsNullOrEmpty(accessKey))
            {
                newAccessKey = Guid.NewGuid().ToString();
                _data.AccessKeys.Add(newAccessKey);
                Save();
                return RegisterStatus.Success;
            }
            if (_data.AccessKeys.Contains(accessKey))
            {
                return RegisterStatus.Success;
            }
            reports = Problem("The access key " + accessKey + " was not issued by this Director.");
            return RegisterStatus.InvalidConnectorKey;
        }

        public SyncProfile GetEntitySyncProfile(SyncEntityName entity)
        {
            return Copy(_data.Profiles.FirstOrDefault(p => p.Entity == entity));
        }

        public void SetEntitySyncStatus(SyncEntityName entity, DateTime? lastExportDate, DateTime? lastChangeDate, DateTime? lastImportDate,
            int count = 0, string message = null)
        {
            var profile = _data.Profiles.First(p => p.Entity == entity);
            profile.LastExportDate = lastExportDate ?? profile.LastExportDate;
            profile.LastImportDate = lastImportDate ?? profile.LastImportDate;
            Save();
        }

        public int CustomerIdFromExternalId(string externalId)
        {
            return _data.Customers.Where(c => c.ExternalId == externalId).Select(c => c.Id).FirstOrDefault();
        }

        public int CustomerIdFromBusinessKey(string accountNumber)
        {
            return _data.Customers.Where(c => c.AccountNumber == accountNumber).Select(c => c.Id).FirstOrDefault();
        }

        public Customer LoadCustomer(int id)
        {
            return Copy(_data.Customers.FirstOrDefault(c => c.Id == id));
        }

        public void SetCustomerExternalId(int id, string externalId)
        {
            _data.Customers.First(c => c.Id == id).ExternalId = externalId;
            Save();
        }

        public Customer SaveCustomer(Customer customer, bool validate, bool overwrite, int storeId, out ProblemReport[] reports)
        {
            reports = new ProblemReport[0];
            if (string.IsNullOrEmpty(customer.AccountNumber))
            {
                reports = Problem("A customer needs an account number.");
                return null;
            }
            if (customer.Id == 0)
            {
                customer.Id = ++_data.LastId;
            }
            _data.Customers.RemoveAll(c => c.Id == customer.Id);
            _data.Customers.Add(customer);
            Save();
            return customer;
        }

        public int ProductIdFromExternalId(string externalId)
        {
            return _data.Products.Where(p => p.ExternalId == externalId).Select(p => p.Id).FirstOrDefault();
        }

        public int ProductIdFromBusinessKey(string lookupCode)
        {
            return _data.Products.Where(p => p.LookupCode == lookupCode).Select(p => p.Id).FirstOrDefault();
        }

        public Product LoadProduct(int id, ProductEntities entities)
        {
            return Copy(_data.Products.FirstOrDefault(p => p.Id == id));
        }

        public void SetProductExternalId(int id, string externalId)
        {
            _data.Products.First(p => p.Id == id).ExternalId = externalId;
            Save();
        }

        public Product SaveProduct(Product product, bool validate, bool overwrite, out ProblemReport[] reports)
        {
            reports = new ProblemReport[0];
            if (string.IsNullOrEmpty(product.LookupCode))
            {
                reports = Problem("A product needs a lookup code.");
                return null;
            }
            if (product.Id == 0)
            {
                product.Id = ++_data.LastId;
            }
            _data.Products.RemoveAll(p => p.Id == product.Id);
            _data.Products.Add(product);
            _data.ProductChanges.RemoveAll(c => c.Id == product.Id);
            _data.ProductChanges.Add(new ProductChange { Id = product.Id, ChangeDate = DateTime.UtcNow });
            Save();
            return product;
        }

        public void DeleteProduct(int id)
        {
            _data.Products.RemoveAll(p => p.Id == id);
            Save();
        }

        public ProductChange[] GetProductChangeList(ChangeType type, DateTime since)
        {
            return _data.ProductChanges.Where(c => c.ChangeDate > since).ToArray();
        }

        public int TransactionIdFromBusinessKey(string externalTransactionId)
        {
            return _data.Transactions.Where(t => t.ExternalTransactionId == externalTransactionId).Select(t => t.Id).FirstOrDefault();
        }

        public Transaction SubmitTransaction(Transaction transaction, bool validate, bool overwrite, bool process, out ProblemReport[] reports)
        {
            reports = new ProblemReport[0];
            if (!_data.Devices.Any(d => d.Id == transaction.DeviceId && d.StoreId == transaction.StoreId))
            {
                reports = Problem("The store " + transaction.StoreId + " has no device " + transaction.DeviceId + ".");
                return null;
            }
            transaction.Id = ++_data.LastId;
            _data.Transactions.Add(transaction);
            Save();
            return transaction;
        }

        public Store LoadStoreByBusinessKey(string code, StoreEntities entities)
        {
            return Copy(_data.Stores.FirstOrDefault(s => s.Code == code));
        }

        public int DeviceIdFromRegisterNumber(int storeId, string registerNumber)
        {
            return _data.Devices.Where(d => d.StoreId == storeId && d.RegisterNumber == registerNumber).Select(d => d.Id).FirstOrDefault();
        }

        public InventoryTransactionChangeNotice[] GetInventoryTransactionChangeNoticeByLocation(string locationCode, DateTime since, int max)
        {
            return _data.InventoryTransactions.Where(t => t.LocationCode == locationCode && t.LastChange > since).Take(max)
                .Select(t => new InventoryTransactionChangeNotice { Id = t.Id, LastChange = t.LastChange }).ToArray();
        }

        public InventoryTransactionEx LoadInventoryTransactionEx(int id, InventoryTransactionEntities entities)
        {
            return Copy(_data.InventoryTransactions.FirstOrDefault(t => t.Id == id));
        }

        public bool SetInventoryTransactionExternalId(int id, string externalId)
        {
            var transaction = _data.InventoryTransactions.FirstOrDefault(t => t.Id == id);
            if (transaction == null)
            {
                return false;
            }
            transaction.ExternalId = externalId;
            Save();
            return true;
        }

        public InventoryTransactionEx SubmitInventoryTransactionEx(InventoryTransactionEx transaction, bool validate, bool process, out ProblemReport[] reports)
        {
            reports = new ProblemReport[0];
            var unknown = transaction.Products.FirstOrDefault(p => ProductIdFromBusinessKey(p.LookupCode) == 0);
            if (unknown != null)
            {
                reports = Problem("The Director has no product " + unknown.LookupCode + ".");
                return null;
            }
            transaction.Id = ++_data.LastId;
            transaction.LastChange = DateTime.UtcNow;
            _data.InventoryTransactions.Add(transaction);
            Save();
            return transaction;
        }
    }
}

namespace LorlaVel.VSFramework.Services
{
    public static class DataSyncService
    {
        /// <summary>
        /// The stand-in calls no URL; the Director's data comes from the DIRECTOR_DATA file.
        /// </summary>
        public static DataSyncWse GetService(string url, int timeout, string deviceKey, string password)
        {
            return new DataSyncWse();
        }
    }
}
