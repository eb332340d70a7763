using System;
using Windows.Devices.Bluetooth;

namespace MideTia
{
    /// <summary>
    /// The Bluetooth LE link of the "BluetoothLE" branch of ConnectToPrinterAsync. The connect
    /// call finishes before it returns, because the caller reads m_bIsConnection straight after.
    /// </summary>
    internal sealed class BluetoothLE
    {
        public bool m_bIsConnection = false;

        public void ConnectBluetoothLE(string deviceId)
        {
            BluetoothLEDevice device = BluetoothLEDevice.FromIdAsync(deviceId).GetAwaiter().GetResult();
            m_bIsConnection = (null != device);
        }
    }
}
