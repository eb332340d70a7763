// Stand-in for the printer device, as a console program:
//   dotnet run --project stubs/Printer -- PORT [IDENTIFICATION]
// IDENTIFICATION replaces the short maker text (a 00 byte is added; 48 bytes at most). Each line
// on standard input stands for what a person does at the device (see PrinterStandIn.Command).
using System;
using System.Text;
using System.Threading;

namespace PrinterStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Printer PORT [IDENTIFICATION]");
                return 2;
            }
            PrinterStandIn printer = new PrinterStandIn(port, Console.Out);
            if (args.Length > 1)
            {
                byte[] identification = Encoding.ASCII.GetBytes(args[1] + "\0");
                if (identification.Length > 48)
                {
                    Console.Error.WriteLine("The identification is at most 48 bytes.");
                    return 2;
                }
                printer.Identification = identification;
            }
            Console.WriteLine("listening on 127.0.0.1:" + printer.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(printer.Command(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
