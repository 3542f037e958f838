/*
 * Exposes application and test preferences as static properties backed by PrefCache, each with a
 * built-in default for when the key has no stored value. Most getters read the cache on every
 * access. A few keep the first read in a static nullable field and return it from then on. Their
 * setters write through to PrefCache only when the value differs from the cached one.
 * ResetToDefault clears just the folder-list cache. The nested InternalTestConfig is created
 * lazily on first TestConfig access and drops its own cached flag when the user signs out.
 */
using QuavaVex.Models;
using System;

namespace QuavaVex.Util
{
	public class PrefsHandler
	{
		#region constants

		#region keys

		//Pref key to see if the user's import of favorites data has been imported/(uploaded)
		private const string ImportedFavoritesUploadedKey = "ImportedData.FavoritesUploaded";

		private const string UseStagingFavoritesApiKey = "TestConfig.UseStagingFavoritesApi";
		private const string FavoritesRESTApiUrlKey = "TestConfig.FavoritesRestApiUrl";
		private const string PASUrlKey = "TestConfig.PASUrl";
		private const string RabBaseUrlKey = "TestConfig.RABUrl";
		private const string AutoSaveSyncEnabledKey = "TestConfig.AutoSaveSyncEnabled";
		private const string AutoAttachmentsDownloadEnabledKey = "TestConfig.AttachmentsDownloadEnabled";
		private const string AutoSaveSyncIntervalKey = "MailSettings.AutoSaveSyncInterval";
		private const string AutoSaveIntervalKey = "MailSettings.AutoSaveInterval";
		private const string FavoritesApiGetRequestTimeoutKey = "FavsSettings.GetRequestTimeout";
		private const string FavoritesApiBulkAddRequestTimeoutKey = "FavsSettings.BulkAddRequestTimeout";
		private const string MailSettingsRefreshFlagTimeOutKey = "MailSettingsRefreshFlagTimeOut";
		private const string FullMailHeaderBaseUrlKey = "TestConfig.FullMailHeaderUrl";
		private const string MailSettingsShowFolderListKey = "MailSettings.ShowFolderList";
		private const string IgnoreCertErrorsKey = "TestConfig.IgnoreCertErrors";
		private const string DesktopBackgroundsKey = "Backgrounds";
		private const string DesktopBackgroundMaxImageSizeKey = "Backgrounds.MaxImageSize";
		private const string ToolbarAafItemsTaggedKey = "ToolbarAafItemsTagged";
		private const string BackgroundImportedKey = "Background.Imported";
		private const string IconAssetsUrlKey = "TestConfig.IconAssetsBaseUrl";
		private const string SoundAssetsBaseUrlKey = "SoundSettings.CdnBaseUrl";
		private const string SoundAssetsIndexFilenameKey = "SoundSettings.IndexFilename";
		private const string PublishedFavoritesUrlKey = "TestConfig.PublishedFavoritesUrl";

		#endregion
		#endregion
		#region properties

		public static bool UserBackgroundImported
		{
			get
			{
				return PrefCache.Instance.GetPref(BackgroundImportedKey, false, false);
			}

			set
			{
				PrefCache.Instance.SetPref(BackgroundImportedKey, value, false);
			}
		}

		public static string UserDesktopBackgroundJson
		{
			get
			{
				return PrefCache.Instance.GetPref(DesktopBackgroundsKey, "", false);
			}
			set
			{
				PrefCache.Instance.SetPref(DesktopBackgroundsKey, value, false);
			}
		}

		public static int DesktopBackgroundMaxImageSize
		{
			get
			{
				return (int)PrefCache.Instance.GetPref(DesktopBackgroundMaxImageSizeKey, 10, true);
			}
		}

		public static string IconAssetsBaseUrl
		{
			get
			{
				return PrefCache.Instance.GetPref(IconAssetsUrlKey, "https://cdn.desktop.example/cdn/toolbar/icons/", true);
			}
		}

		public static int MailSettingsRefreshFlagTimeOut
		{
			get
			{
				// Read once and kept for the life of the process, because ResetToDefault does not
				// clear this field, so later changes to the stored value are not picked up by this
				// property.
				if (mailSettingsRefreshFlagTimeOut == null)
				{
					mailSettingsRefreshFlagTimeOut = (int)PrefCache.Instance.GetPref(MailSettingsRefreshFlagTimeOutKey, 10000, true);
				}
				return (int)mailSettingsRefreshFlagTimeOut;
			}
		}

		public static int FavoritesApiGetRequestTimeout
		{
			get
			{
				return (int)PrefCache.Instance.GetPref(FavoritesApiGetRequestTimeoutKey, 2000, true);
			}
		}

		public static int FavoritesApiBulkAddRequestTimeout
		{
			get
			{
				return (int)PrefCache.Instance.GetPref(FavoritesApiBulkAddRequestTimeoutKey, 3000, true);
			}
		}

		public static bool ImportedFavoritesUploaded
		{
			get
			{
				return PrefCache.Instance.GetPref(ImportedFavoritesUploadedKey, false, false);
			}

			set
			{
				PrefCache.Instance.SetPref(ImportedFavoritesUploadedKey, value, false);
			}
		}

		public static string FavoritesRestApiUrl
		{
			get
			{
				// Reading TestConfig here creates the shared InternalTestConfig on first use. The
				// staging flag only chooses the default, so a stored value under
				// FavoritesRESTApiUrlKey still takes precedence over both addresses.
				var defaultFavoritesUrl = TestConfig.UseStagingFavoritesAPI
					? "https://favorites-stage.service.example/api/v1/favorites"
					: "https://favorites.service.example/api/v1/favorites";
				return PrefCache.Instance.GetPref(FavoritesRESTApiUrlKey, defaultFavoritesUrl, true);
			}
		}

		public static string SoundAssetsBaseUrl
		{
			get
			{
				return PrefCache.Instance.GetPref(SoundAssetsBaseUrlKey, "https://cdn.desktop.example/cdn/sounds/", true);
			}
		}

		public static string SoundAssetsIndexFilename
		{
			get
			{
				return PrefCache.Instance.GetPref(SoundAssetsIndexFilenameKey, "sounds_v2.json", true);
			}
		}

		public static string PreferencesServiceUrl
		{
			get
			{
				return PrefCache.Instance.GetPref(PASUrlKey, "https://pas.desktop.example/pas/pasServices/", true);
			}
		}

		public static string ReportABugBaseUrl
		{
			get
			{
				return PrefCache.Instance.GetPref(RabBaseUrlKey, "https://rab.desktop.example/rab/rabService", true);
			}
		}

		public static int AutoSaveSyncInterval
		{
			get
			{
				return (int)PrefCache.Instance.GetPref(AutoSaveSyncIntervalKey, 20, false);
			}
		}

		public static int AutoSaveInterval
		{
			get
			{
				return (int)PrefCache.Instance.GetPref(AutoSaveIntervalKey, 2000, false);
			}
		}

		public static InternalTestConfig TestConfig
		{
			get
			{
				return testConfig.Value;
			}
		}

		public static string FullMailHeaderBaseUrl
		{
			get
			{
				return PrefCache.Instance.GetPref(FullMailHeaderBaseUrlKey, "https://mail.service.example/webmail/viewSource", true);
			}
		}

		public static bool ShowMailFolderList
		{
			get
			{
				// Null means not loaded yet, so the first read, and the first read after
				// ResetToDefault, goes to PrefCache.
				if (showMailFolderList == null)
				{
					showMailFolderList = PrefCache.Instance.GetPref(MailSettingsShowFolderListKey, true, false);
				}
				return (bool)showMailFolderList;
			}
			set
			{
				// The value is compared against the cache, so when nothing is cached yet (null)
				// any value differs and is written. Setting the same value twice writes once.
				if (value != showMailFolderList)
				{
					PrefCache.Instance.SetPref(MailSettingsShowFolderListKey, value, false);
					showMailFolderList = value;
				}
			}
		}

		public static bool IgnoreCertErrors
		{
			get
			{
				if (ignoreCertErrors == null)
				{
					// Loaded once and never cleared by ResetToDefault, so it keeps its first value
					// until the process ends.
					ignoreCertErrors = PrefCache.Instance.GetPref(IgnoreCertErrorsKey, false, true);
				}

				return ignoreCertErrors ?? false;
			}
		}

		/// <summary>
		/// Reset preference cache on sign-out or situation that settings should
		/// be removed.
		/// </summary>
		public static void ResetToDefault()
		{
			// Only this cache is cleared. The mailSettingsRefreshFlagTimeOut, ignoreCertErrors and
			// toolbarAafItemsTagged caches, and the test config's cached flag, keep their loaded
			// values.
			showMailFolderList = null;
		}

		public static bool ToolbarAafItemsTagged
		{
			get
			{
				if (toolbarAafItemsTagged == null)
				{
					toolbarAafItemsTagged = PrefCache.Instance.GetPref(ToolbarAafItemsTaggedKey, false, false);
				}

				return (bool)toolbarAafItemsTagged == true;
			}

			set
			{
				// Same write-on-change rule as ShowMailFolderList, but ResetToDefault does not
				// clear this cache.
				if (value != toolbarAafItemsTagged)
				{
					PrefCache.Instance.SetPref(ToolbarAafItemsTaggedKey, value, false);
					toolbarAafItemsTagged = value;
				}
			}
		}

		public static string AddAFavoriteUrl
		{
			get
			{
				return PrefCache.Instance.GetPref("TestConfig.AddFavoriteServer", "https://adgapps.desktop.example/adgapps/aaf/getFavorites", true);
			}
		}

		public static string PublishedFavoritesUrl
		{
			get
			{
				var cobrand = UpdateHandler.Cobrand;
				// With cobrand "abc" the default becomes ".../favplaces/abc_index.json". With a
				// null or empty cobrand it becomes ".../favplaces/index.json", because
				// concatenating null adds nothing.
				if (!string.IsNullOrWhiteSpace(cobrand))
				{
					cobrand += "_";
				}
				return PrefCache.Instance.GetPref(PublishedFavoritesUrlKey, "https://cdn.desktop.example/cdn/favplaces/" + cobrand + "index.json", true);
			}
		}

		#endregion
		#region internal config objects
		/// <summary>
		/// Holds test switches. Its one cached flag is tied to the signed-in user through the
		/// ActiveUserChanged subscription made in the constructor.
		/// </summary>
		public class InternalTestConfig
		{
			private bool? autoSaveSyncEnabled = null;

			public InternalTestConfig()
			{
				UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
			}

			/// <summary>
			/// On sign-out the cached AutoSaveSyncEnabled value is dropped, so the next read
			/// reloads it from PrefCache for whoever signs in next.
			/// </summary>
			private void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
			{
				if (e.Change == UserAccount.UserChange.signedOut)
				{
					autoSaveSyncEnabled = null;
				}
			}

			public bool UseStagingFavoritesAPI
			{
				get
				{
					return PrefCache.Instance.GetPref(UseStagingFavoritesApiKey, false, false);
				}
				set
				{
					PrefCache.Instance.SetPref(UseStagingFavoritesApiKey, value, false);
				}
			}

			public bool AutoSaveSyncEnabled
			{
				get
				{
					if (autoSaveSyncEnabled == null)
					{
						autoSaveSyncEnabled = PrefCache.Instance.GetPref(AutoSaveSyncEnabledKey, false, false);
					}
					return autoSaveSyncEnabled ?? false;
				}
			}

			public bool AutoAttachmentsDownloadEnabled => PrefCache.Instance.GetPref(AutoAttachmentsDownloadEnabledKey, false, true);
		}

		#endregion
		#region private properties
		/// <summary>
		/// Lazy with its default constructor builds one instance on first Value access, so the
		/// ActiveUserChanged subscription exists only after something has read TestConfig.
		/// </summary>
		private static Lazy<InternalTestConfig> testConfig = new Lazy<InternalTestConfig>();
		private static int? mailSettingsRefreshFlagTimeOut = null;
		private static bool? showMailFolderList = null;
		private static bool? ignoreCertErrors = null;
		private static bool? toolbarAafItemsTagged = null;
		#endregion
	}
}
