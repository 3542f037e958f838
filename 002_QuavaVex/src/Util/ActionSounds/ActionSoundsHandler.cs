/*
 * Loads a catalogue of action sounds from a remote index into an observable asset list and
 * category list, and manages the per-user custom welcome, mail and goodbye sounds. The constructor
 * starts GetAssets, which fetches the index through ProcessAsync and rebuilds Assets under the
 * shared lock. SetCustomSoundAsync downloads one variant of an asset to a local file and stores
 * its path and checksum in GeneralSettings. The Welcome, YouveGotMail and Goodbye properties read
 * those settings back through GetCustomSound, which falls back to DefaultSound when the stored
 * file no longer matches its checksum.
 */
using System;
using QuavaVex.Models;
using QuavaVex.Properties;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using NLog;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.Models.Sounds;

namespace QuavaVex.Util.ActionSounds
{
    public class ActionSoundsHandler : HostResourcesHandlerBase<ActionSoundsHandler, ActionSoundAssetFullData>
    {
        /// <summary>
        /// Fallback returned by GetCustomSound; it has only a title and category, with no local
        /// path or checksum.
        /// </summary>
        private static readonly SoundInfo DefaultSound = new SoundInfo { Title = Resources.SoundSettingsDefault, Category = Resources.SoundSettingsDefault };

        private Logger logger = LogManager.GetLogger("ActionSoundsHandler");

        private readonly string soundIndexUrl = PrefsHandler.SoundAssetsBaseUrl + PrefsHandler.SoundAssetsIndexFilename;
        /// <summary>
        /// Local cache for downloaded sounds. ProductFolder is appended to the application data
        /// path with no separator added, so it has to supply its own.
        /// </summary>
        private readonly string soundsFolder = Path.Combine($"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{Resources.ProductFolder}", @"sounds\");

        /// <summary>
        /// GetAssets never clears this list, so categories from an earlier load stay listed after a
        /// reload; the Contains checks keep entries unique.
        /// </summary>
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>();

        public ActionSoundsHandler()
        {
            soundIndexUrl = PrefsHandler.SoundAssetsBaseUrl + PrefsHandler.SoundAssetsIndexFilename;
            this.GetAssets();
        }


        public ObservableCollection<ActionSoundAssetFullData> Sounds { get { return Assets; } }


        /// <summary>
        /// Each read recomputes the stored file's checksum, so a deleted or changed file gives
        /// DefaultSound at once; the two properties below differ only in the setting they read.
        /// </summary>
        public SoundInfo Welcome
        {
            get
            {
                return GetCustomSound(GeneralSettings.Instance.CustomWelcome);
            }
        }

        public SoundInfo YouveGotMail
        {
            get
            {
                return GetCustomSound(GeneralSettings.Instance.CustomYGM);
            }
        }

        public SoundInfo Goodbye
        {
            get
            {
                return GetCustomSound(GeneralSettings.Instance.CustomGoodbye);
            }
        }

        /// <summary>
        /// Rebuilds only on forceReload or when the list is empty; a null index leaves the current
        /// list untouched. The index maps each category name to its sounds.
        /// </summary>
        public async Task GetAssets(bool forceReload = false)
        {
            if (forceReload || !Assets.Any())
            {
                Dictionary<string, IEnumerable<CombinedSoundAsset>> assets = await ProcessAsync<Dictionary<string, IEnumerable<CombinedSoundAsset>>>(soundIndexUrl);

                if (assets != null)
                {
                    lock (_assetsSyncObject)
                    {
                        Assets.Clear();

                        // Added before any other new category, so on a first load Featured leads
                        // the list.
                        if(assets.Values.Any(c => c.Any(d => d.Featured)) && !Categories.Contains(Resources.SoundCustomizerFeatured))
                        {
                            Categories.Add(Resources.SoundCustomizerFeatured);
                        }

                        // Insert position for featured copies: each goes in at index, which then
                        // grows by one, so featured copies sit at the front in order. Example:
                        // A=[x featured, y], B=[z featured] gives x', z', x, y, z.
                        int index = 0;

                        foreach (string category in assets.Keys)
                        {
                            foreach (CombinedSoundAsset sound in assets[category])
                            {
                                var asset = new ActionSoundAssetFullData
                                {
                                    Title = sound.Title,
                                    Category = category,
                                    Featured = sound.Featured,
                                    SoundName = sound.Title,
                                    Goodbye = sound.Goodbye,
                                    Welcome = sound.Welcome,
                                    YouveGotMail = sound.YouveGotMail
                                };

                                if(asset.Category == "Default" || asset.Category == Resources.SoundSettingsDefault || asset.Category == "Say My Name Female" || asset.Category == "Say My Name Male")
                                {
                                    asset.Searchable = false;
                                }
                                else
                                {
                                    asset.Searchable = true;
                                }

                                if (asset.Featured)
                                {
                                    // The copy keeps the real category in OriginalCategory for
                                    // SetCustomSoundAsync; the regular asset is still added below,
                                    // so a featured sound is listed twice.
                                    var featuredAsset = asset.ShallowCopy();
                                    featuredAsset.OriginalCategory = featuredAsset.Category;
                                    featuredAsset.Category = Resources.SoundCustomizerFeatured;
                                    this.Assets.Insert(index++, featuredAsset);
                                }

                                this.Assets.Add(asset);

                                if (!this.Categories.Contains(asset.Category))
                                {
                                    this.Categories.Add(asset.Category);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the setting makes the matching property fall back to DefaultSound; the
        /// downloaded file stays on disk.
        /// </summary>
        public void ResetToDefault(AudioHandler.WavFileEnum sound)
        {
            switch (sound)
            {
                case AudioHandler.WavFileEnum.Welcome:
                    GeneralSettings.Instance.CustomWelcome = null;
                    break;
                case AudioHandler.WavFileEnum.GotMail:
                    GeneralSettings.Instance.CustomYGM = null;
                    break;
                case AudioHandler.WavFileEnum.GoodBye:
                    GeneralSettings.Instance.CustomGoodbye = null;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Keeps info only when its checksum is non-empty and equals the checksum computed from
        /// LocalPath now; null or a mismatch yields DefaultSound, so the result is never null.
        /// </summary>
        public SoundInfo GetCustomSound(SoundInfo info)
        {
            SoundInfo sound = info;

            // Validate files exist.
            if (info != null)
            {
                if (info.Checksum == Guid.Empty || FileUtility.ComputeChecksum(info.LocalPath) != info.Checksum)
                {
                    sound = null;
                }
            }

            return sound ?? DefaultSound;
        }

        /// <summary>
        /// Returns null, leaving the stored setting unchanged, when sound is null, the screen name
        /// is blank, the asset has no URL for type, or the download or checksum throws.
        /// </summary>
        public async Task<SoundInfo> SetCustomSoundAsync(ActionSoundAssetFullData sound, AudioHandler.WavFileEnum type)
        {
            SoundInfo info = null;

            if (sound != null)
            {
                info = new SoundInfo
                {
                    Title = sound.Title,
                    Category = string.IsNullOrWhiteSpace(sound.OriginalCategory) ? sound.Category : sound.OriginalCategory,
                    Type = type,
                };

                string url = string.Empty;
                string destination = string.Empty;

                if (!string.IsNullOrWhiteSpace(UserAccount.ActiveScreenname))
                {
                    // Files are named by the screen name's hash code plus a type suffix, e.g.
                    // 12345 with Welcome gives 12345_Welcome.mp3, so a new choice overwrites the
                    // old file.
                    string folderName = UserAccount.ActiveScreenname?.GetHashCode().ToString();

                    switch (type)
                    {
                        case AudioHandler.WavFileEnum.Welcome:
                            url = sound.Welcome?.AssetPath;
                            destination = Path.Combine(soundsFolder, folderName + "_Welcome.mp3");
                            break;
                        case AudioHandler.WavFileEnum.GotMail:
                            url = sound.YouveGotMail?.AssetPath;
                            destination = Path.Combine(soundsFolder, folderName + "_YGM.mp3");
                            break;
                        case AudioHandler.WavFileEnum.GoodBye:
                            url = sound.Goodbye?.AssetPath;
                            destination = Path.Combine(soundsFolder, folderName + "_Goodbye.mp3");
                            break;
                        default:
                            break;
                    }

                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        try
                        {
                            if (!Directory.Exists(soundsFolder))
                            {
                                Directory.CreateDirectory(soundsFolder);
                            }

                            using (var client = new WebClient())
                            {
                                await client.DownloadFileTaskAsync(url, destination);
                            }
                            
                            // The setting is written only after the download and checksum succeed,
                            // so GetCustomSound can verify the file later.
                            info.LocalPath = destination;
                            info.Checksum = FileUtility.ComputeChecksum(destination);

                            switch (type)
                            {
                                case AudioHandler.WavFileEnum.Welcome:
                                    GeneralSettings.Instance.CustomWelcome = info;
                                    break;
                                case AudioHandler.WavFileEnum.GotMail:
                                    GeneralSettings.Instance.CustomYGM = info;
                                    break;
                                case AudioHandler.WavFileEnum.GoodBye:
                                    GeneralSettings.Instance.CustomGoodbye = info;
                                    break;
                                default:
                                    break;
                            }
                            
                            return info;
                        }
                        catch (Exception e)
                        {
                            this.logger.Error(e, "Error applying custom {0} sound", type);
                            return null;
                        }
                    }
                }
                else
                {
                    this.logger.Error("Can't save custom sound because of invalid screename.");
                }
            }

            return null;
        }
    }
}
