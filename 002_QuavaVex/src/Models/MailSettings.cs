/*
 * Holds the mail and address-book preferences as a lazily created singleton. Each setting is a
 * DatabasePref that the constructor gives a storage key, a default and one of the per-category
 * lists, so Reset can restore a whole category and re-raise change notifications for it. Property
 * setters write through to the pref and raise PropertyChanged, mostly under the pref's subkey.
 * Spell-check-before-send is kept in step with JAS settings requests, while blocked senders,
 * blocked words, mail filters and the people-I-know flag move through JwsSupport requests whose
 * callbacks fill the public lists and strings here. PrefetchSettingsData starts that loading on
 * background tasks; the filter lists share _mailMessageFiltersListLocker and the folder dictionary
 * is built under _fetchLock.
 */
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Management;
using System.ComponentModel;
using QuavaVex.Util;
using QuavaVex.Controls;
using QuavaVex.Properties;
using System.Windows.Media;
using QuavaVex.ExtensionMethods;
using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using Microsoft.Win32;
using System.Windows;
using QuavaVex.Models.Email.JWS;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuavaVex.Jws;
using QuavaVex.Jas.Parameters;
using NuGet;
using GongSolutions.Wpf.DragDrop.Utilities;
using System.Threading.Tasks;
using System.Net;
using System.Threading;

namespace QuavaVex.Models
{
    /// <summary>
    /// BindableBase supplies OnPropertyChanged. Both the string and the expression overloads are
    /// used below, and the string calls pass a pref subkey, so a binding is refreshed only under
    /// whichever name its setter raises.
    /// </summary>
    public class MailSettings: BindableBase
    {
        
        /// <summary>
        /// Used by the catch blocks throughout the class; the JWS callbacks log through it and
        /// still return true.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("MailSettings");

        #region Prefs
        private static MailSettings _instance;
        public static MailSettings Instance
        {
            get
            {
                // The first read builds the instance, which runs the constructor and so creates
                // every pref and may request the people-I-know flag.
                if (_instance is null)
                {
                    _instance = new MailSettings();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Each DatabasePref field is assigned once in the constructor and never replaced; the
        /// accessors below only call Get and Set on it.
        /// </summary>
        private DatabasePref<bool> _SendersEmailAddress;
        private DatabasePref<bool> _WarnBeforeEmailWithPictures;
        private DatabasePref<bool> _HideImagesAndLinksFromUnknown;

        private DatabasePref<bool> _ConfirmEmailSend;
        private DatabasePref<bool> _ConfirmDelete;
        private DatabasePref<bool> _ShowSentAd;
        private DatabasePref<bool> _insertTab;
        private DatabasePref<bool> _PlaySoundOnReceive;
        private DatabasePref<bool> _DisplayNextOnDelete;
        private DatabasePref<bool> _RemindIfUnsentDrafts;
        private DatabasePref<bool> _SaveImagesToFolder;
        private DatabasePref<bool> _SaveReadMailLocally;
        private DatabasePref<bool> _SaveSentMailLocally;
        private DatabasePref<bool> _autoSaveDraft;
        private DatabasePref<bool> _permanentDeleteSpam;
        /// <summary>
        /// Stored as a long rather than a bool. SetSpellCheckBeforeSend writes only 0 or 1, and it
        /// treats a stored -1 as a sign that the value still has to be fetched through a JAS
        /// settings request.
        /// </summary>
        private DatabasePref<long> _spellCheckBeforeSend;

        private DatabasePref<bool> _showUnreadCountOnly;
        private DatabasePref<bool> _ReplyQuoteStyleBlueBar;
        /// <summary>
        /// Holds the numeric value of a MailImageOptions member; the default 0 is promptMe.
        /// </summary>
        private DatabasePref<long> _ImageInsertOption;
        private DatabasePref<bool> _showMessagePreview;
        private DatabasePref<bool> _showAttachmentPreview;
        private DatabasePref<bool> _useRelativeDate;

        private DatabasePref<bool> _enableSpamFilters;
        private DatabasePref<bool> _enableBlockedAddresses;
        private DatabasePref<bool> _enableBlockedWords;
        /// <summary>
        /// Not a DatabasePref, so it is neither stored locally nor affected by Reset;
        /// UpdatePeopleIKnowSetting and the EnableBlockAllButPeopleIKnow setter are the only
        /// writers.
        /// </summary>
        private bool _enableBlockAllButPeopleIKnow;

        private DatabasePref<string> _ImageSaveFolder;
        private DatabasePref<string> _FontCSS;
        private DatabasePref<string> _mailboxFontSize;
        private DatabasePref<string> _mailDisplayName;

        private DatabasePref<long> _mailboxDefaultZoom;
        
        private DatabasePref<string> _blockedAddresses;

        /// <summary>
        /// Bitmask of visible address-book columns. The bit positions are listed above the ShowAb
        /// properties, and the default 7 sets bits 0, 1 and 2: contact name, email and phone
        /// number.
        /// </summary>
        private DatabasePref<long> _contactColumns;
        private DatabasePref<string> _addressBookFontSize;

        
        #endregion
        /// <summary>
        /// One list per MailPrefCategory, indexed by casting the category to int; the array has
        /// eight lists, matching the eight categories before count. The lists for signature,
        /// mailFilters and spell receive no prefs in the constructor, so resetting those categories
        /// changes nothing.
        /// </summary>
        private List<ResetablePref>[] _mailPrefs = {
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>()
        };
        /* order should match MailSettings.MailPrefCategory */
        public enum MailPrefCategory
        {
            general,
            advanced,
            signature,
            fontAndText,
            spam,
            mailFilters,
            spell,
            addressBook,
            /// <summary>
            /// A sentinel equal to the number of categories (8), not a category of its own; passing
            /// it to Reset would index past the end of _mailPrefs.
            /// </summary>
            count
        }

        /// <summary>
        /// The members' values are the numbers stored in the ImageInsertOption pref (promptMe 0,
        /// forMail 1, full 2, Unset 3), so reordering the members changes the meaning of saved
        /// values.
        /// </summary>
        public enum MailImageOptions
        {
            promptMe,
            forMail,
            full,
            Unset

        }

        private MailSettings()
        {
            // Every pref gets a storage key, a default and the category list it joins. The list
            // chosen here, not the region an accessor sits in, decides which Reset call restores
            // it.
            _SendersEmailAddress = new DatabasePref<bool>("MailPref.SendersEmailAddress", true, _mailPrefs[(int)MailPrefCategory.general]);
            _WarnBeforeEmailWithPictures = new DatabasePref<bool>("MailPref.WarnBeforeEmailWithPictures", true, _mailPrefs[(int)MailPrefCategory.general]);
            _HideImagesAndLinksFromUnknown = new DatabasePref<bool>("MailPref.HideImagesAndLinksFromUnknown", true, _mailPrefs[(int)MailPrefCategory.general]);

            _ConfirmEmailSend = new DatabasePref<bool>("MailPref.ConfirmEmailSend", true, _mailPrefs[(int)MailPrefCategory.general]);
            _ConfirmDelete = new DatabasePref<bool>("MailPref.ConfirmDelete", true, _mailPrefs[(int)MailPrefCategory.general]);
            _ShowSentAd = new DatabasePref<bool>("MailPref.ShowSentAd", true, _mailPrefs[(int)MailPrefCategory.general]);
            _insertTab = new DatabasePref<bool>("MailPref.InsertTab", true, _mailPrefs[(int)MailPrefCategory.general]);
            // 0 means off; see SetSpellCheckBeforeSend for how -1 is treated.
            _spellCheckBeforeSend = new DatabasePref<long>("MailPref.SpellCheckBeforeSend", 0, _mailPrefs[(int)MailPrefCategory.general]);
            _showUnreadCountOnly = new DatabasePref<bool>("MailPref.ShowUnreadCountOnly", true, _mailPrefs[(int)MailPrefCategory.general]);
            _ReplyQuoteStyleBlueBar = new DatabasePref<bool>("MailPref.ReplyQuoteStyleBlueBar", true, _mailPrefs[(int)MailPrefCategory.general]);
            _ImageInsertOption = new DatabasePref<long>("MailPref.ImageInsertOption", 0, _mailPrefs[(int)MailPrefCategory.general]);
            _showMessagePreview = new DatabasePref<bool>("MailPref.ShowMessagePreview", false, _mailPrefs[(int)MailPrefCategory.general]);
            _showAttachmentPreview = new DatabasePref<bool>("MailPref.ShowAttachmentPreview", true, _mailPrefs[(int)MailPrefCategory.general]);
            _useRelativeDate = new DatabasePref<bool>("MailPref.UseRelativeDate", true, _mailPrefs[(int)MailPrefCategory.general]);
            
            _PlaySoundOnReceive = new DatabasePref<bool>("MailPref.PlaySoundOnReceive", true, _mailPrefs[(int)MailPrefCategory.advanced]);
            _DisplayNextOnDelete = new DatabasePref<bool>("MailPref.DisplayNextOnDelete", false, _mailPrefs[(int)MailPrefCategory.advanced]);
            _RemindIfUnsentDrafts = new DatabasePref<bool>("MailPref.RemindIfUnsentDrafts", true, _mailPrefs[(int)MailPrefCategory.advanced]);
            _SaveImagesToFolder = new DatabasePref<bool>("MailPref.SaveImagesToFolder", false, _mailPrefs[(int)MailPrefCategory.advanced]);
            _SaveReadMailLocally = new DatabasePref<bool>("MailPref.SaveReadMailLocally", false, _mailPrefs[(int)MailPrefCategory.advanced]);
            _SaveSentMailLocally = new DatabasePref<bool>("MailPref.SaveSentMailLocally", false, _mailPrefs[(int)MailPrefCategory.advanced]);
            _autoSaveDraft = new DatabasePref<bool>("MailPref.AutoSaveDraft", true, _mailPrefs[(int)MailPrefCategory.advanced]);
            _permanentDeleteSpam = new DatabasePref<bool>("MailPref.PermanentDeleteSpam", false, _mailPrefs[(int)MailPrefCategory.advanced]);
            
            // The default folder sits under the user's Pictures folder, named by a resource
            // string, and is computed each time the singleton is built.
            string defaultImageSaveFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Resources.MailSettingImageDefaultFolder);
            _ImageSaveFolder = new DatabasePref<string>("MailPref.ImageSaveFolder", defaultImageSaveFolder, _mailPrefs[(int)MailPrefCategory.advanced]);
            
            _FontCSS = new DatabasePref<string>("MailPref.FontCSS", "font-family: arial, helvetica, sans-serif; font-size: 10pt; color: rgb(0, 0, 0); font-style: normal; font-weight: normal; background-color: rgb(255, 255, 255);", _mailPrefs[(int)MailPrefCategory.fontAndText]);
            
            // Font sizes are kept as numeric strings. The getters parse them with Enum.TryParse,
            // which accepts a numeric string, so "14" reads back as the FontSize with value 14.
            _mailboxFontSize = new DatabasePref<string>("MailPref.MailboxFontSize", 14.ToString(), _mailPrefs[(int)MailPrefCategory.fontAndText]);
            // The display name joins the general list, so Reset(general) clears it back to an
            // empty string.
            _mailDisplayName = new DatabasePref<string>("MailPref.DisplayName", string.Empty, _mailPrefs[(int)MailPrefCategory.general]);
            _mailboxDefaultZoom = new DatabasePref<long>("MailPref.DefaultZoom", 100, _mailPrefs[(int)MailPrefCategory.fontAndText]);
            // The three spam toggles and the blocked-address string are also registered under
            // general, so Reset(spam) leaves them as they are.
            _enableSpamFilters = new DatabasePref<bool>("MailPref.EnableSpamControls", true, _mailPrefs[(int)MailPrefCategory.general]);
            _enableBlockedAddresses = new DatabasePref<bool>("MailPref.EnableBlockedAddresses", true, _mailPrefs[(int)MailPrefCategory.general]);
            _enableBlockedWords = new DatabasePref<bool>("MailPref.EnableBlockedWords", true, _mailPrefs[(int)MailPrefCategory.general]);
            _blockedAddresses = new DatabasePref<string>("MailPref.BlockedAddresses", string.Empty, _mailPrefs[(int)MailPrefCategory.general]);
            // The key uses an AddressbookPref prefix but still lives in this class and is reset
            // with the addressBook category.
            _contactColumns = new DatabasePref<long>("AddressbookPref.ContactColumns", 7, _mailPrefs[(int)MailPrefCategory.addressBook]);
            // Registered under fontAndText, so Reset(fontAndText) restores the address-book size
            // together with the mailbox font settings.
            _addressBookFontSize = new DatabasePref<string>("MailPref.AddressBook", 14.ToString(), _mailPrefs[(int)MailPrefCategory.fontAndText]);

            // Only run on UI thread to avoid breaking the design mode window.
            if (Application.Current?.Dispatcher != null)
            {
                // The people-I-know request only goes out when a WPF application with a dispatcher
                // exists. Otherwise the flag keeps its default false until
                // UpdatePeopleIKnowSetting is called again.
                UpdatePeopleIKnowSetting();
            }
        }

        #region General Accessors
        /// <summary>
        /// Unlike most setters here, this one and a few others raise the notification under the
        /// property name itself rather than the pref's subkey.
        /// </summary>
        public bool UseRelativeDate
        {
            get { return _useRelativeDate.Get(); }
            set 
            {
                _useRelativeDate.Set(value);
                OnPropertyChanged(() => UseRelativeDate);
            }
        }
        public bool SendersEmailAddress
        {
            get { return _SendersEmailAddress.Get(); }
            set
            {
                _SendersEmailAddress.Set(value);
                OnPropertyChanged(() => SendersEmailAddress);
            }
        }
        public bool WarnBeforeEmailWithPictures
        {
            get { return _WarnBeforeEmailWithPictures.Get(); }
            set
            {
                _WarnBeforeEmailWithPictures.Set(value);
                // Raised under the pref's subkey. Reset raises the same subkey string, so a
                // binding listening for it is refreshed by both paths.
                OnPropertyChanged(_WarnBeforeEmailWithPictures.GetSubKey());
            }
        }
        public bool HideImagesAndLinksFromUnknown
        {
            get { return _HideImagesAndLinksFromUnknown.Get(); }
            set
            {
                
                // Only a real change goes further, so assigning the current value neither notifies
                // nor contacts JwsSupport.
                if (_HideImagesAndLinksFromUnknown.Get() != value)
                {
                    // Stores and notifies through the public helper, which other callers can use
                    // without the JWS push below.
                    InitializeHideImagesAndLinksFromUnknownFromHost(value);

                    // The "web.blockImages" attribute is sent, wrapped as a JSON boolean, only
                    // when the JWS API is in use.
                    if (JwsSupport.UseJwsApi())
                    {
                        JwsSupport.Instance.SetAttribute("web.blockImages", new JValue(value));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the value and raises the subkey notification but sends nothing through
        /// JwsSupport, so a value applied here is not echoed back out. The return value is always
        /// the argument.
        /// </summary>
        public bool InitializeHideImagesAndLinksFromUnknownFromHost(bool value)
        {
            _HideImagesAndLinksFromUnknown.Set(value);
            OnPropertyChanged(_HideImagesAndLinksFromUnknown.GetSubKey());
            return value;
        }
        public bool ConfirmEmailSend
        {
            get { return _ConfirmEmailSend.Get(); }
            set
            {
                _ConfirmEmailSend.Set(value);
                OnPropertyChanged(_ConfirmEmailSend.GetSubKey());
            }
        }
        public bool ConfirmDelete
        {
            get { return _ConfirmDelete.Get(); }
            set
            {
                _ConfirmDelete.Set(value);
                OnPropertyChanged(_ConfirmDelete.GetSubKey());
            }
        }
        public bool ShowSentAd
        {
            // Reads false for accounts without ad support, whatever is stored, while the setter
            // still saves the chosen value.
            get { return UserAccount.Active.IsAdSupported && _ShowSentAd.Get(); }
            set
            {
                _ShowSentAd.Set(value);
                OnPropertyChanged(_ShowSentAd.GetSubKey());
            }
        }
        public bool InsertTab
        {
            // Reads false whenever CanInsertTab is false, so a stored true is kept but ignored
            // while a screen reader is running.
            get { return CanInsertTab && _insertTab.Get(); }
            set
            {
                _insertTab.Set(value);
                OnPropertyChanged(_insertTab.GetSubKey());
            }
        }
        public bool ShowMessagePreview
        {
            get { return _showMessagePreview.Get(); }
            set
            {
                _showMessagePreview.Set(value);
                OnPropertyChanged(_showMessagePreview.GetSubKey());
            }
        }
        public bool ShowAttachmentPreview
        {
            get { return _showAttachmentPreview.Get(); }
            set
            {
                _showAttachmentPreview.Set(value);
                OnPropertyChanged(_showAttachmentPreview.GetSubKey());
            }
        }
        public bool CanInsertTab
        {
            // Evaluated on every read, and no change notification is raised when the screen reader
            // state changes.
            get { return !Win32API.IsScreenReaderOn(); }
        }
        public bool ShowUnreadCountOnly
        {
            get { return _showUnreadCountOnly.Get(); }
            set
            {
                _showUnreadCountOnly.Set(value);
                OnPropertyChanged(_showUnreadCountOnly.GetSubKey());
            }
        }
        public bool ReplyQuoteStyleBlueBar
        {
            get { return _ReplyQuoteStyleBlueBar.Get(); }
            set
            {
                _ReplyQuoteStyleBlueBar.Set(value);
                OnPropertyChanged(_ReplyQuoteStyleBlueBar.GetSubKey());
            }
        }
        public long ImageInsertOption
        {
            get { return _ImageInsertOption.Get(); }
            set
            {
                _ImageInsertOption.Set(value);
                OnPropertyChanged(_ImageInsertOption.GetSubKey());
            }

        }

        /// <summary>
        /// A plain cast with no range check. A stored 2 gives full, and a stored value outside 0 to
        /// 3 gives an unnamed enum value.
        /// </summary>
        public MailImageOptions GetImageInsertOption()
        {
            return (MailImageOptions)_ImageInsertOption.Get();
        }
        #endregion

        #region Advanced Accessors
        public bool PlaySoundOnReceive
        {
            get { return _PlaySoundOnReceive.Get(); }
            set
            {
                _PlaySoundOnReceive.Set(value);
                OnPropertyChanged(_PlaySoundOnReceive.GetSubKey());
            }
        }
        public bool DisplayNextOnDelete
        {
            get { return _DisplayNextOnDelete.Get(); }
            set
            {
                _DisplayNextOnDelete.Set(value);
                OnPropertyChanged(_DisplayNextOnDelete.GetSubKey());
            }
        }
        public bool RemindIfUnsentDrafts
        {
            get { return _RemindIfUnsentDrafts.Get(); }
            set
            {
                _RemindIfUnsentDrafts.Set(value);
                OnPropertyChanged(() => RemindIfUnsentDrafts);
            }
        }
        public bool SaveImagesToFolder
        {
            get { return _SaveImagesToFolder.Get(); }
            set
            {
                _SaveImagesToFolder.Set(value);
                OnPropertyChanged(_SaveImagesToFolder.GetSubKey());
            }
        }
        public bool SaveReadMailLocally
        {
            get { return _SaveReadMailLocally.Get(); }
            set
            {
                _SaveReadMailLocally.Set(value);
                OnPropertyChanged(_SaveReadMailLocally.GetSubKey());
            }
        }
        public bool SaveSentMailLocally
        {
            get { return _SaveSentMailLocally.Get(); }
            set
            {
                _SaveSentMailLocally.Set(value);
                OnPropertyChanged(_SaveSentMailLocally.GetSubKey());
            }
        }
        public bool AutoSaveDraft
        {
            get { return _autoSaveDraft.Get(); }
            set
            {
                _autoSaveDraft.Set(value);
                OnPropertyChanged(_autoSaveDraft.GetSubKey());
            }
        }
        public bool PermanentDeleteSpam
        {
            get { return _permanentDeleteSpam.Get(); }
            set
            {
                _permanentDeleteSpam.Set(value);
                OnPropertyChanged(_permanentDeleteSpam.GetSubKey());
            }
        }

        public bool SpellCheckBeforeSend
        {
            // Any nonzero stored value reads as true.
            get { return _spellCheckBeforeSend.Get() != 0; }
            set
            {
                // User changes pass fromJASPref false, so a changed value is uploaded when the JWS
                // API is not in use.
                SetSpellCheckBeforeSend(value, false);
            }
        }
        #endregion


        #region Font Accessors
        public string ImageSaveFolder
        {
            get { return _ImageSaveFolder.Get(); }
            set
            {
                _ImageSaveFolder.Set(value);
                OnPropertyChanged(_ImageSaveFolder.GetSubKey());
            }
        }
        public string FontCSS
        {
            get { return _FontCSS.Get(); }
            set
            {
                _FontCSS.Set(value);
                OnPropertyChanged(_FontCSS.GetSubKey());
            }
        }

        public FontSize MailboxFontSize
        {
            get
            {
                // Any string that is neither a member name nor a number, such as an empty one,
                // falls back to Small.
                if (!Enum.TryParse(_mailboxFontSize.Get(), out FontSize k))
                {
                    k = FontSize.Small;
                }
                return k;
            }
            set
            {
                // Saves the member's numeric value, not its name, so it round-trips through the
                // numeric parse in the getter.
                _mailboxFontSize.Set(((int)value).ToString());
                OnPropertyChanged(_mailboxFontSize.GetSubKey());
            }
        }

        public FontSize AddressBookFontSize
        {
            get
            {
                if (!Enum.TryParse(_addressBookFontSize.Get(), out FontSize k))
                {
                    k = FontSize.Small;
                }
                return k;
            }
            set
            {
                _addressBookFontSize.Set(((int)value).ToString());
                OnPropertyChanged(_addressBookFontSize.GetSubKey());
                // The double form derives from this value, so it is notified too.
                OnPropertyChanged(() => AddressBookFontSizeAsDouble);
            }
        }

        public long MailboxDefaultZoom
        {
            get { return _mailboxDefaultZoom.Get(); }
            set
            {
                _mailboxDefaultZoom.Set(value);
                OnPropertyChanged(() => MailboxDefaultZoom);
            }
        }

        public string MailboxDefaultZoomString
        {
            // Shown as the stored number plus a percent sign; for example, 125 becomes "125%".
            get { return _mailboxDefaultZoom.Get().ToString() + "%"; }
            set
            {
                // Every "%" is removed before parsing, and the default integer parse allows
                // surrounding whitespace, so "75% " from ZoomLevels becomes 75. Anything
                // unparsable stores 100.
                if (Int64.TryParse(value.Replace("%", ""), out long valueAsInt))
                {
                    _mailboxDefaultZoom.Set(valueAsInt);
                }
                else
                {
                    _mailboxDefaultZoom.Set(100);
                }
                // Only the string form is notified here, not MailboxDefaultZoom.
                OnPropertyChanged(() => MailboxDefaultZoomString);
            }
        }

        /// <summary>
        /// Static and shared by every reader; these are the choices offered for the string zoom
        /// property.
        /// </summary>
        static IEnumerable<string> _zoomLevels = new List<string> { "50%", "75% ", "100%", "125%", "150%", "200% ", "400%" };
       
        public IEnumerable<String> ZoomLevels => _zoomLevels;

        /// <summary>
        /// The font size's numeric enum value as a double, for bindings that need a number.
        /// </summary>
        public double MailboxFontSizeAsDouble => (int)MailboxFontSize;

        public double AddressBookFontSizeAsDouble => (int)AddressBookFontSize;

        /// <summary>
        /// Lets callers re-raise the notification for the derived address-book size without
        /// changing the stored value.
        /// </summary>
        public void RefreshForAddressBookFontSize()
        {
            OnPropertyChanged(() => AddressBookFontSizeAsDouble);
        }

        /// <summary>
        /// Reads through Instance, which is this same object since the constructor is private.
        /// Large gives vertical padding 3, ExtraLarge 1, and every other size 5; the left padding
        /// is always 5.
        /// </summary>
        public Thickness FolderHeaderPaddingForMailboxFontSize
        {
            get
            {
                if (MailSettings.Instance.MailboxFontSize == FontSize.Large)
                {
                    return new Thickness(5, 3, 0, 3);
                }
                if (MailSettings.Instance.MailboxFontSize == FontSize.ExtraLarge)
                {
                    return new Thickness(5, 1, 0, 1);

                }
                return new Thickness(5, 5, 0, 5);
            }
        }
        #endregion

        #region Misc

        public string DisplayName
        {
            get { return _mailDisplayName.Get(); }
            set
            {
                _mailDisplayName.Set(value);
                OnPropertyChanged(_mailDisplayName.GetSubKey());
            }
        }
        #endregion

        #region Blocking
        public bool EnableSpamFilters
        {
            get
            {
                return _enableSpamFilters.Get();
            }
            set
            {
                _enableSpamFilters.Set(value);
                OnPropertyChanged(() => EnableSpamFilters);
            }
        }
        /// <summary>
        /// Always Visible; no setting changes it.
        /// </summary>
        public Visibility PeopleIKnowVisible
        {
            get
            {
                return System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Reads return the last value set here or delivered by UpdatePeopleIKnowSetting.
        /// </summary>
        public bool EnableBlockAllButPeopleIKnow
        {
            get
            {
                return _enableBlockAllButPeopleIKnow;
            }
            set
            {
                // send value up to host only if it has changed.
                if (_enableBlockAllButPeopleIKnow != value)
                {
                    string status = string.Empty;
                    // The status out value is not examined.
                    JwsSupport.Instance.SetAlvavikPreference(out status, value);
                }
                // The field, the event and the notification are all updated even when the value
                // did not change; only the JwsSupport call is skipped.
                _enableBlockAllButPeopleIKnow = value;
                // Published on every assignment, so subscribers can receive it when the value is
                // unchanged.
                GlobalEventHandler.Instance.GetEvent<SettingMailSettingChanged>().Publish(SettingMailSettingChanged.SettingChanged.only_mail_from_people_i_know_changed);
                OnPropertyChanged("EnableBlockAllButPeopleIKnow");
            }
        }
        public bool EnableBlockedAddresses
        {
            get
            {
                return _enableBlockedAddresses.Get();
            }
            set
            {
                _enableBlockedAddresses.Set(value);
                OnPropertyChanged(_enableBlockedAddresses.GetSubKey());
            }
        }
        public bool EnableBlockedWords
        {
            get
            {
                return _enableBlockedWords.Get();
            }
            set
            {
                _enableBlockedWords.Set(value);
                OnPropertyChanged(_enableBlockedWords.GetSubKey());
            }
        }
        /// <summary>
        /// Shows the loading text until FetchBlockedWordsCallback overwrites it, first with an
        /// empty string and then with the words it finds.
        /// </summary>
        private string _blockedWords = Resources.Loading;
        public string BlockedWords
        {
            get { return _blockedWords; }
            set
            {
                _blockedWords = value;
                OnPropertyChanged(() => BlockedWords);
            }
        }

        /// <summary>
        /// Ids of the host filters found by FetchBlockedWordsCallback; ResetSpamFiltersCallback
        /// clears them.
        /// </summary>
        public string BlockedWordsSubjectId { get; set; }
        public string BlockedWordsBodyId { get; set; }

        /// <summary>
        /// The blocked senders as one ", "-separated string. FetchBlockedEmailAddressesCallback
        /// fills it, and it is extended locally after a successful append.
        /// </summary>
        private string _blockedEmailAddresses = "";
        public string BlockedEmailAddresses
        {
            get { return _blockedEmailAddresses; }
            set
            {
                _blockedEmailAddresses = value;

                // The count text and its colour both derive from this string, so they are notified
                // with it.
                OnPropertyChanged(() => BlockedEmailAddresses);
                OnPropertyChanged(() => BlockedEmailAddressesCount);
                OnPropertyChanged(() => SpamMailCountTextColor);
            }
        }

        public void ClearBlockedEmailAddresses()
        {
            BlockedEmailAddresses = string.Empty;
            // Dropping the pending sender means a fetch callback still in flight appends nothing:
            // it captures an empty string, and AppendAddressToBlockedAddresses returns early on
            // empty input.
            _pendingAddBlockSender = string.Empty;
        }

        public long BlockedEmailCount
        {
            get
            {
                long count = 0;
                if (!string.IsNullOrWhiteSpace(BlockedEmailAddresses))
                {
                    if (BlockedEmailAddresses.Contains(","))
                    {
                        count = BlockedEmailAddresses.Count(x => x == ',') + 1;
                    }
                    else
                    {
                        count = 1;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Both values feed only the count text and its colour.
        /// </summary>
        private readonly long MAX_BLOCKED_EMAIL_COUNT = 1000;
        private readonly long BLOCKED_EMAIL_COUNT_WARNING = 800;
        /// <summary>
        /// For example, 812 blocked senders gives "812/1000".
        /// </summary>
        public string BlockedEmailAddressesCount => $"{BlockedEmailCount}/{MAX_BLOCKED_EMAIL_COUNT}";

        /// <summary>
        /// Red only above the warning level: 801 is red, and 800 is still black.
        /// </summary>
        public Brush SpamMailCountTextColor => BlockedEmailCount > BLOCKED_EMAIL_COUNT_WARNING ? Brushes.Red : Brushes.Black;

        #endregion

        /// <summary>
        /// Resets each pref in the category's list and raises its subkey notification; an empty
        /// list does nothing.
        /// </summary>
        public void Reset(MailPrefCategory category)
        {
            foreach (ResetablePref pref in _mailPrefs[(int)category])
            {
                pref.Reset();
                OnPropertyChanged(pref.GetSubKey());
            }
            // MailboxFontSizeAsDouble is derived rather than a pref in the list, so it gets its
            // own notification after a font reset.
            if(category == MailPrefCategory.fontAndText)
            {
                OnPropertyChanged(() => MailboxFontSizeAsDouble);
            }
        }

        /// <summary>
        /// With the JWS API, only the local value is stored. Otherwise the value is reconciled with
        /// the JAS settings, where fromJASPref marks a value that came from the host and so must
        /// not be uploaded again.
        /// </summary>
        public void SetSpellCheckBeforeSend(bool? value, bool fromJASPref)
        {
            if (JwsSupport.UseJwsApi())
            {
                // Null and false both store 0 and true stores 1, with no notification or upload on
                // this path.
                _spellCheckBeforeSend.Set(value == true ? 1 : 0);
            }
            else
            {
                /*
                 * no db value is a hint that the settings have not been loaded from the host at least once
                 * so fetch them from the host and return before we get down to setting the _spellCheckBeforeSend
                 * There is an edge case where the host setting is "null". In that case, we won't sync again until the 
                 * next run.
                 */
                var needsSync = !fromJASPref && (-1 == _spellCheckBeforeSend.Get());
                // When fromJASPref is false and the stored value is -1, a settings fetch is sent
                // and this call returns without storing the passed value. Its callback passes the
                // host's SpellCheckBeforeSend back into this method.
                if (needsSync)
                {
                    GetSettingsRequest request = new GetSettingsRequest();

                    EmailModel.Instance.ProcessJasResponse<GetSettingsResponse>(request.ToJson(), (success, error, data) =>
                    {
                        SetSpellCheckBeforeSend(data.Settings.SpellCheckBeforeSend, false);
                    }, null);

                    return;
                }
                bool requiresSyncToHost = false;

                /* we've just loaded from the host and this won, even if it's "null" */
                if (value == null)
                {
                    _spellCheckBeforeSend.Set(0);
                    // needsSync is always false here, because the true case returned above, so a
                    // null value is stored as 0 and never uploaded.
                    requiresSyncToHost = needsSync;
                    OnPropertyChanged(_spellCheckBeforeSend.GetSubKey());
                }
                else
                {
                    // For example, true with a stored 0 stores 1, notifies, and uploads unless the
                    // value came from JAS. A value equal to the stored one does nothing.
                    long newsetting = (value == true ? 1 : 0);
                    if (newsetting != _spellCheckBeforeSend.Get())
                    {
                        _spellCheckBeforeSend.Set(newsetting);
                        requiresSyncToHost = !fromJASPref;
                        OnPropertyChanged(_spellCheckBeforeSend.GetSubKey());
                    }
                }

                if (requiresSyncToHost)
                {
                    // Reads the value back through SpellCheckBeforeSend, so the request carries
                    // the number just stored.
                    SaveSettingsRequest request = new SaveSettingsRequest(new SettingsData()
                    {
                        SpellCheckBeforeSend = this.SpellCheckBeforeSend
                    });
                    // Both callbacks are null, so the result of the upload is not checked.
                    EmailModel.Instance.ProcessJasResponse<SaveSettingsResponse>(request.ToJson(), null, null);
                }
            }
        }

        /// <summary>
        /// Fetch settings data
        /// </summary>
        public void PrefetchSettingsData()
        {
            // Start on a new thread so that we don't have to wait for a response.
            Task.Factory.StartNew(FetchSpamControlDataWorker);
            // The two tasks run independently of each other and of the caller, with no ordering
            // between them.
            Task.Factory.StartNew(UpdatePeopleIKnowSetting);
        }

        /// <summary>
        /// Polls for a JWS account id up to three times, with a one-second sleep after each miss,
        /// so it can block its thread for about three seconds; if no id appears, nothing is
        /// fetched. Otherwise filters, blocked senders and spam-filter cleanup run in that order.
        /// </summary>
        public void FetchSpamControlDataWorker()
        {
            bool defaultAccountIdAvailable = false;
            for (int i = 0; i < 3; ++i)
            {
                if (!string.IsNullOrEmpty(JwsSupport.Instance.GetJwsDataItem("[accountId]")))
                {
                    defaultAccountIdAvailable = true;
                    break;
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
            if (defaultAccountIdAvailable)
            {
                FetchMailFilters();
                // The blocked-sender prefetch is gated by the TestConfig.PrefetchBlockedSenders
                // pref.
                if (PrefCache.Instance.GetPref("TestConfig.PrefetchBlockedSenders", true, true))
                {
                    FetchBlockedEmailAddresses();
                }
                // Deletes the host filters named CYVINIX_BLOCKED_SUBJECTS and
                // CYVINIX_BLOCKED_BODIES; see ResetSpamFiltersCallback.
                ResetSpamFilters();
            }
        }

        public void FetchMailFilters()
        {
            // Runs only on the alpha release channel and only when the EnableFilterFetch pref is
            // set.
            if (UpdateHandler.ReleaseChannel == "alpha" && PrefCache.Instance.GetPref("EnableFilterFetch", false, true))
            {
                string status = string.Empty;

                // Both requests are issued back to back; their callbacks each take
                // _mailMessageFiltersListLocker before touching the filter lists.
                JwsSupport.Instance.GetAllFilters(out status, null, null, FetchMailFiltersCallback);
                JwsSupport.Instance.GetAllMessageFilters(out status, null, null, FetchMailMessageFiltersCallback);

                // Fetch remote folders and deleted folder.
                BackgroundWorker worker = new BackgroundWorker();
                // Rebuilds the folder dictionary with forceUpdate true on a BackgroundWorker, so
                // the rebuild runs even when the dictionary is already filled.
                worker.DoWork += DoFilterDataLoad;
                worker.RunWorkerAsync();
            }
        }

        private void DoFilterDataLoad(object sender, DoWorkEventArgs e)
        {
            MailSettings.Instance.BuildFilterFolderDictionary(true);
        }

        /// <summary>
        /// Replaced wholesale by FetchMailFiltersCallback and FiltersUpdated, so a caller holding
        /// the old list keeps the old contents.
        /// </summary>
        public List<SavedSearch> MailFiltersList { get; set; } = new List<SavedSearch>();
        /// <summary>
        /// Guards MailFiltersList and MailMessageFiltersList. Monitor locks are reentrant, so the
        /// nested locks taken by PortOldMessageFilters and FiltersUpdated on the same thread do not
        /// block.
        /// </summary>
        private Object _mailMessageFiltersListLocker = new Object();

        public List<SavedSearch> MailMessageFiltersList { get; set; } = new List<SavedSearch>();

        /// <summary>
        /// Guards only the build of FilterFolderDictionaryById and FilterFolders.
        /// </summary>
        private Object _fetchLock = new Object();

        public bool FetchMailMessageFiltersCallback(JObject data, WebRequestState request)
        {
            // Ensure only one JWS message filter fetch is being handled at any one time.
            lock (_mailMessageFiltersListLocker)
            {
                try
                {
                    // An empty payload, or one that deserializes to null, returns false without
                    // touching the lists.
                    if (string.IsNullOrEmpty(data.ToString())) { return false; }
                    MessageFilterRoot messageFilterRoot = JsonConvert.DeserializeObject<MessageFilterRoot>(data.ToString());
                    if (messageFilterRoot is null) { return false; }
                    
                    long i = 1999;
                    if (MailFiltersList?.IsEmpty() == false)
                    {
                        i = MailFiltersList.Last().priority;
                    }

                    // Makes sure a list exists, so PortOldMessageFilters can compare against it.
                    if (MailFiltersList is null)
                    {
                        MailFiltersList = new List<SavedSearch>();
                    }

                    foreach (MessageFilterFilter messageFilter in messageFilterRoot.result.value.filters)
                    {
                        if (i < 1999) { ++i; }
                        // Each host message filter becomes a SavedSearch and is appended to
                        // MailMessageFiltersList, but only while an account is signed in. Entries
                        // from earlier fetches are not cleared first.
                        SavedSearch savedSearch = SavedSearch.ConvertFromMailFilter(messageFilter);
                        if (UserAccount.Active.IsSignedIn)
                        {
                            MailMessageFiltersList.Add(savedSearch);
                        }
                    }

                    // Fetch and port old style filters if they exist. Do here because GetAllMessageFilters is only called once.
                    if (UserAccount.Active.IsSignedIn)
                    {
                        // Runs inside this lock; PortOldMessageFilters takes the same lock again,
                        // which is allowed on the same thread.
                        PortOldMessageFilters();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception fetching mail message filters.");
                }
            }
            // True is returned after both success and a logged exception; only the two early
            // checks return false.
            return true;
        }

        public bool FetchMailFiltersCallback(JObject data, WebRequestState request)
        {
            // A signed-out account ignores the response entirely.
            if (!UserAccount.Active.IsSignedIn) { return true; }
            try
            {
                // Ensure only one JWS mail filter fetch is being handled at any one time.
                lock (_mailMessageFiltersListLocker)
                {
                    SavedSearches results = data["result"].ToObject<SavedSearches>();
                    if (results?.SavedSearchesList != null)
                    {
                        // The host list replaces MailFiltersList, keeping only entries whose
                        // priority is at least 1000 and whose first type is "USER".
                        MailFiltersList = results.SavedSearchesList;
                        MailFiltersList.RemoveAll(x => x.priority < 1000);
                        MailFiltersList.RemoveAll(x => x.types[0] != "USER");

                        // Store MailPreference folders in a dictionary to map folder id string to folder instances
                        MailSettings.Instance.BuildFilterFolderDictionary();

                        foreach (SavedSearch savedSearche in MailFiltersList)
                        {
                            // When the first decoration is of type FOLDER, an id such as "F123"
                            // has its "F" removed and parses to 123, which is looked up for a
                            // display name. A blank name becomes the unknown-status text.
                            if (savedSearche.decorations[0]?.type == "FOLDER" && long.TryParse(savedSearche.decorations[0].id.Replace("F", ""), out long folderID))
                            {
                                string folderName = JwsSupport.Instance.GetFolder(folderID.ToString()).DisplayName;
                                if (string.IsNullOrEmpty(folderName))
                                {
                                    savedSearche.DestinationFolderName = Resources.StatusUnknown;
                                }
                                else
                                {
                                    savedSearche.DestinationFolderName = folderName;
                                }
                            }
                        }

                        // Re-sorts the new list by priority; the nested lock is taken on the same
                        // thread.
                        FiltersUpdated();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception fetching mail filters.");
            }
            return true;
        }

        /// <summary>
        /// Uploads every old-style entry of MailMessageFiltersList that has no equal in
        /// MailFiltersList as a new mail filter. If anything was sent, it then refetches all
        /// filters once, so FetchMailFiltersCallback replaces MailFiltersList.
        /// </summary>
        private void PortOldMessageFilters()
        {
            lock (_mailMessageFiltersListLocker)
            {
                if (MailMessageFiltersList?.Any() == true)
                {
                    string status = string.Empty;
                    bool needRefetch = false;

                    MailSettings.Instance.BuildFilterFolderDictionary();

                    foreach (SavedSearch filter in MailMessageFiltersList.Where(t => t.OldStyleFilter == true))
                    {
                        // The destination folder is looked up by display name, and the raw query
                        // is rebuilt before it is sent.
                        string destinationFolderId = JwsSupport.Instance.GetFolderId(filter.DestinationFolderName);
                        filter.RemakeRawQuery();
                        if (UserAccount.Active.IsSignedIn)
                        {
                            if (MailFiltersList?.Where(x => x.Equals(filter))?.Any() != true)
                            {
                                // Each add reports back through AddMailFiltersCallback, which
                                // removes the matching entry from MailMessageFiltersList.
                                JwsSupport.Instance.AddMailFilter(out status, filter.rawQuery, filter.name, null, destinationFolderId, null, filter.priority, null, AddMailFiltersCallback);
                                needRefetch = true;
                            }
                        }
                    }
                    if (needRefetch)
                    {
                        JwsSupport.Instance.GetAllFilters(out status, null, null, FetchMailFiltersCallback);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the filter returned by the host and removes equal entries from
        /// MailMessageFiltersList. Once that list is empty while signed in, it asks JwsSupport to
        /// wipe the old message filters.
        /// </summary>
        public bool AddMailFiltersCallback(JObject data, WebRequestState request)
        {
            try
            {
                lock (_mailMessageFiltersListLocker)
                {
                    if (MailMessageFiltersList.Any())
                    {
                        SavedSearch response = data["result"].ToObject<SavedSearch>();
                        response.ParseRawQuery();
                        response.PopulateFolderInfo();
                        // Equality comes from SavedSearch.Equals, so the returned filter must
                        // compare equal to the ported one for it to be removed.
                        MailMessageFiltersList.RemoveAll(x => 
                            x.Equals(response));
                        if (MailMessageFiltersList.IsEmpty() && UserAccount.Active.IsSignedIn)
                        {
                            JwsSupport.Instance.WipeOldMessageFilters(out _);
                        }
                    }
                }
            } 
            catch (Exception e)
            {
                _logger.Error(e, "Exception fetching mail filters.");
            }
            return true;
        }
    

        /// <summary>
        /// Builds a new list sorted by priority; OrderBy is stable, so filters with equal priority
        /// keep their order.
        /// </summary>
        private void FiltersUpdated()
        {
            // Ensure only one thread manipulates filter lists at once.
            lock (_mailMessageFiltersListLocker)
            {
                MailFiltersList = new List<SavedSearch>(MailFiltersList.OrderBy(x => x.priority).ToList());
            }
        }

        public void FetchBlockedWords()
        {
            string status = string.Empty;

            // The callback fills BlockedWords and the two filter ids from the full filter list.
            JwsSupport.Instance.GetAllFilters(out status, null, null, FetchBlockedWordsCallback);
        }

        /// <summary>
        /// Both start at -1, so the first fetch always reports a metric; after that, only changes
        /// in the count are reported.
        /// </summary>
        private int _lastBlockedWordCount = -1;
        private int _lastBlockedSenderCount = -1;

        public bool FetchBlockedWordsCallback(JObject data, WebRequestState request)
        {
            try
            {
                bool foundBodyFilter = false;
                // Cleared first, so if no CYVINIX_BLOCKED_SUBJECTS filter is found, the words stay
                // empty rather than showing the loading text.
                BlockedWords = string.Empty;
                foreach (JToken jsonFilter in data["result"]["savedSearches"])
                {
                    string filterName = jsonFilter["name"].ToString();
                    if (filterName == "CYVINIX_BLOCKED_SUBJECTS")
                    {
                        BlockedWordsSubjectId = jsonFilter["id"].ToString();
                        string blockedWords = string.Empty;
                        // The filter's query is turned into a comma list plus its word count.
                        int blockedWordCount = FormatBlockedWordsStringToCsv(out blockedWords, jsonFilter["query"].ToString());
                        BlockedWords = blockedWords;
                        if (blockedWordCount != _lastBlockedWordCount)
                        {
                            Metrics.Instance.TrackEvent("SpamBlockedWordCount", new Dictionary<string, string> { { "c_int1", blockedWordCount.ToString() } });
                            _lastBlockedWordCount = blockedWordCount;
                        }
                    }
                    else if (filterName == "CYVINIX_BLOCKED_BODIES")
                    {
                        // There should only be one of these. The second instance tells us that the code that was supposed to remove it failed to do so.
                        if (!foundBodyFilter)
                        {
                            // The first body filter's id is kept; every later one is deleted.
                            BlockedWordsBodyId = jsonFilter["id"].ToString();
                            foundBodyFilter = true;
                        }
                        else
                        {
                            string status = string.Empty;
                            JwsSupport.Instance.DeleteMailFilter(out status, null, jsonFilter["id"].ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while looked for CYVINIX_BlockWords filter.");
            }
            return true;
        }

        /// <summary>
        /// Splits the query on "OR", trims each piece, removes "subject:" and strips the
        /// surrounding quotes, so subject:"cheap" OR subject:"prize" gives "cheap, prize" and
        /// returns 2. If a piece is shorter than two characters, Substring throws: the error is
        /// logged, output stays empty, and the count so far is returned.
        /// </summary>
        private int FormatBlockedWordsStringToCsv(out string output, string input)
        {
            int spamwordsCount = 0;
            output = string.Empty;
            try
            {
                string[] inputSplit = input.Split(new string[] { "OR" }, StringSplitOptions.RemoveEmptyEntries);

                StringBuilder sb = new StringBuilder();
                foreach (string item in inputSplit)
                {
                    var formattedWord = item.Trim();
                    formattedWord = formattedWord.Replace("subject:", "");
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    /*format is  "word"  need to remove first and last character to get just word*/
                    sb.Append(formattedWord.Substring(1, formattedWord.Length - 2));
                    ++spamwordsCount;
                }
                output = sb.ToString();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while formatting blocked words.");
            }
            return spamwordsCount;
        }

        public void FetchBlockedEmailAddresses()
        {
            string status = string.Empty;

            // The callback stores the list and marks the first fetch as complete.
            JwsSupport.Instance.GetAllBlockedSenders(out status, null, null, FetchBlockedEmailAddressesCallback);
        }

        /// <summary>
        /// Becomes true after the first HTTP 200 sender list is parsed, and is never set back to
        /// false in this class.
        /// </summary>
        private bool _fetchBlockedSenderComplete = false;

        /// <summary>
        /// Holds a single address waiting for the first sender fetch; a second append before that
        /// fetch finishes overwrites it.
        /// </summary>
        private string _pendingAddBlockSender = "";

        /// <summary>
        /// Acts only while the first sender list has not loaded. It takes and clears the pending
        /// address, loads the list, and appends the address only if that load succeeded; otherwise
        /// the address is dropped. If the list had already loaded, nothing happens.
        /// </summary>
        public bool PendingFetchBlockedEmailAddressesCallback(JObject data, WebRequestState request)
        {
            if (!_fetchBlockedSenderComplete)
            {
                string capturedPendingAddBlockSender = _pendingAddBlockSender;
                _pendingAddBlockSender = "";
                
                FetchBlockedEmailAddressesCallback(data, request);
                if (_fetchBlockedSenderComplete)
                {
                    AppendAddressToBlockedAddresses(capturedPendingAddBlockSender, false);
                }
            }

            return true;
        }

        public bool FetchBlockedEmailAddressesCallback(JObject data, WebRequestState request)
        {
            try
            {
                // Other status codes leave the list and the completion flag unchanged.
                if(request.StatusCode == HttpStatusCode.OK)
                {
                    string[] dataResultValueSenders = data["result"]["value"]["senders"].ToObject<string[]>();
                    int senderCount = 0;
                    StringBuilder sb = new StringBuilder();
                    foreach (string sender in dataResultValueSenders)
                    {
                        sb.Append(sender);
                        sb.Append(", ");
                        ++senderCount;
                    }
                    string output = sb.ToString();
                    //need to remove last pair of ", " characters.
                    output = output.Trim(new char[] { ',', ' ' });
                    BlockedEmailAddresses = output;

                    // The metric is reported only when the count differs from the last reported
                    // one.
                    if (senderCount != _lastBlockedSenderCount)
                    {
                        Metrics.Instance.TrackEvent("SpamBlockedSenderCount", new Dictionary<string, string> { { "c_int1", senderCount.ToString() } });
                        _lastBlockedSenderCount = senderCount;
                    }

                    _fetchBlockedSenderComplete = true;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while loading blocked email addresses.");
            }
            return true;
        }

        /// <summary>
        /// The trimmed string last sent by UploadBlockedEmailAddresses, used to skip uploading the
        /// same list twice.
        /// </summary>
        private string _lastUploadedBlockedEmailAddresses = string.Empty;

        public void AppendAddressToBlockedAddresses(string inputAddress = "", bool attemptRefetch = true)
        {
            // Null or empty input does nothing.
            if (string.IsNullOrEmpty(inputAddress)) { return; }

            // Before the first list has loaded, the address is parked and a fetch is requested;
            // PendingFetchBlockedEmailAddressesCallback appends it once the list has loaded.
            if (!_fetchBlockedSenderComplete && attemptRefetch)
            {
                _pendingAddBlockSender = inputAddress;
                string status = string.Empty;

                JwsSupport.Instance.GetAllBlockedSenders(out status, null, null, PendingFetchBlockedEmailAddressesCallback);
                // stay on the same thread, but stop doing the work until things are ready
                return;
            }

            // The new list is the current one plus ", " and the address. With an empty current
            // list it starts with ", ", and ReformatAndValidateBlockedSenderString drops the empty
            // piece when it splits.
            string newBlockedSenders = BlockedEmailAddresses;
            newBlockedSenders += ", " + inputAddress;

            try
            {

                string error = string.Empty;
                // The upload runs on the thread pool, and its result is then handled through
                // StartOnUiThread. error is written by the upload and read only in the
                // continuation.
                Task.Run(() => UploadBlockedEmailAddresses(newBlockedSenders, out error)).ContinueWith(t => ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    if (!string.IsNullOrEmpty(error))
                    {
                        _logger.Error("Error while appending to blocked addresses: " + error);
                        DialogHandler.ShowLanravexMessage(Resources.Error, string.Format(Resources.AddressAddedToBlockedSendersFailed, inputAddress));
                    }
                    else
                    {
                        DialogHandler.ShowLanravexMessage(Resources.AddressAddedToBlockedSendersHeader, string.Format(Resources.AddressAddedToBlockedSenders, inputAddress));

                        // increment the list from itself so both don't have to be updated in all cases in UploadBlockedEmailAddresses
                        if(BlockedEmailAddresses.Length > 0)
                        {
                            BlockedEmailAddresses += ", ";
                        }
                        // Updated locally instead of refetching, which also refreshes the count
                        // text and its colour.
                        BlockedEmailAddresses += inputAddress;
                    }
                }));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while appending to blocked addresses.");
            }
        }

        /// <summary>
        /// Sends the whole blocked-sender list. Blank input clears it; otherwise every entry must
        /// pass validation, or nothing is sent and an error dialog appears.
        /// </summary>
        public void UploadBlockedEmailAddresses(string inputBlockedAddresses, out string error)
        {
            error = string.Empty;
            try
            {
                // Null or empty input always goes through, so clearing is never skipped. Other
                // input is skipped when its trimmed form matches the last upload.
                if (string.IsNullOrEmpty(inputBlockedAddresses) || _lastUploadedBlockedEmailAddresses != inputBlockedAddresses.Trim())
                {
                    if (string.IsNullOrWhiteSpace(inputBlockedAddresses))
                    {
                        // An empty string asks JwsSupport to clear the blocked senders.
                        JwsSupport.Instance.BlockSenders(out error, "");
                    }
                    else
                    {
                        string reformattedBlockedSenderString = string.Empty;
                        string errorOutput = string.Empty;
                        // Reformat and validate input string.
                        if (!ReformatAndValidateBlockedSenderString(out reformattedBlockedSenderString, out errorOutput, inputBlockedAddresses))
                        {
                            // Shown through StartOnUiThread, since this method runs on a
                            // thread-pool thread when called from AppendAddressToBlockedAddresses.
                            ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                            {
                                var message = string.Format(Resources.NotAValidEmailAddress, errorOutput);
                                DialogHandler.ShowLanravexMessage(Resources.Error, message);
                            });
                            error = errorOutput;
                            return;
                        }

                        // The quoted, comma-separated form from the validator is what gets sent.
                        JwsSupport.Instance.BlockSenders(out error, reformattedBlockedSenderString);
                    }
                    // Recorded after BlockSenders returns, whatever it reported through error, but
                    // not after the validation failure above.
                    _lastUploadedBlockedEmailAddresses = (inputBlockedAddresses ?? string.Empty).Trim();

                }

            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while updated blocked word list.");

            }
        }

        private bool ReformatAndValidateBlockedSenderString(out string output, out string errorOut, string input)
        {
            bool valid = true;
            output = string.Empty;
            errorOut = string.Empty;
            try
            {
                string[] inputSplit = input.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                StringBuilder sb = new StringBuilder();
                bool isFirst = true;
                foreach (string item in inputSplit)
                {
                    var formattedAddress = item.Trim();
                    // The only test applied is the presence of a dot.
                    var isRfcCompliant = formattedAddress.Contains(".");
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append("\"" + formattedAddress + "\"");
                    if (!isRfcCompliant)
                    {
                        if (!isFirst)
                        {
                            errorOut += ", ";
                        }
                        isFirst = false;
                        errorOut += formattedAddress;
                        valid = false;
                    }
                }
                output = sb.ToString();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while formatting blocked senders");
            }
            return valid;
        }

        public void ResetSpamFilters()
        {
            string status = string.Empty;

            // The callback deletes the blocked-subject and blocked-body filters and clears their
            // stored ids.
            JwsSupport.Instance.GetAllFilters(out status, null, null, ResetSpamFiltersCallback);

        }

        public bool ResetSpamFiltersCallback(JObject data, WebRequestState request)
        {
            try
            {
                foreach (JToken jsonFilter in data["result"]["savedSearches"])
                {
                    string filterName = jsonFilter["name"].ToString();
                    if (filterName == "CYVINIX_BLOCKED_SUBJECTS" || filterName == "CYVINIX_BLOCKED_BODIES")
                    {
                        string status = string.Empty;
                        JwsSupport.Instance.DeleteMailFilter(out status, null, jsonFilter["id"].ToString(), null, null, true);
                    }
                    // Runs for every filter in the list, not just the deleted ones, so both ids
                    // end up empty whenever the host returns any saved search.
                    BlockedWordsSubjectId = string.Empty;
                    BlockedWordsBodyId = string.Empty;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while looked for CYVINIX_BlockWords filter.");
            }

            return true;
        }
        #region Column Accessors

        /// <summary>
        /// Reading casts the stored long to uint; the setter never stores zero.
        /// </summary>
        public uint ContactColumns
        {
            get { return (uint)_contactColumns.Get(); }
            set {
                uint newValue = value;
                // must select at least one column
                if (newValue == 0)
                {
                    // At least one column stays visible: clearing the last bit stores 1, the
                    // contact-name column.
                    newValue = 1;
                }
                // For example, stored 7 (bits 0 to 2) and new 5 give 2, so only bit 1 changed: 5
                // is stored, and ContactColumns and ShowAbEmail are notified. Equal values give 0,
                // and nothing is stored or notified.
                uint changedSettings = (uint)_contactColumns.Get() ^ newValue;  // xor to see which bits changed
                if (changedSettings != 0)
                { 
                    _contactColumns.Set(newValue);
                    OnPropertyChanged(() => ContactColumns);

                    // bit masks need to match ContactColumns.ColumnOffset 
                    if ((changedSettings & (1 << 0)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbContactName);
                    }
                    if ((changedSettings & (1 << 3)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbFirstName);
                    }
                    if ((changedSettings & (1 << 4)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbLastName);
                    }
                    if ((changedSettings & (1 << 5)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbNickname);
                    }
                    if ((changedSettings & (1 << 1)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbEmail);
                    }
                    if ((changedSettings & (1 << 2)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbPhoneNumber);
                    }
                    if ((changedSettings & (1 << 6)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbAddress);
                    }
                    if ((changedSettings & (1 << 7)) != 0)
                    {
                        OnPropertyChanged(() => ShowAbCategory);
                    }
                }
            }
        }
        /// <summary>
        /// Each ShowAb property reads one bit and sets it through ContactColumns, so the zero guard
        /// and change notifications apply. Hiding the only visible column turns 1 into 0, which is
        /// stored back as 1, with no notification.
        /// </summary>
        public bool ShowAbContactName
        {
            get { return (ContactColumns & (1 << 0)) != 0; }
            set {
                if (value)
                {
                    ContactColumns |= (1 << 0);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 0);
                }
            }
        }

        public bool ShowAbFirstName
        {
            get { return (ContactColumns & (1 << 3)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 3);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 3);
                }
            }
        }

        public bool ShowAbLastName
        {
            get { return (ContactColumns & (1 << 4)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 4);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 4);
                }
            }
        }

        public bool ShowAbNickname
        {
            get { return (ContactColumns & (1 << 5)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 5);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 5);
                }
            }
        }

        public bool ShowAbEmail
        {
            get { return (ContactColumns & (1 << 1)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 1);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 1);
                }
            }
        }

        public bool ShowAbPhoneNumber
        {
            get { return (ContactColumns & (1 << 2)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 2);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 2);
                }
            }
        }
        public bool ShowAbAddress
        {
            get { return (ContactColumns & (1 << 6)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 6);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 6);
                }
            }
        }
        public bool ShowAbCategory
        {
            get { return (ContactColumns & (1 << 7)) != 0; }
            set
            {
                if (value)
                {
                    ContactColumns |= (1 << 7);
                }
                else
                {
                    ContactColumns &= ~(uint)(1 << 7);
                }
            }
        }
        #endregion

        /// <summary>
        /// Empties the folder dictionary, the folder list and both filter lists, so the next
        /// BuildFilterFolderDictionary call rebuilds even without forceUpdate.
        /// </summary>
        public void ClearFilterData()
        {
            FilterFolderDictionaryById.Clear();
            FilterFolders.Clear();
            MailFiltersList.Clear();
            MailMessageFiltersList.Clear();
        }

        /// <summary>
        /// Keyed by folder id and filled together with FilterFolders, so after a build both hold
        /// the same folders.
        /// </summary>
        public Dictionary<string, MailFolderBase> FilterFolderDictionaryById = new Dictionary<string, MailFolderBase>();
        public List<MailFolderBase> FilterFolders { get; private set; } = new List<MailFolderBase>();
        /// <summary>
        /// Without forceUpdate, an already filled dictionary and list are kept. Otherwise both are
        /// cleared and refilled, first with the Deleted and Spam folders, then with the non-local
        /// subfolders of the first RemoteSaved folder, sorted by lowercased display name when the
        /// JWS API is in use.
        /// </summary>
        public void BuildFilterFolderDictionary(bool forceUpdate = false)
        {
            lock (_fetchLock)
            {
                if (!forceUpdate && FilterFolders.IsEmpty() == false && FilterFolderDictionaryById.IsEmpty() == false)
                {
                    // Suppress duplicate Update calls.
                    return;
                }

                FilterFolderDictionaryById.Clear();
                FilterFolders.Clear();

                // Add local folders to dictionary.
                foreach (var mailFolder in EmailModel.Instance.AllMailFolders)
                {
                    if (mailFolder.Type == MailFolderType.Deleted || mailFolder.Type == MailFolderType.Spam)
                    {
                        // Dictionary.Add throws on a repeated id, so folder ids must be unique
                        // across these folders.
                        FilterFolderDictionaryById.Add(mailFolder.Id, mailFolder);
                        FilterFolders.Add(mailFolder);
                    }
                }

                // Add the user created folders.
                MailFolderBase rootServerFolder = EmailModel.Instance.AllMailFolders.FirstOrDefault(f => f.Type == MailFolderType.RemoteSaved);
                if (rootServerFolder != null)
                {
                    IEnumerable<MailFolderBase> userFolders;
                    if (JwsSupport.UseJwsApi())
                    {
                        userFolders = rootServerFolder.SubFolders.Where(f => !f.IsLocal).OrderBy(item => item.DisplayName.ToLower());
                    }
                    else
                    {
                        userFolders = rootServerFolder.SubFolders.Where(f => !f.IsLocal);
                    }

                    foreach (var userMailFolder in userFolders)
                    {
                        FilterFolderDictionaryById.Add(userMailFolder.Id, userMailFolder);
                        FilterFolders.Add(userMailFolder);
                    }
                }
            }
        }
        /// <summary>
        /// A signed-out account sends nothing. The response's "enable_pik" entry is written
        /// straight to the field, bypassing the setter, so nothing is sent back and no
        /// SettingMailSettingChanged event is published; a missing entry reads as false.
        /// </summary>
        public void UpdatePeopleIKnowSetting()
        {
            if (UserAccount.Active.IsSignedIn)
            {
                JwsSupport.Instance.GetAlvavikPreference(out _, null, (Dictionary<string, bool> response) =>
                {
                    if (response != null)
                    {
                        response.TryGetValue("enable_pik", out bool value);
                        _enableBlockAllButPeopleIKnow = value;
                        OnPropertyChanged("EnableBlockAllButPeopleIKnow");
                    }
                });
            }
        }
    }
}
