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
                Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
                Assert.Equal(0, rig.Sdk.PrintText("Hello\n"));

                string received = rig.WaitFor(Rig.Hex("Hello\n"));
                Assert.StartsWith("1D-49-43-0D-0A", received);
                Assert.Contains("1B-40-" + Rig.Hex("Hello\n"), received);
            }
        }
    }
}
