/*
 * Backs the mail settings view: the constructor wires each button to a handler, builds the
 * font-preview URL, loads the spellcheck word list and the priority-sorted filter list, and starts
 * loading away-message settings from the server when they are not yet cached. Away-message state
 * flows both ways: LoadMailAwaySettings copies the server preferences into backing fields and
 * raises change notifications, while the MailAwayMode, AwayMessageExpiryDate and CustomAwayMessage
 * setters call SaveMailAwaySettings to push edits back. Filter reorder and delete change
 * FilterList locally, send each change to the server at once and set FiltersDirty, so
 * OnWindowClosing refetches the filters.
 */
using QuavaVex.Events;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NuGet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using System.Text.RegularExpressions;

namespace QuavaVex.ViewModels
{
	public partial class MailSettingsControlViewModel : BindableBase
	{
        /// <summary>
        /// Set when DisplayName changes and cleared only after the server accepts the new name, so
        /// the save button stays enabled after a failed save.
        /// </summary>
        bool canSaveDisplayName = false;
        private QuavaVex.Enums.MailAwayMode mailAwayMode = QuavaVex.Enums.MailAwayMode.None;

        /// <summary>
        /// Shared by all instances and built once, by the first constructor call, from
        /// invalidWords; ValidateDisplayName needs it to be non-null.
        /// </summary>
        public static Regex invalidDisplayNameMatch = null;
        readonly string[] invalidWords = 
        {
            "LANRAVEX", "A.O.L", "A.O.L.", "A0L", "A.0.L", "A.0.L.", "A O L", "A 0 L", "Ao1", "A o 1", "A.o.1", "A o I", "AoI", "A o I"
        };
		public MailSettingsControlViewModel()
		{
			// create command
            if (invalidDisplayNameMatch == null)
            {
                // Each word is regex-escaped, so a "." matches only a literal dot, and the
                // alternatives are joined inside \b...\b with IgnoreCase, so a word matches only
                // as a whole token in any letter case: "ao1 Smith" matches "Ao1", but the same
                // letters inside a longer word do not.
                invalidDisplayNameMatch = new Regex("\\b(" + string.Join("|", invalidWords.Select(Regex.Escape).ToArray()) + ")\\b", RegexOptions.IgnoreCase);
            }
            Settings = MailSettings.Instance;
            ButtonCommand = new DelegateCommand<string>(OnButtonCommand);
            ButtonUpCommand = new DelegateCommand<SavedSearch>(OnButtonUpCommand);
            ButtonDownCommand = new DelegateCommand<SavedSearch>(OnButtonDownCommand);
            ButtonDeleteCommand = new DelegateCommand<SavedSearch>(OnButtonDeleteCommand);
            ButtonEditCommand = new DelegateCommand<SavedSearch>(OnButtonEditCommand);
            NewFilterCommand = new DelegateCommand<String>(OnNewFilterCommand);
            ImagesFolderCommand = new DelegateCommand(SetImageFolder);
            // Each of the three reset commands restores only one category of preferences in the
            // shared MailSettings instance.
            ResetGeneralCommand = new DelegateCommand(() => MailSettings.Instance.Reset(MailSettings.MailPrefCategory.general));
            ResetAdvancedCommand = new DelegateCommand(() => MailSettings.Instance.Reset(MailSettings.MailPrefCategory.advanced));
            ResetFontAndTextCommand = new DelegateCommand(() => MailSettings.Instance.Reset(MailSettings.MailPrefCategory.fontAndText));
            SaveDisplayNameCommand = new DelegateCommand<string>(SaveDisplayName);
            // Goes through the MailAwayMode setter, so a change to None is also sent to the server
            // through SaveMailAwaySettings.
            ResetAwayMessageCommand = new DelegateCommand(() => MailAwayMode = QuavaVex.Enums.MailAwayMode.None);
            RemoveWordsCommand = new DelegateCommand<IList>(OnRemoveWordsCommand);
            AddWordCommand = new DelegateCommand<string>(OnAddWordCommand);

            var language = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            // The UI culture is passed to the preview page only when it is not U.S. English:
            // "en-US" lowercases to "en-us" and is blanked, so no language parameter is added,
            // while "fr-FR" adds "&language=fr-FR".
            if (language.ToLower() == "en-us")
            {
                language = "";
            }
            // The sample text and the current font CSS are URI-encoded so that characters such as
            // & or spaces cannot break the query string of the preview address.
            FontSampleUrl = _fontSampleUrl + TextFilter.Instance.EncodeUriComponent(Resources.MailSettingsSampleText) + "&fontCSS=" + TextFilter.Instance.EncodeUriComponent(MailSettings.Instance.FontCSS);
            if (!String.IsNullOrWhiteSpace(language))
            {
                FontSampleUrl += "&language=" + language;
            }

            CustomWords = new ObservableCollection<string>(SpellingUtil.Instance.GetCustomDictionary());

			// Filters are listed in ascending priority, so neighbours in the list are neighbours
			// in priority when the up and down handlers swap them.
			FilterList = new ObservableCollection<SavedSearch>(MailSettings.Instance.MailFiltersList.OrderBy(x => x.priority).ToList());
			MailSettings.Instance.BuildFilterFolderDictionary(false);

			// Server-side filter updates rebuild FilterList through OnFiltersUpdated.
			GlobalEventHandler.Instance.GetEvent<FiltersEventUpdated>().Subscribe(OnFiltersUpdated);

            if (VacationPreferences == null)
            {
                // The fetch starts only when a WPF application dispatcher exists; otherwise the
                // away settings stay unloaded for this instance.
                if (Application.Current?.Dispatcher != null)
                {
                    // The continuation runs on the constructing thread's synchronization context,
                    // so the change notification and LoadMailAwaySettings run on the UI thread
                    // after the fetch ends, whatever its outcome; LoadMailAwaySettings checks for
                    // null again.
                    EmailModel.Instance.GetMailAwaySettings().ContinueWith(
                        t =>
                        {
                            OnPropertyChanged(() => VacationPreferences);
                            LoadMailAwaySettings();
                        },
                        TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            else
            {
                LoadMailAwaySettings();
            }

            MailSettings.Instance.UpdatePeopleIKnowSetting();
        }

        public string PrimaryEmailAddress
        {
            get
            {
                // Null when no user mail info is loaded.
                return JwsSupport.Instance.UserMailInfo?.primaryEmail;
            }
        }

        /// <summary>
        /// Visible only when JwsSupport.UseJwsApi() returns true.
        /// </summary>
        public Visibility ShowForJws => !JwsSupport.UseJwsApi() ? Visibility.Collapsed : Visibility.Visible;

        public MailSettings Settings { get; private set; }

        #region Away Message Settings

        /// <summary>
        /// Maps the server's vacation preferences to the editor state. It writes the backing fields
        /// directly rather than through the setters, because those setters call
        /// SaveMailAwaySettings and would send the just-loaded values straight back; the three
        /// notifications at the end refresh the view instead. Does nothing while
        /// VacationPreferences is null.
        /// </summary>
        public void LoadMailAwaySettings()
        {
            if (VacationPreferences != null)
            {
                // The locally stored custom message is read first so the Custom branch can tell
                // whether the server holds a different one.
                this.customAwayMessage = PrefCache.Instance.GetPref("MailPref.CustomAwayMessage", string.Empty, false);
                // The mode is chosen in order: disabled means None, the simple away flag means
                // Simple, a body that starts with the first and ends with the second until-date
                // resource string means Expiring, and anything else is Custom.
                if (!VacationPreferences.VacationValue.enabled)
                {
                    mailAwayMode = QuavaVex.Enums.MailAwayMode.None;
                }
                else
                {
                    if (VacationPreferences.IsSimpleAway)
                    {
                        mailAwayMode = QuavaVex.Enums.MailAwayMode.Simple;
                    }
                    else if (VacationPreferences?.VacationValue?.messageBody?.StartsWith(Properties.Resources.MailSettingAwayUntilDatePart1) == true &&
                        VacationPreferences?.VacationValue?.messageBody?.EndsWith(Properties.Resources.MailSettingAwayUntilDatePart2) == true)
                    {
                        mailAwayMode = QuavaVex.Enums.MailAwayMode.Expiring;
                    }
                    else
                    {
                        mailAwayMode = QuavaVex.Enums.MailAwayMode.Custom;
                        if (!string.Equals(this.customAwayMessage, VacationPreferences.VacationValue.messageBody))
                        {
                            // update our saved away message to the custom message the server has
                            this.customAwayMessage = VacationPreferences.VacationValue.messageBody;
                            PrefCache.Instance.SetPref("MailPref.CustomAwayMessage", VacationPreferences.VacationValue.messageBody, false);
                        }
                    }
                }

                // Only Expiring mode has a real end date; the server's Unix-seconds endDate is
                // converted, and other modes show today as the date.
                if (mailAwayMode == QuavaVex.Enums.MailAwayMode.Expiring)
                {
                    awayMessageExpiryDate = DateUtil.UnixSecondsToDateTime(VacationPreferences.VacationValue.endDate);
                }
                else
                {
                    awayMessageExpiryDate = DateTime.Today;
                }

                OnPropertyChanged(() => AwayMessageExpiryDate);
                OnPropertyChanged(() => MailAwayMode);
                OnPropertyChanged(() => CustomAwayMessage);
            }
        }

        /// <summary>
        /// Pushes the current editor state into VacationPreferences, publishes away_message_changed
        /// and sends the preferences to the server. Called by each away-related setter after its
        /// value actually changes.
        /// </summary>
        public void SaveMailAwaySettings()
        {
            if (VacationPreferences != null)
            {
                if (mailAwayMode == QuavaVex.Enums.MailAwayMode.None)
                {
                    VacationPreferences.IsNotAway = true;
                }
                else if (mailAwayMode == QuavaVex.Enums.MailAwayMode.Simple)
                {
                    VacationPreferences.IsSimpleAway = true;
                }
                else
                {
                    string awayMessage;
                    if (mailAwayMode == QuavaVex.Enums.MailAwayMode.Expiring)
                    {
                        // Built as first resource part, space, short date, space, second part,
                        // which is the shape LoadMailAwaySettings tests with StartsWith and
                        // EndsWith to recognise Expiring mode on the next load.
                        awayMessage = Properties.Resources.MailSettingAwayUntilDatePart1 + ' ' + AwayMessageExpiryDate.ToShortDateString() + ' ' + Properties.Resources.MailSettingAwayUntilDatePart2;
                        // The away period ends at the last second of the chosen day: day D at
                        // midnight plus 23 h 59 m 59 s gives D 23:59:59.
                        VacationPreferences.Configure(true, awayMessage, AwayMessageExpiryDate.AddHours(23).AddMinutes(59).AddSeconds(59));
                    }
                    else if (mailAwayMode == QuavaVex.Enums.MailAwayMode.Custom)
                    {
                        // A custom message has no chosen end, so it is given one: today plus one
                        // year, at 23:59:59 of that day.
                        VacationPreferences.Configure(true, this.customAwayMessage, DateTime.Today.AddYears(1).AddHours(23).AddMinutes(59).AddSeconds(59));
                    }
                }

                GlobalEventHandler.Instance.GetEvent<SettingMailSettingChanged>().Publish(SettingMailSettingChanged.SettingChanged.away_message_changed);
                JwsSupport.Instance.UpdateVacationSettings(VacationPreferences);
            }
        }

        /// <summary>
        /// Not stored here: each read returns the shared EmailModel value, so it becomes non-null
        /// once GetMailAwaySettings has filled it.
        /// </summary>
        public JwsVacationPreferences VacationPreferences
        {
            get
            {
                return EmailModel.Instance.MailAwaySettings;
            }
        }

        DateTime awayMessageExpiryDate = DateTime.MinValue;
        /// <summary>
        /// Gets or sets the expiry date of the away message.
        /// </summary>
        public DateTime AwayMessageExpiryDate
        {
            set
            {
                // SetProperty returns false for an equal value, so picking the same date again
                // does not resend the settings.
                if (SetProperty(ref awayMessageExpiryDate, value))
                {
                    SaveMailAwaySettings();
                }
            }
            get
            {
                return awayMessageExpiryDate;
            }
        }

        /// <summary>
        /// Gets or sets the away mode.
        /// </summary>
        public QuavaVex.Enums.MailAwayMode MailAwayMode
        {
            get
            {
                return mailAwayMode;
            }
            set
            {
                // Any real change, including a reset to None, is saved at once.
                if (SetProperty(ref mailAwayMode, value))
                {
                    SaveMailAwaySettings();
                }
            }
        }

        string customAwayMessage = string.Empty;
        /// <summary>
        /// Gets or sets the custom message that will be delivered to people while we are away.
        /// </summary>
        public string CustomAwayMessage
        {
            get
            {
                return customAwayMessage;
            }
            set
            {
                if (SetProperty(ref customAwayMessage, value))
                {
                    // The text is cached locally before saving, so LoadMailAwaySettings can later
                    // compare it with the server's message body.
                    PrefCache.Instance.SetPref("MailPref.CustomAwayMessage", value, false);
                    SaveMailAwaySettings();
                }
            }
        }

        #endregion

        #region Font Sample

        public string FontSampleUrl
        {
            get;
            private set;
        }

        /// <summary>
        /// Base of FontSampleUrl; the constructor appends the encoded sample text right after its
        /// trailing "readOnlyText=" parameter.
        /// </summary>
        string _fontSampleUrl = "waol-embed://QuavaVex.htmlresources.zip/StartEditor.html?readOnlyText=";

        #endregion

        #region Display Name

        /// <summary>
        /// Field initializers run before the constructor body, so this copies the stored display
        /// name once; later edits stay local until SaveDisplayName runs.
        /// </summary>
        string displayName = MailSettings.Instance.DisplayName;
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                // Any real change enables saving; it stays enabled until a save succeeds.
                if (SetProperty(ref displayName, value))
                {
                    CanSaveDisplayName = true;
                }
            }
        }

        public bool CanSaveDisplayName
        {
            get
            {
                return canSaveDisplayName;
            }

            private set
            {
                SetProperty(ref canSaveDisplayName, value);
            }
        }
        #endregion

        public Visibility SpamSettingsVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        public Visibility MailFiltersSettingsVisibility
        {
            get
            {
                // Filter settings are shown only on the "alpha" release channel.
                if (UpdateHandler.ReleaseChannel == "alpha")
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        // Spellcheck
        public ObservableCollection<string> CustomWords { get; set; }

        string _newCustomWord;
        public string NewCustomWord
        {
            get { return _newCustomWord; }
            set
            {
                _newCustomWord = value;
                OnPropertyChanged(() => NewCustomWord);
            }
        }

        /// <summary>
        /// Set by every filter action so OnWindowClosing knows to refetch filters from the server.
        /// </summary>
        public bool FiltersDirty { get; set; }

        ObservableCollection<SavedSearch> _filterList;
        public ObservableCollection<SavedSearch> FilterList
        {
            get { return _filterList; }
            set
            {
                _filterList = value;
                OnPropertyChanged(() => FilterList);
            }
        }

        public bool EnableBlockAllButPeopleIKnow
        {
            get
            {
                return Settings.EnableBlockAllButPeopleIKnow;
            }
            set
            {
                // Turning the setting on needs confirmation; turning it off applies at once with
                // no dialog.
                if (value != Settings.EnableBlockAllButPeopleIKnow)
                {
                    if (value == true)
                    {
                        var result = DialogHandler.ShowLanravexMessage(
                            Resources.AreYouSure,
                            String.Empty,
                            "",
                            false,
                            true,
                            Resources.Continue,
                            "",
                            "",
                            "",
                            false,
                            null,
                            null,
                            true,
                            "",
                            false,
                            "",
                            new List<Inline>() 
                            {
                                new Run(Resources.MailOnlyFromContactsWarningHeader) { FontWeight = FontWeights.Bold },
                                new LineBreak(),
                                new LineBreak(),
                                new Run(Resources.MailOnlyFromContactsWarningMessage)
                            },
                            "");
                        // Any answer other than OK leaves the setting unchanged and raises no
                        // change notification.
                        if (result != Views.MessageBoxEx.SelectedButton.OK)
                        {
                            return;
                        }
                    }
                    Settings.EnableBlockAllButPeopleIKnow = value;
                    OnPropertyChanged(() => EnableBlockAllButPeopleIKnow);
                }
            }
        }

        #region Commands

        public ICommand ButtonCommand
        {
            get;
            private set;
        }

        public ICommand ButtonUpCommand
        {
            get;
            private set;
        }

        public ICommand ButtonDownCommand
        {
            get;
            private set;
        }

        public ICommand ButtonDeleteCommand
        {
            get;
            private set;
        }

        public ICommand NewFilterCommand
        {
            get;
            private set;
        }

        public ICommand ButtonEditCommand
        {
            get;
            private set;
        }

        public ICommand ImagesFolderCommand
        {
            get;
            private set;
        }

        public ICommand ResetGeneralCommand
        {
            get;
            private set;
        }

        public ICommand ResetAdvancedCommand
        {
            get;
            private set;
        }

        public ICommand ResetFontAndTextCommand
        {
            get;
            private set;
        }

        public ICommand SaveDisplayNameCommand
        {
            get;
            private set;
        }

        public ICommand AddWordCommand { get; private set; }
        public ICommand RemoveWordsCommand { get; private set; }
        public ICommand ResetAwayMessageCommand { get; private set; }

        #endregion
        /// <summary>
        /// Null or whitespace names pass. Otherwise the shared regex rejects any name containing a
        /// listed word as a whole token, ignoring case, and the error dialog is shown only when an
        /// application dispatcher exists, so the check also runs without a UI.
        /// </summary>
        public bool ValidateDisplayName(string name)
        {
            bool valid = true;
            if (!String.IsNullOrWhiteSpace(name))
            {
                if (invalidDisplayNameMatch.IsMatch(name))
                {
                    valid = false;
                    if (Application.Current != null && Application.Current.Dispatcher != null)
                    {
                        DialogHandler.ShowLanravexMessage(Resources.Error, Resources.MailSettingsInvalidDisplayNameError);
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// The name is stored in local settings before the server call, so it is kept locally even
        /// when SetDisplayNameAsync returns false; only a true result disables the save button.
        /// </summary>
        private async void SaveDisplayName(string displayName)
        {
            if (ValidateDisplayName(displayName))
            {
                MailSettings.Instance.DisplayName = displayName;
                bool result = await EmailModel.Instance.SetDisplayNameAsync(displayName);
                if (result)
                {
                    CanSaveDisplayName = false;
                }
            }
        }

        /// <summary>
        /// Opens a folder dialog to allow a user select a folder from the file system.
        /// </summary>
        private void SetImageFolder()
        {
            System.Windows.Forms.FolderBrowserDialog openDialog = new System.Windows.Forms.FolderBrowserDialog();
            openDialog.SelectedPath = MailSettings.Instance.ImageSaveFolder;
            // The current folder is created first so the dialog opens on an existing path; the
            // chosen folder is created as well once accepted.
            System.IO.Directory.CreateDirectory(openDialog.SelectedPath);
            System.Windows.Forms.DialogResult result = openDialog.ShowDialog();
            // OK or Yes both count as acceptance; any other result keeps the old folder.
            if (System.Windows.Forms.DialogResult.OK == result || System.Windows.Forms.DialogResult.Yes == result)
            {
                MailSettings.Instance.ImageSaveFolder = openDialog.SelectedPath;
                System.IO.Directory.CreateDirectory(openDialog.SelectedPath);
            }
        }

        public void OnButtonCommand(string cmd)
        {
            // Forwards the command name unchanged to the global command handler.
            CommandHandler.Instance.HandleCommand(cmd);
        }

        /// <summary>
        /// Moves a filter one place up by swapping its priority with the filter above, moving it in
        /// FilterList and sending both filters to the server. Example: the selected filter at index
        /// 2 with priority 30 and the one at index 1 with priority 20 end with 20 at index 1 and 30
        /// at index 2.
        /// </summary>
        public void OnButtonUpCommand(SavedSearch savedSearch)
        {
            // With fewer than two filters there is nothing to swap.
            if (FilterList.Count < 2)
            {
                return;
            }

            FiltersDirty = true;

            int index = 0;

            // Locate the filter selected
            do
            {
                if (FilterList[index].id == savedSearch.id)
                {
                    break;
                }
                ++index;
            } while (index < FilterList.Count());

            // The filter at index 0 cannot move up.
            if (FilterList[index].id == savedSearch.id && index > 0)
            {
                var tempPriority = FilterList[index - 1].priority;
                FilterList[index - 1].priority = FilterList[index].priority;
                FilterList[index].priority = tempPriority;

                // After the move FilterList[index - 1] is the selected filter and
                // FilterList[index] its former neighbour; the two server updates below address
                // them by these positions.
                FilterList.Move(index, index - 1);


                string passport;
                // rawQuery is escaped as a JavaScript string before sending, and the first
                // decoration id is sent with every "F" removed, together with the name and the new
                // priority.
                var encodedRawQuery = System.Web.HttpUtility.JavaScriptStringEncode(FilterList[index - 1].rawQuery);

                JwsSupport.Instance.UpdateMailFilter(out passport, null, FilterList[index - 1].id, encodedRawQuery,
                                                FilterList[index - 1].decorations[0].id.Replace("F", ""), FilterList[index - 1].name, null, null, FilterList[index - 1].priority);

                encodedRawQuery = System.Web.HttpUtility.JavaScriptStringEncode(FilterList[index].rawQuery);

                JwsSupport.Instance.UpdateMailFilter(out passport, null, FilterList[index].id, encodedRawQuery,
                                                FilterList[index].decorations[0].id.Replace("F", ""), FilterList[index].name, null, null, FilterList[index].priority);
            }
        }

        /// <summary>
        /// Mirror of OnButtonUpCommand that moves a filter one place down; the search stops at the
        /// last index, and the last filter cannot move further.
        /// </summary>
        public void OnButtonDownCommand(SavedSearch savedSearch)
        {
            if (FilterList.Count < 2)
            {
                return;
            }

            FiltersDirty = true;

            int index = 0;

            // Locate the filter selected
            do
            {
                if (FilterList[index].id == savedSearch.id)
                {
                    break;
                }
                ++index;
            } while (index < FilterList.Count() - 1);

            if (FilterList[index].id == savedSearch.id && index < FilterList.Count() - 1)
            {
                var tempPriority = FilterList[index + 1].priority;
                FilterList[index + 1].priority = FilterList[index].priority;
                FilterList[index].priority = tempPriority;

                // Afterwards FilterList[index + 1] is the selected filter and FilterList[index]
                // its former neighbour.
                FilterList.Move(index, index + 1);

                string passport;
                var encodedRawQuery = System.Web.HttpUtility.JavaScriptStringEncode(FilterList[index + 1].rawQuery);

                JwsSupport.Instance.UpdateMailFilter(out passport, null, FilterList[index + 1].id, encodedRawQuery,
                                                FilterList[index + 1].decorations[0].id.Replace("F", ""), FilterList[index + 1].name, null, null, FilterList[index + 1].priority);

                encodedRawQuery = System.Web.HttpUtility.JavaScriptStringEncode(FilterList[index].rawQuery);

                JwsSupport.Instance.UpdateMailFilter(out passport, null, FilterList[index].id, encodedRawQuery,
                                                FilterList[index].decorations[0].id.Replace("F", ""), FilterList[index].name, null, null, FilterList[index].priority);
            }
        }

        /// <summary>
        /// Removes every local entry with the selected id, then deletes that filter on the server.
        /// </summary>
        public void OnButtonDeleteCommand(SavedSearch savedSearch)
        {
            if (FilterList.IsEmpty())
            {
                return;
            }

            FiltersDirty = true;

            FilterList.RemoveAll(x => x.id == savedSearch.id);

            string passport;
            JwsSupport.Instance.DeleteMailFilter(out passport, null, savedSearch.id);
        }

        /// <summary>
        /// The argument is ignored; unlike OnButtonEditCommand, no filter is attached as context.
        /// </summary>
        public void OnNewFilterCommand(String cmd)
        {
            FiltersDirty = true;

            CommandHandler.Instance.HandleCommand("editMailFilter");
        }

        public void OnButtonEditCommand(SavedSearch savedSearch)
        {
            if (FilterList.IsEmpty())
            {
                return;
            }

            FiltersDirty = true;

            // The selected filter is passed as ContextObject so the editor receives it.
            CommandHandler.Instance.HandleCommand(new CommandData("editMailFilter")
            {
                ContextObject = savedSearch
            });
        }

        /// <summary>
        /// Inserts at the first position whose word is not less than newWord under the default
        /// string comparer, keeping a sorted list sorted. Example: for apple and pear with new word
        /// kiwi, apple compares lower so index becomes 1, pear does not, and kiwi goes in at 1. A
        /// duplicate is placed before its equal and still added to the dictionary.
        /// </summary>
        public void OnAddWordCommand(string newWord)
        {
            IComparer<string> comparer = Comparer<string>.Default;
            int index = 0;
            while (index < CustomWords.Count && comparer.Compare(CustomWords[index], newWord) < 0)
                index++;

            CustomWords.Insert(index, newWord);
            SpellingUtil.Instance.AddWordToCustomDictionary(newWord);
        }

        public void OnRemoveWordsCommand(IList selectedWords)
        {
            // The selection is copied first so removing words from CustomWords cannot change the
            // collection being enumerated when it is a selection bound to that list. Each item
            // must be a string, or the cast throws.
            var wordsToRemove = new List<string>();
            foreach (var item in selectedWords)
            {
                wordsToRemove.Add((string)item);
            }

            foreach (var w in wordsToRemove)
            {
                CustomWords.Remove(w);
                SpellingUtil.Instance.RemoveWordToCustomDictionary(w);
            }
        }

        /// <summary>
        /// Refetches only after a filter action, so the shared filter list matches the server after
        /// reordering, deleting or editing.
        /// </summary>
        public void OnWindowClosing()
        {
            if (FiltersDirty)
            {
                MailSettings.Instance.FetchMailFilters();
            }
        }

        // Handle the filter updated event from server.
        private void OnFiltersUpdated(SavedSearch update)
        {
            // Rebuilds the list in priority order and replaces the collection, raising a
            // FilterList change; a non-null update is appended at the end whatever its priority.
            FilterList = new ObservableCollection<SavedSearch>(MailSettings.Instance.MailFiltersList.OrderBy(x => x.priority).ToList());

            if (update != null)
            {
                FilterList.Add(update);
            }
        }
    }
}
