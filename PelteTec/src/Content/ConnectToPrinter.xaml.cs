/*
 * Lets the user pick a paired printer from a list and open or close a connection to it through the
 * shared SDK instance taken from MainPage. A search fills the static pairedPrinter collection from
 * the SDK and copies each entry into the PairedList control as a PrinterInfo. Because the
 * collection is static, a newly built page refills its list from the last search. Selecting an
 * entry writes a trimmed host name into PortName, and the connect handler passes that text to the
 * SDK. Connect and disconnect set MainPage._ConnectedPrinter, which the MSR and PageMode pages
 * read when they are built.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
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
    public sealed partial class ConnectToPrinter : Page
    {
        //---for convenience in using these variables in the Page
        private CyroviaUniversalSDK _CyroviaUniversalSDK;
        /// <summary>
        /// Static so the last search result outlives this page; it is null until the first search,
        /// and null again if the SDK returns no list.
        /// </summary>
        private static ObservableCollection<CyroviaUniversalSDK.PairedPrinterInfo> pairedPrinter;        // found paired printer class list

        public ConnectToPrinter()
        {
            this.InitializeComponent();
            _CyroviaUniversalSDK = MainPage._CyroviaUniversalSDK;

            // Rebuilds the on-screen list from the previous search, because the PairedList control
            // is created empty with each new page.
            if ((null != pairedPrinter) && (0 != pairedPrinter.Count))
            {
                foreach (CyroviaUniversalSDK.PairedPrinterInfo p in pairedPrinter)
                {
                    PairedList.Items.Add(new PrinterInfo()
                    {
                        DisplayName = p.DisplayName,
                        HostName = p.HostName,
                    });
                }
            }
        }

        // Connect printer
        private async void PortOpen_Click(object sender, RoutedEventArgs e)
        {
            // The SDK reports success as 0 and any other value is treated as failure. The dialogs
            // are not awaited, so the handler finishes while they are still showing.
            int _iRetVal = await _CyroviaUniversalSDK.ConnectToPrinterAsync(PortName.Text);
            if (0 != _iRetVal)
            {
                MessageDialog dialog = new MessageDialog("Failed to connect printer.");
                _ = dialog.ShowAsync();
            }
            else
            {
                MessageDialog dialog = new MessageDialog("Success to connect printer");
                _ = dialog.ShowAsync();
                // Only a successful connect sets the shared flag; a failed attempt leaves it as it
                // was.
                MainPage._ConnectedPrinter = true;
            }
        }

        // Disconnect Port 
        private void PortClose_Click(object sender, RoutedEventArgs e)
        {
            _CyroviaUniversalSDK.ClosePrinter();
            // Clearing the flag makes MSR and PageMode pages built afterwards disable themselves.
            MainPage._ConnectedPrinter = false;
        }

        // Select Paired Printer Name
        private void SelectPairedPrinter(object sender, SelectionChangedEventArgs e)
        {
            if(null == PairedList.SelectedItem)
            {
                return;
            }
            try
            {
                PrinterInfo _SelectedPrinter = PairedList.SelectedItem as PrinterInfo;
                // Drops the first and last character of the host name, so "xABCx" becomes "ABC". A
                // null host name, or one shorter than two characters, throws, and the catch shows
                // that message instead.
                PortName.Text = _SelectedPrinter.HostName.Substring(1, _SelectedPrinter.HostName.Length - 2);
            }
            catch (Exception exception)
            {
                var alert = new MessageDialog(exception.Message);
                _ = alert.ShowAsync();
            }
        }

        // Search printer for received bluetooth signal of device within range
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clears the control first, so a new search never adds to the old entries.
            PairedList.Items.Clear();

            if ((null != pairedPrinter) && (0 != pairedPrinter.Count))
            {
                // Empties the old collection before the field is pointed at the new one returned
                // by the SDK.
                pairedPrinter.Clear();
            }

            pairedPrinter = await _CyroviaUniversalSDK.GetPairedPrinterList();

            // A null result leaves the list empty.
            if (null != pairedPrinter)
            {
                foreach (CyroviaUniversalSDK.PairedPrinterInfo p in pairedPrinter)
                {
                    PairedList.Items.Add(new PrinterInfo()
                    {
                        DisplayName = p.DisplayName,
                        HostName = p.HostName,
                    });
                }
            }
        }

        /// <summary>
        /// Item type for PairedList that copies only the two fields the page shows and reads back.
        /// </summary>
        private sealed class PrinterInfo
        {
 	        public string DisplayName
            {
                get;
                set;
            }

            public string HostName
            {
                get;
                set;
            }
        }

    }
}
