/*
 * Backs an editable contact page. It copies the screen name, primary and two other emails, the
 * nickname and five phone slots from an IContact into properties. Each property raises change
 * notifications through Prism's BindableBase.SetProperty. Phone types and the preferred-email
 * choice that are missing on the contact get per-slot defaults. PreferredEmailAddress works out
 * which address to use from that choice, with fallbacks when it is blank. The nickname help
 * command sends a "comingSoon" command to the shared CommandHandler instance.
 */
using System.Windows;
using QuavaVex.Enums;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Input;
using QuavaVex.Models.AddressBook;
using QuavaVex.Util;
using System.Windows.Controls;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// Setting a property here changes only this object; nothing shown writes the values back to
    /// the IContact.
    /// </summary>
    public class ContactPageViewModel : BindableBase
    {
        #region Data Members

        /// <summary>
        /// Backing fields for the bindable properties below, written only through SetProperty so
        /// that changes are announced.
        /// </summary>
        private string screenName;
        private string primaryEmail;
        private string otherEmail1;
        private string otherEmail2;
        private PreferredEmailType preferredEmail;
        private string nickname;
        private string phone1;
        private PhoneType phone1Type;
        private string phone2;
        private PhoneType phone2Type;
        private string phone3;
        private PhoneType phone3Type;
        private string phone4;
        private PhoneType phone4Type;
        private string phone5;
        private PhoneType phone5Type;

        #endregion

        /// <summary>
        /// A null contact leaves every string null and every type field at its enum default, not
        /// the per-slot defaults below. The help command is still created.
        /// </summary>
        public ContactPageViewModel(IContact contact)
        {
            if (contact != null)
            {
                ScreenName = contact.ScreenName;
                PrimaryEmail = contact.PrimaryEmail;
                OtherEmail1 = contact.Email1;
                OtherEmail2 = contact.Email2;
                // Without a stored choice, the screen name is treated as the preferred address.
                PreferredEmail = contact.PreferredEmail ?? PreferredEmailType.ScreenName;
                Phone1 = contact.Phone1;
                // Each phone slot has its own default type: Mobile, Work, Home, Company and Main
                // for slots 1 to 5.
                Phone1Type = contact.Phone1Type ?? PhoneType.Mobile;
                Phone2 = contact.Phone2;
                Phone2Type = contact.Phone2Type ?? PhoneType.Work;
                Phone3 = contact.Phone3;
                Phone3Type = contact.Phone3Type ?? PhoneType.Home;
                Phone4 = contact.Phone4;
                Phone4Type = contact.Phone4Type ?? PhoneType.Company;
                Phone5 = contact.Phone5;
                Phone5Type = contact.Phone5Type ?? PhoneType.Main;
                Nickname = contact.Nickname;
            }

            #region Nickname
            // The command is built on every path, so a binding to NicknameHelpCommand always finds
            // one.
            NicknameHelpCommand = new DelegateCommand(() => 
            {
                CommandHandler.Instance.HandleCommand("comingSoon");
            });
            #endregion
        }

        /// <summary>
        /// Recomputed on each read. The setters shown do not raise a change notification for it, so
        /// a bound view sees a new value only when it reads the property again.
        /// </summary>
        public string PreferredEmailAddress
        {
            get
            {
                string address = string.Empty;
                // Any PreferredEmail value other than the three cases leaves the address empty and
                // goes straight to the fallbacks.
                switch (PreferredEmail)
                {
                    case PreferredEmailType.ScreenName:
                        address = this.ScreenName;
                        break;
                    case PreferredEmailType.Email1:
                        address = this.OtherEmail1;
                        break;
                    case PreferredEmailType.Email2:
                        address = this.OtherEmail2;
                        break;
                }
                // With the preferred address blank, the fallback order is PrimaryEmail, then
                // OtherEmail1, then OtherEmail2. For example, PreferredEmail Email1 with
                // OtherEmail1 blank and PrimaryEmail "a@x" returns "a@x". If all are blank, the
                // result is whatever the switch produced, which can be null when ScreenName is
                // null.
                if (string.IsNullOrWhiteSpace(address))
                {
                    if (!string.IsNullOrEmpty(primaryEmail))
                    {
                        address = primaryEmail;
                    }
                    else if (!string.IsNullOrWhiteSpace(this.OtherEmail1))
                    {
                        address = this.OtherEmail1;
                    }
                    else if (!string.IsNullOrWhiteSpace(this.OtherEmail2))
                    {
                        address = this.OtherEmail2;
                    }
                }
                return address;
            }
        }

        #region Properties
        public string ScreenName
        {
            get
            {
                return screenName;
            }

            set
            {
                // SetProperty stores the value and raises PropertyChanged only when the new value
                // differs from the current one. The same pattern holds for every property below.
                SetProperty(ref screenName, value);
            }
        }

        public string PrimaryEmail
        {
            get
            {
                return primaryEmail;
            }

            set
            {
                SetProperty(ref primaryEmail, value);
            }
        }

        public string OtherEmail1
        {
            get
            {
                return otherEmail1;
            }

            set
            {
                SetProperty(ref otherEmail1, value);
            }
        }

        public string OtherEmail2
        {
            get
            {
                return otherEmail2;
            }

            set
            {
                SetProperty(ref otherEmail2, value);
            }
        }

        /// <summary>
        /// Selects which address PreferredEmailAddress tries first.
        /// </summary>
        public PreferredEmailType PreferredEmail
        {
            get
            {
                return preferredEmail;
            }

            set
            {
                SetProperty(ref preferredEmail, value);
            }
        }

        public string Phone1
        {
            get
            {
                return phone1;
            }

            set
            {
                SetProperty(ref phone1, value);
            }
        }

        /// <summary>
        /// Each PhoneType pairs with the phone number of the same slot and is kept separately from
        /// it.
        /// </summary>
        public PhoneType Phone1Type
        {
            get
            {
                return phone1Type;
            }

            set
            {
                SetProperty(ref phone1Type, value);
            }
        }

        public string Phone2
        {
            get
            {
                return phone2;
            }

            set
            {
                SetProperty(ref phone2, value);
            }
        }

        public PhoneType Phone2Type
        {
            get
            {
                return phone2Type;
            }

            set
            {
                SetProperty(ref phone2Type, value);
            }
        }

        public string Phone3
        {
            get
            {
                return phone3;
            }

            set
            {
                SetProperty(ref phone3, value);
            }
        }

        public PhoneType Phone3Type
        {
            get
            {
                return phone3Type;
            }

            set
            {
                SetProperty(ref phone3Type, value);
            }
        }

        public string Phone4
        {
            get
            {
                return phone4;
            }

            set
            {
                SetProperty(ref phone4, value);
            }
        }


        public PhoneType Phone4Type
        {
            get
            {
                return phone4Type;
            }

            set
            {
                SetProperty(ref phone4Type, value);
            }
        }

        public string Phone5
        {
            get
            {
                return phone5;
            }

            set
            {
                SetProperty(ref phone5, value);
            }
        }

        public PhoneType Phone5Type
        {
            get
            {
                return phone5Type;
            }

            set
            {
                SetProperty(ref phone5Type, value);
            }
        }

        public string Nickname
        {
            get
            {
                return nickname;
            }

            set
            {
                SetProperty(ref nickname, value);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Assigned once in the constructor; the private setter keeps outside code from replacing
        /// it.
        /// </summary>
        public ICommand NicknameHelpCommand { get; private set; }
        #endregion
    }
}
