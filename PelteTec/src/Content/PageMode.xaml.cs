/*
 * Sends page-mode and label-mode commands to the printer through the shared SDK, which the page
 * takes from MainPage only when MainPage._ConnectedPrinter is set. Most handlers make a single SDK
 * call. The sample handler builds one page in a fixed order. It initializes the printer, enters
 * page mode and sets a square print area and a print direction. It then places a barcode and
 * several text items, each at an explicit vertical and horizontal position, and finally calls
 * PrintDataInPM and feeds two lines.
 */
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using MideTia;

namespace PelteTec.Content
{
    public sealed partial class PageMode : Page
    {
        //---for convenience in using these variables in the Page
        private CyroviaUniversalSDK _CyroviaUniversalSDK;

        public PageMode()
        {
            this.InitializeComponent();
            // Same rule as the MSR page: without a connection the field stays null and the page
            // is disabled, so no button handler runs.
            if (MainPage._ConnectedPrinter)
            {
                _CyroviaUniversalSDK = MainPage._CyroviaUniversalSDK;
            }
            else
            {
                MessageDialog dialog = new MessageDialog("First connect to the printer.");
                _ = dialog.ShowAsync();
                IsEnabled = false;
            }
        }

        // Set page mode
        private void PageMode_Click(object sender, RoutedEventArgs e)
        {
            // Only switches the mode; nothing is printed here.
            _CyroviaUniversalSDK.SelectPageMode(true);      
        }

        // Sample print page mode 
        private void PageSample_Click(object sender, RoutedEventArgs e)
        {
            // The printer is initialized and put in page mode before the area, direction and
            // position calls that follow.
            _CyroviaUniversalSDK.InitializePrinter();
            _CyroviaUniversalSDK.SelectPageMode(true);

            // Set print area size : (origin X, origin Y, width, height)
            _CyroviaUniversalSDK.SetPrintAreaInPM(0, 0, 416, 416);

            // Set direction to print
            _CyroviaUniversalSDK.SetPrintDirectionInPM(51);

            // The same digits are used for the barcode and for the readable text placed under it.
            string Barcode = "1234567890123";

            // Print Barcode
            _CyroviaUniversalSDK.SetVerticalPositionInPM(70);
            // Each item below is placed by setting the vertical position and then the horizontal
            // position just before its print call, so each print uses the position set right above
            // it.
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(5);
            _CyroviaUniversalSDK.PrintBarcode(Barcode, 110, 50, 2, 0, 0);

            // Print BarcodeData 
            _CyroviaUniversalSDK.SetVerticalPositionInPM(155);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(80);
            // Vertical 155 puts this text below the barcode, which is placed at vertical 70.
            _CyroviaUniversalSDK.PrintText(Barcode, 1, 0, 0);

            // Print Name
            _CyroviaUniversalSDK.SetVerticalPositionInPM(200);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(0);
            // The rows at vertical 200 and 250 form a two-column grid. Labels sit at horizontal 0
            // and 180 and values at 90 and 260, all inside the 416-wide area.
            _CyroviaUniversalSDK.PrintText("Name :", 1, 32, 0);

            _CyroviaUniversalSDK.SetVerticalPositionInPM(200);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(90);
            _CyroviaUniversalSDK.PrintText(" Frank  ", 0, 6, 0);

            // Print Sex 
            _CyroviaUniversalSDK.SetVerticalPositionInPM(200);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(180);
            _CyroviaUniversalSDK.PrintText("Sex  :", 1, 0, 0);

            _CyroviaUniversalSDK.SetVerticalPositionInPM(200);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(260);
            _CyroviaUniversalSDK.PrintText("  male   ", 0, 6, 0);

            // Print Age 
            _CyroviaUniversalSDK.SetVerticalPositionInPM(250);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(0);
            _CyroviaUniversalSDK.PrintText("Age  :", 1, 0, 0);

            _CyroviaUniversalSDK.SetVerticalPositionInPM(250);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(90);
            _CyroviaUniversalSDK.PrintText("  30  ", 1, 6, 0);

            // Print City 
            _CyroviaUniversalSDK.SetVerticalPositionInPM(250);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(180);
            _CyroviaUniversalSDK.PrintText("City :", 1, 0, 0);

            _CyroviaUniversalSDK.SetVerticalPositionInPM(250);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(260);
            _CyroviaUniversalSDK.PrintText("  Seoul  ", 1, 6, 0);

            // The last line sits at vertical 360, still inside the 416-high area set above.
            _CyroviaUniversalSDK.SetVerticalPositionInPM(360);
            _CyroviaUniversalSDK.SetHorizontalPositionInPM(60);
            _CyroviaUniversalSDK.PrintText("abcdefgHIJK-123", 1, 0, 0);
            
            //line feed
            _CyroviaUniversalSDK.PrintDataInPM();
            // Runs only after PrintDataInPM has been called for all the placed items, then feeds
            // two lines.
            _CyroviaUniversalSDK.LineFeed(2);
        }

        // Set label mode
        private void LabelMode_Click(object sender, RoutedEventArgs e)
        {
            // Only switches to label mode; like PageMode_Click, it prints nothing.
            _CyroviaUniversalSDK.SelectLabelMode(true);
        }

        // set auto calibration
        private void Calibration_Click(object sender, RoutedEventArgs e)
        {
            // The handler makes one SDK call and shows no result to the user.
            _CyroviaUniversalSDK.AutoCalibration();
        }
    }
}
