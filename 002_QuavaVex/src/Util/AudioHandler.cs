/*
 * Queues sound files and plays them one at a time on a background task, so callers return at once
 * while playback proceeds in order. PlayWavFile adds a path to the shared fileNames list and
 * starts PlayQueuedSounds when no task exists or the queue was empty; the worker then drains the
 * list until nothing is left. Non-mp3 files play synchronously on the worker through a shared
 * SoundPlayer, while mp3 files are handed to the UI thread and played through a shared
 * MediaPlayer, with https sources downloaded to a temp file first. The enum overload picks a
 * configured custom sound or a built-in path per cobrand, and SoundsAreComplete and
 * WaitForSoundsToFinish let callers poll or block on the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Media;
using NLog;

namespace QuavaVex.Util
{
    public class AudioHandler
    {
        #region Constants and Definations

        /// <summary>
        /// Member names double as file names in the fallback path built by
        /// PlayWavFile(WavFileEnum), so renaming one changes which .wav is looked for.
        /// </summary>
        public enum WavFileEnum
        {
            Invalid = -1,
            Welcome = 0,
            GotMail = 1,
            GoodBye = 2,
            PopupBlock = 3,
            MoreMail = 4
        }

        #endregion

        #region Data Memebers

        private static readonly Logger _logger = LogManager.GetLogger("AudioHandler");

        /// <summary>
        /// Created lazily on the first https mp3 and reused for later downloads.
        /// </summary>
        private static WebClient webClient = null;

        /// <summary>
        /// Shared by every mp3 playback and opened on the UI thread; OnMediaEnded closes it after
        /// each track.
        /// </summary>
        private static MediaPlayer mediaPlayer = new MediaPlayer();

        private static SoundPlayer soundPlayer = new SoundPlayer();

        /// <summary>
        ///     File names of sounds that need to be played.  If a file name is null then it has already been played.
        /// </summary>
        private static List<string> fileNames = new List<string>();

        /// <summary>
        /// Stays set after the worker finishes, so PlayWavFile decides whether to restart it by the
        /// queue count rather than by null.
        /// </summary>
        private static Task soundPlayingtask = null;

        /// <summary>
        /// Makes OnMediaEnded attach to the static mediaPlayer once; attaching on every play would
        /// run the handler several times per track.
        /// </summary>
        private static bool setupMediaEvents = true;

        #endregion

        public AudioHandler()
        {
        }

        /// <summary>
        /// webClient is static, so finalizing any one instance disposes the downloader for the
        /// whole class.
        /// </summary>
        ~AudioHandler()
        {
            webClient?.Dispose();
            webClient = null;
        }

        #region Other Methods

        public static void PlayWavFile(string fileName)
        {
            int counter = 0;
            lock (fileNames)
            {
                // A count of zero here means the worker had already drained the list and will not
                // pick up the new entry by itself.
                counter = fileNames.Count;
                fileNames.Add(fileName);
            }

            if (soundPlayingtask == null)
            {
                soundPlayingtask = Task.Factory.StartNew(() =>
                {
                    PlayQueuedSounds();
                });
            }
            else
            {
                // Above zero, the worker still holds an entry (the one playing stays as null until
                // done), so its loop will reach the new one.
                if (counter <= 0)
                {
                    // The previous worker should be at or past its last check; waiting up to 50 ms
                    // lets it end before a replacement starts, so a second worker is not run
                    // alongside it.
                    if (!soundPlayingtask.Wait(50))
                    {
                        // For some unknown reason the soundPlayingtask got stuck.  Someone
                        // should have restarted the task, but it is not running.  It's 
                        // better to reset the task than keep it stuck.  Fortunately this is
                        // a recoverable failure and the client should be able to keep going.
                        lock (fileNames)
                        {
                            // Marks the head entry as played, so this sound is dropped rather than
                            // left waiting on the stalled worker.
                            fileNames[0] = null;
                        }
                        _logger.Error("The AudioHandler task 'soundPlayingtask' stalled.  This should not happen.");
                    }
                    else
                    {
                        soundPlayingtask = Task.Factory.StartNew(() =>
                        {
                            PlayQueuedSounds();
                        });
                    }
                }
            }
        }

        private static void PlayQueuedSounds()
        {
            bool hadSounds = false;
            do
            {
                string currentSound = null;
                lock (fileNames)
                {
                    if (0 < fileNames.Count)
                    {
                        // The head is read but its slot is kept as null while playing, keeping the
                        // count above zero so PlayWavFile sees a busy worker.
                        currentSound = fileNames[0];
                        fileNames[0] = null;
                    }
                }
                if (!string.IsNullOrEmpty(currentSound))
                {
                    // MediaPlayer playback is asynchronous, so after an mp3 is handed off the loop
                    // moves on without waiting for the track to end.
                    if (string.Equals(Path.GetExtension(currentSound), ".mp3", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            // Because this came from a task we need to make sure it gets ran on the UI Thread.
                            ExtensionMethods.ExtensionMethods.StartOnUiThread(async () =>
                            {
                                try
                                {
                                    if (currentSound.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        string assetPath = Path.GetTempFileName().Replace(".tmp", ".mp3");

                                        if (webClient == null)
                                        {
                                            webClient = new WebClient();
                                        }
                                        await webClient.DownloadFileTaskAsync(currentSound, assetPath);
                                        mediaPlayer.Open(new Uri(assetPath, UriKind.Absolute));
                                    }
                                    else if (currentSound.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        mediaPlayer.Open(new Uri(currentSound, UriKind.Absolute));
                                    }
                                    else
                                    {
                                        // Relative names are resolved against the application's
                                        // base directory because the Uri must be absolute.
                                        string basePath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                                        if (basePath != null)
                                        {
                                            basePath = Path.Combine(basePath, currentSound);
                                            mediaPlayer.Open(new Uri(basePath, UriKind.Absolute));
                                        }
                                    }

                                    if (setupMediaEvents)
                                    {
                                        mediaPlayer.MediaEnded += OnMediaEnded;
                                        setupMediaEvents = false;
                                    }
                                    mediaPlayer.Play();
                                }
                                catch (Exception e)
                                {
                                    _logger.Error(e, "Async Callback- Error playing audio");
                                }
                            }, false);
                        }
                        catch (Exception ee)
                        {
                            _logger.Error(ee, "Error playing audio");
                        }
                    }
                    else
                    {
                        try
                        {
                            soundPlayer.SoundLocation = currentSound;
                            soundPlayer.Load();
                            // PlaySync blocks the worker until the sound ends, which keeps
                            // successive non-mp3 sounds from overlapping.
                            soundPlayer.PlaySync();
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Error playing audio");
                        }
                    }
                }
                lock (fileNames)
                {
                    // Example: with the head and one more entry the count is 2, so counter is 1:
                    // the head is removed and the loop runs again; with only the head, counter is
                    // 0 and the loop ends after removing it.
                    int counter = fileNames.Count - 1;
                    if (0 <= counter)
                    {
                        fileNames.RemoveAt(0);
                    }
                    hadSounds = (1 <= counter);
                }
            } while (hadSounds);
        }
        private static void OnMediaEnded(object sender, EventArgs e)
        {
            mediaPlayer.Close();
        }

        /// <summary>
        /// Only Welcome, GotMail and GoodBye have custom settings. The custom path is returned when
        /// its stored checksum is set and equals the checksum computed from the file now, so a
        /// changed file falls back to the built-in sound via an empty string.
        /// </summary>
        private static string GetCustomSoundIfConfigured(WavFileEnum wavFileID)
        {
            string localPath = string.Empty;
            Guid? checksum = Guid.Empty;
            Models.Sounds.SoundInfo soundInfo = null;

            switch (wavFileID)
            {
                case WavFileEnum.Welcome:
                    soundInfo = Models.GeneralSettings.Instance.CustomWelcome;
                    break;
                case WavFileEnum.GotMail:
                    soundInfo = Models.GeneralSettings.Instance.CustomYGM;
                    break;
                case WavFileEnum.GoodBye:
                    soundInfo = Models.GeneralSettings.Instance.CustomGoodbye;
                    break;
            }

            localPath = soundInfo?.LocalPath;
            checksum = soundInfo?.Checksum;

            if (checksum != Guid.Empty && FileUtility.ComputeChecksum(localPath) == checksum)
            {
                return localPath;
            }
            return string.Empty;
        }

        public static void PlayWavFile(WavFileEnum wavFileID)
        {
            string fullWavPath = GetCustomSoundIfConfigured(wavFileID);

            if (string.IsNullOrWhiteSpace(fullWavPath)) {
                string cobrand = UpdateHandler.Cobrand;
                if (string.IsNullOrWhiteSpace(cobrand))
                {
                    cobrand = "en-us";
                }
                // Example: GotMail with no cobrand gives AudioResources\en-us\GotMail.wav, a
                // relative path handed to SoundPlayer as is.
                fullWavPath = string.Format(@"AudioResources\{0}\{1}.wav", cobrand, Enum.GetName(typeof(WavFileEnum), wavFileID));
            }

            PlayWavFile(fullWavPath);
        }

        public static bool SoundsAreComplete()
        {
            bool hasEmptyQueue = false;
            lock (fileNames)
            {
                // The entry being played stays in the list as null, so this is false while a
                // non-mp3 sound is still playing.
                hasEmptyQueue = 0 >= fileNames.Count;
            }
            return (hasEmptyQueue || (soundPlayingtask == null) || soundPlayingtask.IsCanceled);
        }
        public static bool WaitForSoundsToFinish(int msToWait = -1)
        {
            bool finishedSucessfully = true;
            if (soundPlayingtask != null)
            {
                // A value of -1 waits indefinitely; false means the timeout passed, and true is
                // also returned when no task was ever started. Only the worker is awaited, so an
                // mp3 may still be playing on return.
                finishedSucessfully = soundPlayingtask.Wait(msToWait);
            }
            return finishedSucessfully;
        }

        #endregion
    }
}
