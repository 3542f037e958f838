/*
 * Lists the settings pages and chooses which page, and which tab inside it, the settings window
 * shows. The constructor reads page names and control names from a resource, drops pages that
 * should not appear, selects the first page and starts fetching mail filters and blocked addresses
 * in the background. SetContext turns a dash-separated context such as "Settings-2-Filters" into a
 * page selection plus DestinationTab.
 */
using System.Windows.Data;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using QuavaVex.Models.LanravexPopups;
using QuavaVex.Properties;

namespace QuavaVex.ViewModels
{
    public class SettingsWindowViewModel : BindableBase, IStringContextContainer
    {
        public class SettingsPage
        {
            public string PageName { get; private set; }
            public string ControlName { get; private set; }
            public SettingsPage(string name, string inControlName)
            {
                PageName = name;
                // Null or blank control names are stored as empty strings.
                ControlName = string.IsNullOrWhiteSpace(inControlName) ? "" : inControlName;
            }
        }

        private NLog.Logger logger = NLog.LogManager.GetLogger("SettingsWindowViewModel");
        private static readonly string AdFreeSettingsControlViewType = typeof(AdFreeSettingsControl).Name;
        private static readonly string FavoritesSettingsControlViewType = typeof(FavoritesSettingsControl).Name;
        public ObservableCollectionWithAppend<SettingsPage> Pages { get; set; }
        object PagesLock = new object();
        /// <summary>
        /// Keys are lowercase because lookups trim and lowercase the context. A hit replaces the
        /// whole context, so "General-Sounds" becomes "Personalization-sounds".
        /// </summary>
        private static Dictionary<string, string> _tabRemapping = new Dictionary<string, string>()
            {
                {"general-backgrounds", "Personalization-backgrounds"},
                {"general-sounds", "Personalization-sounds"},
                {"general-toolbar", "Personalization-toolbar"}
            };

        public SettingsWindowViewModel()
        {
            // The resource holds alternating lines, a display name and then a control name. Empty
            // lines are removed before pairing, so a stray blank line shifts every later pair, and
            // a trailing unpaired line is ignored.
            var pages = Resources.SettingsPageNames.Split(new string[]{"\r\n","\n"}, StringSplitOptions.RemoveEmptyEntries);
            var allPages = new List<SettingsPage>();
            for (int i = 0; i + 1 < pages.Length; i += 2)
            {
                if (!String.IsNullOrWhiteSpace(pages[i + 1]) && ShouldIncludePage(pages[i], pages[i + 1]))
                    allPages.Add(new SettingsPage(pages[i], pages[i + 1]));
            }

            Pages = new ObservableCollectionWithAppend<SettingsPage>(null);
            // Lets WPF bindings observe Pages while it is changed from other threads, guarded by
            // PagesLock.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Pages, PagesLock);

            Pages.Append(allPages);

            // Also raises SelectedPageControlName, which indexes Pages directly.
            this.SelectedPage = 0;

            //Download mail filters only after signing in. This emulates legacy software's behavior.
            Task.Run(() =>
                {
                    MailSettings.Instance.FetchMailFilters();
                    MailSettings.Instance.FetchBlockedEmailAddresses();
                });
        }

        /// <summary>
        /// Only the ad-free page is conditional; besides the two checks inside, any exception while
        /// checking also drops it.
        /// </summary>
        private bool ShouldIncludePage(string pageDisplayName, string controlViewType)
        {
            var shouldIncludePage = true;
            try
            {
                //Do not include the Ad Free page if the AdFreeSubscription value is the enum's default value.
                if (controlViewType == AdFreeSettingsControlViewType)
                {
                    var subscription = UserAccount.Active.AdFreeSubscription;
                    if (subscription == default(AdFreeSubscription))
                    {
                        shouldIncludePage = false;
                    }

                    //We will include this page as long as configuration for it is not disabled 
                    var config = "TestConfig.AdFree.SettingsDisabled"; 
                    if (PrefCache.Instance.GetPref<bool>(config, UpdateHandler.ReleaseChannel != "alpha", true))
                    {
                        shouldIncludePage = false;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error loading an optional settings page - {0}", pageDisplayName);
                shouldIncludePage = false; //Beware - This will be called if there's an error at all in this method   
            }
            
            return shouldIncludePage;
        }

        string _destinationTab;
        public string DestinationTab
        {
            get
            {
                return _destinationTab;
            }

            set
            {
                _destinationTab = value;
                OnPropertyChanged(() => DestinationTab);
            }
        }

        private int _selectedPage = -1;
        public int SelectedPage
        {
            get
            {
                return _selectedPage;
            }
            set
            {
                // Changing page always clears DestinationTab, so callers must set the tab after
                // the page, as SetContext does.
                DestinationTab = "";
                _selectedPage = value;
                OnPropertyChanged(() => SelectedPage);
                OnPropertyChanged(() => SelectedPageControlName);
            }
        }

        public string SelectedPageControlName
        {
            get
            {
                // SelectedPage must be a valid index into Pages; the setter does not check it.
                return Pages[SelectedPage].ControlName;
            }
        }

        //This function returns the string passed in if it is not mapped to a new string in _tabRemapping
        private string TabRemapIfNeeded(string tabContext)
        {
            string remappedTab;
            if (!_tabRemapping.TryGetValue(tabContext.Trim().ToLower(), out remappedTab))
                remappedTab = tabContext;

            return remappedTab;
        }

        public void SetContext(string context)
        {
            // Segments are tried in order. A segment equal to the localized "Settings" word is
            // skipped, a number selects a page, and a name is matched against the page names. Only
            // the segment right after the chosen page becomes DestinationTab.
            var subContext = TabRemapIfNeeded(context).Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < subContext.Length; i++)
            {
                var locSubContext = subContext[i].Trim();
                if (string.Compare(locSubContext, Resources.Settings, true) == 0)
                {
                    continue;
                }

                try
                {
                    int pageIx = int.Parse(locSubContext);
                    // Numbers wrap around the page count, so with five pages "7" selects page 2.
                    this.SelectedPage = pageIx % this.Pages.Count;
                    if (i + 1 < subContext.Length)
                    {
                        DestinationTab = subContext[i + 1].Trim();
                    }
                }
                catch (Exception)
                {
                    // Names are also compared with the entry at the same index in the US page-name
                    // resource. A segment that matches nothing moves on to the next segment.
                    var uspages = Properties.Resources.SettingsUSPageNames.Split(new string[]{"\r\n","\n"}, StringSplitOptions.RemoveEmptyEntries);

                    for (int j = 0; j < this.Pages.Count; j++)
                    {
                        if (string.Compare(this.Pages[j].PageName, locSubContext, true) == 0 || 
                            string.Compare(uspages[j], locSubContext, true) == 0)
                        {
                            this.SelectedPage = j;
                            if (i + 1 < subContext.Length)
                            {
                                DestinationTab = subContext[i + 1].Trim();
                            }

                            return;
                        }
                    }
                    continue;
                }

                // A numeric page was found, so later segments are not examined.
                break;
            }
        }
    }
}
