using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MideTia;
using PrinterStub;
using Xunit;

// Dialogs go to the console, which each rig takes over, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MideTia.Tests
{
    /// <summary>The SDK joined to a printer stand-in on an ephemeral port, as the pages use it.</summary>
    internal sealed class Rig : IDisposable
    {
        public readonly PrinterStandIn Printer = new PrinterStandIn(0, TextWriter.Null);
        public readonly CyroviaUniversalSDK Sdk = new CyroviaUniversalSDK();
        public readonly StringWriter Shown = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public Rig(string identification = null)
        {
            if (identification != null)
            {
                Printer.Identification = Encoding.ASCII.GetBytes(identification + "\0");
            }
            Console.SetOut(TextWriter.Synchronized(Shown));
        }

        public string Address => "127.0.0.1:" + Printer.Port;

        public static async Task<Rig> Connected(string identification = null)
        {
            Rig rig = new Rig(identification);
            Assert.Equal(0, await rig.Sdk.ConnectToPrinterAsync(rig.Address));
            rig.Settle();
            rig.Printer.ClearReceived();
            return rig;
        }

        /// <summary>What the stand-in received, once nothing more has come for a moment.</summary>
        public string Settle()
        {
            int count = -1;
            for (int quiet = 0, i = 0; quiet < 3 && i < 100; i++)
            {
                quiet = count == Printer.Received.Length ? quiet + 1 : 0;
                count = Printer.Received.Length;
                Thread.Sleep(100);
            }
            return Hex(Printer.Received);
        }

        /// <summary>Waits until the stand-in received these bytes (hex, as Hex writes them).</summary>
        public string WaitFor(string hex)
        {
            for (int i = 0; i < 100 && !Hex(Printer.Received).Contains(hex); i++)
            {
                Thread.Sleep(50);
            }
            return Hex(Printer.Received);
        }

        public static string Hex(byte[] data) => BitConverter.ToString(data);

        /// <summary>A loopback port that nobody listens on.</summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Hex(string text) => Hex(Encoding.UTF8.GetBytes(text));

        public void Dispose()
        {
            Sdk.ClosePrinter();
            Printer.Dispose();
            Console.SetOut(_console);
        }
    }
}
