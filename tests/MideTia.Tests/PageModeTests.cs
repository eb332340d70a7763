/*
 * Page-mode and label-mode tests call the SDK as the PageMode page does and compare the hex the
 * printer received. In page mode, text and barcodes are held back and only the mode switch goes
 * out until PrintDataInPM or FormFeed, so several tests assert that Settle shows nothing more.
 * Calls that belong to a mode return -107 outside it, and out-of-range arguments return -108.
 */
using System.Threading.Tasks;
using Xunit;

namespace MideTia.Tests
{
    /// <summary>The PageMode page's buttons, making the page's calls.</summary>
    public class PageModeTests
    {
        [Fact]
        public async Task PageModeHoldsWhatFollowsUntilThePageIsPrinted()
        {
            using (Rig rig = await Rig.Connected())
            {
                Assert.Equal(0, rig.Sdk.SelectPageMode(true));
                Assert.Equal(0, rig.Sdk.PrintText("held"));
                // Only the mode switch arrives, and the text stays held.
                Assert.Equal("1B-4C", rig.Settle());
            }
        }

        [Fact]
        public async Task PageSampleGoesOutAsOnePage()
        {
            using (Rig rig = await Rig.Connected())
            {
                rig.Sdk.InitializePrinter();
                rig.Sdk.SelectPageMode(true);
                // The 416 x 416 area appears in the page as A0-01 twice, little-endian 0x01A0 =
                // 416.
                Assert.Equal(0, rig.Sdk.SetPrintAreaInPM(0, 0, 416, 416));
                // Direction 51 appears in the page as the byte 0x33.
                Assert.Equal(0, rig.Sdk.SetPrintDirectionInPM(51));
                // Vertical 70 goes out as 46-00 (0x46 = 70), and horizontal 5 goes out as 05-00.
                rig.Sdk.SetVerticalPositionInPM(70);
                rig.Sdk.SetHorizontalPositionInPM(5);
                Assert.Equal(0, await rig.Sdk.PrintBarcode("1234567890123", 110, 50, 2, 0, 0));
                rig.Sdk.SetVerticalPositionInPM(360);
                rig.Sdk.SetHorizontalPositionInPM(60);
                rig.Sdk.PrintText("abcdefgHIJK-123", 1, 0, 0);
                // Before the page is printed, nothing reaches the printer beyond initialize and
                // the mode switch.
                Assert.Equal("1B-40-1B-4C", rig.Settle());

                // PrintDataInPM releases everything held, so the page goes out in one burst
                // followed by the two line feeds.
                Assert.Equal(0, rig.Sdk.PrintDataInPM());
                Assert.Equal(0, rig.Sdk.LineFeed(2));
                string page = rig.Settle();
                // Only the start and end of the page are fixed; the bytes between them are not
                // checked.
                Assert.StartsWith("1B-40-1B-4C-1B-57-00-00-00-00-A0-01-A0-01-1B-54-33-1D-24-46-00-1B-24-05-00-1B-61-00-"
                    + "00-00-1D-48-00-1D-66-01-1D-68-32-1D-77-02-1D-6B-48-0D-" + Rig.Hex("1234567890123"), page);
                // Position 360 is 68-01 (0x0168), and 60 is 3C-00.
                Assert.EndsWith("-1D-24-68-01-1B-24-3C-00-1B-61-01-1B-4D-00-1B-45-00-1B-2D-00-1D-42-00-1D-21-00-"
                    + Rig.Hex("abcdefgHIJK-123") + "-0C-0A-0A", page);
            }
        }

        [Fact]
        public async Task FormFeedPrintsThePageAndLeavesPageMode()
        {
            using (Rig rig = await Rig.Connected())
            {
                rig.Sdk.SelectPageMode(true);
                rig.Sdk.PrintText("page");
                // FormFeed(2) sends two form feeds and leaves page mode, so the next text is not
                // held.
                Assert.Equal(0, rig.Sdk.FormFeed(2));
                Assert.Equal(0, rig.Sdk.PrintText("line"));
                Assert.Equal("1B-4C-" + Rig.Hex("page") + "-0C-0C-" + Rig.Hex("line"), rig.Settle());
            }
        }

        [Fact]
        public async Task LabelModeThenCalibration()
        {
            using (Rig rig = await Rig.Connected())
            {
                Assert.Equal(0, rig.Sdk.SelectLabelMode(true));
                Assert.Equal(0, rig.Sdk.AutoCalibration());
                Assert.Equal(0, rig.Sdk.NextPosition());
                // Each label call returns 0, and its bytes reach the printer without a separate
                // print call.
                Assert.Equal("08-4C-4C-08-4C-41-0C", rig.Settle());
            }
        }

        [Fact]
        public async Task PageAndLabelCallsOutsideTheirModeOrRange()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Before any mode is selected, each page-mode and label-mode call here returns
                // -107 and sends nothing.
                Assert.Equal(-107, rig.Sdk.SetPrintAreaInPM(0, 0, 416, 416));
                Assert.Equal(-107, rig.Sdk.SetVerticalPositionInPM(10));
                Assert.Equal(-107, rig.Sdk.PrintDataInPM());
                Assert.Equal(-107, rig.Sdk.FormFeed(1));
                Assert.Equal(-107, rig.Sdk.AutoCalibration());
                Assert.Equal(-107, rig.Sdk.NextPosition());

                rig.Sdk.SelectPageMode(true);
                // In page mode, a width of 70000, direction 3 and a negative position each return
                // -108.
                Assert.Equal(-108, rig.Sdk.SetPrintAreaInPM(0, 0, 70000, 416));
                Assert.Equal(-108, rig.Sdk.SetPrintDirectionInPM(3));
                Assert.Equal(-108, rig.Sdk.SetHorizontalPositionInPM(-1));
                // Only the mode switch was sent, so the rejected calls put nothing on the wire.
                Assert.Equal("1B-4C", rig.Settle());
            }
        }
    }
}
