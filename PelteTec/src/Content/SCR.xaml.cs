#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace PelteTec.Content
{
    public sealed partial class SCR : global::Windows.UI.Xaml.Controls.Page, global::Windows.UI.Xaml.Markup.IComponentConnector, global::Windows.UI.Xaml.Markup.IComponentConnector2
    {
        private MideTia.CyroviaUniversalSDK _CyroviaUniversalSDK;
        /// <summary>
        /// The handlers below use _CyroviaUniversalSDK, which is set only when MainPage reports a
        /// connected printer.
        /// </summary>
        public SCR()
        {
            this.InitializeComponent();
            if (MainPage._ConnectedPrinter)
            {
                _CyroviaUniversalSDK = MainPage._CyroviaUniversalSDK;
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("First connect to the printer.");
                // A constructor cannot await, so the dialog is started and left to close on its
                // own.
                _ = msgDlg.ShowAsync();
                // Disabling the page keeps its buttons from being clicked, so the handlers never
                // run with the SDK field unset.
                IsEnabled = false;
            }
        }

        private async void SCRPowerUP_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            var Result = await _CyroviaUniversalSDK.ScrPowerUp();
            // ResponseS 0 counts as success, and any other value is reported as a failure.
            if (Result.ResponseS == 0)
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Success SCR Power UP.");
                _ = msgDlg.ShowAsync();
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("ScrPowerUp fail.");
                _ = msgDlg.ShowAsync();
            }
        }
        private async void SCRPowerDown_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            byte Result = 0xff;
            Result = await _CyroviaUniversalSDK.ScrPowerDown();

            // This call returns the status byte itself, and only 0x00 counts as success.
            if (Result == 0x00)
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Success SCR Power Down.");
                _ = msgDlg.ShowAsync();
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("ScrPowerDown fail.");
                _ = msgDlg.ShowAsync();
            }

        }
        private async void SCRStatus_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            MideTia.CyroviaUniversalSDK.SCRStatus Result = await _CyroviaUniversalSDK.ScrCheckStatus();

            if (Result.ResponseS == 0)
            {

                string status;

                // The low two bits give the supply: 1 is 5V, 2 is 3V, and 0 or 3 both show as
                // 1.8V. Bit 2 means powered and bit 3 means inserted, so 0x0D reads as 5V,
                // powered, inserted.
                if ((Result.status & 3) == 1)status = "Power : 5V,"; 
                else if ((Result.status & 3) == 2) status = "Power : 3V,";
                else status = "Power : 1.8V,";

                if ((Result.status & 4) != 0) status += " Card powered,"; 
                else status += " Card not powered,";

                if ((Result.status & 8) != 0) status += " Card inserted."; 
                else status += " Card not inserted.";

                var msgDlg = new global::Windows.UI.Popups.MessageDialog(status);
                _ = msgDlg.ShowAsync();
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("ScrCheckStatus fail.");
                _ = msgDlg.ShowAsync();
            }
        }
        private async void SmartCard_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            byte Result = 0xff;
            // Selection counts as done only when the call returns the same slot code it was sent:
            // 0x30 here, and 0x31 and 0x32 for the SAM slots.
            Result = await _CyroviaUniversalSDK.ScrSelectCard(0x30);
            if (0x30 != Result)
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Failed to select smart card.");
                _ = msgDlg.ShowAsync();
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Success to select smart card.");
                _ = msgDlg.ShowAsync();
            }
        }


        private async void SAM1_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            byte Result = 0xff;
            Result = await _CyroviaUniversalSDK.ScrSelectCard(0x31);
            if (0x31 != Result)
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Failed to select smart card.");
                _ = msgDlg.ShowAsync();
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Success to select smart card.");
                _ = msgDlg.ShowAsync();
            }
        }

        private async void SAM2_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            byte Result = 0xff;
            Result = await _CyroviaUniversalSDK.ScrSelectCard(0x32);
            if (0x32 != Result)
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Failed to select smart card.");
                _ = msgDlg.ShowAsync();
            }
            else
            {
                var msgDlg = new global::Windows.UI.Popups.MessageDialog("Success to select smart card.");
                _ = msgDlg.ShowAsync();
            }
        }

    }
}
