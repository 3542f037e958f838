/*
 * Posts a bug report as JSON to a report endpoint, attaching the listed files that exist on disk.
 * The returned task resolves true only on an HTTP 200 response. Every other result resolves false
 * and logs the status and response text.
 */
using System.Threading.Tasks;
using System.IO;
using QuavaVex.Models;
using QuavaVex.Models.RAB;
using QuavaVex.ExtensionMethods;
using System.Linq;

namespace QuavaVex.Util.RAB {
    public class RabHandler {

        private static string reportABugEndpoint = null;

        private static NLog.Logger logger = NLog.LogManager.GetLogger(nameof(RabHandler));

        /// <summary>
        /// Submits the report, attaching every listed file that exists on disk under the "files" content id.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="rabEndPointOverride"></param>
        public static Task<bool> SubmitReportAsync(RabData data, string rabEndPointOverride = null) {
            var retVal = new TaskCompletionSource<bool>();
            var endPoint = rabEndPointOverride ?? reportABugEndpoint;
            if (string.IsNullOrWhiteSpace(endPoint)) {
                // An override that is null, empty or whitespace falls back to the default URL,
                // which is cached in the static field for later calls.
                endPoint = reportABugEndpoint = PrefsHandler.ReportABugBaseUrl + "/reportABug";
            }


            var post = data.ToJson();
            var postData = WebRequestor.Instance.PostAsynchronous(endPoint, post, (msg, resp) => {
                if (resp != null && resp.StatusCode == System.Net.HttpStatusCode.OK) {
                    retVal.TrySetResult(true);
                }
                else {
                    retVal.TrySetResult(false);
                    string statusCode = "UNKNOWN";
                    string text = "UNKNOWN";
                    if (resp != null) {
                        statusCode = System.Convert.ToString(resp.StatusCode);
                    }
                    if (msg != null && !string.IsNullOrWhiteSpace(msg.GetString())) {
                        text = msg.GetString();
                    }
                    logger.Error("Failed to submit RAB. Http code: {0}. Response: {1}", statusCode, text);
                }
                return true;
            }, data.Files.Where(f => File.Exists(f)).Select(f => {
                var file = LocalAttachment.CreateFromFile(new FileInfo(f));
                file.ContentIdIdOverride = "files";
                return file;
            }).ToList());

            postData.FormFieldName = "rab";
            postData.NeadsMainThread = false;

            return retVal.Task;
        }
    }
}
