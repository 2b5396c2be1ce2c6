using System;
using System.Linq;
using LorlaVel.VSFramework.DataSync;
using Xunit;
using static Tests.Scratch;

namespace Tests
{
    public class SyncTests
    {
        [Fact]
        public void CustomersAreSavedOrLinkedInTheDirector()
        {
            var director = NewDirector(Profile(SyncEntityName.Customer, SyncEntityDirection.Import, SyncMaster.Slave));
            director.Customers.Add(new Customer { Id = 1, AccountNumber = "C100", LastName = "Lee" });
            var scratch = new Scratch(
                "<CustomerRet><ListID>20</ListID><TimeModified>2026-12-02T12:00:00</TimeModified><CustomerID>C100</CustomerID><LastName>Lee</LastName></CustomerRet>"
                + "<CustomerRet><ListID>21</ListID><TimeModified>2026-12-03T12:00:00</TimeModified><CustomerID>C101</CustomerID><FirstName>Bob</FirstName></CustomerRet>",
                director);

            var log = scratch.Sync("syncCustomerCheckBox");

            Assert.Contains("Status: Customer sync complete: Processed: 2, Updates: 1, Errors: 0", log);
            var customers = scratch.Director.Customers;
            Assert.Equal("20", customers.Single(c => c.AccountNumber == "C100").ExternalId);
            Assert.Equal("Bob", customers.Single(c => c.ExternalId == "21").FirstName);
            Assert.Equal(new DateTime(2026, 12, 3, 12, 0, 0), scratch.Director.Profiles[0].LastImportDate);
        }
    }
}
