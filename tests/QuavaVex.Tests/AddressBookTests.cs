using System.Collections.Generic;
using EndpointWithType = QuavaVex.Models.AddressBook.alvavik.EndpointWithType;
using QuavaVex.Models.AddressBook.Jas;
using QuavaVex.ViewModels;
using Xunit;

namespace QuavaVex.Tests
{
    public class AddressBookTests
    {
        [Fact]
        public void ContactHeader_AddressKeepsEveryFieldAfterThePrefix()
        {
            var contact = new AddressBookData
            {
                Name = new ContactName { FirstName = "Ann", LastName = "Lee" },
                Endpoints = new List<EndpointWithType>
                {
                    new EndpointWithType { ep = "adr:PO Box 7;;;1 Main St;Town;ST;12345;US;", type = "home" }
                }
            };

            Assert.Equal("PO Box 7, , , 1 Main St, Town, ST, 12345, US", new ContactHeaderViewModel(contact).Address);
        }
    }
}
