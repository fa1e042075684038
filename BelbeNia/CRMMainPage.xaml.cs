/*
 * Shows the CRM landing page with no navigation bar or back button, greets the user by login name
 * whenever the page appears, and pushes a company page onto the main page's navigation stack from
 * the companies button.
 */
using System;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CRMMainPage : ContentPage
    {
        public CRMMainPage()
        {
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }

        void OnContactsButtonClick(object sender, EventArgs e)
        {
        }
        void OnCompaniesButtonClick(object sender, EventArgs e)
        {
            App.Current.MainPage.Navigation.PushAsync(new Company());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, not just once in the constructor, so the greeting is
            // rebuilt each time this page comes back into view.
            UserLabel.Text = "Welcome " + DataBaseInit.GetLoginName();
        }
    }
}
