using QuavaVex.Models;
using Xunit;

namespace QuavaVex.Tests
{
    public class EmailTests
    {
        [Fact]
        public void EmailData_Body_IsFilteredForDisplay_WhenOnlyOtherAdjustmentFlagsAreSet()
        {
            // SaveLocal marks a stored message with AttachmentsDownloaded; its body must still lose base and meta refresh.
            var data = new EmailData
            {
                HostKnownSender = true,
                adjustmentCode = (int)EmailData.AdjustmentCodes.AttachmentsDownloaded,
                body = "<html><head><meta http-equiv=\"Refresh\" content=\"0;url=http://e/\"><base href=\"http://e/\"></head><body><b>hi</b></body></html>"
            };
            Assert.DoesNotContain("Refresh", data.body);
            Assert.DoesNotContain("<base", data.body);
            Assert.Contains("<b>hi</b>", data.body);
        }
    }
}
