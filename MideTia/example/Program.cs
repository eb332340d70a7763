// The SDK's example: connects to the printer at the address on the command line (host:port or a
// Bluetooth address XX:XX:XX:XX:XX:XX), prints a line of text and a barcode, and disconnects.
using System;
using System.Threading.Tasks;
using MideTia;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        CyroviaUniversalSDK printer = new CyroviaUniversalSDK();

        int ret = await printer.ConnectToPrinterAsync(args.Length > 0 ? args[0] : "");
        Console.WriteLine("ConnectToPrinterAsync: " + ret);
        if (0 != ret)
        {
            return 1;
        }

        printer.PrintText("Hello from the SDK example\n", 1, 2, 0);
        // UPC-A, 50 dots high, module width 2, centred, digits printed below.
        ret = await printer.PrintBarcode("12345678901", 101, 50, 2, 1, 2);
        Console.WriteLine("PrintBarcode: " + ret);
        printer.LineFeed(3);

        printer.ClosePrinter();
        return 0;
    }
}
