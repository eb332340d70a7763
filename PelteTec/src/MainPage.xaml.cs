using System;
using Windows.UI.Xaml.Controls;
using MideTia;
using PelteTec.Content;

namespace PelteTec
{
    /// <summary>
    /// Holds the one SDK instance that every page shares, and a list of the pages. Each visit
    /// navigates the frame beside the list to a new instance of the page.
    /// </summary>
    public sealed partial class MainPage : Page
    {
        public static CyroviaUniversalSDK _CyroviaUniversalSDK = new CyroviaUniversalSDK();
        public static bool _ConnectedPrinter = false;

        private static readonly Type[] Pages =
        {
            typeof(ConnectToPrinter),
            typeof(PrintingTest),
            typeof(PageMode),
            typeof(MSR),
            typeof(SCR),
        };

        public MainPage()
        {
            this.InitializeComponent();
        }

        private void Menu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (0 <= Menu.SelectedIndex)
            {
                ContentFrame.Navigate(Pages[Menu.SelectedIndex]);
            }
        }
    }
}
