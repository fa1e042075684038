/*
 * Builds the app's first page. It creates the shared image manager, prepares the database tables,
 * and then shows either the registration page or the tabbed main page, depending on whether a
 * registration is found. When the network is available, login runs first so its message can be
 * passed to the tabbed page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace BelbeNia
{
    public partial class App : Application
    {
        public string LoginMessage;
        public static NavigationPage NavPage { get; set; }
        public static ImageItemManager ImageManager { get; set; }
        public App()
        {
            InitializeComponent();
            ImageManager = new ImageItemManager(new SoapService());
            try
            {
                DataBaseInit.CreateTables();
                if (DataBaseInit.CheckRegistration())
                {
                    if(DataBaseInit.IsNetworkAvilable())
                    {
                        // When offline, LoginMessage stays null, and the tabbed page is still
                        // built with that null.
                        LoginMessage = DataBaseInit.AppLogin();
                    }
                    int PreferredUse = DataBaseInit.GetPreferredUse();
                    // A result of -1 becomes 0, and any other value is passed through unchanged.
                    if (PreferredUse != -1)
                        MainPage = new NavigationPage(new GarrozoTabbedPage(PreferredUse, LoginMessage));
                    else
                        MainPage = new NavigationPage(new GarrozoTabbedPage(0, LoginMessage));
                    // This runs after MainPage is assigned because it reaches the page through
                    // Application.Current; only the registered path gets this bar colour.
                    Application.Current.MainPage.SetValue(NavigationPage.BarBackgroundColorProperty, Color.FromHex("#262d35"));
                }
                else
                    MainPage = new NavigationPage(new Register());
            }
            // A start-up failure is shown instead of leaving the app without a page.
            catch(Exception ex) { MainPage = new ContentPage { Content = new Label { Text = "Start-up Failed: " + ex.Message } }; }
        }
        protected override void OnStart()
        {
        }
        protected override void OnSleep()
        {
        }
        protected override void OnResume()
        {
        }
    }
}
