/*
 * Shows a side menu whose list selections build a new page of the chosen item's type and place it,
 * inside a colored navigation bar, in the detail pane. After each selection it closes the menu and
 * clears the list selection.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GarrozoMasterDetailPage : MasterDetailPage
    {
        public GarrozoMasterDetailPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            IsPresented = false;
            listView.SelectedItem = null;

                // On UWP and Android, the menu stays beside the detail pane in portrait.
                if (Device.RuntimePlatform == "UWP"||Device.RuntimePlatform == "Android")
                {
                    MasterBehavior = MasterBehavior.SplitOnPortrait;
                }

        }
       

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MasterPageItem;

            // Clearing SelectedItem raises this handler again with a null item, and this check
            // skips that call.
            if(e.SelectedItem is MasterPageItem)
            {
                // Activator needs TargetType to have a public parameterless constructor.
                Detail = new NavigationPage((Page)Activator.CreateInstance(item.TargetType))
                {
                    BarBackgroundColor = Color.FromHex("#70cbd1"),
                    BarTextColor = Color.White
                };
                
                listView.SelectedItem = null;
                IsPresented = false;
            }




        }
    }
}
