using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;

using Windows.UI.Popups;
using Windows.Foundation;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Networking.Proximity;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Bluetooth;
using Windows.Foundation.Collections;
using System.Collections.ObjectModel;

using SelleNex;

namespace MideTia
{
    public sealed class CyroviaUniversalSDK
    {
        /// <summary>
        /// 0 means idle. 0x08 means an MSR read is in progress, during which almost every print
        /// call returns -103 and the card calls refuse.
        /// </summary>
        private int _PrinterStatus = 0;

        /// <summary>
        /// Each of these caches the last value the printer accepted, and the matching setter
        /// returns 0 without writing when asked for the same value again. ConnectToPrinterAsync
        /// sets them to -1, so after a connect the first call with an ordinary argument always
        /// sends its command.
        /// </summary>
        private int _Alignment = 0;
        private int _FontType = 0;
        private int _Emphasize = 0;
        private int _Underline = 0;
        private int _Reverse = 0;
        private int _Textsize = 0;
        private int _Width = 0;
        private int _TextSize = 0;
        private int _CharSet = 0;
        private int _InterCharSet = 0;
        /// <summary>
        /// Set by SelectLabelMode only after its command was written. AutoCalibration and
        /// NextPosition return -107 while it is false.
        /// </summary>
        private bool _LabelMode = false;
        /// <summary>
        /// While true, every WriteToPrinter overload appends to _PageData instead of sending.
        /// Page-mode commands and text therefore pile up until FormFeed or PrintDataInPM sends the
        /// whole buffer through WriteToPrinterInPageMode.
        /// </summary>
        private bool _PageMode = false;
        /// <summary>
        /// Stays null until SelectPageMode(true) allocates an empty array. The appending path in
        /// WriteToPrinter relies on that allocation having happened.
        /// </summary>
        private byte[] _PageData = null;

        /// <summary>
        /// The socket and the writer wrapped around its output stream are replaced together on
        /// connect, in CheckPowerAsync and in the reconnect path of WriteToPrinter. Every reader
        /// attaches to _Socket.InputStream, so both have to belong to the same connection.
        /// </summary>
        private StreamSocket _Socket = null;
        private DataWriter _Output = null;
        /// <summary>
        /// Set from GetModel during ModelCheckAsync. SetPrintingWidth and PrintImage turn it into a
        /// dot width: below 300 gives 384, 300 to 399 gives 576, and 400 or more gives 832. For
        /// example, 310 picks 576.
        /// </summary>
        private int _ModelNumber = 0;
        /// <summary>
        /// Becomes true only after the model check succeeds. While it is true,
        /// ConnectToPrinterAsync and CheckPowerAsync return -101; ClosePrinter clears it.
        /// </summary>
        private bool _IsConnectedPrinter = false;
        /// <summary>
        /// Created anew at the start of each ConnectToPrinterAsync call. PrintImage logs through
        /// it, so a connect attempt has to come first.
        /// </summary>
        SelleNexLog SelleNex = null;
        /// <summary>
        /// Host and service strings kept from the last ConnectToPrinterAsync. CheckPowerAsync and
        /// the disposed-writer path of WriteToPrinter use them to open a new socket to the same
        /// place.
        /// </summary>
        private string _Addr = null;
        private string _Service = null;

        #region "Barcode function"
        /// <summary>
        /// Public entry for raw bytes. It refuses with -103 while busy, applies the alignment
        /// through SetAlignment, then hands the rest to the private five-argument overload. The
        /// alignment change stays in effect even if the symbol is then rejected.
        /// </summary>
        public async Task<int> PrintBarcode(byte[] data, int barcodeType, int height, int width, int alignment, int textPosition)
        {
            int ret;

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            SetAlignment(alignment);

            ret = await PrintBarcode(data, barcodeType, height, width, textPosition);

            return ret;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and then follows the same path as the byte overload.
        /// Characters outside ASCII become bytes of 0x80 or more. The digit checks and the 0x7F
        /// limit in BCPrintCODE93 and BCPrintCODE128 reject such bytes with -500.
        /// </summary>
        public async Task<int> PrintBarcode(string data, int barcodeType, int height, int width, int alignment, int textPosition)
        {
            int ret;

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            SetAlignment(alignment);
            byte[] dataArray = Encoding.UTF8.GetBytes(data);

            ret = await PrintBarcode(dataArray, barcodeType, height, width, textPosition);

            return ret;
        }

        /// <summary>
        /// Dispatches on the type code. Codes 200 and 202 to 207 are two-dimensional symbols: the
        /// printing width is first reset to the model's full width, then the symbol builder writes
        /// its own setup, data and print commands. Every other code takes the one-dimensional
        /// branch, where BCBarcodeSetting writes its settings first and its result is then replaced
        /// by the symbol builder's. A code such as 201 is in neither list of cases, so it reaches
        /// the one-dimensional branch, the settings go out, and -501 is returned.
        /// </summary>
        private async Task<int> PrintBarcode(byte[] data, int barcodeType, int height, int width, int textPosition)
        {
            int ret;

            if (200 == barcodeType || 203 == barcodeType || 202 == barcodeType ||
                205 == barcodeType || 206 == barcodeType || 207 == barcodeType ||
                204 == barcodeType)
            {
                // Zero makes SetPrintingWidth choose the full width for _ModelNumber, for example
                // 576 dots for a model number in the 300s.
                SetPrintingWidth(0);
                switch (barcodeType)
                {
                    // PDF417
                    case 200:
                        ret = BCPrintPDF417(data, width);
                        break;
                    // QR CODE
                    case 202:
                    case 203:
                        ret = BCPrintQRCODE(data, barcodeType, width);
                        break;
                    // MAXICODE Model 2
                    case 205:
                    // MAXICODE Model 3
                    case 206:
                    // MAXICODE Model 4
                    case 207:
                        ret = BCPrintMAXICODE(data, barcodeType, width);
                        break;
                    // DATAMATRIX
                    case 204:
                        ret = BCPrintDATAMATRIX(data, width);
                        break;
                    default:
                        return -501;
                }
            }
            else
            {
                ret = BCBarcodeSetting(textPosition, height, width);
                switch (barcodeType)
                {
                    // UPCA
                    case 101:
                        ret = BCPrintUPCA(data);
                        break;
                    // UPCE
                    case 102:
                        ret = BCPrintUPCE(data);
                        break;
                    // JAN8_EAN8
                    case 103:
                    // Codes 103 and 105 share the 7-or-8-digit builder, and 104 and 106 below
                    // share the 12-or-13-digit one, so two type codes reach each builder.
                    case 105:
                        ret = BCPrintJAN8(data);
                        break;
                    // JAN13_EAN13
                    case 104:
                    case 106:
                        ret = BCPrintJAN13(data);
                        break;
                    // ITF
                    case 107:
                        ret = BCPrintITF(data);
                        break;
                    // CODABAR_NW7
                    case 108:
                        ret = BCPrintCODABAR(data);
                        break;
                    // CODE39
                    case 109:
                        ret = BCPrintCODE39(data);
                        break;
                    // CODE93
                    case 110:
                        ret = BCPrintCODE93(data);
                        break;
                    // CODE128
                    case 111:
                        ret = BCPrintCODE128(data);
                        break;
                    default:
                        return -501;
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds one buffer from the model, size, ratio, level and store-data commands followed by
        /// the data, and writes it. The print command is then written on its own, and only that
        /// second write's result is returned.
        /// </summary>
        private int BCPrintPDF417(byte[] data, int width)
        {
            byte[] select_model = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x41, 0x00 };
            byte[] set_size = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x42, 0x00 };
            byte[] set_lrratio = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x43, 0x03 };
            byte[] set_level = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x44, 0x03 };
            byte[] store_data_command = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x30, 0x50, 0x30 };
            byte[] print_barcode = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x51, 0x30 };

            byte[] selectBarcodeCmd = Combine(select_model, set_size);

            // Any width above 2 puts 3 into the ratio byte and anything else puts 2, so width 1
            // and width 2 produce the same output.
            if (2 < width)
            {
                set_lrratio[7] = 0x03;
            }
            else
            {
                set_lrratio[7] = 0x02;
            }
            selectBarcodeCmd = Combine(selectBarcodeCmd, set_lrratio);
            selectBarcodeCmd = Combine(selectBarcodeCmd, set_level);

            // The length field counts the three bytes that follow it in the store command plus the
            // data, split little-endian. For example, 300 data bytes give 303, written as 0x2F
            // then 0x01. Data longer than 65532 bytes does not fit in the two bytes.
            int nLength = data.Length + 3;
            store_data_command[3] = (byte)(nLength % 256);
            store_data_command[4] = (byte)(nLength / 256);
            selectBarcodeCmd = Combine(selectBarcodeCmd, store_data_command);

            selectBarcodeCmd = Combine(selectBarcodeCmd, data);
            WriteToPrinter(selectBarcodeCmd);

            return WriteToPrinter(print_barcode);
        }

        /// <summary>
        /// Same two-write pattern as BCPrintPDF417: the model and size commands, the store-data
        /// command and the data go in one write, and then the print command, whose result is
        /// returned.
        /// </summary>
        private int BCPrintQRCODE(byte[] data, int barcodeType, int width)
        {
            byte[] select_model = { 0x1d, 0x28, 0x6b, 0x04, 0x00, 0x31, 0x41, 0x00, 0x00 };
            byte[] set_size = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x31, 0x43, 0x00 };
            byte[] store_data_command = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x31, 0x50, 0x30 };
            byte[] print_barcode = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x31, 0x51, 0x30 };

            // Type 203 selects the first model byte and 202 the second, as the inline comments
            // label them. No other code reaches this method.
            if (barcodeType == 203)
            {
                select_model[7] = 0x31; // Model1
            }
            else
            {
                select_model[7] = 0x32; // Model2
            }

            // Width becomes the module size byte, clamped to 0..8. Width 12 sends 8 and width -3
            // sends 0.
            if (8 < width)
            {
                width = 8;
            }
            else if (0 > width)
            {
                width = 0;
            }
            set_size[7] = (byte)width;

            byte[] selectBarcodeCmd = Combine(select_model, set_size);
            // Same length rule as BCPrintPDF417: the data length plus three, low byte first.
            int nLength = data.Length + 3;
            store_data_command[3] = (byte)(nLength % 256);
            store_data_command[4] = (byte)(nLength / 256);
            selectBarcodeCmd = Combine(selectBarcodeCmd, store_data_command);
            selectBarcodeCmd = Combine(selectBarcodeCmd, data);

            WriteToPrinter(selectBarcodeCmd);

            return WriteToPrinter(print_barcode);
        }

        /// <summary>
        /// The mode byte follows the type code: 205 gives 0x32, 206 gives 0x33, and any other code
        /// (in practice 207) gives 0x34. There is no size command, so the symbol goes out as the
        /// model, store and print commands only.
        /// </summary>
        private int BCPrintMAXICODE(byte[] data, int barcodeType, int width)
        {
            byte[] select_model = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x32, 0x41, 0x00 };
            byte[] store_data_command = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x32, 0x50, 0x30 };
            byte[] print_barcode = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x32, 0x51, 0x30 };

            if (barcodeType == 205)
            {
                select_model[7] = 0x32; // Mode2
            }
            else if (barcodeType == 206)
            {
                select_model[7] = 0x33; // Mode3
            }
            else
            {
                select_model[7] = 0x34; // Mode4
            }

            byte[] selectBarcodeCmd;
            int nLength = data.Length + 3;
            store_data_command[3] = (byte)(nLength % 256);
            store_data_command[4] = (byte)(nLength / 256);
            selectBarcodeCmd = Combine(select_model, store_data_command);
            selectBarcodeCmd = Combine(selectBarcodeCmd, data);

            WriteToPrinter(selectBarcodeCmd);

            return WriteToPrinter(print_barcode);
        }

        /// <summary>
        /// Only a size command precedes the data here. Width is reduced to two choices, 3 for
        /// anything above 2 and 2 otherwise, so width 8 sends 3 and width 0 sends 2.
        /// </summary>
        private int BCPrintDATAMATRIX(byte[] data, int width)
        {
            byte[] set_size = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x33, 0x43, 0x00 };
            byte[] store_data_command = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x33, 0x50, 0x30 };
            byte[] print_barcode = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x33, 0x51, 0x30 };

            if (2 < width)
            {
                width = 3;
            }
            else
            {
                width = 2;
            }
            set_size[7] = (byte)width;

            byte[] selectBarcodeCmd;
            int nLength = data.Length + 3;
            store_data_command[3] = (byte)(nLength % 256);
            store_data_command[4] = (byte)(nLength / 256);
            selectBarcodeCmd = Combine(set_size, store_data_command);
            selectBarcodeCmd = Combine(selectBarcodeCmd, data);

            WriteToPrinter(selectBarcodeCmd);

            return WriteToPrinter(print_barcode);
        }

        /// <summary>
        /// Builds a 14-byte buffer: two zero bytes, then four three-byte commands carrying
        /// textPosition, a fixed 0x01, height and width. Each value is cast to a byte, so a height
        /// of 300 goes out as 44.
        /// </summary>
        private int BCBarcodeSetting(int textPosition, int height, int width)
        {
            byte[] barcodeSetting = new byte[14];

            barcodeSetting[0] = 0x00;
            barcodeSetting[1] = 0x00;
            barcodeSetting[2] = 0x1D;
            barcodeSetting[3] = 0x48;
            barcodeSetting[4] = (byte)textPosition;
            barcodeSetting[5] = 0x1D;
            barcodeSetting[6] = 0x66;
            barcodeSetting[7] = 0x01;
            barcodeSetting[8] = 0x1D;
            barcodeSetting[9] = 0x68;
            barcodeSetting[10] = (byte)height;
            barcodeSetting[11] = 0x1D;
            barcodeSetting[12] = 0x77;
            barcodeSetting[13] = (byte)width;

            return WriteToPrinter(barcodeSetting);
        }

        /// <summary>
        /// Accepts 11 or 12 bytes, each an ASCII digit '0' to '9'. Char.IsDigit on a byte cast to
        /// char is true only for those ten values below 256. The four header bytes set below carry
        /// the data length in byte 3, and the digits follow them.
        /// </summary>
        private int BCPrintUPCA(byte[] data)
        {
            byte[] printUPCABarcode = new byte[24];
            UInt32 index = 0;

            if ((data.Length < 11) || (data.Length > 12))
            {
                return -500;
            }

            printUPCABarcode[0] = 0x1D;
            printUPCABarcode[1] = 0x6B;
            printUPCABarcode[2] = 0x41;
            printUPCABarcode[3] = (byte)data.Length;

            // A non-digit anywhere returns -500 before anything is written. Only the earlier
            // setting writes from PrintBarcode will have been sent.
            foreach (byte store in data)
            {
                if (!Char.IsDigit((char)store))
                {
                    return -500;
                }
                printUPCABarcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printUPCABarcode);
        }

        /// <summary>
        /// Same length rule as BCPrintUPCA, 11 or 12 digits, with a different type byte in position
        /// 2.
        /// </summary>
        private int BCPrintUPCE(byte[] data)
        {
            byte[] printUPCEBarcode = new byte[24];
            UInt32 index = 0;

            if ((data.Length < 11) || (data.Length > 12))
            {
                return -500;
            }

            printUPCEBarcode[0] = 0x1D;
            printUPCEBarcode[1] = 0x6B;
            printUPCEBarcode[2] = 0x42;
            printUPCEBarcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if (!Char.IsDigit((char)store))
                {
                    return -500;
                }
                printUPCEBarcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printUPCEBarcode);
        }

        /// <summary>
        /// Accepts 7 or 8 ASCII digits, and the length byte carries whichever count was given.
        /// </summary>
        private int BCPrintJAN8(byte[] data)
        {
            byte[] printJAN8Barcode = new byte[24];
            UInt32 index = 0;

            if ((data.Length < 7) || (data.Length > 8))
            {
                return -500;
            }

            printJAN8Barcode[0] = 0x1D;
            printJAN8Barcode[1] = 0x6B;
            printJAN8Barcode[2] = 0x44;
            printJAN8Barcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if (!Char.IsDigit((char)store))
                {
                    return -500;
                }
                printJAN8Barcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printJAN8Barcode);
        }

        /// <summary>
        /// Accepts 12 or 13 ASCII digits, checked byte by byte as in BCPrintUPCA.
        /// </summary>
        private int BCPrintJAN13(byte[] data)
        {
            byte[] printJAN13Barcode = new byte[24];
            UInt32 index = 0;

            if ((data.Length < 12) || (data.Length > 13))
            {
                return -500;
            }

            printJAN13Barcode[0] = 0x1D;
            printJAN13Barcode[1] = 0x6B;
            printJAN13Barcode[2] = 0x43;
            printJAN13Barcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if (!Char.IsDigit((char)store))
                {
                    return -500;
                }
                printJAN13Barcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printJAN13Barcode);
        }

        /// <summary>
        /// Accepts digits only, between 1 and 255 of them, and the count must be even. "12345" is
        /// refused with -500, while "123456" is sent with length byte 6.
        /// </summary>
        private int BCPrintITF(byte[] data)
        {
            byte[] printITFBarcode = new byte[264];
            UInt32 index = 0;

            if ((data.Length < 1) || (data.Length > 255) || ((data.Length % 2) != 0))
            {
                return -500;
            }

            printITFBarcode[0] = 0x1D;
            printITFBarcode[1] = 0x6B;
            printITFBarcode[2] = 0x46;
            printITFBarcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if (!Char.IsDigit((char)store))
                {
                    return -500;
                }
                printITFBarcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printITFBarcode);
        }

        /// <summary>
        /// Accepts 1 to 255 bytes drawn from the digits, 'A' to 'D', and the six ASCII symbols $ +
        /// - . / : (0x24, 0x2B, 0x2D, 0x2E, 0x2F, 0x3A). Lower-case 'a' is refused.
        /// </summary>
        private int BCPrintCODABAR(byte[] data)
        {
            byte[] printCODABARBarcode = new byte[264];
            UInt32 index = 0;

            if ((data.Length < 1) || (data.Length > 255))
            {
                return -500;
            }

            printCODABARBarcode[0] = 0x1D;
            printCODABARBarcode[1] = 0x6B;
            printCODABARBarcode[2] = 0x47;
            printCODABARBarcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if ((Char.IsDigit((char)store)) ||
                    (0x41 <= store) && (0x44 >= store) ||
                    (0x24 == store) || (0x2B == store) || (0x2D == store) ||
                    (0x2E == store) || (0x2F == store) || (0x3A == store))
                {
                    printCODABARBarcode[4 + index] = store;
                    index++;
                }
                else
                {
                    return -500;
                }
            }

            return WriteToPrinter(printCODABARBarcode);
        }

        /// <summary>
        /// Accepts 1 to 255 bytes: digits, upper-case letters, space, and $ % + - . /. Any other
        /// byte returns -500 before anything is written.
        /// </summary>
        private int BCPrintCODE39(byte[] data)
        {
            byte[] printCODE39Barcode = new byte[264];
            UInt32 index = 0;

            if ((data.Length < 1) || (data.Length > 255))
            {
                return -500;
            }

            printCODE39Barcode[0] = 0x1D;
            printCODE39Barcode[1] = 0x6B;
            printCODE39Barcode[2] = 0x45;
            printCODE39Barcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if ((Char.IsDigit((char)store)) || (Char.IsUpper((char)store)) ||
                    (0x20 == store) || (0x24 == store) || (0x25 == store) ||
                    (0x2B == store) || (0x2D == store) || (0x2E == store) ||
                    (0x2F == store))
                {
                    printCODE39Barcode[4 + index] = store;
                    index++;
                }
                else
                {
                    return -500;
                }
            }

            return WriteToPrinter(printCODE39Barcode);
        }

        /// <summary>
        /// Accepts 1 to 255 bytes, each at most 0x7F, so any ASCII value, including control bytes,
        /// passes.
        /// </summary>
        private int BCPrintCODE93(byte[] data)
        {
            byte[] printCODE93Barcode = new byte[264];
            UInt32 index = 0;

            if ((data.Length < 1) || (data.Length > 255))
            {
                return -500;
            }

            printCODE93Barcode[0] = 0x1D;
            printCODE93Barcode[1] = 0x6B;
            printCODE93Barcode[2] = 0x48;
            printCODE93Barcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if ((0 > store) || (0x7F < store))
                {
                    return -500;
                }
                printCODE93Barcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printCODE93Barcode);
        }

        /// <summary>
        /// Same as BCPrintCODE93 but with a two-byte minimum, so a single byte returns -500.
        /// </summary>
        private int BCPrintCODE128(byte[] data)
        {
            byte[] printCODE128Barcode = new byte[264];
            UInt32 index = 0;

            if ((data.Length < 2) || (data.Length > 255))
            {
                return -500;
            }

            printCODE128Barcode[0] = 0x1D;
            printCODE128Barcode[1] = 0x6B;
            printCODE128Barcode[2] = 0x49;
            printCODE128Barcode[3] = (byte)data.Length;

            foreach (byte store in data)
            {
                if ((0 > store) || (0x7F < store))
                {
                    return -500;
                }
                printCODE128Barcode[4 + index] = store;
                index++;
            }

            return WriteToPrinter(printCODE128Barcode);
        }
        #endregion

        #region "Print funcion"
        /// <summary>
        /// Refuses only when _PrinterStatus is exactly 8, rather than on any nonzero value. It
        /// sends the two-byte reset and leaves the cached setting fields untouched.
        /// </summary>
        public int InitializePrinter()
        {
            byte[] InitCommand = { 0x1B, 0x40 };

            if (8 == _PrinterStatus)
            {
                return -103;
            }

            return WriteToPrinter(InitCommand);
        }

        /// <summary>
        /// Sends the text through the string overload of WriteToPrinter. That overload writes with
        /// the DataWriter's UTF-8 encoding, or encodes UTF-8 itself in page mode.
        /// </summary>
        public int PrintText(String writeData)
        {
            if (0 != _PrinterStatus)
            {
                return -103;
            }

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Raw bytes go out unchanged, or are appended to _PageData while page mode is on.
        /// </summary>
        public int PrintText(byte[] writeData)
        {
            if (_PrinterStatus != 0)
            {
                return -103;
            }

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// The attribute mask is read by four setters: 0x01 or 0x10 picks the font, 0x02 sets
        /// emphasis, 0x04 sets underline (value 2 when 0x02 is also set) and 0x08 sets reverse. For
        /// example, 0x06 turns on emphasis and the value-2 underline. The setters' results are not
        /// checked; only the text write's result is returned.
        /// </summary>
        public int PrintText(string writeData, int alignment, int attribute, int textSize)
        {
            if (_PrinterStatus != 0)
            {
                return -103;
            }

            SetAlignment(alignment);
            SetFontType(attribute);
            SetEmphasizeMode(attribute);
            SetUnderLine(attribute);
            SetReverseMode(attribute);
            SetCharSize(textSize);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Byte form of the same sequence; the bytes are sent without any encoding step.
        /// </summary>
        public int PrintText(byte[] writeData, int alignment, int attribute, int textSize)
        {
            if (_PrinterStatus != 0)
            {
                return -103;
            }

            SetAlignment(alignment);
            SetFontType(attribute);
            SetEmphasizeMode(attribute);
            SetUnderLine(attribute);
            SetReverseMode(attribute);
            SetCharSize(textSize);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Alignment values 0 to 2 are sent as given. Any other value sends 0 but is still cached,
        /// so SetAlignment(5) writes 0 and stores 5. A failed write returns -300 and leaves the
        /// cache unchanged.
        /// </summary>
        public int SetAlignment(int alignment)
        {
            byte[] writeData = { 0x1B, 0x61, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (alignment == _Alignment)
                return 0;

            if ((0 <= alignment) && (2 >= alignment))
            {
                writeData[2] = (byte)alignment;
            }

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _Alignment = alignment;
                return 0;
            }

            return -300;
        }

        /// <summary>
        /// Bit 0x01 wins over 0x10. The cache holds the mask bit (0x01, 0x10 or 0), while the
        /// command carries 1, 2 or 0. Type 0x11 sends 1 and caches 0x01; type 0x10 sends 2 and
        /// caches 0x10.
        /// </summary>
        public int SetFontType(int type)
        {
            byte[] writeData = { 0x1B, 0x4D, 0x00 };
            int internalType = 0;

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (0x01 == (type & 0x01))
            {
                writeData[2] = 0x01;
                internalType = 0x01;
            }
            else if (0x10 == (type & 0x10))
            {
                writeData[2] = 0x02;
                internalType = 0x10;
            }
            else
            {
                internalType = 0x00;
            }

            if (internalType == _FontType)
                return 0;

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _FontType = internalType;
            }

            return ret;
        }

        /// <summary>
        /// Only bit 0x02 matters. The command byte itself, 1 or 0, is what gets cached and
        /// compared.
        /// </summary>
        public int SetEmphasizeMode(int mode)
        {
            byte[] writeData = { 0x1B, 0x45, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (0x02 == (mode & 0x02))
            {
                writeData[2] = 0x01;
            }
            else
            {
                writeData[2] = 0x00;
            }

            if (writeData[2] == _Emphasize)
                return 0;

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _Emphasize = writeData[2];
            }

            return ret;
        }

        /// <summary>
        /// Without bit 0x04 the value is 0, whatever else is set. With 0x04 it is 1, or 2 when 0x02
        /// is also set. So attr 0x06 sends 2, attr 0x04 sends 1, and attr 0x02 sends 0.
        /// </summary>
        public int SetUnderLine(int attr)
        {
            byte[] writeData = { 0x1B, 0x2D, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (0x04 == (attr & 0x04))
            {
                if (0x06 == (attr & 0x06))
                {
                    writeData[2] = 0x02;
                }
                else
                {
                    writeData[2] = 0x01;
                }
            }

            if (_Underline == writeData[2])
                return 0;

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _Underline = writeData[2];
            }

            return ret;
        }

        /// <summary>
        /// Bit 0x08 sends 1; any mask without it sends 0.
        /// </summary>
        public int SetReverseMode(int mode)
        {
            byte[] writeData = { 0x1D, 0x42, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (0x08 == (mode & 0x08))
            {
                writeData[2] = 0x01;
            }

            if (_Reverse == writeData[2])
                return 0;

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _Reverse = writeData[2];
            }

            return ret;
        }

        /*

         Size

         0x?0
         Normal

         0x?1
         width x2 

         0x?2
         width x3

         0x?3
         width x4

         0x?4
         width x5

         0x?5
         width x6

         0x?6
         width x7

         0x?7
         width x8

         0x0?
         Normal

         0x1?
         height x2

         0x2?
         height x3

         0x3?
         height x4

         0x4?
         height x5

         0x5?
         height x6

         0x6?
         height x7

         0x7?
         height x8
         */
        public int SetCharSize(int size)
        {
            // The size byte is sent as given, and the full int is cached. Per the table above,
            // 0x11 doubles both width and height, and 0x70 keeps normal width with eight-times
            // height.
            byte[] writeData = { 0x1D, 0x21, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (size == _TextSize)
                return 0;

            writeData[2] = (byte)size;

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _TextSize = size;
            }

            return ret;
        }

        /// <summary>
        /// Accepts 0 to 65535 and returns -108 otherwise; 0 is replaced by the model's full width.
        /// The width goes out as two little-endian bytes, so 576 becomes 0x40, 0x02.
        /// </summary>
        public int SetPrintingWidth(int width)
        {
            byte[] writeData = { 0x1D, 0x57, 0x00, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if ((65535 < width) || (0 > width))
            {
                return -108;
            }

            if (0 == width)
            {
                if (_ModelNumber < 300)
                {
                    width = 384;
                }
                else if (_ModelNumber < 400)
                {
                    width = 576;
                }
                else
                {
                    width = 832;
                }
            }

            if (width == _Width)
                return 0;

            writeData[2] = (byte)(width % 256);
            writeData[3] = (byte)(width / 256);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Only attr 10 writes 1 in the third byte; every other value writes 0.
        /// </summary>
        public int SetUpsideDown(int attr)
        {
            byte[] writeData = { 0x1B, 0x7B, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (attr == 10)
            {
                writeData[2] = 0x01;
            }

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Runs on a worker task and refuses with -101 while a printer is connected. Otherwise it
        /// disposes the current socket and writer and connects a new socket to the stored _Addr and
        /// _Service. It then loops at most ten times, each time writing the same four-byte request
        /// CheckPrinterStatusAsync sends. getPower starts as four zero bytes, and the loop stops
        /// early when getPower is null or its first byte is the character '1'. The new socket is
        /// disposed at the end and 0 is returned; a connect failure comes out of the task as an
        /// exception.
        /// </summary>
        public async Task<int> CheckPowerAsync()
        {
            int ret = await Task.Factory.StartNew(() =>
            {
                int result;

                if (_IsConnectedPrinter)
                {
                    result = -101;
                }
                else
                {
                    if (_Socket != null)
                    {
                        _Socket.Dispose();
                    }

                    if (_Output != null)
                    {
                        _Output.Dispose();
                    }

                    Byte[] possibleRead;
                    int countForRetry = 0;

                    _Socket = new StreamSocket();
                    HostName hostName = new HostName(_Addr);
                    _Socket.ConnectAsync(hostName, _Service).GetAwaiter().GetResult();
                    Task.Delay(50);

                    _Output = new DataWriter(_Socket.OutputStream);

                    do
                    {
                        byte[] getPower = new byte[4] { 0, 0, 0, 0 };

                        ReadFromPrinterAsync((readData) =>
                        {
                            getPower = readData;
                        });

                        byte[] writeData = { 0x1B, 0x76, 0x0D, 0x0A };
                        WriteToPrinter(writeData);
                        Task.Delay(50);

                        possibleRead = getPower;
                        if (null == possibleRead)
                        {
                            break;
                        }

                        countForRetry++;
                    } while (('1' != possibleRead[0]) && (10 > countForRetry));

                    if (_Socket != null)
                    {
                        _Socket.Dispose();
                    }

                    result = 0;
                }

                return result;
            }
            );

            return ret;
        }

        /*
        * Printer status
        * 0x16: normal
        * 0x3e: Cover Open Error
        * 0xbe: Auto Cutter Error
        * 0x36: No Paper Stop
        * 0xb6: No Paper
        * 0x32: Low Voltage Stop
        * 0xb2: Low Voltage
        * 0x1e: Receive Buffer Full Error
        */

        public async Task<int> CheckPrinterStatusAsync()
        {
            // The blocking .Result call runs on a worker task rather than on the caller's thread.
            // Up to three requests are made, and a recognised status byte returns at once. An
            // unlisted byte leads to another try, and that includes the zero left in getStatus
            // when nothing was read, so three unknown replies end with -200. For example, 0xB6
            // returns 1 on the first try.
            int ret = await Task.Factory.StartNew(() =>
            {
                int result;
                int nRetry = 0;

                do
                {
                    byte[] writeData = { 0x1b, 0x76, 0x0d, 0x0a };
                    byte getStatus = 0;

                    // The read is started before the request is written so the one-byte reply is
                    // not missed. .Result then blocks this worker thread until the read returns.
                    Task<int> readTask = ReadFromPrinterAsync((readAct) =>
                    {
                        getStatus = readAct;
                    });

                    WriteToPrinter(writeData);
                    result = readTask.Result;

                    // Cover open gives 2 and paper out 1, the bits the page reads. Other states
                    // collapse into one code: the auto cutter gives -102, low voltage gives -106,
                    // and a full receive buffer gives -300. Any unlisted byte gives -200, which is
                    // retried.
                    switch (getStatus)
                    {
                        case 0x16:
                            return 0;

                        case 0x3E:
                            return 2;
                        case 0xBE:
                            result = -102;
                            break;

                        case 0x36:
                            return 1;
                        case 0xB6:
                            return 1;

                        case 0x32:
                            return -106;
                        case 0xB2:
                            result = -106;
                            break;

                        case 0x1E:
                            return -300;
                        default:
                            result = -200;
                            break;
                    }

                    if (-200 != result)
                    {
                        return result;
                    }

                    nRetry++;
                    Task.Delay(100);
                } while (2 >= nRetry);

                return result;
            });

            return ret;
        }

        /// <summary>
        /// Writes writeData and, when readLen is above zero, collects a reply with the
        /// length-bounded reader, which is started before the write. The result can be shorter than
        /// readLen because that reader stops on a trailing 0x00 or CR LF.
        /// </summary>
        public async Task<byte[]> DirectIOAsync(byte[] writeData, uint readLen)
        {
            byte[] ret = await Task.Factory.StartNew(() =>
            {
                byte[] tmpData = new byte[0];
                Task<int> readTask = Task.FromResult(0);

                // With readLen 0 no reader is started, and readTask is already complete. Wait then
                // returns at once and an empty array comes back.
                if (readLen > 0)
                {
                    readTask = ReadFromPrinterAsync((readAct) =>
                    {
                        tmpData = readAct;
                    }, readLen);
                }
                WriteToPrinter(writeData);
                readTask.Wait();

                return tmpData;
            });

            return ret;
        }

        /// <summary>
        /// feedCount 3 sends three 0x0A bytes in one write, and 0 sends an empty write. The array
        /// is allocated before the status check, so a negative count throws an OverflowException
        /// even while busy.
        /// </summary>
        public int LineFeed(int feedCount)
        {
            byte[] writeData = new byte[feedCount];

            if (0 != _PrinterStatus)
            {
                return -103;
            }

            for (int i = 0; i < feedCount; i++)
            {
                writeData[i] = 0x0a;
            }

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// The third byte picks the mode, 0x4C to enable and 0x52 to disable. _LabelMode follows
        /// only when the write succeeds.
        /// </summary>
        public int SelectLabelMode(bool enable)
        {
            byte[] writeData = { 0x08, 0x4C, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (enable)
            {
                writeData[2] = 0x4C;
            }
            else
            {
                writeData[2] = 0x52;
            }

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _LabelMode = enable;
            }

            return ret;
        }

        /// <summary>
        /// Accepts 0 to 65536 and returns -108 otherwise. The position goes out as two
        /// little-endian bytes, so 300 becomes 0x2C, 0x01.
        /// </summary>
        public int AbosolutePosition(int position)
        {
            byte[] writeData = { 0x1B, 0x24, 0x00, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if ((65536 < position) || (0 > position))
            {
                return -108;
            }

            writeData[2] = (byte)(position % 256);
            writeData[3] = (byte)(position / 256);

            return WriteToPrinter(writeData);
        }
        #endregion

        #region "Charactor Generator Command"

        /// <summary>
        /// The set number is cast to one byte and cached as the full int. Repeating the cached
        /// value writes nothing.
        /// </summary>
        public int SetCharacterSet(int charSet)
        {
            byte[] writeData = { 0x1b, 0x74, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (charSet == _CharSet)
                return 0;

            writeData[2] = (byte)charSet;
            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _CharSet = charSet;
            }

            return ret;
        }

        /// <summary>
        /// Returns the cache, not a printer query, so it is -1 right after a connect until
        /// SetCharacterSet succeeds.
        /// </summary>
        public int GetCharacterSet()
        {
            return _CharSet;
        }

        /// <summary>
        /// Same pattern as SetCharacterSet, for the international character set with its own cache.
        /// </summary>
        public int SetInterCharSet(int interCharSet)
        {
            byte[] writeData = { 0x1b, 0x52, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (interCharSet == _InterCharSet)
                return 0;

            writeData[2] = (byte)interCharSet;
            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _InterCharSet = interCharSet;
            }

            return ret;
        }

        /// <summary>
        /// Returns the cached value, which is -1 after a connect until SetInterCharSet succeeds.
        /// </summary>
        public int GetInterCharSet()
        {
            return _InterCharSet;
        }

        #endregion //Charactor Generator Command

        #region "PrinterCommand InnerFunction"

        /// <summary>
        /// Returns a new array holding first and then second; neither input changes. Page mode
        /// appends through this, so each append copies the whole buffer collected so far.
        /// </summary>
        private byte[] Combine(byte[] first, byte[] second)
        {
            byte[] bytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
            return bytes;
        }

        /// <summary>
        /// Single-byte form. It is used by the byte overload of WriteToPrinter in page mode and to
        /// insert the APDU length in ScrExchangeAPDU.
        /// </summary>
        private byte[] Combine(byte[] first, byte second)
        {
            byte[] bytes = new byte[first.Length + 1];
            Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            bytes[first.Length] = second;
            return bytes;
        }

        /// <summary>
        /// In direct mode the bytes go to the DataWriter and StoreAsync is started without being
        /// awaited. A return of 0 therefore means the bytes were handed to the writer, not that the
        /// printer received them. In page mode the bytes are appended to _PageData instead.
        /// </summary>
        private int WriteToPrinter(byte[] writeData)
        {
            try
            {
                if (_PageMode == false)
                {
                    _Output.WriteBytes(writeData);
                    _Output.StoreAsync();
                }
                else
                {
                    _PageData = Combine(_PageData, writeData);
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed writer or socket is handled by opening a new socket to the stored
                // _Addr and _Service and wrapping a new writer around it. The same bytes are then
                // resent directly, whatever _PageMode says, and 0 is returned.
                HostName hostName = new HostName(_Addr);

                _Socket = new StreamSocket();
                _Socket.ConnectAsync(hostName, _Service).GetAwaiter().GetResult();
                _Output = new DataWriter(_Socket.OutputStream);
                _Output.WriteBytes(writeData);
                _Output.StoreAsync();

                return 0;
            }
            catch (Exception exception)
            {
                // If this is an unknown status it means that the error is fatal and retry will likely fail.
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                // Other socket failures are shown in a dialog that is not awaited, and the caller
                // gets -300.
                MessageDialog dialog = new MessageDialog("Error: " + exception.Message);
                dialog.ShowAsync();

                return -300;
            }

            return 0;
        }

        /// <summary>
        /// Single-byte form with the same dialog and -300 handling. It has no reconnect branch, so
        /// a disposed writer goes through the general catch.
        /// </summary>
        private int WriteToPrinter(byte writeData)
        {
            try
            {
                if (_PageMode == false)
                {
                    _Output.WriteByte(writeData);
                    _Output.StoreAsync();
                }
                else
                {
                    _PageData = Combine(_PageData, writeData);
                }
            }
            catch (Exception exception)
            {
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageDialog dialog = new MessageDialog("Error: " + exception.Message);
                dialog.ShowAsync();

                return -300;
            }

            return 0;
        }

        /// <summary>
        /// DataWriter.WriteString uses the writer's default UTF-8 encoding, and the page-mode
        /// branch encodes with UTF-8 explicitly, so both paths produce the same bytes.
        /// </summary>
        private int WriteToPrinter(string writeData)
        {
            try
            {
                if (_PageMode == false)
                {
                    _Output.WriteString(writeData);
                    _Output.StoreAsync();
                }
                else
                {
                    _PageData = Combine(_PageData, Encoding.UTF8.GetBytes(writeData));
                }
            }
            catch (Exception exception)
            {
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageDialog dialog = new MessageDialog("Error: " + exception.Message);
                dialog.ShowAsync();

                return -300;
            }

            return 0;
        }

        /// <summary>
        /// Does not check _PageMode. The params array lets PrintDataInPM pass a single byte, and
        /// _PageData is left holding the page just sent.
        /// </summary>
        private int WriteToPrinterInPageMode(params byte[] writeData)
        {
            try
            {
                // The closing bytes are appended to the collected page data and the whole page is
                // written in one go.
                _PageData = Combine(_PageData, writeData);
                _Output.WriteBytes(_PageData);
                _Output.StoreAsync();
            }
            catch (Exception exception)
            {
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageDialog dialog = new MessageDialog("Error: " + exception.Message);
                dialog.ShowAsync();

                return -300;
            }

            return 0;
        }

        /// <summary>
        /// Reads a single byte. Each call creates its own DataReader on the socket input with
        /// Partial set, so LoadAsync completes as soon as any byte is available. It returns 1 when
        /// a byte was passed to the callback and 0 otherwise.
        /// </summary>
        private async Task<int> ReadFromPrinterAsync(Action<byte> SaveReadData)
        {
            int result = 0;
            DataReader _DataReaderObject = null;

            try
            {
                _DataReaderObject = new DataReader(_Socket.InputStream);
                _DataReaderObject.InputStreamOptions = InputStreamOptions.Partial;

                uint bytesRead = await _DataReaderObject.LoadAsync(1);

                if (0 < bytesRead)
                {
                    byte ch = _DataReaderObject.ReadByte();
                    SaveReadData(ch);
                    result = 1;
                }
            }
            catch (Exception exception)
            {
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                var messageDialog = new MessageDialog("Error: " + exception.Message);
                messageDialog.ShowAsync();
            }
            finally
            {
                if (null != _DataReaderObject)
                {
                    // DetachStream comes before Dispose so that disposing the reader does not
                    // close the socket's input stream, which the next reader still needs.
                    _DataReaderObject.DetachStream();
                    _DataReaderObject.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the number of bytes received. It returns 0 when nothing arrived, or when the
        /// read failed with a socket status other than Unknown.
        /// </summary>
        private async Task<int> ReadFromPrinterAsync(Action<byte[]> SaveReadData)
        {
            int result = 0;
            DataReader _DataReaderObject = null;

            try
            {
                _DataReaderObject = new DataReader(_Socket.InputStream);
                _DataReaderObject.InputStreamOptions = InputStreamOptions.Partial;

                // The block-reading variant asks for at most 48 bytes, the size its callers read,
                // and passes back only the bytes actually received. A callback is made only when
                // at least one byte arrived.
                uint bytesRead = await _DataReaderObject.LoadAsync(48);

                if (0 < bytesRead)
                {
                    Byte[] getData = new Byte[bytesRead];
                    if (0 < bytesRead)
                    {
                        _DataReaderObject.ReadBytes(getData);
                    }

                    // Both this count and the array handed to the callback match bytesRead, so a
                    // 12-byte reply yields 12 and a 12-element array.
                    result = getData.Length;
                    SaveReadData(getData);
                }
            }
            catch (Exception exception)
            {
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                var messageDialog = new MessageDialog("Error: " + exception.Message);
                messageDialog.ShowAsync();
            }
            finally
            {
                if (null != _DataReaderObject)
                {
                    _DataReaderObject.DetachStream();
                    _DataReaderObject.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Collects up to readLen bytes over at most six loads, each asking only for what is still
        /// missing, and stops early once the data ends in 0x00 or in CR LF. Example: with readLen
        /// 10, a first load of 4 bytes ending in neither marker counts a retry and asks for 6 more.
        /// A second load of 6 bytes ending in 0x0D 0x0A then stops with 10 bytes. The callback
        /// receives whatever was collected, even an empty array, and the byte count is returned.
        /// </summary>
        private async Task<int> ReadFromPrinterAsync(Action<byte[]> SaveReadData, uint readLen)
        {
            int result = 0;
            DataReader _DataReaderObject = null;
            uint bytesRead = 0;
            Byte[] tmpArray;
            Byte[] getArray = new byte[0];
            int retryCnt = 0;

            try
            {
                _DataReaderObject = new DataReader(_Socket.InputStream);
                _DataReaderObject.InputStreamOptions = InputStreamOptions.Partial;

                bytesRead = readLen;

                while (retryCnt <= 5 && result < readLen)
                {
                    bytesRead = await _DataReaderObject.LoadAsync(bytesRead);

                    if (0 < bytesRead)
                    {
                        tmpArray = new byte[bytesRead];
                        _DataReaderObject.ReadBytes(tmpArray);
                        result += tmpArray.Length;

                        // After a partial load the next request shrinks to the remainder, so
                        // readLen 10 with 4 bytes received asks for 6.
                        bytesRead = (readLen - (uint)result);

                        getArray = Combine(getArray, tmpArray);
                    }

                    // The result test comes first, so getArray is never indexed while it is still
                    // empty.
                    if (1 > result || !(0x00 == getArray[result - 1]))
                    {
                        if (!((2 <= result) && (0x0D == getArray[result - 2] && 0x0A == getArray[result - 1])))
                        {
                            retryCnt++;
                            Task.Delay(50);
                            continue;
                        }
                    }

                    break;
                }

                SaveReadData(getArray);
            }
            catch (Exception exception)
            {
                if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                var messageDialog = new MessageDialog("Error: " + exception.Message);
                messageDialog.ShowAsync();
            }
            finally
            {
                if (null != _DataReaderObject)
                {
                    _DataReaderObject.DetachStream();
                    _DataReaderObject.Dispose();
                }
            }

            return result;
        }
        #endregion

        #region "WinUniversalSDK Module Process Implement"

        /// <summary>
        /// Accepts three address forms. A string containing "BluetoothLE" goes to m_BLE. One
        /// containing a dot is split at ':' into host and port. One with ':' but no dot is treated
        /// as a Bluetooth address on service "1". Anything else returns -108. On every form the
        /// model check has to pass before the printer counts as connected; a failed check closes
        /// the connection and returns the check's code.
        /// </summary>
        public async Task<int> ConnectToPrinterAsync(String inputAddr)
        {
            int ret = 0;
            // The logger is replaced on every call, including calls that are then refused with
            // -101.
            SelleNex = new SelleNexLog();

            if (_IsConnectedPrinter)
            {
                return -101;
            }

            // An earlier socket is disposed before any new connection, even when the address later
            // turns out to match no form and -108 is returned.
            if (_Socket != null)
            {
                _Socket.Dispose();
            }

            String addr = null;
            String port = null;
            String result;

            try
            {
                await SelleNex.saveLogMsg("[S] ConnectToPrinterAsync");

                addr = inputAddr.Trim();

                if (addr.Contains("BluetoothLE"))
                {
                    await SelleNex.saveLogMsg("Port Type : BluetoothLE");

                    m_BLE.ConnectBluetoothLE(inputAddr);

                    if (!m_BLE.m_bIsConnection)
                    {
                        return -101;
                    }
                }
                else
                {
                    if (addr.Contains("."))
                    {
                        await SelleNex.saveLogMsg("Port Type : ethernet");

                        // A dotted address without ':' leaves tmp with one element, so tmp[1]
                        // throws and the catch below returns -101. Parts after a second ':' are
                        // ignored.
                        string[] tmp = addr.Split(':');
                        addr = tmp[0];
                        port = tmp[1];
                    }
                    else if (addr.Contains(":"))
                    {
                        // The whole trimmed string, colons included, becomes the host name, and
                        // "1" becomes the service name.
                        await SelleNex.saveLogMsg("Port Type : bluetooth");

                        port = "1";
                    }
                    else
                    {
                        return -108;
                    }

                    // Stored so that WriteToPrinter and CheckPowerAsync can reconnect later.
                    _Addr = addr;
                    _Service = port;

                    result = string.Format("MAC Address : {0}", _Addr);
                    await SelleNex.saveLogMsg(result);

                    HostName hostName = new HostName(_Addr);

                    _Socket = new StreamSocket();
                    await _Socket.ConnectAsync(hostName, _Service);
                    Task.Delay(50);

                    _Output = new DataWriter(_Socket.OutputStream);
                }

                // Runs the model query over the new connection; any nonzero result from it becomes
                // -105.
                ret = await PrinterCheckAsync();

                if (ret != 0)
                {
                    ClosePrinter();

                    result = string.Format("[S] ConnectToPrinterAsync : {0}", ret.ToString());
                    await SelleNex.saveLogMsg(result);

                    return ret;
                }

                // Only from here is the connection considered open. The MSR sentinel check is
                // marked as still needed, so the next MSRReadReadyAsync repeats it for this
                // connection.
                _IsConnectedPrinter = true;
                _IsCheckMSRSetting = false;
                _PrinterStatus = 0;

                _Alignment = -1;
                _FontType = -1;
                _Emphasize = -1;
                _Underline = -1;
                _Reverse = -1;
                _Textsize = -1;
                _Width = -1;
                _TextSize = -1;
                _CharSet = -1;
                _InterCharSet = -1;
                _PageMode = false;
                _LabelMode = false;

                // Its result is not checked, so the connect reports the model check's 0
                // regardless.
                InitializePrinter();

                result = string.Format("[S] ConnectToPrinterAsync : {0}", ret.ToString());
                await SelleNex.saveLogMsg(result);
            }
            catch (Exception exception)
            {
                // Any exception, including a refused ConnectAsync or the missing port above, is
                // shown and logged. The socket is then dropped and -101 is returned.
                MessageDialog dialog = new MessageDialog("Error: " + exception.Message);
                await dialog.ShowAsync();
                await SelleNex.saveLogMsg("Error: " + exception.Message);

                if (_Socket != null)
                {
                    _Socket.Dispose();
                }
                _Socket = null;

                return -101;
            }

            return ret;
        }

        /// <summary>
        /// Collapses every nonzero result of ModelCheckAsync, including -103 for an unrecognised
        /// model, into -105.
        /// </summary>
        private async Task<int> PrinterCheckAsync()
        {
            if (await ModelCheckAsync() != 0)
            {
                return -105;
            }

            return 0;
        }

        /// <summary>
        /// Runs on a worker task so that it can block on Wait. It sends a model query and collects
        /// the reply through the 48-byte reader. Only a reply longer than 35 bytes is parsed: the
        /// ASCII text is split on whitespace, the first token containing one of four markers goes
        /// to GetModel, and byte 35 picks _MsrMode. A short or missing reply returns 0 and leaves
        /// _ModelNumber and _MsrMode unchanged; a reply with no matching token, or a token that
        /// GetModel maps to 0, returns -103.
        /// </summary>
        private async Task<int> ModelCheckAsync()
        {
            Int32 ret = await Task.Factory.StartNew(() =>
            {
                Byte[] possibleRead = null;
                Byte[] getTemp = new Byte[48];
                int storeDataLen = 0;
                int retryCnt = 0;
                Byte[] MSR = new byte[] { 0x1d, 0x29, 0x62, 0x01, 0x52 };

                Byte[] writeData = {
                                        0x1d, // GS
                                        0x49, // I
                                        0x42,
                                        0x0d,
                                        0x0a
                                    };

                // These assignments make the query 0x1D 0x49 0x43 0x0D 0x0A; the 0x42 in the
                // initializer is never sent.
                writeData[1] = 0x49;
                writeData[2] = 0x43;
                // Up to two requests are made, stopping once the callback has delivered a
                // non-empty reply. Each reply is waited for, up to a second.
                while ((storeDataLen == 0) && (2 > retryCnt))
                {
                    Task<int> readTask = ReadFromPrinterAsync((readData) =>
                    {
                        getTemp = readData;
                        storeDataLen = getTemp.Length;
                    });
                    Task.Delay(50);
                    WriteToPrinter(writeData);
                    readTask.Wait(1000);
                    possibleRead = getTemp;
                    Task.Delay(50);
                    retryCnt++;
                }
                // Replies of 35 bytes or fewer skip all parsing, because byte 35 is read below.
                if (storeDataLen > 35)
                {
                    String[] strArry = null;
                    if (17 <= storeDataLen)
                    {
                        String decoded = System.Text.Encoding.ASCII.GetString(possibleRead, 0, storeDataLen);
                        Int32 modelNumber = 0;
                        // Split(null) splits on any whitespace, so the tokens are the space- or
                        // newline-separated words of the reply.
                        strArry = decoded.Split(null);
                        foreach (string temp in strArry)
                        {
                            if (temp.Contains("MBC") || temp.Contains("MBX") || temp.Contains("MSR") || temp.Contains("CTR"))
                            {
                                modelNumber = GetModel(temp);
                                break;
                            }
                        }
                        // The MSR array serves only as a table here. If byte 35 is 0x52, 0x62 goes
                        // into _MsrMode; if it is 0x51, 0x29 does; anything else stores 0x1D.
                        if (possibleRead[35] == 0x52)
                        { _MsrMode = MSR[2]; }
                        else if (possibleRead[35] == 0x51)
                        { _MsrMode = MSR[1]; }
                        else
                        { _MsrMode = MSR[0]; }
                        if (modelNumber == 0)
                        {
                            return -103;
                        }
                        else if (modelNumber < 400)
                        {
                            _ModelNumber = modelNumber;
                        }
                        else
                        {
                            _ModelNumber = modelNumber;
                        }
                    }
                }

                return 0;
            });

            return ret;
        }

        /// <summary>
        /// Returns 0 for a name it does not know. The first character must be '_', because IndexOf
        /// searches only one character from index 0; otherwise it returns -103. Longer names are
        /// tested before the shorter names they contain, because Contains on the shorter name would
        /// also match. That is why the check returning 202 comes before those returning 201 and
        /// 200.
        /// </summary>
        private int GetModel(String modelInfo)
        {
            int ret = 0;

            if (-1 == modelInfo.IndexOf('_', 0, 1))
            {
                return -103;
            }

            if (modelInfo.Contains("SPP-R200III"))
            {
                ret = 202;
            }
            else if (modelInfo.Contains("SPP-R200II"))
            {
                ret = 201;
            }
            else if (modelInfo.Contains("SPP-R200"))
            {
                ret = 200;
            }
            else if (modelInfo.Contains("SPP-R210"))
            {
                ret = 210;
            }
            else if (modelInfo.Contains("SPP-R215"))
            {
                ret = 215;
            }
            else if (modelInfo.Contains("SPP-R220"))
            {
                ret = 220;
            }
            else if (modelInfo.Contains("SPP-R300"))
            {
                ret = 300;
            }
            else if (modelInfo.Contains("SPP-R310"))
            {
                ret = 310;
            }
            else if (modelInfo.Contains("SPP-R400"))
            {
                ret = 400;
            }
            else if (modelInfo.Contains("SPP-R410"))
            {
                ret = 410;
            }

            return ret;
        }

        /// <summary>
        /// Detaches the writer before disposing it so that disposing it does not close the socket
        /// stream, then disposes the socket and blocks for 300 ms. _PrinterStatus and the cached
        /// settings are left alone; the next ConnectToPrinterAsync resets them.
        /// </summary>
        public void ClosePrinter()
        {
            _IsCheckMSRSetting = false;
            _IsConnectedPrinter = false;

            if (null != _Output)
            {
                _Output.DetachStream();
                _Output.Dispose();
                _Output = null;
            }

            if (null != _Socket)
            {
                _Socket.Dispose();
                _Socket = null;

                CyroviaWait(300);
            }
        }

        /// <summary>
        /// Blocks the calling thread for mTime milliseconds. The ManualResetEvent is never set, so
        /// WaitOne always runs to its timeout.
        /// </summary>
        public void CyroviaWait(uint mTime)
        {
            using (EventWaitHandle waiter = new ManualResetEvent(false))
                waiter.WaitOne(TimeSpan.FromMilliseconds(mTime));
        }

        /// <summary>
        /// Describes one entry in the paired list, and each constructor fills a different subset.
        /// The peer-information form sets the three names and PeerInfo. The RFCOMM form sets the
        /// display, host and service names. The BLE form sets the name, BleID and an empty service,
        /// and the address form sets only BluetoothAddr. Every property a constructor does not
        /// touch keeps its default.
        /// </summary>
        public sealed class PairedPrinterInfo
        {
            internal PairedPrinterInfo(PeerInformation peerInformation)
            {
                PeerInfo = peerInformation;

                DisplayName = PeerInfo.DisplayName;
                HostName = PeerInfo.HostName.DisplayName;
                ServiceName = PeerInfo.ServiceName;
            }

            internal PairedPrinterInfo(RfcommDeviceService rfDevice, DeviceInformation devInfo)
            {
                DisplayName = devInfo.Name;
                HostName = rfDevice.ConnectionHostName.DisplayName;
                ServiceName = rfDevice.ConnectionServiceName;
            }

            internal PairedPrinterInfo(BluetoothLEDevice bleDevice)
            {
                DisplayName = bleDevice.Name;
                BleID = bleDevice.DeviceId;
                ServiceName = "";
            }

            internal PairedPrinterInfo(UInt64 ulBtAddr)
            {
                BluetoothAddr = ulBtAddr;
            }

            public String DisplayName { get; set; }
            public String HostName { get; set; }
            public String ServiceName { get; set; }
            public String BleID { get; set; }
            public PeerInformation PeerInfo { get; set; }
            public UInt64 BluetoothAddr { get; set; }
        }

        /// <summary>
        /// Replaced on every GetPairedPrinterList call, and callers receive this same collection
        /// instance.
        /// </summary>
        ObservableCollection<PairedPrinterInfo> _pairedPrinters;

        /// <summary>
        /// Enumerates paired serial-port RFCOMM services and builds one entry per device. When
        /// there are no devices it shows a dialog and returns an empty list. An exception part way
        /// through shows a message and returns the entries added before it.
        /// </summary>
        public async Task<ObservableCollection<PairedPrinterInfo>> GetPairedPrinterList()
        {
            _pairedPrinters = new ObservableCollection<PairedPrinterInfo>();
            _pairedPrinters.Clear();

            try
            {
                DeviceInformationCollection devices =
                    await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort));

                _pairedPrinters.Clear();

                if (devices.Count == 0)
                {
                    await new MessageDialog("No Paired Printer.").ShowAsync();
                }
                else
                {
                    foreach (DeviceInformation device in devices)
                    {
                        RfcommDeviceService rfDevice = await RfcommDeviceService.FromIdAsync(device.Id);
                        PairedPrinterInfo savedTargetInfo = new PairedPrinterInfo(rfDevice, device);
                        _pairedPrinters.Add(savedTargetInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Two HResult values get their own messages; anything else shows the exception
                // text.
                if (ex.HResult == -2147023729)
                {
                    await new MessageDialog("Bluetooth is turned off. Can not connect to printer.").ShowAsync();
                }
                else if (ex.HResult == -2147024891)
                {
                    await new MessageDialog("Unauthorized access.").ShowAsync();
                }
                else
                {
                    await new MessageDialog(ex.Message).ShowAsync();
                }
            }

            return _pairedPrinters;
        }
        #endregion

        #region "Graphic Function"

        /// <summary>
        /// Loads an image file, scales it to the print width, thresholds it to black and white, and
        /// sends it with either 24-row strip commands or row raster commands. The level argument
        /// carries both the command choice and the threshold percent. File and decoder errors are
        /// shown in a dialog and return -107. Logging goes through the logger created by
        /// ConnectToPrinterAsync.
        /// </summary>
        public async Task<int> PrintImage(string fileName, int width, int alignment, int level)
        {
            int ret = -107;
            UInt32 printableWidth = 0;
            Guid imgID;
            UInt32 printWidth = 0;
            UInt32 printHeight = 0;
            Byte printMode = 0;

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            String result = string.Format("[S] PrintImage");
            await SelleNex.saveLogMsg(result);

            result = string.Format("    ImgFileName : {0}\n    Width : {1}\n    Alignment : {2}\n    Level : {3}", fileName, width, alignment, level);
            await SelleNex.saveLogMsg(result);
            // print mode change
            if (10000 <= level)
            {
                printMode = 2;
                level = level - 10000;
            }
            if (1000 <= level)
            {
                printMode = 1;
                level = level - 1000;
            }
            // Level 10050 gives mode 2 and level 50, and 1060 gives mode 1 and level 60. Level
            // 11050 first gives mode 2 and 1050, then mode 1 and 50, so the later check wins.
            // Anything below 1000 stays mode 0.
            result = string.Format("printMode : {0}, Level : {1}", printMode, level);
            await SelleNex.saveLogMsg(result);

            try
            {
                // The extension is matched anywhere in the upper-cased path. Names without JPG,
                // JPEG or GIF are decoded as BMP.
                String upper = fileName.ToUpper();
                if (upper.Contains(".JPG") || upper.Contains(".JPEG"))
                {
                    imgID = BitmapDecoder.JpegDecoderId;
                }
                else if (upper.Contains(".GIF"))
                {
                    imgID = BitmapDecoder.GifDecoderId;
                }
                else
                {
                    imgID = BitmapDecoder.BmpDecoderId;
                }

                result = string.Format("ImgDecoderID : {0}", imgID);
                await SelleNex.saveLogMsg(result);

                StorageFile imgFile = await StorageFile.GetFileFromPathAsync(fileName);
                var imgStream = await imgFile.OpenAsync(FileAccessMode.Read);

                using (imgStream)
                {
                    BitmapDecoder imageReader = await BitmapDecoder.CreateAsync(imgID, imgStream);

                    // Same width table as SetPrintingWidth, keyed on _ModelNumber.
                    if (300 > _ModelNumber)
                    {
                        printableWidth = 384;
                    }
                    else if (400 <= _ModelNumber)
                    {
                        printableWidth = 832;
                    }
                    else
                    {
                        printableWidth = 576;
                    }

                    // A width above the printable width, or exactly 1, uses the full printable
                    // width. A width of 2 keeps the image's own pixel width, even if that is
                    // wider. Any other value is used as given.
                    if ((width > printableWidth) || (1 == width))
                    {
                        printWidth = printableWidth;
                    }
                    else if (2 == width)
                    {
                        printWidth = imageReader.PixelWidth;
                    }
                    else
                    {
                        printWidth = (uint)width;
                    }

                    // Height keeps the aspect ratio with integer division: a 1000x500 image at
                    // width 576 gets 500*576/1000 = 288 rows.
                    printHeight = imageReader.PixelHeight * printWidth / imageReader.PixelWidth;

                    BitmapTransform transform = new BitmapTransform();
                    transform.ScaledWidth = printWidth;
                    transform.ScaledHeight = printHeight;

                    result = string.Format("Size Info : {0}, {1}, {2}", printableWidth, printWidth, printHeight);
                    await SelleNex.saveLogMsg(result);

                    // Requests BGRA with straight alpha, which is 4 bytes per pixel in row-major
                    // order, the layout both command builders index into. EXIF orientation and
                    // colour management are not applied.
                    PixelDataProvider provider = await imageReader.GetPixelDataAsync(
                            BitmapPixelFormat.Bgra8,
                            BitmapAlphaMode.Straight,
                            transform,
                            ExifOrientationMode.IgnoreExifOrientation,
                            ColorManagementMode.DoNotColorManage);

                    // The buffer holds printWidth * printHeight * 4 bytes, so 576 x 288 gives
                    // 663552.
                    Byte[] pixelImg = provider.DetachPixelData();

                    // Only mode 2 uses cmdEscStar; modes 0 and 1 both use cmdGSV.
                    if (2 == printMode)
                    {
                        result = string.Format("Go to 'cmdEscStar' protocol");
                        await SelleNex.saveLogMsg(result);

                        ret = cmdEscStar(pixelImg, printWidth, printHeight, alignment, level);
                    }
                    else
                    {
                        result = string.Format("Go to 'cmdGSV' protocol");
                        await SelleNex.saveLogMsg(result);

                        ret = cmdGSV(pixelImg, printWidth, printHeight, alignment, level);
                    }

                    return ret;
                }
            }
            catch (UnauthorizedAccessException e)
            {
                await new MessageDialog(e.Message).ShowAsync();
                return ret;
            }
            catch (Exception e)
            {
                await new MessageDialog(e.Message).ShowAsync();
                return ret;
            }
        }

        /// <summary>
        /// Slices the image into strips 24 rows tall. Each strip is a 5-byte header carrying the
        /// width, three bytes per column and a 3-byte closing command. All strips go out in a
        /// single write after the alignment is set.
        /// </summary>
        private int cmdEscStar(Byte[] pixelImg, UInt32 width, UInt32 height, int alignment, int level)
        {
            Byte[] n1Command = { 0x1b, 0x2a, 0x21, 0x00, 0x00 };
            Byte[] lfCommand = { 0x1b, 0x4a, 0x18 };
            // Level is a percent of 255, so level 50 gives 127. A pixel is left blank only when
            // its blue, green and red all exceed this value, so a higher level makes more pixels
            // print.
            int threshold = level * 255 / 100;
            UInt32 dotIndex = 0;
            UInt32 writeOffset = 0;
            UInt32 numStrip = 0;
            UInt32 stripHeight = 24;
            UInt32 bitBoard = 0;
            UInt32 rowIndex;
            UInt32 colIndex;
            UInt32 bitIndex;
            int k;

            // Rounds up: height 50 gives two full strips plus one partial strip, three in all.
            numStrip = height / 24 + ((0 == height % 24) ? 0U : 1U);

            // Sized to hold all strips exactly: width 384 and three strips give (5 + 1152 + 3) * 3
            // = 3480 bytes.
            Byte[] writeData = new Byte[(5 + width * 3 + 3) * numStrip];

            Byte[] column_set = new Byte[24]; // 8 x 3

            for (rowIndex = 0; rowIndex < height; rowIndex = rowIndex + stripHeight)
            {
                dotIndex = 0;

                writeData[writeOffset++] = n1Command[0];
                writeData[writeOffset++] = n1Command[1];
                writeData[writeOffset++] = n1Command[2];
                // The width goes in as two little-endian bytes, so 384 becomes 0x80, 0x01.
                writeData[writeOffset++] = (Byte)(width % 256);
                writeData[writeOffset++] = (Byte)(width / 256);

                for (colIndex = 0; colIndex < width; colIndex++)
                {
                    bitBoard = 0;
                    // All 24 entries are rewritten in the loop below, so no value carries over
                    // from the previous column.
                    column_set.Initialize();

                    for (bitIndex = 0; bitIndex < stripHeight; bitIndex++)
                    {
                        if (rowIndex + bitIndex < height)
                        {
                            // Four bytes per pixel, so column 10 of row 2 at width 384 starts at 4
                            // * (10 + 768) = 3112. The alpha byte at offset 3 is not read.
                            dotIndex = 4 * (colIndex + width * (rowIndex + bitIndex));

                            if (pixelImg[dotIndex] > threshold && pixelImg[dotIndex + 1] > threshold && pixelImg[dotIndex + 2] > threshold)
                            {
                                column_set[bitIndex] = 0x00;
                            }
                            else
                            {
                                column_set[bitIndex] = 0x01;
                            }
                        }
                        else
                        {
                            // Rows below the image in the last strip are left blank.
                            column_set[bitIndex] = 0x00;
                        }
                    }

                    // Each group of 8 entries becomes one byte, with the top row of the group in
                    // bit 0x80. A column therefore gives three bytes, covering rows 0-7, 8-15 and
                    // 16-23 of the strip.
                    for (k = 0; k < 3; k++)
                    {
                        if (column_set[0 + k * 8] == 0x01)
                            bitBoard |= 0x80;
                        if (column_set[1 + k * 8] == 0x01)
                            bitBoard |= 0x40;
                        if (column_set[2 + k * 8] == 0x01)
                            bitBoard |= 0x20;
                        if (column_set[3 + k * 8] == 0x01)
                            bitBoard |= 0x10;
                        if (column_set[4 + k * 8] == 0x01)
                            bitBoard |= 0x08;
                        if (column_set[5 + k * 8] == 0x01)
                            bitBoard |= 0x04;
                        if (column_set[6 + k * 8] == 0x01)
                            bitBoard |= 0x02;
                        if (column_set[7 + k * 8] == 0x01)
                            bitBoard |= 0x01;

                        writeData[writeOffset++] = (Byte)bitBoard;
                        bitBoard = 0;
                    }
                }

                writeData[writeOffset++] = lfCommand[0];
                writeData[writeOffset++] = lfCommand[1];
                writeData[writeOffset++] = lfCommand[2];
            }

            // SetAlignment's result is not checked; the image is written whatever it returns.
            SetAlignment(alignment);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Packs each row into widthDiv bytes, most significant bit first, after an 8-byte header
        /// that is filled in last. Everything is sent in one write after the alignment is set.
        /// </summary>
        private int cmdGSV(Byte[] pixelImg, UInt32 width, UInt32 height, int alignment, int level)
        {
            int threshold = level * 255 / 100;
            UInt32 dotIndex = 0;
            UInt32 writeOffset = 0;
            UInt32 widthDiv = 0;
            byte lumi;
            byte shiftCount;
            int bitCount;
            UInt32 rowIndex;
            UInt32 colIndex;

            // Bytes per row, rounded up: width 100 gives 13 bytes, the last of them carrying only
            // 4 pixels.
            widthDiv = width / 8 + ((0 == width % 8) ? 0U : 1U);

            // The new array starts all zero, which the += packing below relies on. A 100 x 300
            // image needs 11 + 13 * 300 = 3911 bytes.
            Byte[] writeData = new Byte[11 + widthDiv * height];

            lumi = 0;
            shiftCount = 0;
            // Pixel data starts at offset 8, after the header that is written at the end.
            writeOffset = 8;

            for (rowIndex = 0; rowIndex < height; rowIndex++)
            {
                bitCount = 0;

                for (colIndex = 0; colIndex < width; colIndex++)
                {
                    dotIndex = 4 * (colIndex + width * rowIndex);

                    if (pixelImg[dotIndex] > threshold && pixelImg[dotIndex + 1] > threshold && pixelImg[dotIndex + 2] > threshold)
                    {
                        lumi = 0x00;
                    }
                    else
                    {
                        lumi = 0x01;
                    }

                    // Column 0 of each byte group lands in bit 7 and column 7 in bit 0. Adding
                    // works because each target byte starts at zero.
                    shiftCount = (byte)(7 - colIndex % 8);
                    writeData[writeOffset] += (byte)(lumi << shiftCount);

                    if (7 == bitCount)
                    {
                        writeOffset++;
                        bitCount = 0;
                    }
                    else
                    {
                        bitCount++;
                    }
                }

                // A row whose width is not a multiple of 8 leaves bitCount above zero, so the
                // offset moves on and the next row starts in a fresh byte. For example, width 100
                // ends each row with bitCount 4.
                if (0 != bitCount)
                {
                    writeOffset++;
                }
            }

            // The header is the command bytes and a zero, then the bytes per row and the row
            // count, each little-endian; height 300 gives 0x2C, 0x01.
            writeData[0] = 0x1d;
            writeData[1] = 0x76;
            writeData[2] = 0x30;
            writeData[3] = 0x0;
            writeData[4] = (byte)(widthDiv % 256);
            writeData[5] = (byte)(widthDiv / 256);
            writeData[6] = (byte)(height % 256);
            writeData[7] = (byte)(height / 256);

            SetAlignment(alignment);

            return WriteToPrinter(writeData);
        }
        #endregion

        #region "폭위치 조정·캘리브레이션 종류"

        /// <summary>
        /// Requires label mode and returns -107 otherwise; it sends the three-byte command as is.
        /// </summary>
        public int AutoCalibration()
        {
            Byte[] writeData = { 0x08, 0x4C, 0x41 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (false == _LabelMode)
            {
                return -107;
            }

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Requires label mode and sends one 0x0C byte through the single-byte WriteToPrinter.
        /// </summary>
        public int NextPosition()
        {
            byte writeData;

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (false == _LabelMode)
            {
                return -107;
            }

            writeData = 0x0c;

            return WriteToPrinter(writeData);
        }

        #endregion

        #region "MSR function"

        // MSR part
        private BluetoothLE m_BLE = new BluetoothLE();

        /// <summary>
        /// Start and end sentinel strings per track. GetSentinelCode fills them when
        /// _MsrSentinelMode is 0 or 1, and MultiSentinelTrackRead uses the lengths of element 0.
        /// </summary>
        private string[] _MsrSentinelStart = new string[3];
        private string[] _MsrSentinelEnd = new string[3];

        /// <summary>
        /// 30-byte patterns that MultiSentinelTrackRead copies and compares against.
        /// GetSentinelCode checks _MsrSentinelStart1[1] to decide whether to resend its query.
        /// </summary>
        private byte[] _MsrSentinelStart1 = new byte[30];
        private byte[] _MsrSentinelEnd1 = new byte[30];
        private byte[] _MsrSentinelStart2 = new byte[30];
        private byte[] _MsrSentinelEnd2 = new byte[30];
        private byte[] _MsrSentinelStart3 = new byte[30];
        private byte[] _MsrSentinelEnd3 = new byte[30];

        /// <summary>
        /// Chooses how a 0x1C reply is handled: 0 splits it with GetTrackData, 1 does nothing
        /// further, and any other value goes to MultiSentinelTrackRead. GetSentinelCode also stores
        /// sentinels as strings for 0 and 1, and as bytes for 2.
        /// </summary>
        private int _MsrSentinelMode = 0;
        /// <summary>
        /// Set by ModelCheckAsync. MSRReadReadyAsync, MSRReadMain, MultiSentinelTrackRead and
        /// MSRReadTrack compare it against mode codes to decide what to refuse and which tracks to
        /// copy.
        /// </summary>
        private int _MsrMode = 0x00;
        /// <summary>
        /// True once MSRSettingCheck has passed on this connection; ConnectToPrinterAsync and
        /// ClosePrinter clear it.
        /// </summary>
        private Boolean _IsCheckMSRSetting = false;
        /// <summary>
        /// Each flag marks a track buffer that holds data not yet taken. Each read start clears all
        /// of them, and MSRReadTrack clears each one as it copies that track.
        /// </summary>
        private Boolean _MsrTrack1 = false;
        private Boolean _MsrTrack2 = false;
        private Boolean _MsrTrack3 = false;
        private Boolean _MsrFullTrack = false;

        /// <summary>
        /// Fixed buffers reused by every read. The event hands out these same arrays, so a handler
        /// that keeps them will see them overwritten by the next read unless it copies them.
        /// </summary>
        byte[] _Track1Data = new byte[120];
        byte[] _Track2Data = new byte[120];
        byte[] _Track3Data = new byte[120];
        byte[] _TrackFullData = new byte[360];

        private Boolean _CancelMSRRead = false;

        /// <summary>
        /// Each MSRReadReadyAsync creates a new source. MSRReadCancel cancels it only when
        /// _PrinterStatus is 0x08, which is set only after that creation, so the source is never
        /// null there.
        /// </summary>
        CancellationTokenSource _TokenSource = null;
        CancellationToken _CancelToken;
        /// <summary>
        /// Raised synchronously at the end of MSRReadMain, with msrstatus 100 and the shared track
        /// buffers.
        /// </summary>
        public event EventMSRDataGet eventMSRRead;
        public delegate void EventMSRDataGet(MSRData msrdata);

        /// <summary>
        /// Plain holder for the event: a status code and references to the three track buffers.
        /// </summary>
        public class MSRData
        {
            public int msrstatus;
            public byte[] track1;
            public byte[] track2;
            public byte[] track3;
        }

        /// <summary>
        /// The first call on each connection runs the sentinel check and returns -110 if it fails.
        /// Mode codes 0x38, 0x48 and 0x60 are refused with -107, and 0x41 first writes a mode
        /// reset, returning -300 if that write fails. The returned task completes only when
        /// MSRReadMain ends: 0 after a card was read, -603 after a cancel, or -304 for a malformed
        /// reply.
        /// </summary>
        public async Task<int> MSRReadReadyAsync()
        {
            int ret;

            if (_IsCheckMSRSetting == false)
            {
                ret = await MSRSettingCheck();
                if (0 != ret)
                {
                    return -110;
                }
                _IsCheckMSRSetting = true;
            }

            if (0x38 == _MsrMode || 0x48 == _MsrMode || 0x60 == _MsrMode)
            {
                return -107;
            }

            if (0x41 == _MsrMode)
            {
                Byte[] MSRmodereset = { 0x1b, 0x4d, 0x42 };
                int retmode = WriteToPrinter(MSRmodereset);
                if (retmode != 0)
                {
                    return -300;
                }
            }

            // From here the status is 0x08 until the read finishes, fails or is cancelled. Every
            // exit path of MSRReadMain sets it back to 0.
            _PrinterStatus = 0x08;
            // Clearing the flags here means MSRReadTrack reports -603 until this read delivers new
            // data.
            _MsrTrack1 = false;
            _MsrTrack2 = false;
            _MsrTrack3 = false;
            _MsrFullTrack = false;
            _CancelMSRRead = false;
            _TokenSource = new CancellationTokenSource();
            _CancelToken = _TokenSource.Token;

            // ConfigureAwait(false) lets the rest of this method continue on any thread instead of
            // returning to the caller's context.
            ret = await MSRReadMain().ConfigureAwait(false);

            return ret;
        }

        /// <summary>
        /// Only valid while a read is pending; otherwise it returns -602. The status is cleared and
        /// the token cancelled before the cancel command is written, so other calls are accepted
        /// again even if that write then fails with -300. The -301 from CreateTrashForCancel is
        /// discarded, and 0 is returned.
        /// </summary>
        public async Task<int> MSRReadCancel()
        {
            int ret;

            if (0x08 != _PrinterStatus)
            {
                return -602;
            }
            _PrinterStatus = 0;
            _CancelMSRRead = true;
            _TokenSource.Cancel();

            Byte[] writeData = { 0x1b, 0x4d, 0x63 };
            ret = WriteToPrinter(writeData);
            if (ret != 0)
            {
                return -300;
            }

            Task.Delay(300);
            await CreateTrashForCancel().ConfigureAwait(false);

            return 0;
        }

        /// <summary>
        /// Writes a four-byte command without checking the result and always returns -301.
        /// MSRReadCancel calls it as its last step.
        /// </summary>
        public async Task<int> CreateTrashForCancel()
        {
            Byte[] trashCreate = { 0x1d, 0x49, 0x62, 0x00 };

            WriteToPrinter(trashCreate);

            return -301;
        }

        /// <summary>
        /// StartNew with an async lambda returns a task of a task. Unwrap makes the awaited result
        /// the lambda's own int, instead of finishing at the lambda's first await. The first read
        /// loops until a non-empty reply arrives or the read is cancelled. A reply starting with
        /// 0x1C is handled by sentinel mode, and one starting with 0x1B 0x73 carries lengths and is
        /// read in further pieces. A reply of any other shape goes straight to the status reset and
        /// the event.
        /// </summary>
        private async Task<int> MSRReadMain()
        {
            int ret = await Task.Factory.StartNew(async () =>
            {
                byte[] tmpData = null;
                byte[] MSRInfo = new byte[0];
                uint fullDataLen = 0;
                uint remainCount = 0;

                byte[] responseLen;
                uint readLen = 0;

                // Each read is waited for, so the read waits until a card is swiped. A cancel
                // makes the printer send a byte, which ends the pending read.
                do
                {
                    await ReadFromPrinterAsync((readData) =>
                    {
                        MSRInfo = readData;
                    });
                    await Task.Delay(1);
                    if (_CancelToken.IsCancellationRequested)
                    {
                        _PrinterStatus = 0;
                        return -603;
                    }
                } while (MSRInfo.Length == 0);

                if (MSRInfo[0] == 0x1c)
                {
                    if (_MsrSentinelMode == 0)
                    {
                        bool trackResult = NormalTrackRead(MSRInfo);
                        if (false == trackResult)
                        {
                            _PrinterStatus = 0;
                            return -304;
                        }
                    }
                    else if (_MsrSentinelMode == 1)
                    {

                    }
                    else
                    {
                        bool sentinelResult = await MultiSentinelTrackRead();
                        if (false == sentinelResult)
                        {
                            return -603;
                        }
                    }
                }
                else if (MSRInfo.Length >= 3 && MSRInfo[0] == 0x1b && MSRInfo[1] == 0x73)
                {

                    // Byte 2 gives the header length. With 30, for example, 28 more bytes are
                    // expected after the three already read, placed from index 3. The bytes at
                    // indices 32 and 33 then hold the track lengths.
                    fullDataLen = MSRInfo[2];
                    if (fullDataLen < 2)
                    {
                        _PrinterStatus = 0;
                        return -304;
                    }
                    remainCount = fullDataLen - 2;
                    do
                    {
                        await ReadFromPrinterAsync((readAct) =>
                        {
                            tmpData = readAct;
                        }, remainCount);
                        if (null != tmpData)
                        {
                            Task.Delay(1);

                            // A piece longer than the announced length, or one that would not fit
                            // in MSRInfo, returns -304.
                            if (3 + (uint)tmpData.Length > fullDataLen || !FitsIn(MSRInfo, 3, tmpData.Length))
                            {
                                _PrinterStatus = 0;
                                return -304;
                            }

                            Array.Copy(tmpData, 0, MSRInfo, 3, tmpData.Length);
                            // With fullDataLen 30, a 27-byte piece gives 30 - 3 - 27 = 0 and ends
                            // the loop.
                            remainCount = fullDataLen - 3 - (uint)tmpData.Length;
                        }
                        if (_CancelToken.IsCancellationRequested)
                        {
                            _PrinterStatus = 0;
                            return -603;
                        }
                    } while (remainCount > 0);

                    // The two length bytes sit at fullDataLen + 2 and fullDataLen + 3, so MSRInfo
                    // needs at least fullDataLen + 4 bytes.
                    if (fullDataLen + 4 > MSRInfo.Length)
                    {
                        _PrinterStatus = 0;
                        return -304;
                    }

                    responseLen = new byte[2];
                    responseLen[0] = MSRInfo[fullDataLen + 2];
                    responseLen[1] = MSRInfo[fullDataLen + 3];
                    // The two bytes form a big-endian 16-bit count through their hex text: 0x01
                    // and 0x2C become "012C", which is 300.
                    readLen = Convert.ToUInt16(responseLen[0].ToString("X2") + responseLen[1].ToString("X2"), 16);

                    // remainCount counts down what is still to come, so each piece lands after the
                    // last and readLen stays the whole length.
                    remainCount = readLen;
                    do
                    {
                        await ReadFromPrinterAsync((readAct) =>
                        {
                            tmpData = readAct;
                        }, remainCount);
                        if (null != tmpData)
                        {
                            Task.Delay(1);

                            // Offsets follow the running count. With readLen 300 read as 48 and
                            // then 48 bytes, the pieces land at 4 + fullDataLen and at 4 +
                            // fullDataLen + 48.
                            if ((uint)tmpData.Length > remainCount || !FitsIn(MSRInfo, 4 + fullDataLen + readLen - remainCount, tmpData.Length))
                            {
                                _PrinterStatus = 0;
                                return -304;
                            }

                            Array.Copy(tmpData, 0, MSRInfo, 4 + fullDataLen + readLen - remainCount, tmpData.Length);
                            remainCount -= (uint)tmpData.Length;
                        }
                        if (_CancelToken.IsCancellationRequested)
                        {
                            _PrinterStatus = 0;
                            return -603;
                        }
                    } while (remainCount > 0);

                    // Each track is copied to its own buffer as well as the combined one, so the
                    // buffers are emptied first, as GetTrackData does.
                    Array.Clear(_Track1Data, 0, 120);
                    Array.Clear(_Track2Data, 0, 120);
                    Array.Clear(_Track3Data, 0, 120);

                    // For these mode codes, track 1 is copied unless byte 1 of the reply is 0x3F.
                    // It starts at index 6 with length responseLen[0].
                    if (48 == _MsrMode || 50 == _MsrMode || 65 == _MsrMode || 66 == _MsrMode || 68 == _MsrMode)
                    {
                        if (MSRInfo[1] != 0x3f)
                        {
                            if (!FitsIn(MSRInfo, 6, responseLen[0]) || !FitsIn(_TrackFullData, 0, responseLen[0]) || !FitsIn(_Track1Data, 0, responseLen[0]))
                            {
                                _PrinterStatus = 0;
                                return -304;
                            }

                            _MsrTrack1 = true;

                            Array.Copy(MSRInfo, 6, _TrackFullData, 0, responseLen[0]);
                            Array.Copy(MSRInfo, 6, _Track1Data, 0, responseLen[0]);
                        }
                    }
                    // Track 2 starts right after track 1, at 6 + responseLen[0], with length
                    // responseLen[1]. It lands in _TrackFullData at the offset given by byte 1 of
                    // the reply.
                    if (49 == _MsrMode || 50 == _MsrMode || 65 == _MsrMode || 67 == _MsrMode || 69 == _MsrMode || 70 == _MsrMode)
                    {
                        if (MSRInfo[2] != 0x3f)
                        {
                            if (!FitsIn(MSRInfo, 6 + responseLen[0], responseLen[1]) || !FitsIn(_TrackFullData, MSRInfo[1], responseLen[1]) || !FitsIn(_Track2Data, 0, responseLen[1]))
                            {
                                _PrinterStatus = 0;
                                return -304;
                            }

                            _MsrTrack2 = true;

                            Array.Copy(MSRInfo, 6 + responseLen[0], _TrackFullData, MSRInfo[1], responseLen[1]);
                            Array.Copy(MSRInfo, 6 + responseLen[0], _Track2Data, 0, responseLen[1]);
                        }
                    }
                    // Track 3 follows the first two and takes the full readLen as its length. It
                    // is placed in _TrackFullData at the sum of bytes 1 and 2 of the reply.
                    if (49 == _MsrMode || 51 == _MsrMode)
                    {
                        if (MSRInfo[3] != 0x3f)
                        {
                            if (!FitsIn(MSRInfo, 6 + responseLen[0] + responseLen[1], readLen) || !FitsIn(_TrackFullData, MSRInfo[1] + MSRInfo[2], readLen) || !FitsIn(_Track3Data, 0, readLen))
                            {
                                _PrinterStatus = 0;
                                return -304;
                            }

                            _MsrTrack3 = true;

                            Array.Copy(MSRInfo, 6 + responseLen[0] + responseLen[1], _TrackFullData, MSRInfo[1] + MSRInfo[2], readLen);
                            Array.Copy(MSRInfo, 6 + responseLen[0] + responseLen[1], _Track3Data, 0, readLen);
                        }
                    }
                    // Only this length-prefixed path sets the full-track flag that
                    // MSRReadFullTrack requires.
                    _MsrFullTrack = true;
                }

                _PrinterStatus = 0;

                // The event fires on every path that reaches this point, including sentinel mode 1
                // and replies of other shapes, always with status 100.
                eventMSRRead?.Invoke(new MSRData
                {
                    msrstatus = 100,
                    track1 = _Track1Data,
                    track2 = _Track2Data,
                    track3 = _Track3Data
                });

                return 0;
            }).Unwrap();

            return ret;
        }

        /// <summary>
        /// Works in long, so offset + count cannot overflow. A 48-byte buffer with offset 34 and
        /// count 20 fails because 54 &gt; 48, and negative offsets or counts also fail.
        /// </summary>
        private static bool FitsIn(byte[] buffer, long offset, long count)
        {
            return offset >= 0 && count >= 0 && offset + count <= buffer.Length;
        }

        /// <summary>
        /// Needs at least two bytes, and byte 1 is the read mode handed to GetTrackData. Otherwise
        /// it returns true whatever GetTrackData finds.
        /// </summary>
        private bool NormalTrackRead(byte[] MSRData)
        {
            byte trackMode = 0;

            if (MSRData.Length < 2)
            {
                return false;
            }

            trackMode = MSRData[1];
            GetTrackData(MSRData, trackMode);

            return true;
        }

        /// <summary>
        /// Clears all four buffers and copies each requested track from the reply, writing a 0x1C
        /// separator into _TrackFullData after each track. A track ends at a 0x03 or 0x1C byte, at
        /// the end of the reply, after 120 bytes, or when the combined buffer is nearly full.
        /// </summary>
        private bool GetTrackData(byte[] MSRData, byte readMode)
        {
            uint index = 0;
            uint tmpdataindex = 0;
            bool pass = false;

            Array.Clear(_Track1Data, 0, 120);
            Array.Clear(_Track2Data, 0, 120);
            Array.Clear(_Track3Data, 0, 120);
            Array.Clear(_TrackFullData, 0, 360);

            // Modes 0x41, 0x42 and 0x44 start at index 5, skip no separators, and each reads only
            // one track. Every other mode starts at index 6 and steps over the separator byte
            // between tracks. For example, mode 70 (0x46) reads tracks 1, 2 and 3 from index 6,
            // skipping one separator after each of the first two.
            if (0x41 == readMode || 0x42 == readMode || 0x44 == readMode)
            {
                index = index + 5;
                pass = false;
            }
            else
            {
                index = index + 6;
                pass = true;
            }
            if (65 == readMode || 67 == readMode || 70 == readMode)
            {
                for (int i = 0; i < 120; i++)
                {
                    // The stop at index 359 leaves room for the closing separator. Two full tracks
                    // plus their separators reach 242, so track 3 stops after 117 bytes at 359,
                    // and the last separator fills index 359.
                    if (index >= MSRData.Length || tmpdataindex >= _TrackFullData.Length - 1 || 3 == MSRData[index] || 28 == MSRData[index])
                    {
                        break;
                    }

                    _Track1Data[i] = MSRData[index];
                    _TrackFullData[tmpdataindex] = MSRData[index];
                    _MsrTrack1 = true;

                    index++;
                    tmpdataindex++;
                }
                _TrackFullData[tmpdataindex++] = 28;

                if (true == pass)
                {
                    index++;
                }
            }

            if (66 == readMode || 67 == readMode || 69 == readMode || 70 == readMode)
            {
                for (int i = 0; i < 120; i++)
                {
                    if (index >= MSRData.Length || tmpdataindex >= _TrackFullData.Length - 1 || 3 == MSRData[index] || 28 == MSRData[index])
                    {
                        break;
                    }

                    _Track2Data[i] = MSRData[index];
                    _TrackFullData[tmpdataindex] = MSRData[index];
                    _MsrTrack2 = true;

                    index++;
                    tmpdataindex++;
                }

                _TrackFullData[tmpdataindex++] = 28;

                if (true == pass)
                {
                    index++;
                }
            }

            if (0x44 == readMode || 0x45 == readMode || 0x46 == readMode)
            {
                for (int i = 0; i < 120; i++)
                {
                    if (index >= MSRData.Length || tmpdataindex >= _TrackFullData.Length - 1 || 3 == MSRData[index] || 28 == MSRData[index])
                    {
                        break;
                    }

                    _Track3Data[i] = MSRData[index];
                    _TrackFullData[tmpdataindex] = MSRData[index];
                    _MsrTrack3 = true;

                    index++;
                    tmpdataindex++;
                }

                _TrackFullData[tmpdataindex++] = 28;
            }

            return true;
        }

        /// <summary>
        /// Runs on a worker task. For mode codes 65 to 70 it keeps reading replies and comparing
        /// bytes near their start and end against the stored 30-byte sentinel patterns, with one
        /// pair of flags per track. It stops once some track has both its start and end flags, or
        /// when the token is cancelled, which clears the status and returns false. Other mode codes
        /// return true straight away.
        /// </summary>
        private async Task<bool> MultiSentinelTrackRead()
        {
            bool ret = await Task.Factory.StartNew(() =>
            {
                byte[] newStartString = new byte[30];
                byte[] newEndString = new byte[30];
                int newStartStringLength;
                int newEndStringLength;
                bool isStart1 = false, isStart2 = false, isStart3 = false;
                bool isEnd1 = false, isEnd2 = false, isEnd3 = false;
                byte[] getData = null;

                if (_MsrMode == 65 || _MsrMode == 66 || _MsrMode == 67 || _MsrMode == 68 || _MsrMode == 69 || _MsrMode == 70)
                {
                    newStartStringLength = _MsrSentinelStart[0].Length;
                    newEndStringLength = _MsrSentinelEnd[0].Length;

                    Array.Copy(_MsrSentinelStart1, newStartString, 30);
                    Array.Copy(_MsrSentinelEnd1, newEndString, 30);

                    do
                    {
                        ReadFromPrinterAsync((readAct) =>
                        {
                            getData = readAct;
                        });
                        if (true == _MsrTrack1)
                        {
                            var shifted = getData[2] << 8;
                            var combined = shifted | getData[3];
                            // x starts at the reply length minus 2, capped at 28, and drops by 2
                            // each pass, so at most 15 windows are compared.
                            int x = getData.Length < 30 ? getData.Length - 2 : 28;
                            while (0 <= x && false == isStart1)
                            {
                                shifted = shifted << 16;
                                combined = shifted | combined >> 8;
                                for (int i = 0; i < newStartStringLength; i++)
                                {
                                    if ((newStartString[i + 2] != (byte)(shifted >> i * 8)) || (newStartString[i + 3] != (byte)(combined >> (i * 8))))
                                    {
                                        break;
                                    }

                                    if (i == newStartStringLength - 1)
                                    {
                                        isStart1 = true;
                                    }
                                }

                                x = x - 2;
                            }
                            shifted = getData[getData.Length - 4] << 8;
                            combined = shifted | getData[getData.Length - 3];
                            x = getData.Length < 30 ? getData.Length - 2 : 28;
                            while (0 <= x && false == isEnd1)
                            {
                                shifted = shifted << 16;
                                combined = shifted | combined >> 8;
                                for (int i = 0; i < newEndStringLength; i++)
                                {
                                    if ((newEndString[i + 3] != (byte)(shifted >> i)) || (newEndString[i + 2] != (byte)(combined >> i * 8)))
                                    {
                                        break;
                                    }

                                    if (i == newEndStringLength - 1)
                                    {
                                        isEnd1 = true;
                                    }
                                }

                                x = x - 2;
                            }
                        }
                        if (97 == _MsrMode || 98 == _MsrMode || 101 == _MsrMode || 102 == _MsrMode)
                        {
                            var shifted = getData[2] << 8;
                            var combined = shifted | getData[3];
                            int x = getData.Length < 30 ? getData.Length - 2 : 28;
                            while (0 <= x && false == isStart2)
                            {
                                shifted = shifted << 16;
                                combined = shifted | combined >> 8;
                                for (int i = 0; i < newStartStringLength; i++)
                                {
                                    if ((newStartString[i + 2] != (byte)(shifted >> i * 8)) || (newStartString[i + 3] != (byte)(combined >> (i * 8))))
                                    {
                                        break;
                                    }

                                    if (i == newStartStringLength - 1)
                                    {
                                        isStart2 = true;
                                    }
                                }

                                x = x - 2;
                            }
                            shifted = getData[2] << 8;
                            combined = shifted | getData[3];
                            x = getData.Length < 30 ? getData.Length - 2 : 28;
                            while (0 <= x && false == isEnd2)
                            {
                                shifted = shifted << 16;
                                combined = shifted | combined >> 8;
                                for (int i = 0; i < newEndStringLength; i++)
                                {
                                    if ((newEndString[i + 2] != (byte)(shifted >> i)) || (newEndString[i + 3] != (byte)(combined >> i * 8)))
                                    {
                                        break;
                                    }

                                    if (i == newEndStringLength - 1)
                                    {
                                        isEnd2 = true;
                                    }
                                }

                                x = x - 2;
                            }
                        }
                        if (98 == _MsrMode || 99 == _MsrMode || 102 == _MsrMode || 103 == _MsrMode)
                        {
                            var shifted = getData[2] << 8;
                            var combined = shifted | getData[3];
                            int x = getData.Length < 30 ? getData.Length - 2 : 28;
                            while (0 <= x && false == isStart3)
                            {
                                shifted = shifted << 16;
                                combined = shifted | combined >> 8;
                                for (int i = 0; i < newStartStringLength; i++)
                                {
                                    if ((newStartString[i + 2] != (byte)(shifted >> i * 8)) || (newStartString[i + 3] != (byte)(combined >> (i * 8))))
                                    {
                                        break;
                                    }

                                    if (i == newStartStringLength - 1)
                                    {
                                        isStart3 = true;
                                    }
                                }

                                x = x - 2;
                            }
                            shifted = getData[getData.Length - 4] << 8;
                            combined = shifted | getData[getData.Length - 3];
                            x = getData.Length < 30 ? getData.Length - 2 : 28;
                            while (0 <= x && false == isEnd3)
                            {
                                shifted = shifted << 16;
                                combined = shifted | combined >> 8;
                                for (int i = 0; i < newEndStringLength; i++)
                                {
                                    if ((newEndString[i + 2] != (byte)(shifted >> i)) || (newEndString[i + 3] != (byte)(combined >> i * 8)))
                                    {
                                        break;
                                    }

                                    if (i == newEndStringLength - 1)
                                    {
                                        isEnd3 = true;
                                    }
                                }

                                x = x - 2;
                            }
                        }
                        if (_CancelToken.IsCancellationRequested)
                        {
                            _PrinterStatus = 0;
                            return false;
                        }
                        Task.Delay(1);
                    } while ((false == isStart1 || false == isEnd1) && (false == isStart2 || false == isEnd2) && (false == isStart3 || false == isEnd3));
                }

                _PrinterStatus = 0;

                return true;
            });

            return ret;
        }

        /// <summary>
        /// Blocks its worker on CheckSentinel and maps any failure to -110.
        /// </summary>
        private async Task<int> MSRSettingCheck()
        {
            int ret = await Task.Factory.StartNew(() =>
            {
                Task<int> rettask = CheckSentinel();
                if (0 != rettask.Result)
                {
                    return -110;
                }

                return 0;
            });

            return ret;
        }

        /// <summary>
        /// Queries track codes 53, 50 and 52 in turn, and any nonzero result gives -202. On the
        /// first MSRReadReadyAsync the token is still the default one, which never reports
        /// cancellation.
        /// </summary>
        private async Task<int> CheckSentinel()
        {
            int ret = await Task.Factory.StartNew(() =>
            {
                // One query at a time, so that each reply is read by its own query.
                Task<int> ret1 = GetSentinelCode(53);
                ret1.Wait();
                Task<int> ret2 = GetSentinelCode(50);
                ret2.Wait();
                Task<int> ret3 = GetSentinelCode(52);

                if (ret1.Result != 0 || ret2.Result != 0 || ret3.Result != 0)
                {
                    return -202;
                }

                return 0;
            });

            return ret;
        }

        /// <summary>
        /// Byte copies of the sentinels received while _MsrSentinelMode is 2, one per track code:
        /// 50 fills _Sentinel_1, 53 fills _Sentinel_2 and 52 fills _Sentinel_3.
        /// </summary>
        private byte[] _Sentinel_1 = new byte[30];
        private byte[] _Sentinel_2 = new byte[30];
        private byte[] _Sentinel_3 = new byte[30];
        private Collection<Task<int>> taskCollection = new Collection<Task<int>>();

        /// <summary>
        /// Sends one query for a track and waits until a reply arrives. In a reply starting with
        /// 0x1C, byte 2 is a length; 0x3F there, or a length running past the reply, returns -204.
        /// Otherwise that many bytes from index 2 are kept, as the start or end string in sentinel
        /// modes 0 and 1, or as a 30-byte array in mode 2. A cancelled token returns 0, and so does
        /// a reply of any other shape.
        /// </summary>
        private async Task<int> GetSentinelCode(byte track)
        {
            int ret = await Task.Factory.StartNew(() =>
            {
                Byte[] GetNameMSR = { 0x1b, 0x72, 0x4e };
                Byte[] GetDataMSR = { 0x1b, 0x72, 0x44 };
                Byte[] GetTemp = null;
                Byte[] nameTrack;
                Byte[] decodedResult;
                Byte[] SentinelData;
                Boolean startDivision = false;
                Boolean pass = false;
                int msrLength = 0;

                // The track code goes into the command, except that 52 is sent as 0x33.
                Byte[] setEsc = { 0x1b, 0x5E, track, 0x1f, 0x03, 0x00 };
                if (track == 52)
                    setEsc[2] = 0x33;

                // Nine bytes: the three-byte prefix followed by the six-byte track command.
                nameTrack = new Byte[GetNameMSR.Length + setEsc.Length];
                nameTrack[0] = GetNameMSR[0];
                nameTrack[1] = GetNameMSR[1];
                nameTrack[2] = GetNameMSR[2];
                nameTrack[3] = setEsc[0];
                nameTrack[4] = setEsc[1];
                nameTrack[5] = setEsc[2];
                nameTrack[6] = setEsc[3];
                nameTrack[7] = setEsc[4];
                nameTrack[8] = setEsc[5];

                WriteToPrinter(nameTrack);

                if (_Sentinel_1[0] == 0)
                {
                }
                else
                {
                    taskCollection[0].Dispose();
                    return 0;
                }
                if (track == 50)
                {
                    Array.Clear(_Sentinel_1, 0, _Sentinel_1.Length);
                    do
                    {
                        ReadFromPrinterAsync((readAct) =>
                        {
                            GetTemp = readAct;
                        }).Wait();
                        if (_CancelToken.IsCancellationRequested)
                        {
                            return 0;
                        }
                        Task.Delay(1);
                    } while (null == GetTemp);

                    if (GetTemp[0] == 0x1c)
                    {
                        // Example: byte 2 = 5 with a 10-byte reply passes, because 5 + 3 <= 10,
                        // while a 7-byte reply would return -204.
                        if (GetTemp[2] == 0x3f || GetTemp[2] + 3 > GetTemp.Length)
                        {
                            return -204;
                        }
                        msrLength = GetTemp[2];
                        decodedResult = new Byte[msrLength + 2];

                        // Copies msrLength + 2 bytes from the start of the reply; the stored value
                        // is the msrLength bytes starting at index 2 of that copy.
                        Array.Copy(GetTemp, 0, decodedResult, 0, msrLength + 2);

                        if (0 == _MsrSentinelMode)
                        {
                            _MsrSentinelStart[0] = new String(System.Text.Encoding.UTF8.GetChars(decodedResult, 2, msrLength));
                        }
                        else if (1 == _MsrSentinelMode)
                        {
                            _MsrSentinelEnd[0] = new String(System.Text.Encoding.UTF8.GetChars(decodedResult, 2, msrLength));
                        }
                        else if (2 == _MsrSentinelMode)
                        {
                            SentinelData = new byte[30];
                            Array.Copy(decodedResult, 2, SentinelData, 0, msrLength);
                            _Sentinel_1 = SentinelData;
                        }
                    }
                }
                else if (track == 53)
                {
                    Array.Clear(_Sentinel_2, 0, _Sentinel_2.Length);

                    do
                    {
                        // Only for track code 53: when _MsrSentinelStart1[1] is nonzero, the query
                        // is written again before every read; otherwise the loop just reads.
                        if (0 == _MsrSentinelStart1[1])
                        {
                            ReadFromPrinterAsync((readAct) =>
                            {
                                GetTemp = readAct;
                            }).Wait();
                            if (_CancelToken.IsCancellationRequested)
                            {
                                return 0;
                            }
                            Task.Delay(1);
                        }
                        else
                        {
                            WriteToPrinter(nameTrack);

                            ReadFromPrinterAsync((readAct) =>
                            {
                                GetTemp = readAct;
                            }).Wait();
                            if (_CancelToken.IsCancellationRequested)
                            {
                                return 0;
                            }
                            Task.Delay(1);
                        }
                    } while (null == GetTemp);

                    if (GetTemp[0] == 0x1c)
                    {
                        if (GetTemp[2] == 0x3f || GetTemp[2] + 3 > GetTemp.Length)
                        {
                            return -204;
                        }
                        msrLength = GetTemp[2];
                        decodedResult = new Byte[msrLength + 2];

                        Array.Copy(GetTemp, 0, decodedResult, 0, msrLength + 2);

                        if (0 == _MsrSentinelMode)
                        {
                            _MsrSentinelStart[1] = new String(System.Text.Encoding.UTF8.GetChars(decodedResult, 2, msrLength));
                        }
                        else if (1 == _MsrSentinelMode)
                        {
                            _MsrSentinelEnd[1] = new String(System.Text.Encoding.UTF8.GetChars(decodedResult, 2, msrLength));
                        }
                        else if (2 == _MsrSentinelMode)
                        {
                            SentinelData = new byte[30];
                            Array.Copy(decodedResult, 2, SentinelData, 0, msrLength);
                            _Sentinel_2 = SentinelData;
                        }
                    }
                }
                else if (track == 52)
                {
                    Array.Clear(_Sentinel_3, 0, _Sentinel_3.Length);

                    do
                    {
                        ReadFromPrinterAsync((readAct) =>
                        {
                            GetTemp = readAct;
                        }).Wait();
                        if (_CancelToken.IsCancellationRequested)
                        {
                            return 0;
                        }
                        Task.Delay(1);
                    } while (null == GetTemp);

                    if (GetTemp[0] == 0x1c)
                    {
                        if (GetTemp[2] == 0x3f || GetTemp[2] + 3 > GetTemp.Length)
                        {
                            return -204;
                        }
                        msrLength = GetTemp[2];
                        decodedResult = new Byte[msrLength + 2];

                        Array.Copy(GetTemp, 0, decodedResult, 0, msrLength + 2);

                        if (0 == _MsrSentinelMode)
                        {
                            _MsrSentinelStart[2] = new String(System.Text.Encoding.UTF8.GetChars(decodedResult, 2, msrLength));
                        }
                        else if (1 == _MsrSentinelMode)
                        {
                            _MsrSentinelEnd[2] = new String(System.Text.Encoding.UTF8.GetChars(decodedResult, 2, msrLength));
                        }
                        else if (2 == _MsrSentinelMode)
                        {
                            SentinelData = new byte[30];
                            Array.Copy(decodedResult, 2, SentinelData, 0, msrLength);
                            _Sentinel_3 = SentinelData;
                        }
                    }
                }
                return 0;
            });

            return ret;
        }

        /// <summary>
        /// Only valid after a length-prefixed card read, returning -603 otherwise, and only once,
        /// because the flag is cleared after copying. It copies min(dataLen, 360) bytes, so msrData
        /// must hold that many.
        /// </summary>
        public int MSRReadFullTrack(ref byte[] msrData, int dataLen)
        {
            if (false == _MsrFullTrack)
            {
                return -603;
            }
            Array.Copy(_TrackFullData, msrData, dataLen > 360 ? 360 : dataLen);
            _MsrFullTrack = false;

            return 0;
        }

        /// <summary>
        /// Returns -603 when no track flag is set, and mode 80 copies nothing and returns 0.
        /// Otherwise a track is copied only when its mode list contains _MsrMode, its flag is set
        /// and its destination is not null; its flag is then cleared. The status is reset to 0
        /// afterwards.
        /// </summary>
        public int MSRReadTrack(ref byte[] track1Data, ref byte[] track2Data, ref byte[] track3Data)
        {
            Task.WhenAll(taskCollection.ToArray());

            if (false == _MsrTrack1 && false == _MsrTrack2 && false == _MsrTrack3)
                return -603;

            if (80 != _MsrMode)
            {
                if (48 == _MsrMode || 50 == _MsrMode || 65 == _MsrMode || 66 == _MsrMode || 69 == _MsrMode || 71 == _MsrMode)
                {
                    if (_MsrTrack1 && null != track1Data)
                    {
                        // Copies as many bytes as the shorter array holds, so a 50-byte
                        // destination receives the first 50 of the 120.
                        Array.Copy(_Track1Data, track1Data, _Track1Data.Length <= track1Data.Length ? _Track1Data.Length : track1Data.Length);
                        _MsrTrack1 = false;
                    }
                }
                if (48 == _MsrMode || 49 == _MsrMode || 51 == _MsrMode || 52 == _MsrMode || 53 == _MsrMode || 55 == _MsrMode
                    || 65 == _MsrMode || 67 == _MsrMode || 69 == _MsrMode || 70 == _MsrMode || 71 == _MsrMode)
                {
                    if (_MsrTrack2 && null != track2Data)
                    {
                        Array.Copy(_Track2Data, track2Data, _Track2Data.Length <= track2Data.Length ? _Track2Data.Length : track2Data.Length);
                        _MsrTrack2 = false;
                    }
                }
                if (49 == _MsrMode || 54 == _MsrMode || 55 == _MsrMode || 65 == _MsrMode || 68 == _MsrMode || 70 == _MsrMode || 71 == _MsrMode)
                {
                    if (_MsrTrack3 && null != track3Data)
                    {
                        Array.Copy(_Track3Data, track3Data, _Track3Data.Length <= track3Data.Length ? _Track3Data.Length : track3Data.Length);
                        _MsrTrack3 = false;
                    }
                }

                _PrinterStatus = 0x00;
            }

            return 0;
        }
        #endregion

        #region "Page mode function"

        /// <summary>
        /// The command is written before _PageMode changes. Enabling therefore sends it straight to
        /// the printer, while disabling from page mode appends it to _PageData like any other
        /// write. Entering page mode starts a fresh empty buffer.
        /// </summary>
        public int SelectPageMode(bool enable)
        {
            byte[] writeData = { 0x1B, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (enable)
            {
                writeData[1] = 0x4C;
            }
            else
            {
                writeData[1] = 0x53;
            }

            int ret = WriteToPrinter(writeData);

            if (0 == ret)
            {
                _PageMode = enable;

                if (true == _PageMode)
                {
                    _PageData = new byte[0];
                    Array.Clear(_PageData, 0, _PageData.Length);
                }
            }

            return ret;
        }

        /// <summary>
        /// Requires page mode. feedCount 0x0C bytes are appended and the whole collected page is
        /// written, and on success page mode ends. A negative feedCount throws when the array is
        /// allocated.
        /// </summary>
        public int FormFeed(int feedCount)
        {
            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            byte[] writeData = new byte[feedCount];
            int ret;

            for (int i = 0; i < feedCount; i++)
            {
                writeData[i] = 0x0c;
            }

            ret = WriteToPrinterInPageMode(writeData);

            // A successful form feed sends the page and leaves page mode, but _PageData is kept.
            if (0 == ret)
            {
                _PageMode = false;
            }

            return ret;
        }

        /// <summary>
        /// Same as FormFeed, with a single 0x0C. Array.Clear zeroes the buffer but keeps its
        /// length, and the next SelectPageMode(true) replaces the array.
        /// </summary>
        public int PrintDataInPM()
        {
            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            byte writeData = 0x0c;
            int result = WriteToPrinterInPageMode(writeData);

            if (0 == result)
            {
                _PageMode = false;
                Array.Clear(_PageData, 0, _PageData.Length);
            }

            return result;
        }

        /// <summary>
        /// Requires page mode. Each of x, y, width and height must be 0 to 65535 and goes out
        /// little-endian: width 576 becomes 0x40, 0x02 and height 1000 becomes 0xE8, 0x03. Since
        /// page mode is on, the command joins _PageData.
        /// </summary>
        public int SetPrintAreaInPM(int x, int y, int width, int height)
        {
            byte[] writeData = new byte[10];

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            if ((65535 < x) || (0 > x) || (65535 < y) || (0 > y) ||
                (65535 < width) || (0 > width) || (65535 < height) || (0 > height))
            {
                return -108;
            }

            writeData[0] = 0x1b;
            writeData[1] = 0x57;
            writeData[2] = (byte)(x % 256);
            writeData[3] = (byte)(x / 256);
            writeData[4] = (byte)(y % 256);
            writeData[5] = (byte)(y / 256);
            writeData[6] = (byte)(width % 256);
            writeData[7] = (byte)(width / 256);
            writeData[8] = (byte)(height % 256);
            writeData[9] = (byte)(height / 256);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Accepts only 0x30 to 0x33, the characters '0' to '3'; any other value gives -108.
        /// </summary>
        public int SetPrintDirectionInPM(int direction)
        {
            byte[] writeData = { 0x1b, 0x54, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            if (0x30 > direction || 0x33 < direction)
            {
                return -108;
            }

            writeData[2] = (byte)direction;

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Same range check and encoding as AbosolutePosition, plus the page-mode requirement, so
        /// the bytes are appended to _PageData.
        /// </summary>
        public int SetHorizontalPositionInPM(int position)
        {
            byte[] writeData = { 0x1b, 0x24, 0x00, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            if ((65536 < position) || (0 > position))
            {
                return -108;
            }

            writeData[2] = (byte)(position % 256);
            writeData[3] = (byte)(position / 256);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Same as SetHorizontalPositionInPM, but with the other command prefix.
        /// </summary>
        public int SetVerticalPositionInPM(int position)
        {
            byte[] writeData = { 0x1d, 0x24, 0x00, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            if ((65536 < position) || (0 > position))
            {
                return -108;
            }

            writeData[2] = (byte)(position % 256);
            writeData[3] = (byte)(position / 256);

            return WriteToPrinter(writeData);
        }

        /// <summary>
        /// Declared async but awaits nothing, so it runs synchronously and returns an already
        /// completed task holding the int.
        /// </summary>
        public async Task<int> SetRelationVPositionInPageMode(int position)
        {
            byte[] writeData = { 0x1d, 0x5c, 0x00, 0x00 };

            if (_PrinterStatus != 0)
            {
                return -103;
            }

            if (!_PageMode)
            {
                return -107;
            }

            if ((65536 < position) || (0 > position))
            {
                return -108;
            }

            writeData[2] = (byte)(position % 256);
            writeData[3] = (byte)(position / 256);

            return WriteToPrinter(writeData);
        }

        #endregion

        #region "SCR function"

        /// <summary>
        /// Returns a status byte rather than an int code. It gives 1 while an MSR read is pending,
        /// 255 when the reply does not echo the command byte or nothing was read, and otherwise
        /// byte 5 of the reply.
        /// </summary>
        public async Task<byte> ScrPowerDown()
        {
            byte ret = await Task.Factory.StartNew((Func<byte>)(() =>
            {
                String result;
                Byte[] writeData = { 0x1d, 0x49, 0x95, 0x00 };
                Byte[] response = new Byte[48];
                int readByte;

                // Card commands are refused while an MSR read is pending (the 0x08 state).
                if (0x08 == _PrinterStatus)
                {
                    result = String.Format("{0}", -602);
                    return 1;
                }

                // Any status other than 0x08 is simply cleared before the card command.
                _PrinterStatus = 0;

                WriteToPrinter(writeData);

                // The 48-byte reader replaces response only when bytes arrived. Otherwise response
                // stays 48 zero bytes, its byte 2 fails the echo check, and 255 comes back from
                // that check.
                readByte = ReadFromPrinterAsync((readData) =>
                {
                    response = readData;
                }).Result;

                result = String.Format("{0}", response[5]);

                if (writeData[2] != response[2])
                {
                    result = String.Format("{0}", -220);
                    return 255;
                }

                if (readByte == 0)
                {
                    result = String.Format("{0}", response[4]);
                    return 255;
                }

                result = String.Format("{0}", response[5]);

                return response[5];
            }));

            return ret;
        }

        /// <summary>
        /// Defaults are 128 ATR bytes, 1024 APDU bytes and ResponseS 0xFF, and they remain when a
        /// call fails before filling them.
        /// </summary>
        public sealed class SCRData
        {
            internal SCRData()
            {
                ATR = new byte[128];
                ATRLen = 128;
                APDU = new byte[1024];
                APDULen = 1024;
                ResponseS = 0xFF;
            }

            public Byte[] ATR { get; set; }
            public UInt32 ATRLen { get; set; }
            public Byte[] APDU { get; set; }
            public UInt32 APDULen { get; set; }
            public Byte ResponseS { get; set; }
        }

        /// <summary>
        /// The code from cScrPowerUp is dropped, so callers see only the returned object. When a
        /// step fails, that object keeps its defaults or the ATR from the first step.
        /// </summary>
        public async Task<SCRData> ScrPowerUp()
        {
            SCRData scrData = new SCRData();

            int ret = await cScrPowerUp(scrData);

            return scrData;
        }

        /// <summary>
        /// Runs in two steps, with sub-commands 0x01 and 0x02. The first reply must have 0xF0 in
        /// byte 5 (0x1F gives -806, anything else -807), and its bytes from index 6 become the ATR.
        /// The second reply must have 0x80 to 0x82 there (0x1F gives -808, anything else -809); it
        /// replaces the ATR and sets ResponseS from byte 4. A missing first reply fails the echo
        /// check with -220, because response stays all zero.
        /// </summary>
        private async Task<int> cScrPowerUp(SCRData scrData)
        {
            int ret = await Task.Factory.StartNew<Int32>(() =>
            {
                Byte[] writeData = { 0x1d, 0x49, 0x95, 0x01 };
                Byte[] response = new Byte[48];
                int readByte = 0;

                if (0x08 == _PrinterStatus)
                {
                    return -602;
                }

                _PrinterStatus = 0;
                writeData[3] = 0x01;

                WriteToPrinter(writeData);

                readByte = ReadFromPrinterAsync((readData) =>
                {
                    response = readData;
                }).Result;

                if (writeData[2] != response[2])
                {
                    return -220;
                }

                if (readByte == 0)
                {
                    return 0x06;
                }

                switch (response[5])
                {
                    case 0xf0:
                        break;

                    case 0x1f:
                        return -806;

                    default:
                        return -807;
                }

                // The ATR length is the reply length minus 6, or 42 for a full 48-byte reply, so a
                // 20-byte reply yields 14 ATR bytes.
                scrData.ATR = new byte[response.Length < 48 ? response.Length - 6 : 42];
                scrData.ATRLen = Convert.ToUInt32(scrData.ATR.Length);
                Array.Copy(response, 6, scrData.ATR, 0, scrData.ATR.Length);

                writeData[3] = 0x02;

                WriteToPrinter(writeData);

                readByte = ReadFromPrinterAsync((readData) =>
                {
                    response = readData;
                }).Result;

                switch (response[5])
                {
                    case 0x80:
                    case 0x81:
                    case 0x82:
                        break;

                    case 0x1f:
                        return -808;

                    default:
                        return -809;
                }

                scrData.ATR = new byte[response.Length < 48 ? response.Length - 6 : 42];
                scrData.ATRLen = Convert.ToUInt32(scrData.ATR.Length);
                Array.Copy(response, 6, scrData.ATR, 0, scrData.ATR.Length);
                scrData.ResponseS = response[4];

                return 0;
            });

            return ret;
        }

        /// <summary>
        /// Unlike the other card calls, this one is not wrapped in StartNew. The command is the
        /// 4-byte header, the length cast to one byte, then the whole cmdAPDU array, so 5 APDU
        /// bytes make a 10-byte write. It returns null while an MSR read is pending or when byte 5
        /// of the reply is not 0. With no reply, the object comes back with ResponseS 0 and the
        /// default APDU buffer.
        /// </summary>
        public async Task<SCRData> ScrExchangeAPDU(Byte[] cmdAPDU, UInt32 cmdAPDULen)
        {
            SCRData scrData = new SCRData();
            Byte[] writeData = { 0x1d, 0x49, 0x95, 0x10 };
            Byte[] response = new Byte[48];
            int readByte;

            if (0x08 == _PrinterStatus)
            {
                return null;
            }

            _PrinterStatus = 0;

            writeData = Combine(writeData, (Byte)cmdAPDULen);
            writeData = Combine(writeData, cmdAPDU);

            WriteToPrinter(writeData);

            readByte = await ReadFromPrinterAsync((readData) =>
            {
                response = readData;
            });

            scrData.ResponseS = response[4];

            if (readByte == 0)
            {
                return scrData;
            }

            switch (response[5])
            {
                case 0x00:
                    break;
                default:
                    return null;
            }

            // The APDU length follows the same rule as the ATR: the reply length minus 6, at most
            // 42.
            scrData.APDU = new byte[response.Length < 48 ? response.Length - 6 : 42];
            scrData.APDULen = Convert.ToUInt32(scrData.APDU.Length);
            Array.Copy(response, 6, scrData.APDU, 0, scrData.APDU.Length);

            return scrData;
        }

        /// <summary>
        /// mode is cast to one byte. It returns 1 while an MSR read is pending or when nothing was
        /// read, 255 for any byte 5 other than 0 or 1, and otherwise that byte.
        /// </summary>
        public async Task<byte> ScrOperationMode(uint mode)
        {
            byte ret = await Task.Factory.StartNew((Func<byte>)(() =>
            {
                Byte[] writeData = { 0x1d, 0x49, 0x95, 0x20, 0x00 };
                Byte[] response = new Byte[48];
                int readByte;

                if (0x08 == _PrinterStatus)
                {
                    return 0x01;
                }

                _PrinterStatus = 0;

                writeData[4] = (byte)mode;

                WriteToPrinter(writeData);

                readByte = ReadFromPrinterAsync((readData) =>
                {
                    response = readData;
                }).Result;

                if (0 == readByte)
                {
                    return 0x01;
                }

                switch (response[5])
                {
                    case 0x00:
                    case 0x01:
                        break;

                    default:
                        return 255;
                }

                return response[5];
            }));

            return ret;
        }

        /// <summary>
        /// status stays 0 and ResponseS 0xFF until a reply is parsed.
        /// </summary>
        public sealed class SCRStatus
        {
            internal SCRStatus()
            {
                status = 0;
                ResponseS = 0xFF;
            }
            public Byte status { get; set; }
            public Byte ResponseS { get; set; }
        }

        /// <summary>
        /// A pending MSR read returns the default object. Otherwise ResponseS is set from byte 4
        /// even when nothing was read; response is then still 48 zero bytes, so ResponseS becomes
        /// 0. For example, 0x0C in byte 5 passes the nibble check and is returned as status 12.
        /// </summary>
        public async Task<SCRStatus> ScrCheckStatus()
        {
            SCRStatus ret = new SCRStatus();
            byte[] writeData = { 0x1d, 0x49, 0x95, 0x30 };
            Byte[] response = new Byte[48];
            int readByte;

            if (0x08 == _PrinterStatus)
            {
                return ret;
            }

            _PrinterStatus = 0;

            WriteToPrinter(writeData);

            readByte = await ReadFromPrinterAsync((readData) =>
            {
                response = readData;
            });

            ret.ResponseS = response[4];

            if (readByte == 0)
            {
                return ret;
            }

            // Only status values made of the voltage (1 or 2), powered (4) and inserted (8) bits
            // are passed back. Any other value returns null.
            switch (response[5] & 0xF0)
            {
                case 0x00:
                    break;

                default:
                    return null;
            }

            ret.status = response[5];

            return ret;
        }

        /// <summary>
        /// Reads twice, and only the second read decides. If it gets no bytes, 1 is returned; if it
        /// gets any, they replace response before byte 5 is checked.
        /// </summary>
        public async Task<byte> ScrSelectCard(uint card)
        {
            byte ret = await Task.Factory.StartNew((Func<byte>)(() =>
            {
                Byte[] writeData = { 0x1d, 0x49, 0x95, 0x40, 0x00 };
                Byte[] response = new Byte[48];
                Int32 tmp;
                int readByte;

                if (0x08 == _PrinterStatus)
                {
                    return 1;
                }

                _PrinterStatus = 0;

                // The card number is truncated to one byte. A reply naming the card selected, 0x30
                // to 0x32, is returned and anything else gives 255.
                writeData[4] = (byte)card;

                WriteToPrinter(writeData);

                readByte = ReadFromPrinterAsync((readData) =>
                {
                    response = readData;
                }).Result;

                tmp = ReadFromPrinterAsync((readData) =>
                {
                    response = readData;
                }).Result;

                if (0 == tmp)
                {
                    return 0x01;
                }

                switch (response[5])
                {
                    case 0x30:
                    case 0x31:
                    case 0x32:
                        break;

                    default:
                        return 255;
                }

                return response[5];
            }));

            return ret;
        }

        #endregion
    }
}
