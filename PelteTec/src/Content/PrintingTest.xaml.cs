/*
 * Drives a connected receipt printer through a shared SDK object to print fixed test output and to
 * report printer state. The output covers line feeds, styled text, linear and two-dimensional
 * barcodes, a sample receipt and an image the user picks. The queries cover a raw command reply,
 * cover, paper and battery. The constructor copies the SDK reference from MainPage once, and each
 * button handler then calls it directly, keeping no state between clicks. Print handlers send
 * their commands in a fixed order and most end with a LineFeed call. The async handlers await the
 * SDK and report results through MessageDialog.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

// 빈 페이지 항목 템플릿에 대한 설명은 https://go.microsoft.com/fwlink/?LinkId=234238에 나와 있습니다.

namespace PelteTec.Content
{
    public sealed partial class PrintingTest : Page
    {

        /// <summary>
        /// Stays null when no printer was connected at construction.
        /// </summary>
        MideTia.CyroviaUniversalSDK _CyroviaUniversalSDK;
        Windows.ApplicationModel.Core.CoreApplicationView view = CoreApplication.GetCurrentView();

        public PrintingTest()
        {
            this.InitializeComponent();

            // The field is assigned only here, so it holds the shared printer instance only if a
            // printer was already connected when the page was built. Every click handler below
            // relies on it, so otherwise the page is disabled.
            if (MainPage._ConnectedPrinter)
            {
                _CyroviaUniversalSDK = MainPage._CyroviaUniversalSDK;
            }
            else
            {
                var pop = new MessageDialog("First connect to the printer.");
                // The dialog task is discarded so the constructor does not wait for it, and the
                // page is disabled at once while the message is still showing.
                _ = pop.ShowAsync();
                IsEnabled = false;
            }
        }

        //Feed
        private void Feed_Click(object sender, RoutedEventArgs e)
        {
            // Moves paper only; no text is sent.
            _CyroviaUniversalSDK.LineFeed(6);
        }

        //TEXT
        private void Text_Click(object sender, RoutedEventArgs e)
        {
            // Character set 16 is chosen before any text. Sample_Click chooses 28 instead, so
            // pressing the two buttons in turn switches the set each time.
            _CyroviaUniversalSDK.SetCharacterSet(16);

            //Test text
            _CyroviaUniversalSDK.PrintText("Left Default\n", 0, 0, 0);
            // Each label names the layout its arguments should give, so the printout can be
            // checked line by line. The first number pairs Left, Center and Right in the labels
            // with 0, 1 and 2.
            _CyroviaUniversalSDK.PrintText("Center, FontB\n", 1, 1, 0);
            _CyroviaUniversalSDK.PrintText("Right, FontC\n", 2, 16, 0);

            // Going by the labels, style values add up: the Bold lines use 2, 3 and 18, which are
            // the Default, FontB and FontC values 0, 1 and 16 plus 2.
            _CyroviaUniversalSDK.PrintText("Center, Bold, Default\n", 1, 2, 0);
            _CyroviaUniversalSDK.PrintText("Center, Bold, FontB\n", 1, 3, 0);
            _CyroviaUniversalSDK.PrintText("Center, Bold, FontC\n", 1, 18, 0);

            _CyroviaUniversalSDK.PrintText("Left, Underline\n", 0, 4, 0);
            _CyroviaUniversalSDK.PrintText("Right, Reverse\n", 2, 8, 0);

            // The last argument adds up the same way: 16 for the width label, 1 for height, and 17
            // = 16 + 1 for both.
            _CyroviaUniversalSDK.PrintText("Left, Default, 0W 0H\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintText("Left, Default, 1W 0H\n", 0, 0, 16);
            _CyroviaUniversalSDK.PrintText("Left, Default, 0W 1H\n", 0, 0, 1);
            _CyroviaUniversalSDK.PrintText("Left, Default, 1W 1H\n", 0, 0, 17);

            // Paper is fed after the last styled line.
            _CyroviaUniversalSDK.LineFeed(5);
        }

        //1D_BARCODE
        private void Barcode_Click(object sender, RoutedEventArgs e)
        {
            // The same twelve bytes feed the UPCA, UPCE, EAN13 and JAN13 blocks. Each block prints
            // its label, then three barcodes that share the symbology value (101 for UPCA, and so
            // on) but differ in the numbers after it. The fourth argument steps through 0, 1 and 2
            // in every block.
            byte[] data = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0x31, 0x32 }; //[123456789012] ASCII.

            _CyroviaUniversalSDK.PrintText("UPCA\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 101, 50, 2, 0, 2);
            _CyroviaUniversalSDK.PrintBarcode(data, 101, 70, 3, 1, 2);
            _CyroviaUniversalSDK.PrintBarcode(data, 101, 30, 2, 2, 2);

            _CyroviaUniversalSDK.PrintText("UPCE\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 102, 50, 2, 0, 2);
            _CyroviaUniversalSDK.PrintBarcode(data, 102, 30, 3, 1, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 102, 70, 2, 2, 0);

            _CyroviaUniversalSDK.PrintText("EAN13\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 104, 50, 2, 0, 1);
            _CyroviaUniversalSDK.PrintBarcode(data, 104, 70, 2, 1, 1);
            _CyroviaUniversalSDK.PrintBarcode(data, 104, 50, 3, 2, 1);

            _CyroviaUniversalSDK.PrintText("JAN13\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 106, 50, 2, 0, 2);
            _CyroviaUniversalSDK.PrintBarcode(data, 106, 70, 4, 1, 2);
            _CyroviaUniversalSDK.PrintBarcode(data, 106, 30, 2, 2, 2);

            // EAN-8 carries eight digits, so the EAN8 and JAN8 blocks use this shorter array
            // instead of the twelve-byte one.
            byte[] data2 = { 0x31, 0x32, 0x33, 0x34, 0x34, 0x35, 0x36, 0x38 }; //[12344568] ASCII.
            _CyroviaUniversalSDK.PrintText("EAN8\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data2, 103, 50, 2, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data2, 103, 70, 2, 1, 0);
            _CyroviaUniversalSDK.PrintBarcode(data2, 103, 60, 3, 2, 0);

            _CyroviaUniversalSDK.PrintText("JAN8\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data2, 105, 50, 2, 0, 2);
            _CyroviaUniversalSDK.PrintBarcode(data2, 105, 50, 4, 1, 2);
            _CyroviaUniversalSDK.PrintBarcode(data2, 105, 50, 3, 2, 2);

            // Holds the same bytes as data and serves the remaining linear symbologies, values 107
            // to 111.
            byte[] data3 = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0x31, 0x32 }; //[123456789012] ASCII.
            _CyroviaUniversalSDK.PrintText("Code 39\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 109, 50, 2, 0, 1);
            _CyroviaUniversalSDK.PrintBarcode(data3, 109, 70, 3, 1, 1);
            _CyroviaUniversalSDK.PrintBarcode(data3, 109, 50, 4, 2, 1);

            _CyroviaUniversalSDK.PrintText("ITF\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 107, 50, 2, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 107, 30, 3, 1, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 107, 70, 4, 2, 0);

            _CyroviaUniversalSDK.PrintText("Codebar\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 108, 50, 2, 0, 2);
            _CyroviaUniversalSDK.PrintBarcode(data3, 108, 40, 3, 1, 2);
            _CyroviaUniversalSDK.PrintBarcode(data3, 108, 70, 2, 2, 2);

            _CyroviaUniversalSDK.PrintText("Code 93\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 110, 50, 2, 0, 1);
            _CyroviaUniversalSDK.PrintBarcode(data3, 110, 60, 2, 1, 1);
            _CyroviaUniversalSDK.PrintBarcode(data3, 110, 70, 2, 2, 1);

            _CyroviaUniversalSDK.PrintText("Code 128\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 111, 50, 2, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 111, 50, 2, 1, 0);
            _CyroviaUniversalSDK.PrintBarcode(data3, 111, 50, 2, 2, 0);

            _CyroviaUniversalSDK.LineFeed(5);
        }

        //2D_BARCODE
        private void Barcode2_Click(object sender, RoutedEventArgs e)
        {
            // All five 2D symbologies encode the same twelve bytes. The third argument is 0 in
            // every call here, while the linear calls pass a nonzero value in that place.
            byte[] data = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0x31, 0x32 }; //[123456789012] ASCII.

            _CyroviaUniversalSDK.PrintText("PDF417\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 200, 0, 2, 0, 0);

            _CyroviaUniversalSDK.PrintText("QRCODE\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 203, 0, 2, 0, 0);

            _CyroviaUniversalSDK.PrintText("QRCODE\n", 0, 0, 0);
            // A second QRCODE label is printed for value 202, after 203 above, so the printout
            // shows both values under the same name.
            _CyroviaUniversalSDK.PrintBarcode(data, 202, 0, 2, 0, 0);

            _CyroviaUniversalSDK.PrintText("DATAMATRIX\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 204, 0, 2, 0, 0);

            _CyroviaUniversalSDK.PrintText("MAXICODE\n", 0, 0, 0);
            _CyroviaUniversalSDK.PrintBarcode(data, 207, 0, 2, 0, 0);
            _CyroviaUniversalSDK.LineFeed(5);
        }

        //Sample
        private void Sample_Click(object sender, RoutedEventArgs e)
        {
            // This handler uses character set 28, unlike the 16 set in Text_Click.
            _CyroviaUniversalSDK.SetCharacterSet(28);
            _CyroviaUniversalSDK.SetInterCharSet(0);


            //Draw Sample
            _CyroviaUniversalSDK.PrintText("Receipt\n", 1, 6, 17);
            // Blank lines use the same centered style and size values as the title.
            _CyroviaUniversalSDK.PrintText("\n\n", 1, 6, 17);

            _CyroviaUniversalSDK.PrintText("------------------------------\n", 1, 0, 0);
            _CyroviaUniversalSDK.PrintText(" Apple      3             $3.0\n", 1, 0, 0);
            _CyroviaUniversalSDK.PrintText(" Cola       1             $1.2\n", 1, 0, 0);
            _CyroviaUniversalSDK.PrintText(" Milk       2             $1.8\n", 1, 0, 0);
            _CyroviaUniversalSDK.PrintText(" Juice      1             $2.0\n", 1, 0, 0);
            _CyroviaUniversalSDK.PrintText("------------------------------\n", 1, 0, 0);
            // The totals are fixed text: 3.0 + 1.2 + 1.8 + 2.0 = 8.0, cash 8.0 and change 0.0.
            // Editing an item line does not change them.
            _CyroviaUniversalSDK.PrintText(" Total                    $8.0\n", 1, 2, 0);
            _CyroviaUniversalSDK.PrintText(" Cash                     $8.0\n", 1, 2, 0);
            _CyroviaUniversalSDK.PrintText("                          $0.0\n", 1, 2, 0);

            // These four strings carry no newline, so they run together on one line in different
            // styles until the newline sent just after them.
            _CyroviaUniversalSDK.PrintText("Test", 1, 2, 0);
            _CyroviaUniversalSDK.PrintText("BBB", 1, 3, 0);
            _CyroviaUniversalSDK.PrintText("CCC", 1, 9, 0);
            _CyroviaUniversalSDK.PrintText("DDD", 1, 6, 0);
            _CyroviaUniversalSDK.PrintText("\n", 1, 6, 0);
            // The same string is printed with style values 0, 1 and 16, which Text_Click labels
            // Default, FontB and FontC.
            _CyroviaUniversalSDK.PrintText("ABCDEFabcdef\n", 1, 0, 0);
            _CyroviaUniversalSDK.PrintText("ABCDEFabcdef\n", 1, 1, 0);
            _CyroviaUniversalSDK.PrintText("ABCDEFabcdef\n", 1, 16, 0);

            _CyroviaUniversalSDK.LineFeed(5);
        }

        //DirectIO
        private async void Direct_Click(object sender, RoutedEventArgs e)
        {
            byte[] writeData = { 0x1D, 0x49, 0x43 }; //Read Printer Maker.

            // When the reply is null, nothing is shown.
            byte[] result = await _CyroviaUniversalSDK.DirectIOAsync(writeData, 20);

            if (result != null)
            {
                // The first and last byte of the reply are dropped and the rest is decoded as
                // UTF-8, so the reply must hold at least two bytes. For a 10-byte reply, bytes 1
                // to 8 are shown.
                var dialog1 = new MessageDialog(System.Text.Encoding.UTF8.GetString(result, 1, result.Length - 2));
                _ = dialog1.ShowAsync();
            }

        }

        //Status
        private async void Status_Click(object sender, RoutedEventArgs e)
        {
            // The status is a bit mask, and each bit is checked on its own so both can be set at
            // once. Value 2 marks the cover open and value 1 marks the paper empty; for example, 3
            // gives "Cover : Open  Paper : Empty".
            int val = await _CyroviaUniversalSDK.CheckPrinterStatusAsync();

            String str;

            if ((val & 2) != 0)
            {
                str = "Cover : Open";
            }
            else
            {
                str = "Cover : Close";
            }

            if ((val & 1) != 0)
            {
                str = str + "  Paper : Empty";
            }
            else
            {
                str = str + "  Paper : OK";
            }

            var pop = new MessageDialog(str);
            // Only one dialog can be open at a time, so the battery check waits until the status
            // dialog is closed.
            await pop.ShowAsync();

            val = await _CyroviaUniversalSDK.CheckPowerAsync();
            // Values 0 to 3 map to battery levels from full to low. Any other value shows the
            // failure message.
            switch (val)
            {
                case 0:
                    str = "Battery : Full. 75~100%";
                    break;
                case 1:
                    str = "Battery : High. 50~75%";
                    break;
                case 2:
                    str = "Battery : Middle. 10~50%";
                    break;
                case 3:
                    str = "Battery : Low. under 10%";
                    break;
                default:
                    str = "Failed to check battery.";
                    break;
            }

            var pop1 = new MessageDialog(str);
            // This is the last dialog, so its task is discarded rather than awaited.
            _ = pop1.ShowAsync();
        }

        //Image Print Button
        private async void Image_Click(object sender, RoutedEventArgs e)
        {
            // The picker offers only bitmap, JPEG and GIF files and starts in the Pictures
            // library.
            FileOpenPicker openPicker = new FileOpenPicker();
            openPicker.ViewMode = PickerViewMode.Thumbnail;
            openPicker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            openPicker.FileTypeFilter.Add(".bmp");
            openPicker.FileTypeFilter.Add(".jpeg");
            openPicker.FileTypeFilter.Add(".jpg");
            openPicker.FileTypeFilter.Add(".gif");

            // Returns null when the user cancels, which leads to the "Failed to open the image."
            // message.
            StorageFile imageFile = await openPicker.PickSingleFileAsync();

            if (imageFile != null)
            {
                try
                {
                    // The SDK receives the file path, not a stream, and a nonzero return means
                    // printing failed. Errors thrown during printing reach the catch below and
                    // show their message instead.
                    int result = await _CyroviaUniversalSDK.PrintImage(imageFile.Path, 300, 1, 50);

                    if (result != 0)
                    {
                        var pop = new MessageDialog("Failed to print image.");
                        _ = pop.ShowAsync();
                    }
                }
                catch (Exception exp)
                {
                    var pop = new MessageDialog(exp.Message);
                    _ = pop.ShowAsync();
                }
            }
            else
            {
                var pop = new MessageDialog("Failed to open the image.");
                _ = pop.ShowAsync();
            }
        }


    }
}
