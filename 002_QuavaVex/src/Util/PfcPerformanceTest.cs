/*
 * Measures import speed by copying EmailData rows from the named user database into the
 * "volumetestoutput" database until maxCount rows are written. It cycles through the input in
 * passes and attaches a PNG test image to every attachmentEvery-th row. The output table is
 * emptied first, rows are submitted in batches of 1024 and once more at the end, and the elapsed
 * time is logged. HashData.OverrideHashWithGUID is set for the whole run and reset in the finally
 * block, even after a failure.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QuavaVex.Util
{
    class PfcPerformanceTest
    {
        private static Logger _logger = LogManager.GetLogger("PfcPerformanceTest");

        async Task InternalRunTests(int maxCount = 1000, int attachmentEvery = 32, string dbScreenName = null)
        {
            _logger.Info("PfcPerformanceTest - preparing to import from: {0}", dbScreenName);
            HashData.OverrideHashWithGUID = true;
            try
            {

            var db = Database.Instance;
            List<EmailData> input = null;
            using (var context = db.OpenUserContext(dbScreenName, true))
            {
                var query = from row in db.GetTable<EmailData>(context) where true select row;
                input = new List<EmailData>(query);
            }
            // PNG files from the EmojiArt folder under the app directory. If there are none, the
            // first attachment lookup throws and the run ends through the catch below.
            List<string> testImages = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"HTMLResources\EmojiArt"), "*.png", SearchOption.TopDirectoryOnly).ToList();
            _logger.Info("PfcPerformanceTest - found {0} test images.", testImages.Count);

            using (var volumeTestContext = db.OpenUserContext("volumetestoutput", true))
            {
                _logger.Info("PfcPerformanceTest - Data prepared setting up the timing and counts.");
                int passes = 0;
                int testImageIndex = 0;
                long importedCount = 0;

                DateTime start = DateTime.Now;

                Database.Instance.Execute("DELETE FROM emailData;", volumeTestContext);

                Table<EmailData> table = db.GetTable<EmailData>(volumeTestContext);

                try
                {
                    // With empty input nothing is imported; otherwise passes repeat over the input
                    // until maxCount rows are written.
                    while (importedCount < maxCount && input.Count > 0)
                    {
                        _logger.Info("PfcPerformanceTest - Pass {0}.", ++passes);

                        foreach (var sourceMail in input)
                        {
                            // make sure that the task doesn't just pin up a CPU core
                            await Task.Yield();

                            // Example with attachmentEvery 32: rows at counts 0, 32, 64 and so on
                            // get an attachment. A value of 0 makes the modulus throw, which the
                            // catch below logs.
                            bool addAttachment = 0 == (importedCount % attachmentEvery);

                            var newItem = new EmailData();
                            newItem.ShallowCopyProperties(sourceMail);
                            // Suffixing the pass number keeps uids distinct across passes, e.g.
                            // "abc" becomes "abc-2" in pass 2.
                            newItem.uid += "-" + passes;

                            // Clears whatever attachments the property copy brought over, so only
                            // files attached below remain.
                            newItem.Attachments.Clear();

                            if (addAttachment)
                            {
                                // The image index wraps to 0 after the last file, so the images
                                // repeat in order.
                                string fileToAdd = testImages[testImageIndex++];
                                if (testImageIndex >= testImages.Count)
                                {
                                    testImageIndex = 0;
                                }

                                _logger.Info("PfcPerformanceTest - For EMAIL index {0} attaching file {1}.", importedCount, fileToAdd);

                                await DownloadManager.Instance.AttachLocalFile(volumeTestContext, table, newItem, fileToAdd);
                                table.InsertOnSubmit(newItem);
                            }
                            else
                            {
                                newItem.HasAttachments = false;
                                newItem.Attachments.Clear();
                                table.InsertOnSubmit(newItem);
                            }

                            if (++importedCount >= maxCount)
                            {
                                break;
                            }

                            // Masking with 0x3ff submits after every 1024th row (1024, 2048, ...);
                            // the final Submit writes the remainder.
                            if ((importedCount & 0x3ff) == 0)
                            {
                                db.Submit(volumeTestContext);
                            }
                        }
                    }

                    db.Submit(volumeTestContext);
                }
                catch (Exception e)
                {
                    // Failures are logged, and the timing line is still written with the count
                    // reached.
                    _logger.Error(e);
                }

                _logger.Info("PfcPerformanceTest - {0} Emails imported in {1} ms.", importedCount, (DateTime.Now - start).TotalMilliseconds);
            }

            }
            finally
            {
                HashData.OverrideHashWithGUID = false;
            }
        }

        public async Task RunTests(int maxCount = 1000, int attachmentEvery = 32, string dbScreenName = null)
        {
            // Task.Run unwraps the async delegate's task, so awaiting this waits for the whole
            // run, which executes on a pool thread.
            await Task.Run(() => InternalRunTests(maxCount, attachmentEvery, dbScreenName));
        }
    }
}
