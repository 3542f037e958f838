/*
 * Backs the desktop background settings panel by mapping each supported image source to its own
 * tab view model. It picks the starting source from a stored preference, and search terms and the
 * rotation interval are read from and written back to PrefCache. Images load into the active tab
 * only after UiDisplayed(true); before that, changing the tab just records it. A busy flag follows
 * SettingBusyToggle events, and two commands reset chosen theme images or open the Pixabay page.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels.DesktopBackgrounds;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
  public class BackgroundSettingsViewModel : BindableBase
  {
    private readonly SubscriptionToken _busyStateSubToken;
    private BackgroundSourceViewModelBase activeTab;
    private bool isBusy;
    private bool isUiDisplayed;
    private string searchText;
    private ImageProvider backgroundImagesSource;
    /// <summary>
    /// Only Pixabay and FromMyPc have entries; a provider without one can be stored in
    /// BackgroundImagesSource but never changes ActiveTab.
    /// </summary>
    private Dictionary<ImageProvider, BackgroundSourceViewModelBase> viewModels;
    private ObservableCollection<ImageProvider> _activeImageProviders;

    public BackgroundSettingsViewModel()
    {
      this.searchText = PrefCache.Instance.GetPref<string>("Settings.FlickrSearchTerms", "", false);
      this.viewModels = new Dictionary<ImageProvider, BackgroundSourceViewModelBase>()
      {
        {
          ImageProvider.Pixabay,
          new PixabayBackgroundViewModel()
        },
        {
          ImageProvider.FromMyPc,
          new LocalFilesDesktopViewModel(false)
        }
      };
      this._backgroundRotationTime = PrefCache.Instance.GetPref<long>("Setting.BackgroundRandomization", 0, false);
      // When the ShowDebugMenu preference is true the list also offers twoSec and tenSec;
      // otherwise it holds five choices.
      this.RandomizationOptions = !PrefCache.Instance.GetPref<bool>("TestConfig.ShowDebugMenu", true, true) ? new ObservableCollection<DesktopBackgroundRandomization>()
      {
        DesktopBackgroundRandomization.none,
        DesktopBackgroundRandomization.signOn,
        DesktopBackgroundRandomization.halfHour,
        DesktopBackgroundRandomization.hour,
        DesktopBackgroundRandomization.week
      } : new ObservableCollection<DesktopBackgroundRandomization>()
      {
        DesktopBackgroundRandomization.none,
        DesktopBackgroundRandomization.signOn,
        DesktopBackgroundRandomization.twoSec,
        DesktopBackgroundRandomization.tenSec,
        DesktopBackgroundRandomization.halfHour,
        DesktopBackgroundRandomization.hour,
        DesktopBackgroundRandomization.week
      };
      this.ResetCommand = new DelegateCommand(new Action(this.OnResetCommand));
      this.ShowPixabay = new DelegateCommand(new Action(this.OnShowPixabay));
      // Events arrive on the UI thread when a WPF dispatcher exists, else on the publishing
      // thread, so this also works with no running application.
      this._busyStateSubToken = GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Subscribe(new Action<bool>(this.OnBusyStateChanged), Application.Current?.Dispatcher != null ? ThreadOption.UIThread : ThreadOption.PublisherThread, false);
      string pref = DesktopBackgroundHandler.Instance.SelectedImageProvider();
      // An empty preference gives FromMyPc. An unparsable one leaves None, and any result whose
      // underlying value is zero or less becomes FromMyPc. Flickr is then mapped to Pixabay, so
      // "Flickr" parses, passes the check and ends as Pixabay.
      ImageProvider imageProvider = ImageProvider.FromMyPc;
      if (!string.IsNullOrEmpty(pref))
      {
        imageProvider = ImageProvider.None;
        try
        {
          imageProvider = (ImageProvider) Enum.Parse(typeof (ImageProvider), pref);
        }
        catch (Exception ex)
        {
        }
        if (0 >= (int) imageProvider)
          imageProvider = ImageProvider.FromMyPc;
      }
      if (imageProvider == ImageProvider.Flickr)
        imageProvider = ImageProvider.Pixabay;
      // Assigned through the setter so ActiveTab is chosen too; isUiDisplayed is still false here,
      // so no images load yet.
      this.BackgroundImagesSource = imageProvider;
      this._activeImageProviders = new ObservableCollection<ImageProvider>(this.viewModels.Keys);
    }

    /// <summary>
    /// Showing the panel loads the active tab's images with the raw search text, which may be
    /// empty; hiding only clears the flag, so later tab changes stop loading.
    /// </summary>
    public void UiDisplayed(bool displayed = true)
    {
      this.isUiDisplayed = displayed;
      if (!displayed)
        return;
      this.ActiveTab?.InitImages(this.searchText);
    }

    private void OnBusyStateChanged(bool state) => this.IsBusy = state;

    public BackgroundSourceViewModelBase ActiveTab
    {
      get => this.activeTab;
      set
      {
        // The SetProperty result is not checked, so assigning the same tab again still reloads its
        // images while the panel is displayed.
        this.SetProperty<BackgroundSourceViewModelBase>(ref this.activeTab, value, nameof (ActiveTab));
        if (!this.isUiDisplayed)
          return;
        this.activeTab?.InitImages(this.searchText);
      }
    }

    public bool IsBusy
    {
      get => this.isBusy;
      set => this.SetProperty<bool>(ref this.isBusy, value, nameof (IsBusy));
    }

    public Visibility PixabayVisibility
    {
      get
      {
        return this.backgroundImagesSource != ImageProvider.Pixabay ? Visibility.Collapsed : Visibility.Visible;
      }
    }

    public ImageProvider BackgroundImagesSource
    {
      get => this.backgroundImagesSource;
      set
      {
        // Stops when the value is unchanged or has no tab view model, and then PixabayVisibility
        // is not re-raised. Switching to Pixabay sets ActiveTab to the Pixabay view model and
        // makes PixabayVisibility Visible.
        if (!this.SetProperty<ImageProvider>(ref this.backgroundImagesSource, value, nameof (BackgroundImagesSource)) || !this.viewModels.ContainsKey(value))
          return;
        this.ActiveTab = this.viewModels[value];
        this.OnPropertyChanged("PixabayVisibility");
      }
    }

    public string GetSearchTextwithDefault()
    {
      // Null or "" gives "Landscape"; "cats" stays "cats".
      return string.IsNullOrEmpty(this.searchText) ? "Landscape" : this.searchText;
    }

    public string SearchText
    {
      get => this.searchText;
      set
      {
        // Nothing loads or is saved when the text is unchanged or no tab is active. Otherwise
        // images reload with the defaulted text, while the raw value, possibly empty, is
        // persisted.
        if (!this.SetProperty<string>(ref this.searchText, value, nameof (SearchText)) || this.ActiveTab == null)
          return;
        this.ActiveTab.LoadImages(this.GetSearchTextwithDefault());
        PrefCache.Instance.SetPref("Settings.FlickrSearchTerms", value, false);
      }
    }

    private long _backgroundRotationTime;

    public DesktopBackgroundRandomization BackgroundRotationTime
    {
      get => (DesktopBackgroundRandomization) this._backgroundRotationTime;
      set
      {
        // Each assignment persists the value as a number and passes it to the main window's model
        // when that window is a MainWindow. It also raises the change even if the value is the
        // same.
        this._backgroundRotationTime = (long) value;
        PrefCache.Instance.SetPref("Setting.BackgroundRandomization", this._backgroundRotationTime, false);
        (Application.Current?.MainWindow as MainWindow)?.Model?.SetRotationTime(value);
        this.OnPropertyChanged(nameof (BackgroundRotationTime));
      }
    }

    public ObservableCollection<ImageProvider> ActiveImageProviders => this._activeImageProviders;

    public ObservableCollection<DesktopBackgroundRandomization> RandomizationOptions { get; }

    public ICommand ResetCommand { get; private set; }

    public void OnResetCommand()
    {
      // Inside the user database wrapper this clears the selected order of every theme image. It
      // then resets rotation through the property, so none is saved and applied, and asks the main
      // window to reload the default themes.
      Database.Instance.WithUserWrapper(wrapper =>
      {
        Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE themeImages SET selectedOrder = 0 WHERE selectedOrder <> 0;");
        this.BackgroundRotationTime = DesktopBackgroundRandomization.none;
        (Application.Current?.MainWindow as MainWindow)?.Model?.LoadDefaultDesktopThemes(true);
      }, null, null);
    }

    public ICommand ShowPixabay { get; private set; }

    public void OnShowPixabay()
    {
      // Runs on the UI thread and hands CommandHandler a browse command carrying the Pixabay URL
      // resource.
      this.StartOnUiThread(() =>
      {
        CommandData commandData = new CommandData()
        {
          command = "browse",
          url = Properties.Resources.PixabayUrl
        };
        CommandHandler.Instance.HandleCommand(commandData, null);
      }, false);
    }
  }
}
