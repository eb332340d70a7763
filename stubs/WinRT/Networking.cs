// Stand-in for the Windows Runtime networking members that the SDK calls: a StreamSocket over
// TCP. A network HostName connects to host:service; a Bluetooth address (XX:XX:XX:XX:XX:XX,
// brackets allowed) connects to the loopback endpoint that PAIRED_PRINTERS names for it.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            DisplayName = hostName;
        }

        public string DisplayName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private static readonly Regex BluetoothAddress = new Regex("^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$");
        private TcpClient _client;
        private NetworkStream _stream;

        public Stream InputStream => _stream;
        public Stream OutputStream => _stream;

        // The connection is made before this returns, so callers that do not await it find the
        // streams ready; a failure is handed back in the task.
        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            try
            {
                string host = remoteHostName.DisplayName.Trim('(', ')');
                int port;
                if (BluetoothAddress.IsMatch(host))
                {
                    PairedPrinters.Entry printer = PairedPrinters.Find(host)
                        ?? throw new IOException("No paired Bluetooth device has the address " + host + ".");
                    host = printer.Host;
                    port = printer.Port;
                }
                else
                {
                    port = int.Parse(remoteServiceName);
                }
                _client = new TcpClient();
                _client.Connect(host, port);
                _stream = _client.GetStream();
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _client?.Dispose();
        }
    }

    public static class SocketError
    {
        // The Windows Runtime names a status only for a Windows Sockets HRESULT. The errors raised
        // here are .NET exceptions, none of which carries one, so each is Unknown.
        public static SocketErrorStatus GetStatus(int hresult)
        {
            return SocketErrorStatus.Unknown;
        }
    }

    public enum SocketErrorStatus
    {
        Unknown = 0,
    }
}

namespace Windows.Networking.Proximity
{
    public sealed class PeerInformation
    {
        public string DisplayName { get; }
        public HostName HostName { get; }
        public string ServiceName { get; }
    }
}
