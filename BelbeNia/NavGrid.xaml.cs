/*
 * A page whose click handlers push a new page onto the navigation stack of the application's
 * current main page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavGrid : ContentPage
    {
        public NavGrid()
        {
            InitializeComponent();
        }

        private void OnHomeClick(object sender, EventArgs e)
        {
            // PushAsync is not awaited, so the handler returns before navigation finishes, and
            // each click pushes a new instance.
            Application.Current.MainPage.Navigation.PushAsync(new GarrozoTabbedPage(0));
        }
        private void OnManClick(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PushAsync(new MainPage());
        }
        private void OnCRMClick(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PushAsync(new CRMMainPage());
        }

    }
}
