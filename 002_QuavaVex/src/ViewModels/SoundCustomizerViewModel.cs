/*
 * Shows the shared sound catalogue through its default collection view, grouped by Category and
 * filtered by the chosen category and a search text, and lets the user preview or apply a sound to
 * one of three events. The sound list and category list live in ObservableCollectionManager. The
 * sound list is filled from ActionSoundsHandler the first time it is read. The constructor loads
 * the current welcome, mail and goodbye sounds, wires up the view, rebuilds the category list, and
 * selects its first entry. Each apply command awaits ActionSoundsHandler, stores the returned
 * SoundInfo and publishes ActionSoundChanged. A single isBusy flag is shared by all three apply
 * commands.
 */
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Models.Sounds;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.ActionSounds;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// A view-model for the Sound panel.
    /// </summary>
    public class SoundCustomizerViewModel : BindableBase, IStringContextContainer
    {
        /// <summary>
        /// Default view of the shared Sounds collection; grouping and the filter are set on it in
        /// the constructor, and property setters call Refresh so OnFilter runs again.
        /// </summary>
        private ICollectionView collectionView;
        /// <summary>
        /// Cached from SelectedCategory so OnFilter can skip the per-item category comparison when
        /// the all-categories entry is chosen.
        /// </summary>
        private bool showAllCategories = true;
        private string filterText;
        private string selectedCategory;
        private SoundInfo welcome;
        private SoundInfo youGotMail;
        private SoundInfo goodbye;
        /// <summary>
        /// Set while any apply command is awaiting, so a second apply of any kind is silently
        /// dropped until the first finishes.
        /// </summary>
        private bool isBusy;

        #region Properties

        public ObservableCollectionWithAppend<ActionSoundAssetFullData> Sounds
        {
            get
            {
                // Filled lazily, only while the shared collection is empty; later reads return the
                // same collection without appending again.
                if (!ObservableCollectionManager.Sounds.Any())
                {
                    ObservableCollectionManager.Sounds.Append(ActionSoundsHandler.Instance.Sounds);
                }
                return ObservableCollectionManager.Sounds;
            }
        }

        public string SelectedCategory
        {
            get
            {
                return this.selectedCategory;
            }
            set
            {
                if (this.SetProperty(ref this.selectedCategory, value))
                {
                    // Updated before Refresh because OnFilter reads it. The constructor creates
                    // collectionView before it first assigns this property.
                    this.showAllCategories = value == Resources.SoundCategoriesFilterAll;
                    this.collectionView.Refresh();
                }
            }
        }

        public ObservableCollectionWithAppend<string> CategoryFilters
        {
            get
            {
                return ObservableCollectionManager.CategoryFilters;
            }
        }

        public string FilterText
        {
            get
            {
                return this.filterText;
            }
            set
            {
                if (this.SetProperty(ref this.filterText, value))
                {
                    // Guarded because the view may be null when GetDefaultView gives nothing back.
                    if (collectionView != null)
                    {
                        collectionView.Refresh();
                    }
                }
            }
        }

        public SoundInfo Welcome
        {
            get
            {
                return this.welcome;
            }
            private set
            {
                this.SetProperty(ref this.welcome, value);
            }
        }

        public SoundInfo YouveGotMail
        {
            get
            {
                return this.youGotMail;
            }
            private set
            {
                this.SetProperty(ref this.youGotMail, value);
            }
        }

        public SoundInfo Goodbye
        {
            get
            {
                return this.goodbye;
            }
            private set
            {
                this.SetProperty(ref this.goodbye, value);
            }
        }

        #endregion
        #region Constructors

        public SoundCustomizerViewModel()
        {
            this.Welcome = ActionSoundsHandler.Instance.Welcome;
            this.YouveGotMail = ActionSoundsHandler.Instance.YouveGotMail;
            this.Goodbye = ActionSoundsHandler.Instance.Goodbye;


            // The default view is tied to the shared collection, so the group description is added
            // only if none exists, which avoids a duplicate grouping when this view model is built
            // again.
            this.collectionView = CollectionViewSource.GetDefaultView(this.Sounds);
            if (this.collectionView != null)
            {
                if (!this.collectionView.GroupDescriptions.Any())
                {
                    this.collectionView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                }
                this.collectionView.Filter = OnFilter;
            }

            // Cleared and refilled so the all-categories entry ends up at index 0. For categories
            // A and B the list becomes [all, A, B], and selecting the first item sets
            // showAllCategories to true.
            this.CategoryFilters.ClearIfNeeded();
            this.CategoryFilters.Append(ActionSoundsHandler.Instance.Categories);
            this.CategoryFilters.Insert(0, Resources.SoundCategoriesFilterAll);
            this.SelectedCategory = this.CategoryFilters.FirstOrDefault();

            this.ApplyWelcomeCommand = new DelegateCommand<ActionSoundAssetFullData>(ApplyWelcome);
            this.ApplyYouveGotMailCommand = new DelegateCommand<ActionSoundAssetFullData>(ApplyYGM);
            this.ApplyGoodbyeCommand = new DelegateCommand<ActionSoundAssetFullData>(ApplyGoodbye);
            this.PlayWelcomeCommand = new DelegateCommand<ActionSoundAssetFullData>(PlayWelcome);
            this.PlayYouveGotMailCommand = new DelegateCommand<ActionSoundAssetFullData>(PlayYGM);
            this.PlayGoodbyeCommand = new DelegateCommand<ActionSoundAssetFullData>(PlayGoodbye);
            this.SearchTitleCommand = new DelegateCommand<string>(SearchTitleOnWeb);
        }
        #endregion

        private void SearchTitleOnWeb(string title)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                // The search URL opens in a new target, and ShowInBrowser takes the open type that
                // the command data derives.
                CommandData cmd = new CommandData();
                cmd.target = "_blank";
                cmd.url = SearchHandler.BuildSearchURL(title, SearchHandler.SearchInvocationType.SoundCustomizerItem, SearchHandler.AdditionSearchFlags.None);
                CommandHandler.Instance.ShowInBrowser(cmd.GetOpenType(), cmd.url);
            }
        }


        /// <summary>
        /// Non-sound items are always hidden. A sound must first match the category, or all
        /// categories must be selected. It is then shown if the filter text is empty, if its title
        /// contains the text ignoring case, or if one of its keywords equals the text exactly. For
        /// example, with text "bell", a title "Door Bell" matches, but a keyword "bells" alone does
        /// not.
        /// </summary>
        private bool OnFilter(object item)
        {
            ActionSoundAssetFullData sound = item as ActionSoundAssetFullData;
            bool result = false;
            if (sound != null)
            {
                if (this.showAllCategories || this.SelectedCategory == sound.Category)
                {
                    result = result || string.IsNullOrEmpty(this.FilterText);
                    result = result || (sound.Title != null && sound.Title.IndexOf(this.FilterText, StringComparison.InvariantCultureIgnoreCase) > -1);
                    result = result || (sound.Keywords != null && sound.Keywords.Any(k => string.Equals(k, this.FilterText, StringComparison.InvariantCultureIgnoreCase)));
                }
            }
            return result;
        }


        private void PlayWelcome(ActionSoundAssetFullData asset)
        {
            // A null asset or a missing Welcome entry passes a null path on to PlayWavFile.
            AudioHandler.PlayWavFile(asset?.Welcome?.AssetPath);
        }

        private void PlayYGM(ActionSoundAssetFullData asset)
        {
            AudioHandler.PlayWavFile(asset?.YouveGotMail?.AssetPath);
        }

        private void PlayGoodbye(ActionSoundAssetFullData asset)
        {
            AudioHandler.PlayWavFile(asset?.Goodbye?.AssetPath);
        }
        /// <summary>
        /// async void, so it is fire-and-forget from the command. isBusy is set before the await to
        /// block overlapping applies. A null result leaves Welcome unchanged.
        /// </summary>
        private async void ApplyWelcome(ActionSoundAssetFullData sound)
        {
            if (sound != null && !this.isBusy)
            {
                this.isBusy = true;
                SoundInfo welcome = await ActionSoundsHandler.Instance.SetCustomSoundAsync(sound, AudioHandler.WavFileEnum.Welcome);
                if (welcome != null)
                {
                    this.Welcome = welcome;
                }
                this.isBusy = false;

                // Published after isBusy is cleared, even when the handler returned null.
                GlobalEventHandler.Instance.GetEvent<ActionSoundChanged>().Publish(null);
            }
        }

        private async void ApplyYGM(ActionSoundAssetFullData sound)
        {
            if (sound != null && !this.isBusy)
            {
                this.isBusy = true;
                // Same flow as ApplyWelcome, but for the mail-arrival sound through
                // WavFileEnum.GotMail.
                SoundInfo youveGotMail = await ActionSoundsHandler.Instance.SetCustomSoundAsync(sound, AudioHandler.WavFileEnum.GotMail);
                if (youveGotMail != null)
                {
                    this.YouveGotMail = youveGotMail;
                }
                this.isBusy = false;

                GlobalEventHandler.Instance.GetEvent<ActionSoundChanged>().Publish(null);
            }
        }

        private async void ApplyGoodbye(ActionSoundAssetFullData sound)
        {
            if (sound != null && !this.isBusy)
            {
                this.isBusy = true;
                // Same flow as ApplyWelcome, but for the goodbye sound through
                // WavFileEnum.GoodBye.
                SoundInfo goodbye = await ActionSoundsHandler.Instance.SetCustomSoundAsync(sound, AudioHandler.WavFileEnum.GoodBye);
                if (goodbye != null)
                {
                    this.Goodbye = goodbye;
                }
                this.isBusy = false;

                GlobalEventHandler.Instance.GetEvent<ActionSoundChanged>().Publish(null);
            }
        }

        #region Commands

        public ICommand ApplyWelcomeCommand { get; private set; }

        public ICommand ApplyYouveGotMailCommand { get; private set; }

        public ICommand ApplyGoodbyeCommand { get; private set; }

        public ICommand PlayWelcomeCommand { get; private set; }

        public ICommand PlayYouveGotMailCommand { get; private set; }

        public ICommand PlayGoodbyeCommand { get; private set; }

        public ICommand SearchTitleCommand { get; set; }
        #endregion

        #region IStringContextContainer Members

        /// <summary>
        /// Handler for specifying context for the Sounds Panel such as when it was launched from a search result indicating sound to select.
        /// </summary>
        /// <param name="category">Sound category/bundle to show on launch.</param>
        public void SetContext(string category)
        {
            // Blank input keeps the current category. Any other string is assigned as is, even one
            // that is not in CategoryFilters. Because it is not the all-categories entry, only
            // sounds whose Category equals it exactly stay visible.
            if (!string.IsNullOrWhiteSpace(category))
            {
                this.SelectedCategory = category;
            }
        }

        #endregion
    }
}
