using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using QuavaVex.Util;
using QuavaVex.Models;
using FlickrNet;
using QuavaVex.Enums;
using NuGet;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;


namespace QuavaVex.ViewModels.DesktopBackgrounds
{
  public sealed class FlickrBackgroundViewModel : BackgroundSourceViewModelBase
  {
    public ICommand SelectedItemChanged { get; private set; }

    public FlickrBackgroundViewModel()
    {
      SelectedItemChanged = new DelegateCommand<object>(MakeDefaultItem);
    }

    /// <summary>
    /// Makes the selected item the default AIM background
    /// </summary>
    /// <param name="inItem"></param>
    private void MakeDefaultItem(object inItem)
    {
      if (inItem is ThemeData)
        (inItem as ThemeData).MakeDefaultImage();
    }

    /// <summary>
    /// Initializes images if they haven't already been initialized
    /// </summary>
    /// <param name="inSearchTerm">The (optional) search term to initialized with</param>
    public override void InitImages(string inSearchTerm = null)
    {
      // if images haven't loaded yet, load all the images
      if (!areImagesLoaded)
      {
        areImagesLoaded = true;
        // if they're here, load the images with the saved search terms
        var searchTerm = string.IsNullOrEmpty(inSearchTerm) ?
          PrefCache.Instance.GetPref("Settings.FlickrSearchTerms", "Landscape", false) : inSearchTerm;
        if (string.IsNullOrEmpty(searchTerm))
        {
          searchTerm = "Landscape";
        }
        LoadImages(searchTerm);
      }
    }

    private bool areImagesLoaded;

    /// <summary>
    /// Fetches Flikr Image Data asynchronously from a searchTerm
    /// </summary>
    /// <param name="searchTerm">Search term</param>
    /// <param name="handler">The callback to fire on results.</param>
    public static void FetchFlikrImgData(string searchTerm, Action<IEnumerable<Photo>,string> handler) 
    {         
      // don't block the main thread with the search
      System.Threading.Tasks.Task.Run(() =>
      {
        FlickrHandler.Instance.SearchFlickrAsync(string.Join(",", searchTerm.Split()), 
          async searchTask =>
        {
            long desiredFaves = PrefCache.Instance.GetPref("Settings.FlickrDesiredFaves", 25L,false);
            long minFaves = PrefCache.Instance.GetPref("Settings.FlickrMinFaves", 1L, false);

            // if there wasn't an error, keep the large images with enough faves
            if (!searchTask.HasError)
            {
              var matched = searchTask.Result.Where(img => img.CountFaves >= desiredFaves && img.OriginalHeight >= 1024 && img.OriginalWidth >= 1024);
              if (!matched.Any())
              {
                matched = searchTask.Result.Where(img => img.CountFaves >= minFaves && img.OriginalHeight >= 1024 && img.OriginalWidth >= 1024);
              }

              handler(matched, searchTerm);
            }
            else
            {
              handler(Enumerable.Empty<Photo>(), searchTerm);
            }

            return;
          });
      });
    }

    #region Methods

    /// <summary>
    /// Selects a random image from the flikr service
    /// </summary>
    public static void RandomImage(string searchTerm = "")
    {
      FetchFlikrImgData(searchTerm, (matched, search) =>
      {
        var hq = matched.ToList();
        if (hq.Any())
        {
          var max = hq.Count();
          var random = new Random(unchecked((int)DateTime.Now.Ticks)).Next(0, max);
          var image = hq[random];

          var tdata = new ThemeData
          {
            FileName = image.Medium640Url,
            CanDelete = false
          };

          tdata.DownloadInfo = new ThemeImageDownloadInfo
          {
            OrigionalName = image.OriginalUrl,
            SourceId = Enum.GetName(typeof(ImageProvider), ImageProvider.Flickr),
            ExternalImageQuery = search,
            SelectedOrder = -1,
            ExpirationTimestamp = DateUtil.ToJavaTime(DateTime.Now.AddDays(14)),
            ExternalImageAttributionUrl = image.WebUrl,
            ExternalImageCreator = image.OwnerName,
            ExternalPhotoId = image.PhotoId
          };

          tdata.MakeDefaultImage();
          // don't compact on subsequent collects
          GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
          // collect - this can be an expensive operation with pin/unpin
          GC.Collect();
        }
      });
    }

    /// <summary>
    /// Loads images from Flickr service based on the current search phrase
    /// </summary>
    public override void LoadImages(string searchTerm = "")
    {
      GlobalEventHandler.Instance.GetEvent<Events.SettingBusyToggle>().Publish(true);

      FetchFlikrImgData(searchTerm, (matched, search) =>
      {
        // lock the images so there aren't any race conditions leading to crashes if the user clicks a billion times
        lock (Images.SyncObject)
        {
          Images.Clear();
          Images.AddRange(matched.Select(p => new ThemeData
          {
            FileName = p.Medium640Url,
            CanDelete = false,
            DownloadInfo = new ThemeImageDownloadInfo()
            {
              OrigionalName = p.OriginalUrl,
              SourceId = Enum.GetName(typeof(ImageProvider), ImageProvider.Flickr),
              ExternalImageQuery = search,
              SelectedOrder = -1,
              ExpirationTimestamp = DateUtil.ToJavaTime(DateTime.Now.AddDays(14)),
              ExternalImageAttributionUrl = p.WebUrl,
              ExternalImageCreator = p.OwnerName,
              ExternalPhotoId = p.PhotoId
            }                
          }));
        }

        // unblock UI
        GlobalEventHandler.Instance.GetEvent<Events.SettingBusyToggle>().Publish(false);
        ExtensionMethods.ExtensionMethods.StartOnUiThread(() => OnPropertyChanged("Images"));
      });
    }

    #endregion

    #region Overrides of BackgroundSourceViewModelBase

    public override bool CanSearch
    {
      get { return true; }
    }

    #endregion
  }
}
