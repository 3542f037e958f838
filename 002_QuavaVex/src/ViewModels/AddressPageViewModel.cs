/*
 * Holds one address block of a contact for editing, filled once from either the home or the work
 * fields. Company and Title are filled only for the work block and stay null for the home block.
 * AddressCardViewModel builds one of each and reads the properties back when saving. With a null
 * contact every field starts null.
 */
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using System.Windows;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.ViewModels
{
    public class AddressPageViewModel : BindableBase
    {
        private string company;
        private string title;
        private string address1;
        private string address2;
        private string address3;
        private string city;
        private string state;
        private string zip;
        private string country;

        /// <summary>
        /// When homeAddress is true the Home* fields are read, otherwise the Work* fields plus
        /// Company and JobTitle. Each setter raises change notification, but no view is listening
        /// yet during construction.
        /// </summary>
        public AddressPageViewModel(IContact contact, bool homeAddress)
        {
            if (contact != null)
            {
                if (homeAddress)
                {
                    Address1 = contact.HomeStreet1;
                    Address2 = contact.HomeStreet2;
                    Address3 = contact.HomeStreet3;
                    City = contact.HomeCity;
                    State = contact.HomeState;
                    Zip = contact.HomeZip;
                    Country = contact.HomeCountry;
                }
                else
                {
                    Company = contact.Company;
                    Title = contact.JobTitle;
                    Address1 = contact.WorkStreet1;
                    Address2 = contact.WorkStreet2;
                    Address3 = contact.WorkStreet3;
                    City = contact.WorkCity;
                    State = contact.WorkState;
                    Zip = contact.WorkZip;
                    Country = contact.WorkCountry;
                }
            }
        }

        /// <summary>
        /// Computed from the email model on every read with no change notification, so a view sees
        /// the migration state current at the time it reads the property.
        /// </summary>
        public bool AccountIsLANRAVEX => !EmailModel.Instance.AccountMigratedToOath;

        public string Company { get { return company; } set { SetProperty(ref company, value); } }
        public string Title { get { return title; } set { SetProperty(ref title, value); } }
        public string Address1 { get { return address1; } set { SetProperty(ref address1, value); } }
        public string Address2 { get { return address2; } set { SetProperty(ref address2, value); } }
        public string Address3 { get { return address3; } set { SetProperty(ref address3, value); } }
        public string City { get { return city; } set { SetProperty(ref city, value); } }
        public string State { get { return state; } set { SetProperty(ref state, value); } }
        public string Zip { get { return zip; } set { SetProperty(ref zip, value); } }
        public string Country { get { return country; } set { SetProperty(ref country, value); } }
    }
}
