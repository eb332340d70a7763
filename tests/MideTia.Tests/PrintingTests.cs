/*
 * Printing tests call the SDK as the PrintingTest page does over a connected Rig and match the hex
 * the printer received, covering feeds, styled text, 1D and 2D barcodes, and raster and strip
 * images. A text style command is re-sent only when its value differs from the previous call's, so
 * the expected fragments depend on call order. Refused barcode data and a missing image file
 * return negative codes, and for the image the system's message also appears on the console.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace MideTia.Tests
{
    /// <summary>The PrintingTest page's buttons, making the page's calls.</summary>
    public class PrintingTests
    {
        /// <summary>
        /// Twelve ASCII digit bytes, passed as bytes rather than a string; every type in the first
        /// 1D loop accepts them.
        /// </summary>
        private static readonly byte[] Digits12 = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0x31, 0x32 };
        /// <summary>
        /// Eight ASCII digit bytes, used with types 103 and 105.
        /// </summary>
        private static readonly byte[] Digits8 = { 0x31, 0x32, 0x33, 0x34, 0x34, 0x35, 0x36, 0x38 };

        [Fact]
        public async Task Feed()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Six feeds give six 0A bytes and nothing else.
                Assert.Equal(0, rig.Sdk.LineFeed(6));
                Assert.Equal("0A-0A-0A-0A-0A-0A", rig.Settle());
            }
        }

        [Fact]
        public async Task TextSendsEachStyleOnlyWhenItChanges()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Character set 16 goes out first as 1B-74-10, ahead of any text styles.
                rig.Sdk.SetCharacterSet(16);
                rig.Sdk.PrintText("Left Default\n", 0, 0, 0);
                rig.Sdk.PrintText("Center, FontB\n", 1, 1, 0);
                rig.Sdk.PrintText("Right, FontC\n", 2, 16, 0);
                rig.Sdk.PrintText("Center, Bold, Default\n", 1, 2, 0);
                rig.Sdk.PrintText("Left, Underline\n", 0, 4, 0);
                rig.Sdk.PrintText("Right, Reverse\n", 2, 8, 0);
                rig.Sdk.PrintText("Left, Default, 1W 1H\n", 0, 0, 17);
                rig.Sdk.LineFeed(5);

                string received = rig.Settle();
                // The first line carries every style command, because none has been sent since
                // connecting.
                Assert.StartsWith("1B-74-10-1B-61-00-1B-4D-00-1B-45-00-1B-2D-00-1D-42-00-1D-21-00-" + Rig.Hex("Left Default\n"), received);
                // Only the two commands whose values changed come before the second line; the
                // other four are not repeated.
                Assert.Contains("0A-1B-61-01-1B-4D-01-" + Rig.Hex("Center, FontB\n"), received);
                Assert.Contains("0A-1B-61-02-1B-4D-02-" + Rig.Hex("Right, FontC\n"), received);
                // Going to bold also returns the font to 00, so three commands change here.
                Assert.Contains("0A-1B-61-01-1B-4D-00-1B-45-01-" + Rig.Hex("Center, Bold, Default\n"), received);
                Assert.Contains("0A-1B-61-00-1B-45-00-1B-2D-01-" + Rig.Hex("Left, Underline\n"), received);
                Assert.Contains("0A-1B-61-02-1B-2D-00-1D-42-01-" + Rig.Hex("Right, Reverse\n"), received);
                // Size 17 is sent as 0x11.
                Assert.Contains("0A-1B-61-00-1D-42-00-1D-21-11-" + Rig.Hex("Left, Default, 1W 1H\n"), received);
                Assert.EndsWith("0A-0A-0A-0A-0A", received);
            }
        }

        [Fact]
        public async Task Barcode1D()
        {
            using (Rig rig = await Rig.Connected())
            {
                foreach (int type in new[] { 101, 102, 104, 106, 109, 107, 108, 110, 111 })
                {
                    // The fourth argument appears after 1D-77, the fifth after 1B-61 and the sixth
                    // after 1D-48, with height 50 after 1D-68 as 0x32.
                    Assert.Equal(0, await rig.Sdk.PrintBarcode(Digits12, type, 50, 2, 0, 2));
                }
                Assert.Equal(0, await rig.Sdk.PrintBarcode(Digits8, 103, 70, 3, 1, 0));
                Assert.Equal(0, await rig.Sdk.PrintBarcode(Digits8, 105, 50, 4, 2, 2));

                string received = rig.Settle();
                // 0x0C = 12 is the data length placed ahead of the digits.
                string digits12 = "0C-" + Rig.Hex(Digits12);
                // Only the first barcode is matched with its full settings; the loop below matches
                // seven more by their symbol byte and data.
                Assert.StartsWith("1B-61-00-00-00-1D-48-02-1D-66-01-1D-68-32-1D-77-02-1D-6B-41-" + digits12, received);
                foreach (string symbol in new[] { "42", "43", "45", "46", "47", "48", "49" })
                {
                    Assert.Contains("1D-6B-" + symbol + "-" + digits12, received);
                }
                // Type 103 with height 70 (0x46), width 3, alignment 1 and a last argument of 0.
                Assert.Contains("1B-61-01-00-00-1D-48-00-1D-66-01-1D-68-46-1D-77-03-1D-6B-44-08-" + Rig.Hex(Digits8), received);
                Assert.Contains("1B-61-02-00-00-1D-48-02-1D-66-01-1D-68-32-1D-77-04-1D-6B-44-08-" + Rig.Hex(Digits8), received);
            }
        }

        [Fact]
        public async Task Barcode2D()
        {
            using (Rig rig = await Rig.Connected())
            {
                foreach (int type in new[] { 200, 203, 202, 204, 207 })
                {
                    Assert.Equal(0, await rig.Sdk.PrintBarcode(Digits12, type, 0, 2, 0, 0));
                }

                string received = rig.Settle();
                // The length 0F-00 is the 12 digits plus 3; {0} is filled with each type's own
                // byte after every 1D-28-6B header.
                string stored = "0F-00-{0}-50-30-" + Rig.Hex(Digits12) + "-1D-28-6B-03-00-{0}-51-30";
                Assert.Contains("1D-57-80-01-1D-28-6B-03-00-30-41-00-1D-28-6B-03-00-30-42-00-1D-28-6B-03-00-30-43-02-1D-28-6B-03-00-30-44-03-1D-28-6B-" + string.Format(stored, "30"), received);
                Assert.Contains("1D-28-6B-04-00-31-41-31-00-1D-28-6B-03-00-31-43-02-1D-28-6B-" + string.Format(stored, "31"), received);
                Assert.Contains("1D-28-6B-04-00-31-41-32-00-1D-28-6B-03-00-31-43-02-1D-28-6B-" + string.Format(stored, "31"), received);
                Assert.Contains("1D-28-6B-03-00-33-43-02-1D-28-6B-" + string.Format(stored, "33"), received);
                Assert.Contains("1D-28-6B-03-00-32-41-34-1D-28-6B-" + string.Format(stored, "32"), received);
            }
        }

        [Fact]
        public async Task Sample()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Character set 28 and international set 0 go out first as 1B-74-1C and 1B-52-00.
                rig.Sdk.SetCharacterSet(28);
                rig.Sdk.SetInterCharSet(0);
                // Style 6 sends both the bold command and the underline command, with size 17 as
                // 0x11.
                rig.Sdk.PrintText("Receipt\n", 1, 6, 17);
                rig.Sdk.PrintText(" Total                    $8.0\n", 1, 2, 0);
                // Style 9 sets font and reverse to 01 and turns bold back to 00.
                rig.Sdk.PrintText("CCC", 1, 9, 0);
                rig.Sdk.LineFeed(5);

                string received = rig.Settle();
                Assert.StartsWith("1B-74-1C-1B-52-00-1B-61-01-1B-4D-00-1B-45-01-1B-2D-02-1D-42-00-1D-21-11-" + Rig.Hex("Receipt\n"), received);
                Assert.Contains("1B-2D-00-1D-21-00-" + Rig.Hex(" Total                    $8.0\n"), received);
                Assert.Contains("1B-4D-01-1B-45-00-1D-42-01-" + Rig.Hex("CCC") + "-0A-0A-0A-0A-0A", received);
            }
        }

        [Fact]
        public async Task BarcodeDataChecks()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Data that a type refuses (too short, a letter, a wrong form) returns -500, and
                // the unknown type 150 returns -501.
                Assert.Equal(-500, await rig.Sdk.PrintBarcode("1234567890", 101, 50, 2, 0, 2));
                Assert.Equal(-500, await rig.Sdk.PrintBarcode("12345678901A", 101, 50, 2, 0, 2));
                Assert.Equal(-500, await rig.Sdk.PrintBarcode("123", 107, 50, 2, 0, 2));
                Assert.Equal(-500, await rig.Sdk.PrintBarcode("12E4", 108, 50, 2, 0, 2));
                Assert.Equal(-500, await rig.Sdk.PrintBarcode("ab", 109, 50, 2, 0, 2));
                Assert.Equal(-500, await rig.Sdk.PrintBarcode("1", 111, 50, 2, 0, 2));
                Assert.Equal(-501, await rig.Sdk.PrintBarcode("1234", 150, 50, 2, 0, 2));
                // No barcode command reaches the printer when the data is refused.
                Assert.DoesNotContain("1D-6B", rig.Settle());
            }
        }

        [Theory]
        [InlineData("bmp")]
        [InlineData("jpeg")]
        [InlineData("gif")]
        public async Task ImageIsSentAsARasterOfItsDarkPixels(string format)
        {
            // 600 x 200, dark on the left half: 300 dots wide (38 bytes a row) and 100 high.
            Func<int, int, bool> leftHalf = (x, y) => x < 300;
            // Each format carries the same 600 x 200 picture, so one set of asserts covers all
            // three.
            string picture = format == "bmp" ? Pictures.Bmp(600, 200, leftHalf)
                : format == "jpeg" ? Pictures.Jpeg(600, 200, leftHalf) : Pictures.Gif(600, 200, leftHalf);
            using (Rig rig = await Rig.Connected())
            {
                Assert.Equal(0, await rig.Sdk.PrintImage(picture, 300, 1, 50));

                // The header after alignment 01 gives 0x26 = 38 bytes a row (300 / 8 rounded up)
                // and 0x64 = 100 rows.
                Assert.StartsWith("1B-61-01-1D-76-30-00-26-00-64-00", rig.Settle());
                byte[] raster = rig.Printer.Received;
                for (int row = 0; row < 100; row++)
                {
                    // Bytes 18 and 19 hold the scaled edge between the halves.
                    for (int column = 0; column < 38; column++)
                    {
                        if (column != 18 && column != 19)
                        {
                            // Raster data starts after the 11 bytes of alignment and header. Dark
                            // dots are set bits, so the columns left of the edge are 0xFF.
                            Assert.Equal(column < 18 ? 0xFF : 0x00, raster[11 + row * 38 + column]);
                        }
                    }
                }
            }
        }

        [Fact]
        public async Task ImageInStripsAndMissingImage()
        {
            string picture = Pictures.Bmp(600, 200, (x, y) => x < 300);
            using (Rig rig = await Rig.Connected())
            {
                // 100 dots high: five strips of 24 dots, each 300 columns.
                Assert.Equal(0, await rig.Sdk.PrintImage(picture, 300, 0, 10050));
                string received = rig.Settle();
                // Each strip header carries 2C-01, little-endian 0x012C = 300 columns; 100 rows in
                // 24-dot strips need five.
                Assert.Equal(5, Regex.Matches(received, "1B-2A-21-2C-01").Count);
                // The output ends with 1B-4A-18, where 0x18 = 24 matches the strip height.
                Assert.EndsWith("1B-4A-18", received);

                // A missing file returns -107, and the system's not-found message goes to the
                // console.
                Assert.Equal(-107, await rig.Sdk.PrintImage(picture + ".missing", 300, 0, 50));
                Assert.Contains("The system cannot find the file specified.", rig.Shown.ToString());
            }
        }
    }
}
