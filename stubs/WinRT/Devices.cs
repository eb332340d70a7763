// Stand-in for the Windows Runtime Bluetooth discovery that the SDK calls. The paired printers
// come from the environment variable PAIRED_PRINTERS: entries Name=XX:XX:XX:XX:XX:XX@host:port
// separated by ';' (unset: no paired printer). A printer's RFCOMM device id is
// "Bluetooth#XX:XX:XX:XX:XX:XX#RFCOMM" and its Bluetooth LE device id "BluetoothLE#XX:XX:XX:XX:XX:XX".
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// Every lookup parses the variable afresh, so a change to it counts from the next call. One
    /// malformed entry or non-numeric port makes every lookup throw. Addresses are stored
    /// upper-case and compared ignoring case, and where two entries share an address, the first one
    /// wins.
    /// </summary>
    internal static class PairedPrinters
    {
        internal sealed class Entry
        {
            public string Name;
            public string Address;
            public string Host;
            public int Port;
        }

        internal static List<Entry> Read()
        {
            List<Entry> printers = new List<Entry>();
            string value = Environment.GetEnvironmentVariable("PAIRED_PRINTERS") ?? "";
            foreach (string item in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int equals = item.IndexOf('=');
                int at = item.LastIndexOf('@');
                int colon = item.LastIndexOf(':');
                if (equals < 1 || at < equals || colon < at)
                {
                    throw new FormatException("PAIRED_PRINTERS entry '" + item + "' is not Name=XX:XX:XX:XX:XX:XX@host:port.");
                }
                printers.Add(new Entry
                {
                    Name = item.Substring(0, equals),
                    Address = item.Substring(equals + 1, at - equals - 1).ToUpperInvariant(),
                    Host = item.Substring(at + 1, colon - at - 1),
                    Port = int.Parse(item.Substring(colon + 1)),
                });
            }
            return printers;
        }

        internal static Entry Find(string address)
        {
            return Read().Find(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase));
        }

        internal static Entry FindById(string id, string prefix, string suffix)
        {
            return Read().Find(p => string.Equals(prefix + p.Address + suffix, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class BluetoothLEDevice
    {
        private BluetoothLEDevice(string name, string deviceId)
        {
            Name = name;
            DeviceId = deviceId;
        }

        public string Name { get; }
        public string DeviceId { get; }

        // Null when no paired printer has this id, as the Windows Runtime answers for an unknown device.
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            PairedPrinters.Entry printer = PairedPrinters.FindById(deviceId, "BluetoothLE#", "");
            return Task.FromResult(printer == null ? null : new BluetoothLEDevice(printer.Name, deviceId));
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid)
        {
            Uuid = uuid;
        }

        internal Guid Uuid { get; }

        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId(new Guid("00001101-0000-1000-8000-00805f9b34fb"));
    }

    public sealed class RfcommDeviceService
    {
        private RfcommDeviceService(HostName hostName, string serviceName)
        {
            ConnectionHostName = hostName;
            ConnectionServiceName = serviceName;
        }

        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }

        /// <summary>
        /// This gives a short string of its own, not the Windows Runtime's AQS query. FindAllAsync
        /// recognises only that exact string, so any other filter finds nothing, even one that
        /// would name the same devices.
        /// </summary>
        public static string GetDeviceSelector(RfcommServiceId serviceId)
        {
            return "RFCOMM:" + serviceId.Uuid.ToString("B");
        }

        public static Task<RfcommDeviceService> FromIdAsync(string deviceId)
        {
            PairedPrinters.Entry printer = PairedPrinters.FindById(deviceId, "Bluetooth#", "#RFCOMM");
            return Task.FromResult(printer == null ? null
                : new RfcommDeviceService(new HostName("(" + printer.Address + ")"), RfcommServiceId.SerialPort.Uuid.ToString("B")));
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        private DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        // The paired printers offer the serial port service, so only its selector finds them.
        public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            List<DeviceInformation> devices = new List<DeviceInformation>();
            if (aqsFilter == RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort))
            {
                foreach (PairedPrinters.Entry printer in PairedPrinters.Read())
                {
                    devices.Add(new DeviceInformation("Bluetooth#" + printer.Address + "#RFCOMM", printer.Name));
                }
            }
            return Task.FromResult(new DeviceInformationCollection(devices));
        }
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> devices) : base(devices)
        {
        }
    }
}
