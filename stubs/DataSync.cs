// Replacement for the maker's data sync types (LorlaVel.VSFramework.DataSync and
// LorlaVel.VSFramework.OrderProcessing), which no registry serves: the members that the add-on's
// mappers and SyncForm use, and the few the Director stand-in keeps its data with.
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace LorlaVel.VSFramework.OrderProcessing
{
    [XmlType("OrderCustomer")]
    public class Customer
    {
        public string AccountNumber { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string Address1 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string EmailAddress { get; set; }
        public string Phone1 { get; set; }
        public string Phone2 { get; set; }
        public string MobilePhone { get; set; }
        public string FaxNumber { get; set; }
    }
}

namespace LorlaVel.VSFramework.DataSync
{
    public enum SyncEntityName { Customer, Product, SalesTransaction, Inventory }

    [Flags]
    public enum SyncEntityDirection { Import = 1, Export = 2 }

    public enum SyncMaster { Master, Slave }

    public class SyncPropertyMap
    {
        public string LorlaVelProperty { get; set; }
        public string ExternalProperty { get; set; }
    }

    public class SyncPropertyMapCollection : Collection<SyncPropertyMap>
    {
    }

    public class SyncProfile
    {
        public SyncEntityName Entity { get; set; }
        public SyncEntityDirection Direction { get; set; }
        public SyncMaster Master { get; set; }
        public DateTime LastImportDate { get; set; }
        public DateTime LastExportDate { get; set; }
        public SyncPropertyMapCollection PropertyMaps { get; set; } = new SyncPropertyMapCollection();
    }

    public enum CustomerPriceLevels { Level1, Level2, Level3, Level4, Level5 }

    public enum CustomerTypes { Custom }

    public class Customer : OrderProcessing.Customer
    {
        public int Id { get; set; }
        public string ExternalId { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public decimal CreditBalance { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsTaxExempt { get; set; }
        public DateTime LastPurchase { get; set; }
        public CustomerPriceLevels? PriceLevel { get; set; }
        public CustomerTypes Type { get; set; }
    }

    public enum ProductTypes { Merchandise, NoStock, Kit, GiftCard, Fee }

    public class ProductCoreContent
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebAlias { get; set; }
        public bool? WebEnabled { get; set; }
        public decimal Weight { get; set; }
        public string SubDescription1 { get; set; }
        public string SubDescription2 { get; set; }
        public string SubDescription3 { get; set; }
    }

    public class ProductCoreData
    {
        public decimal BasePrice { get; set; }
        public decimal PriceLevelA { get; set; }
        public decimal PriceLevelB { get; set; }
        public decimal PriceLevelC { get; set; }
        public decimal MSRP { get; set; }
        public decimal ReorderPoint { get; set; }
        public bool? NoDiscounts { get; set; }
        public string PrimarySupplier { get; set; }
        public string DepartmentCode { get; set; }
        public ProductTypes? Type { get; set; }
    }

    public class Product
    {
        public int Id { get; set; }
        public string LookupCode { get; set; }
        public string ExternalId { get; set; }
        public ProductCoreContent CoreContent { get; set; }
        public ProductCoreData CoreData { get; set; }
    }

    public class ProductChange
    {
        public int Id { get; set; }
        public DateTime ChangeDate { get; set; }
    }

    public enum TransactionChannels { POS }

    public class Transaction
    {
        public int Id { get; set; }
        public string ExternalTransactionId { get; set; }
        public string ExternalBatchId { get; set; }
        public int StoreId { get; set; }
        public int DeviceId { get; set; }
        public TransactionChannels Channel { get; set; }
        public string CashierCode { get; set; }
        public string Comment { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public string AccountNumber { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string Address1 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string Phone1 { get; set; }
        public string Phone2 { get; set; }
        public TransactionLine[] TransactionLines { get; set; }
        public TransactionPayment[] TransactionPayments { get; set; }
    }

    public class TransactionLine
    {
        public string LookupCode { get; set; }
        public string Description { get; set; }
        public decimal Cost { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal FullPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal TransactionDiscount { get; set; }
        public decimal Tax { get; set; }
        public TaxDetail[] TaxDetails { get; set; }
    }

    public class TaxDetail
    {
        public string TaxCode { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Tax { get; set; }
    }

    public class TransactionPayment
    {
        public string TenderCode { get; set; }
        public decimal Amount { get; set; }
    }

    public enum InventoryMovementType { Adjustment_Ignore, ExternalCount, MovementOut, SalesProcessed }

    public class InventoryTransactionProduct
    {
        public string LookupCode { get; set; }
        public decimal Quantity { get; set; }
    }

    public class InventoryTransactionEx
    {
        public int Id { get; set; }
        public string ExternalId { get; set; }
        public string LocationCode { get; set; }
        public string SourceStoreCode { get; set; }
        public InventoryMovementType Movement { get; set; }
        public int OrderId { get; set; }
        public DateTime TransactionDate { get; set; }
        public DateTime LastChange { get; set; }
        public InventoryTransactionProduct[] Products { get; set; }
    }

    public class InventoryTransactionChangeNotice
    {
        public int Id { get; set; }
        public DateTime LastChange { get; set; }
    }

    public class Store
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public int ReplicationLocationId { get; set; }
        public Location[] Locations { get; set; }
    }

    public class Location
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public bool ReplicationAllowed { get; set; }
        public int TransactionMasterStoreId { get; set; }
    }

    public class Device
    {
        public int Id { get; set; }
        public int StoreId { get; set; }
        public string RegisterNumber { get; set; }
    }

    public enum StoreEntities { Locations }

    public enum ProductEntities { Pricing }

    public enum InventoryTransactionEntities { InventoryTransDetails }

    public enum ChangeType { ProductChange }

    public class ProblemReport
    {
        public int Number { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public enum RegisterStatus { Success, InvalidConnectorKey, ConnectorLockedOut, ServiceNotReady }
}
