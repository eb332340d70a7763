/*
 * Checks the SDK's printer status, power check and DirectIO calls against a connected Rig,
 * comparing the return values with the bytes that Settle reports.
 */
using System.Text;
using System.Threading.Tasks;
using PrinterStub;
using Xunit;

namespace MideTia.Tests
{
    public class StatusTests
    {
        [Fact]
        public async Task StatusGivesTheBitsThePageReads()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Each status query sends 1B 76 0D 0A, and the result is 0 when nothing is set, 2
                // for CoverOpen and 1 for PaperOut.
                Assert.Equal(0, await rig.Sdk.CheckPrinterStatusAsync());
                rig.Printer.Status = PrinterStandIn.CoverOpen;
                Assert.Equal(2, await rig.Sdk.CheckPrinterStatusAsync());
                rig.Printer.Status = PrinterStandIn.PaperOut;
                Assert.Equal(1, await rig.Sdk.CheckPrinterStatusAsync());
                Assert.Equal("1B-76-0D-0A-1B-76-0D-0A-1B-76-0D-0A", rig.Settle());
            }
        }

        [Fact]
        public async Task PowerCheckWhileDisconnectedThenPrintingReopensTheLink()
        {
            using (Rig rig = await Rig.Connected())
            {
                rig.Sdk.ClosePrinter();
                // The status query still goes out while the link is closed, and ClearReceived
                // empties the record so that the next Settle shows only the line feeds.
                await rig.Sdk.CheckPowerAsync();
                Assert.Contains("1B-76-0D-0A", rig.Settle());
                rig.Printer.ClearReceived();

                // The power check's link is closed again; the next print opens a new one and
                // sends what was asked for.
                Assert.Equal(0, rig.Sdk.LineFeed(2));
                Assert.Equal("0A-0A", rig.Settle());
            }
        }

        [Fact]
        public async Task DirectIOGivesTheMakerTextOnEveryPress()
        {
            // After a long identification at connect, nothing of it is left to be read here.
            using (Rig rig = await Rig.Connected("_MSR-SPP-R310".PadRight(35) + "R1234"))
            {
                // Only the identification set here should come back, so the long one given at
                // connect must not reach any of the later reads.
                rig.Printer.Identification = Encoding.ASCII.GetBytes("_MIDETIA\0");
                for (int press = 0; press < 3; press++)
                {
                    byte[] result = await rig.Sdk.DirectIOAsync(new byte[] { 0x1D, 0x49, 0x43 }, 20);
                    // The first and last bytes of the reply are skipped, so "_MIDETIA\0" reads as
                    // MIDETIA, and all three presses must give the same text.
                    Assert.Equal("MIDETIA", Encoding.UTF8.GetString(result, 1, result.Length - 2));
                }
            }
        }

        [Fact]
        public async Task DirectIOWithoutReadOnlyWrites()
        {
            using (Rig rig = await Rig.Connected())
            {
                // With a read length of 0 the call returns an empty array and sends only 1B 40.
                Assert.Empty(await rig.Sdk.DirectIOAsync(new byte[] { 0x1B, 0x40 }, 0));
                Assert.Equal("1B-40", rig.Settle());
            }
        }
    }
}
