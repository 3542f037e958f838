/*
 * Handles CefSharp download callbacks for two kinds of download: images fetched only to put them
 * on the clipboard, and ordinary user downloads recorded in history. SaveImageToClipboard maps an
 * image url to a fresh temp file before starting the download. OnBeforeDownload sends mapped urls
 * to that file and everything else to the download folder, creating a DownloadInfo keyed by the
 * download id. OnDownloadUpdated then copies and deletes the temp image or, for ordinary files,
 * saves progress through SaveDownloadHistory and shows a confirmation when the download finishes.
 */
using System;
using System.Collections.Generic;
using CefSharp;
using QuavaVex.Models;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;
using NLog;
using QuavaVex.Models.FileDownloads;

namespace QuavaVex.Util
{
	/// <summary>
	/// Per-download state kept between callbacks. DatabaseId stays empty until the first save
	/// returns a record id.
	/// </summary>
	public class DownloadInfo
	{
		public DownloadInfo()
		{
			Timestamp = DateUtil.JavaTimeNow();
		}

		public string OriginalFileName { get; set; }

		public string DatabaseId { get; set; }

		public long Timestamp { get; set; }

		public string TargetPath { get; set; }
	}

	public class DownloadHandler : IDownloadHandler
	{
		public bool AllowDownloads { get; set; } = false;

		private Dictionary<string, string> imageUrlMap = new Dictionary<string, string>();

		/// <summary>
		/// Only the most recent clipboard request is copied when its download finishes. An earlier
		/// one still in flight is downloaded and deleted without reaching the clipboard.
		/// </summary>
		private string lastImageUrl = string.Empty;

		private object lastImageUrlLock = new object();

		private object imageUrlMapLock = new object();

		private object downloadHistoryLock = new object();

		private Dictionary<int, DownloadInfo> downloadHistory = new Dictionary<int, DownloadInfo>();

		private Dictionary<int, DownloadInfo> DownloadHistory
		{
			get 
			{
				lock (downloadHistoryLock)
				{
					return downloadHistory;
				}
			}
		}

		private Dictionary<string, string> ImageUrlMap
		{
			get
			{
				lock (imageUrlMapLock)
				{
					return imageUrlMap;
				}
			}
		}

		private string LastImageUrl
		{
			get
			{
				lock (lastImageUrlLock)
				{
					return lastImageUrl;
				}
			}
			set
			{
				lock (lastImageUrlLock)
				{
					lastImageUrl = value;
				}
			}
		}

		public void SaveImageToClipboard(string url, IBrowserHost browserHost)
		{
			// A url already in the map is still pending, so a second request for it before
			// completion starts nothing and does not update LastImageUrl.
			var startDownload = false;
			lock (imageUrlMapLock)
			{
				if (!(browserHost is null) && !ImageUrlMap.ContainsKey(url))
				{
					// GetTempFileName creates an empty file and returns its path, and the download
					// later writes its bytes there.
					ImageUrlMap[url] = Path.GetTempFileName();
					LastImageUrl = url;
					startDownload = true;
				}
			}

			if (startDownload)
			{
				browserHost.StartDownload(url);
			}
		}

		public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
		{
			using (callback)
			{
				if (AllowDownloads)
				{
					string downloadPath = string.Empty;

					// Continuing with false skips the save dialog, so the image goes straight to
					// the reserved temp path.
					bool isClipboardImage;
					lock (imageUrlMapLock)
					{
						isClipboardImage = ImageUrlMap.TryGetValue(downloadItem.OriginalUrl, out downloadPath);
					}

					if (isClipboardImage)
					{
						// This is for 'Copy Image', which should not clutter the download history
						callback.Continue(downloadPath, false);
					}
					else
					{
						var downloadTargetPath = Path.Combine(DownloadSettings.Instance.WhereToDownloadBrowser, downloadItem.SuggestedFileName);
						// When the user will not choose the path in a dialog,
						// CheckDuplicateFileName may replace the path before it is used.
						if (!DownloadSettings.Instance.AskWhereToDownloadBrowser)
						{
							var targetPathChanged = false;
							downloadTargetPath = FileTransferHandler.CheckDuplicateFileName(downloadTargetPath, out targetPathChanged, true);
						}

						var downloadInfo = default(DownloadInfo);
						// A missing or null entry is replaced, so an entry exists before
						// OnDownloadUpdated looks it up by the same id.
						if (!DownloadHistory.TryGetValue(downloadItem.Id, out downloadInfo) || downloadInfo is null)
						{
							DownloadHistory[downloadItem.Id] = new DownloadInfo();
						}

						callback.Continue(downloadTargetPath, DownloadSettings.Instance.AskWhereToDownloadBrowser);

						DownloadHistory[downloadItem.Id].OriginalFileName = downloadItem.SuggestedFileName;
					}
				}
				else
				{
					_logger.Error("An attempt to download was made by unallowed browser type.");
				}
			}

			// Runs outside the using block whether or not downloads are allowed, and only logs.
			if (0 == downloadItem.TotalBytes)
			{
				if (string.IsNullOrWhiteSpace(downloadItem.MimeType))
				{
					_logger.Warn("OnBeforeDownload received request for 0-byte download with an unknown mime type");
				}
				else
				{
					_logger.Warn("OnBeforeDownload received request for 0-byte download of mime type {0}.", downloadItem.MimeType);
				}
			}
		}

		public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
		{
			if (!(downloadItem is null) && downloadItem.IsComplete && File.Exists(downloadItem.FullPath))
			{
				var originalImagePath = string.Empty;
				bool isClipboardImage;
				lock (imageUrlMapLock)
				{
					isClipboardImage = ImageUrlMap.TryGetValue(downloadItem.OriginalUrl, out originalImagePath) &&
						(downloadItem.FullPath == originalImagePath);
				}

				if (isClipboardImage)
				{
					// The image was downloaded for clipboard retrieval
					if (downloadItem.OriginalUrl == LastImageUrl && downloadItem.MimeType.StartsWith("image/", StringComparison.InvariantCultureIgnoreCase))
					{
						LastImageUrl = string.Empty;

						try
						{
							BitmapImage bitmap = new BitmapImage();
							bitmap.BeginInit();
							// OnLoad reads the whole file during EndInit, so the file is not held
							// open and can be deleted below.
							bitmap.CacheOption = BitmapCacheOption.OnLoad;
							bitmap.UriSource = new Uri(originalImagePath, UriKind.Absolute);
							bitmap.EndInit();

							Clipboard.SetImage(bitmap);
						}
						catch (Exception ex)
						{
							_logger.Error(ex, "Error trying to save image to clipboard");
						}
					}

					// Delete the temp file either way
					try
					{
						File.Delete(originalImagePath);
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Error trying to delete temp downloaded item");
					}

					// Removing the mapping lets the same url be copied again later.
					lock (imageUrlMapLock)
					{
						ImageUrlMap.Remove(downloadItem.OriginalUrl);
					}
				}
				else
				{
					//
					// Process a file download
					//
					if (DownloadSettings.Instance.RememberWhereToDownloadBrowser)
						DownloadSettings.Instance.WhereToDownloadBrowser = System.IO.Path.GetDirectoryName(downloadItem.FullPath);


					// Launch a user experience progress indicator
					System.Windows.Application.Current.Dispatcher.BeginInvoke(
						(Action)(() =>
						{
							Util.CommandHandler.Instance.HandleCommand(new Util.CommandData("showDownloadConfirmation", downloadItem.FullPath), null);			// "args" contains the file path, which is real used by the form
						})
					);

					// Save to the database
					SaveDownloadHistory(downloadItem);
				}
			}
			else if (!(downloadItem is null) && !downloadItem.IsComplete && !string.IsNullOrWhiteSpace(downloadItem.FullPath))
			{
				// In-progress updates keep the record current. A cancelled or failed download only
				// loses its in-memory entry and any temp image, and nothing is saved.
				if (downloadItem.IsInProgress && !downloadItem.IsCancelled)
				{
					SaveDownloadHistory(downloadItem);
				}
				else
				{
					// downloadItem.Id is only valid when downloadItem is valid
					DownloadHistory.Remove(downloadItem.Id);

					lock (imageUrlMapLock)
					{
						var tempImagePath = string.Empty;
						if (ImageUrlMap.TryGetValue(downloadItem.OriginalUrl, out tempImagePath) &&
							(downloadItem.FullPath == tempImagePath))
						{
							try
							{
								File.Delete(tempImagePath);
							}
							catch (Exception ex)
							{
								_logger.Error(ex, "Error trying to delete temp downloaded item");
							}

							ImageUrlMap.Remove(downloadItem.OriginalUrl);
						}
					}
				}
			}
		}

		private void SaveDownloadHistory(DownloadItem downloadItem)
		{
			try
			{
				var downloadInfo = default(DownloadInfo);
				// Updates for ids with no entry are ignored without logging.
				if (DownloadHistory.TryGetValue(downloadItem.Id, out downloadInfo))
				{
					if (!(downloadInfo is null))
					{
						var download = default(CombinedDownload);
						var oldTargetPath = string.Empty;

						// For example, the first save has an empty TargetPath, so this is false.
						// If a.txt was stored and a later update reports b.txt, this is true and
						// a.txt is passed as the old path.
						var targetPathChanged = !string.IsNullOrEmpty(downloadInfo.TargetPath) && (downloadItem.FullPath != downloadInfo.TargetPath);
						if (targetPathChanged)
						{
							oldTargetPath = downloadInfo.TargetPath;
						}

						downloadInfo.TargetPath = downloadItem.FullPath;

						// A set CustomSaveAction replaces DownloadManager entirely. The
						// DownloadManager call passes an extra false that the delegate signature
						// does not carry.
						if (!(CustomSaveAction is null))
						{
							download = CustomSaveAction(downloadInfo.DatabaseId, downloadItem.Url, downloadInfo.OriginalFileName, downloadItem.FullPath, downloadItem.ReceivedBytes, downloadItem.TotalBytes, downloadInfo.Timestamp, targetPathChanged, oldTargetPath);
						}
						else
						{
							download = DownloadManager.Instance.SaveDownloadHistory(downloadInfo.DatabaseId, downloadItem.Url, downloadInfo.OriginalFileName, downloadItem.FullPath, downloadItem.ReceivedBytes, downloadItem.TotalBytes, downloadInfo.Timestamp, false, targetPathChanged, oldTargetPath);
						}

						if (targetPathChanged)
						{
							downloadInfo.TargetPath = downloadItem.FullPath;
						}

						// Only the first returned id is kept, so every later save for this
						// download passes that same DatabaseId.
						if (!(download is null) && string.IsNullOrWhiteSpace(downloadInfo.DatabaseId))
						{
							downloadInfo.DatabaseId = download.Id;
						}
					}
					else
					{
						_logger.Error("Error saving download history because info is NULL.");
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged here and do not propagate to the CEF download callback.
				_logger.Error(ex, "Error saving download history.");
			}
		}

		public delegate CombinedDownload SaveDownloadHistoryHandler(string id, string sourceUrl, string originalFileName, string targetPath, long receivedBytes, long totalBytes, long timestamp, bool targetPathChanged, string oldTargetPath);

		private static Logger _logger = NLog.LogManager.GetLogger("DownloadHandler");

		public SaveDownloadHistoryHandler CustomSaveAction { get; set; }
	}
}
