/*
 * Connection tests run the SDK against the local printer that each Rig starts, then check return
 * codes, console text and the hex bytes the printer received. Each test builds its Rig in a using
 * block, so the SDK connection, the printer and the console redirect are undone even when an
 * assert fails. Tests that list paired printers set the PAIRED_PRINTERS environment variable and
 * clear it in finally, because a value left set would reach later tests in the same process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MideTia.Tests
{
    public class ConnectTests
    {
        [Fact]
        public async Task ConnectResetsThePrinterAndTextReachesIt()
        {
            using (Rig rig = new Rig())
            {
                // Connect returns 0 on success, and the connect exchange itself puts bytes on the
                // wire, which Settle reports ahead of the printed text.
                Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
                Assert.Equal(0, rig.Sdk.PrintText("Hello\n"));

                // One identification request, answered and read, then the reset.
                Assert.Equal("1D-49-43-0D-0A-1B-40-" + Rig.Hex("Hello\n"), rig.Settle());
            }
        }

        [Fact]
        public async Task SearchListsThePairedPrintersOrSaysThereAreNone()
        {
            using (Rig rig = new Rig())
            {
                try
                {
                    // Entries are split on ';' and each reads name=address@host:port; the asserts
                    // show the names kept in order and the address upper-cased and bracketed as
                    // the host name.
                    Environment.SetEnvironmentVariable("PAIRED_PRINTERS", "Desk=00:11:22:33:44:55@127.0.0.1:9;Shelf=66:77:88:99:aa:bb@127.0.0.1:10");
                    var printers = await rig.Sdk.GetPairedPrinterList();
                    Assert.Equal(new[] { "Desk", "Shelf" }, printers.Select(p => p.DisplayName));
                    Assert.Equal(new[] { "(00:11:22:33:44:55)", "(66:77:88:99:AA:BB)" }, printers.Select(p => p.HostName));

                    // With the variable removed the list comes back empty, and the no-printer
                    // dialog goes to the redirected console in Shown.
                    Environment.SetEnvironmentVariable("PAIRED_PRINTERS", null);
                    Assert.Empty(await rig.Sdk.GetPairedPrinterList());
                    Assert.Contains("No Paired Printer.", rig.Shown.ToString());
                }
                finally
                {
                    // Cleared again here so that a failed assert cannot leave the list set for
                    // later tests.
                    Environment.SetEnvironmentVariable("PAIRED_PRINTERS", null);
                }
            }
        }

        [Fact]
        public async Task ConnectsToAPairedPrinterByItsBluetoothAddress()
        {
            using (Rig rig = new Rig())
            {
                try
                {
                    // The listed address maps to this rig's own port, so connecting by the
                    // Bluetooth address reaches this rig's printer.
                    Environment.SetEnvironmentVariable("PAIRED_PRINTERS", "Desk=00:11:22:33:44:55@127.0.0.1:" + rig.Printer.Port);
                    // The page takes the address between the brackets of the listed host name.
                    string hostName = (await rig.Sdk.GetPairedPrinterList())[0].HostName;
                    // Substring(1, Length - 2) drops the brackets: "(00:11:22:33:44:55)" becomes
                    // "00:11:22:33:44:55".
                    Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(hostName.Substring(1, hostName.Length - 2)));
                    Assert.Equal("1D-49-43-0D-0A-1B-40", rig.Settle());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PAIRED_PRINTERS", null);
                }
            }
        }

        [Fact]
        public async Task DisconnectThenConnectAgain()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Connected already cleared the first connect's bytes, so Settle shows just the
                // second connect exchange followed by the line feed.
                rig.Sdk.ClosePrinter();
                Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
                Assert.Equal(0, rig.Sdk.LineFeed(1));
                Assert.Equal("1D-49-43-0D-0A-1B-40-0A", rig.Settle());
            }
        }

        [Fact]
        public async Task AddressRules()
        {
            using (Rig rig = new Rig())
            {
                // An empty address and one without a port both give -108. A well-formed address
                // that nobody listens on gives -101 and a refusal message on the console.
                Assert.Equal(-108, await rig.Sdk.ConnectToPrinterAsync(""));
                Assert.Equal(-108, await rig.Sdk.ConnectToPrinterAsync("printer"));
                Assert.Equal(-101, await rig.Sdk.ConnectToPrinterAsync("127.0.0.1:" + Rig.FreePort()));
                Assert.Contains("Error: Connection refused", rig.Shown.ToString());

                Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
                // A second connect while already connected also returns -101, the same code as a
                // refused connection.
                Assert.Equal(-101, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
            }
        }

        [Fact]
        public async Task ModelCheckTakesTheModelFromALongIdentification()
        {
            // Every pixel is dark, so the whole 40 x 10 picture prints black.
            string picture = Pictures.Bmp(40, 10, (x, y) => true);
            // A 576-dot model: a full-width picture is 72 bytes a row and 10 * 576 / 40 = 144 high.
            using (Rig rig = await Rig.Connected("_MSR-SPP-R310".PadRight(35) + "R1234"))
            {
                Assert.Equal(0, await rig.Sdk.PrintImage(picture, 1, 0, 50));
                // The expected header carries 0x48 = 72 bytes a row and 0x90 = 144 rows, the sizes
                // worked out above.
                Assert.Contains("1D-76-30-00-48-00-90-00", rig.Settle());
            }
            // A long identification naming no known model fails the connect.
            using (Rig rig = new Rig("_MSR-XYZ".PadRight(35) + "R1234"))
            {
                // The connect fails with -105 because the long identification names no known
                // model.
                Assert.Equal(-105, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
            }
            // The short identification counts as success and leaves the 384-dot default.
            using (Rig rig = await Rig.Connected())
            {
                // At 384 dots the same picture is 0x30 = 48 bytes a row and 10 * 384 / 40 = 96 =
                // 0x60 rows high.
                Assert.Equal(0, await rig.Sdk.PrintImage(picture, 1, 0, 50));
                Assert.Contains("1D-76-30-00-30-00-60-00", rig.Settle());
            }
        }

        [Fact]
        public async Task EachConnectAppendsToTheLog()
        {
            // The log sits in the user's Pictures folder and may already hold earlier runs, so its
            // length is noted first and only the text added after that point is checked.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "sellenexlog.txt");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            using (Rig rig = new Rig())
            {
                Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
                rig.Sdk.ClosePrinter();
                // A refused connect also writes to the log, which is where the error line checked
                // below comes from.
                Assert.Equal(-101, await rig.Sdk.ConnectToPrinterAsync("127.0.0.1:" + Rig.FreePort()));
            }

            string added = File.ReadAllText(log).Substring((int)before);
            Assert.Contains("MAC Address : 127.0.0.1", added);
            Assert.Contains("[S] ConnectToPrinterAsync : 0", added);
            Assert.Contains("Error: Connection refused", added);
        }
    }
}
