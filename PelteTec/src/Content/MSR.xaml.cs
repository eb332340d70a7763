/*
 * Reads the three tracks of a magnetic stripe through the shared SDK and shows each one as text.
 * The page takes the SDK reference from MainPage only when MainPage._ConnectedPrinter is set.
 * Start clears the three text boxes, waits for the reader to report ready, and then reads all
 * tracks in one call into fixed buffers. Cancel stops the read and clears the boxes again.
 */
using System;
using System.Text;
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
    public sealed partial class MSR : Page
    {
        //---for convenience in using these variables in the Page
        private CyroviaUniversalSDK _CyroviaUniversalSDK;

        public MSR()
        {
            this.InitializeComponent();
            // The SDK reference is only taken when a connection has been made. Until then the
            // page is disabled, so none of the buttons below can reach the missing reference.
            if(MainPage._ConnectedPrinter)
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

        // Start Magnetic Stripe Reader
        private async void MSRStart_Click(object sender, RoutedEventArgs e)
        {

		    // Cleared before the read, so an early return or an error leaves no text from a
		    // previous card.
		    MSR1Text.Text = "";
		    MSR2Text.Text = "";
		    MSR3Text.Text = "";

            try
            {
                // Any non-zero result ends the handler silently, with the boxes already empty.
                int iRetVal = await _CyroviaUniversalSDK.MSRReadReadyAsync();
                if (0 != iRetVal)
                {
                    return;
                }

                // Each track gets its own 120-byte buffer, passed by ref so the SDK can fill or
                // replace it.
                byte[] Track1 = new byte[120];
                byte[] Track2 = new byte[120];
                byte[] Track3 = new byte[120];

                // Get magnetic stripe data using Synchronous Data Processing 
                iRetVal = _CyroviaUniversalSDK.MSRReadTrack(ref Track1, ref Track2, ref Track3);
                // -603 is the only code handled here, and it is shown as empty data. Any other
                // return value falls through, and the buffers are displayed as they are.
                if( -603 == iRetVal)
                {
                    MessageDialog dialog = new MessageDialog("MSR DATA EMPTY");
                    _ = dialog.ShowAsync();
                    return;
                }

                // The whole buffer length is decoded rather than a count from the SDK, so whatever
                // is left in unused bytes becomes part of the text. The format call returns the
                // decoded string unchanged.
                string _strTrack1 = string.Format("{0}", Encoding.UTF8.GetString(Track1, 0, Track1.Length));
                string _strTrack2 = string.Format("{0}", Encoding.UTF8.GetString(Track2, 0, Track2.Length));
                string _strTrack3 = string.Format("{0}", Encoding.UTF8.GetString(Track3, 0, Track3.Length));
                MSR1Text.Text = _strTrack1;
                MSR2Text.Text = _strTrack2;
                MSR3Text.Text = _strTrack3;

            }
            catch(Exception exception)
            {
                var alert = new MessageDialog(exception.Message);
                _ = alert.ShowAsync();
            }
        }

        // Finish Magnetic Stripe Reader
        private void MSRCancel_Click(object sender, RoutedEventArgs e)
        {
            // Stops the pending read, then clears the boxes the same way Start does.
            _CyroviaUniversalSDK.MSRReadCancel();
            MSR1Text.Text = "";
            MSR2Text.Text = "";
            MSR3Text.Text = "";
        }
    }
}
