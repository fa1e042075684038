/*
 * Hosts the app's tabbed main screen. The constructor styles the Android tab bar and opens the tab
 * picked by index. OnAppearing reports a stored login failure and can end the process.
 * OnCurrentPageChanged guards the Companies and Stock tabs: when one is unavailable, it shows an
 * alert and then pushes a new instance opened on tab 0. State is shared with other code through
 * static members of DataBaseInit and Company.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GarrozoTabbedPage : Xamarin.Forms.TabbedPage
    {
        int PrefUse;
        string Message;

        public GarrozoTabbedPage(int PreferredUse, string LoginMessage = "")
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            // XAML bindings on this page resolve against the page's own members.
            BindingContext = this;
            Message = LoginMessage;
            PrefUse = PreferredUse;

            // The toolbar placement and bar colours are Android-specific settings, so other
            // platforms skip them.
            if (Device.RuntimePlatform == "Android")
            {
                On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
                On<Android>().SetBarItemColor(Color.White);
                On<Android>().SetBarSelectedItemColor(Color.FromHex("#70cbd1"));
            }

            // PreferredUse indexes Children directly, so a value outside the tab count throws
            // here.
            CurrentPage = Children[PrefUse];
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            if (!string.IsNullOrEmpty(Message))
            {
                // Raises the shared DataBaseInit flag before the login failure alert appears.
                DataBaseInit.stopExecution = true;
                await Task.Delay(500);
                // The alert has only a cancel button, so closing it returns false and the process
                // is killed.
                if (!await DisplayAlert("", "Login Failed: " + Message, null, "Close App"))
                {
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    DataBaseInit.stopExecution = false;
                }
            }
        }

        void OnSettingClick(object sender, EventArgs e)
        {
            var nav = new NavigationPage(new Setting());
            nav.SetValue(BarBackgroundColorProperty, Color.FromHex("#262d35"));
            nav.SetValue(TitleProperty, "Settings");
            Navigation.PushAsync(nav);
        }

        protected async override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            if(CurrentPage.Title == "Companies")
            {
                if (DataBaseInit.GetDBVersion() < 6.201909E+06)
                {
                    // With only a cancel button the alert returns false, so the return is skipped
                    // and the new page below is pushed.
                    if (await DisplayAlert("", "Company & Contact Lookup - Coming Soon!", null, "OK"))
                    {
                        return;
                    }
                    // Pushes a new tabbed page opened on tab 0 onto the application's main
                    // navigation stack.
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new GarrozoTabbedPage(0));

                    // Sets the static Company flag after that push.
                    Company.DelayLoading = true;
                }

            }

            if (CurrentPage.Title == "Stock")
            {
                if (DataBaseInit.IsNetworkAvilable())
                {
                    // The Stock tab stays usable only when the device has a network connection and
                    // the pod_StockTakeLoad procedure exists.
                    if (!DataBaseInit.pda.ProcExists("pod_StockTakeLoad"))
                    {
                        if (await DisplayAlert("", "Stock Taking is not enabled", null, "OK"))
                        {
                            return;
                        }
                        await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new GarrozoTabbedPage(0));
                    }
                }
                else
                {
                    if (await DisplayAlert("", "An active network connection is required to access this tab", null, "OK"))
                    {
                        return;
                    }
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new GarrozoTabbedPage(0));
                }
                
            }
        }
    }
}
