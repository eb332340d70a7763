/*
 * MSR tests start a read with StartRead, then either swipe tracks on the rig's printer or cancel
 * the read. They check what eventMSRRead delivers, that other calls return -103 while a read is
 * pending, and the bytes sent.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MideTia.Tests
{
    /// <summary>The MSR page's Start and Cancel, and the SDK's eventMSRRead.</summary>
    public class MsrTests
    {
        /// <summary>Starts a read as the page's Start does and waits until it is pending.</summary>
        internal static Task<int> StartRead(Rig rig)
        {
            // The read task stays incomplete until a swipe or a cancel, so it is returned without
            // being awaited.
            Task<int> read = rig.Sdk.MSRReadReadyAsync();
            // LineFeed(0) serves as a probe because it returns -103 once the read is pending.
            // After 100 tries of 50 ms, about 5 seconds, the task is returned either way.
            for (int i = 0; i < 100 && rig.Sdk.LineFeed(0) != -103; i++)
            {
                Thread.Sleep(50);
            }
            return read;
        }

        /// <summary>
        /// Track buffers may be padded with NUL bytes, so trailing '\0' is trimmed before
        /// comparing.
        /// </summary>
        private static string Track(byte[] data) => Encoding.ASCII.GetString(data).TrimEnd('\0');

        [Fact]
        public async Task ASwipeIsReadAndDelivered()
        {
            using (Rig rig = await Rig.Connected())
            {
                CyroviaUniversalSDK.MSRData delivered = null;
                // The handler keeps the delivered data so that the asserts after awaiting the read
                // can inspect each track.
                rig.Sdk.eventMSRRead += data => delivered = data;

                Task<int> read = StartRead(rig);
                Assert.False(read.IsCompleted);
                rig.Printer.Swipe("%B4000^CARD/TEST^2612?", ";4000=2612?", ";0123?");
                Assert.Equal(0, await read);

                Assert.Equal("%B4000^CARD/TEST^2612?", Track(delivered.track1));
                Assert.Equal(";4000=2612?", Track(delivered.track2));
                Assert.Equal(";0123?", Track(delivered.track3));
                // The three sentinel queries, one each, and no reader left pending.
                Assert.Equal("1B-72-4E-1B-5E-35-1F-03-00-1B-72-4E-1B-5E-32-1F-03-00-1B-72-4E-1B-5E-33-1F-03-00", rig.Settle());
                // A status check returning 0 after the read shows that the SDK accepts calls
                // again.
                Assert.Equal(0, await rig.Sdk.CheckPrinterStatusAsync());
            }
        }

        [Fact]
        public async Task PrintingIsRefusedWhileAReadIsPending()
        {
            using (Rig rig = await Rig.Connected())
            {
                Task<int> read = StartRead(rig);
                // Printing, barcodes and initialization each return -103 while the read is
                // pending.
                Assert.Equal(-103, rig.Sdk.PrintText("no", 0, 0, 0));
                Assert.Equal(-103, await rig.Sdk.PrintBarcode("12345678901", 101, 50, 2, 0, 2));
                Assert.Equal(-103, rig.Sdk.InitializePrinter());

                rig.Printer.Swipe("%1?", ";2?", ";3?");
                Assert.Equal(0, await read);
                Assert.Equal(0, rig.Sdk.PrintText("yes"));
                // WaitFor returns as soon as the text arrives, instead of waiting for the line to
                // go quiet.
                Assert.EndsWith(Rig.Hex("yes"), rig.WaitFor(Rig.Hex("yes")));
            }
        }

        [Fact]
        public async Task CancelEndsAPendingRead()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Cancel with no pending read returns -602.
                Assert.Equal(-602, await rig.Sdk.MSRReadCancel());

                Task<int> read = StartRead(rig);
                Assert.Equal(0, await rig.Sdk.MSRReadCancel());
                // The cancelled read completes with -603 rather than 0.
                Assert.Equal(-603, await read);

                Assert.EndsWith("1B-4D-63-1D-49-62-00", rig.Settle());
                // After the cancel, a status check and printing both return 0 again.
                Assert.Equal(0, await rig.Sdk.CheckPrinterStatusAsync());
                Assert.Equal(0, rig.Sdk.LineFeed(1));
            }
        }
    }
}
