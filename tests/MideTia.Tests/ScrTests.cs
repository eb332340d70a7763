/*
 * Runs each SCR call of the SDK on its own connected Rig and checks both the returned values and
 * the bytes the printer received, which Settle gives as dash-separated hex. The last test shows
 * that a pending MSR read blocks every card call until the read is cancelled.
 */
using System.Threading.Tasks;
using PrinterStub;
using Xunit;

namespace MideTia.Tests
{
    /// <summary>The SCR page's buttons, against the stand-in's smart-card reader.</summary>
    public class ScrTests
    {
        [Fact]
        public async Task PowerUpGivesTheCardsAtr()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Power-up puts two commands on the wire, 1D 49 95 01 and then 1D 49 95 02, and
                // the ATR it returns must equal PrinterStandIn.Atr.
                var result = await rig.Sdk.ScrPowerUp();
                Assert.Equal(0, result.ResponseS);
                Assert.Equal(PrinterStandIn.Atr, result.ATR);
                Assert.Equal("1D-49-95-01-1D-49-95-02", rig.Settle());
            }
        }

        [Fact]
        public async Task PowerUpFailsWithoutACard()
        {
            using (Rig rig = await Rig.Connected())
            {
                rig.Printer.CardInserted = false;
                // With no card the first command still goes out but the second is never sent, so
                // only one command appears in Settle.
                Assert.NotEqual(0, (await rig.Sdk.ScrPowerUp()).ResponseS);
                Assert.Equal("1D-49-95-01", rig.Settle());
            }
        }

        [Fact]
        public async Task PowerDown()
        {
            using (Rig rig = await Rig.Connected())
            {
                Assert.Equal(0x00, await rig.Sdk.ScrPowerDown());
                Assert.Equal("1D-49-95-00", rig.Settle());
            }
        }

        [Fact]
        public async Task StatusGivesVoltagePoweredAndInserted()
        {
            using (Rig rig = await Rig.Connected())
            {
                await rig.Sdk.ScrPowerUp();
                var status = await rig.Sdk.ScrCheckStatus();
                Assert.Equal(0, status.ResponseS);
                // The low two bits hold the voltage field, which should be 1 after power-up; bits
                // 4 and 8 are checked on their own.
                Assert.Equal(1, status.status & 3);
                Assert.Equal(4, status.status & 4);
                Assert.Equal(8, status.status & 8);

                rig.Printer.Command("remove");
                // After the card is removed, every status bit is clear, not only the inserted one.
                Assert.Equal(0, (await rig.Sdk.ScrCheckStatus()).status);
            }
        }

        [Fact]
        public async Task SmartCardSam1AndSam2AreSelected()
        {
            using (Rig rig = await Rig.Connected())
            {
                // Each selection returns the byte it was given and sends 1D 49 95 40 followed by
                // that byte.
                Assert.Equal(0x30, await rig.Sdk.ScrSelectCard(0x30));
                Assert.Equal(0x31, await rig.Sdk.ScrSelectCard(0x31));
                Assert.Equal(0x32, await rig.Sdk.ScrSelectCard(0x32));
                Assert.Equal("1D-49-95-40-30-1D-49-95-40-31-1D-49-95-40-32", rig.Settle());
            }
        }

        [Fact]
        public async Task ApduExchangeAndOperationMode()
        {
            using (Rig rig = await Rig.Connected())
            {
                Assert.Equal(0x01, await rig.Sdk.ScrOperationMode(1));
                // The exchange frame is 1D 49 95 10, then the length 04, then the four APDU bytes,
                // and the reply should be 90 00.
                var result = await rig.Sdk.ScrExchangeAPDU(new byte[] { 0x00, 0xA4, 0x04, 0x00 }, 4);
                Assert.Equal(0, result.ResponseS);
                Assert.Equal(new byte[] { 0x90, 0x00 }, result.APDU);
                Assert.Equal("1D-49-95-20-01-1D-49-95-10-04-00-A4-04-00", rig.Settle());
            }
        }

        [Fact]
        public async Task CardCallsAreRefusedWhileAnMsrReadIsPending()
        {
            using (Rig rig = await Rig.Connected())
            {
                Task<int> read = MsrTests.StartRead(rig);
                // While the read is pending, each card call reports failure in its own way: a
                // non-zero ResponseS, a value other than the success code, or null from the APDU
                // exchange.
                Assert.NotEqual(0, (await rig.Sdk.ScrPowerUp()).ResponseS);
                Assert.NotEqual(0x00, await rig.Sdk.ScrPowerDown());
                Assert.NotEqual(0, (await rig.Sdk.ScrCheckStatus()).ResponseS);
                Assert.NotEqual(0x30, await rig.Sdk.ScrSelectCard(0x30));
                Assert.Null(await rig.Sdk.ScrExchangeAPDU(new byte[] { 0x00 }, 1));

                // Cancelling ends the read with -603, and Settle shows that none of the refused
                // calls sent a 1D 49 95 frame.
                Assert.Equal(0, await rig.Sdk.MSRReadCancel());
                Assert.Equal(-603, await read);
                Assert.DoesNotContain("1D-49-95", rig.Settle());
            }
        }
    }
}
