/*
 * Lists the items of one manifest line and lets the user mark an item for deletion. The list
 * reloads from the local database each time the page appears, and again after a confirmed
 * deletion, so it shows the stored flag.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using System.Dynamic;
using Xamarin.Essentials;
using Telerik.XamarinForms.DataControls.ListView;


namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemLineDetail : ContentPage
    {
        private Double _LineID;

        public ItemLineDetail(Double LineID)
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
            this._LineID = LineID;
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Load_Item_Detail_Page();
        }

        

        private void Load_Item_Detail_Page()
        {
            // Replaces the whole item source, so each appearance shows current local data.
            lvItems.ItemsSource = DataBaseInit.GetManifestLine_Local(_LineID);

            activityIndicator.IsVisible = false;
        }

        protected async void OnDeleteItem(object sender, EventArgs e)
        {
            // Relies on the tapped image's first gesture recognizer being the tap recognizer whose
            // command parameter holds the item's id.
            TapGestureRecognizer delButton = ((Image)sender).GestureRecognizers[0] as TapGestureRecognizer;

            String NoteLineID = delButton.CommandParameter.ToString();

            bool answer = await DisplayAlert("", "Remove this Item?", "Yes", "No");

            if (answer)
            {
                // Reloads and confirms only when the update reports success; otherwise nothing
                // changes on screen.
                if(DataBaseInit.UpdateManifestItem_Local(NoteLineID, "Y"))
                {
                    lvItems.ItemsSource = DataBaseInit.GetManifestLine_Local(_LineID);

                    await DisplayAlert("", "Item has been marked for deletion", "OK");
                }
            }


        }

    }
}
