/*
 * Lists the locally stored stock take lines, reloading them whenever the page appears and after a
 * line is deleted. The scan button opens a barcode scanner page, stops it on the first result,
 * closes it and shows the barcode format and text. Deleting asks for confirmation first.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StockTake : ContentPage
    {
        public StockTake()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reloading on every appearance keeps the list current after returning from other
            // pages, such as the scanner.
            lvStockTakeLines.ItemsSource = DataBaseInit.GetStockTake_Local();
        }

        private async void OnScanButtonClick(Object sender, EventArgs e)
        {
            var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage();
            await Navigation.PushAsync(scanPage);
            scanPage.OnScanResult += (result) => {
                // Turning scanning off first keeps further frames from raising more results before
                // the page is popped.
                scanPage.IsScanning = false;
                String type = result.BarcodeFormat.ToString();

                Device.BeginInvokeOnMainThread(() => {
                    Navigation.PopAsync();
                    DisplayAlert("The Barcode type is : " + type, "The text is : " + result.Text, "OK");
                });
            };
        }

        protected async void OnDeleteItem(object sender, EventArgs e)
        {
            // The line ID is carried as the CommandParameter of the tapped image's first gesture
            // recognizer.
            TapGestureRecognizer delButton = (TapGestureRecognizer)((Image)sender).GestureRecognizers[0];
            string LineID = delButton.CommandParameter.ToString();

            if (await this.DisplayAlert("", "Remove this Item?", "Yes", "No"))
            {
                var status = DataBaseInit.DeleteStockTakeLine_Local(LineID);
                // The list is reloaded and a message shown only when the delete reports success;
                // otherwise nothing changes.
                if (status == true)
                {
                    this.lvStockTakeLines.ItemsSource = DataBaseInit.GetStockTake_Local();
                    await this.DisplayAlert("", "Item removed from stock take", "OK");
                }
            }
        }
    }
}
