/*
 * Shows the local manifest's despatch lines and lets the driver call, email, get directions, open
 * a line's detail page, or complete the manifest. The page is built in code, and the list is
 * refilled from DataBaseInit on each appearance. Completing runs a fixed order: state check, line
 * sync, confirmation for incomplete lines, external update, then local deletion.
 */
using System;
using Plugin.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManifestList : ContentPage
    {
        /// <summary>
        /// Holds the list view of the most recently constructed page; it stays null until a page is
        /// built.
        /// </summary>
        public static ListView ManList;

        /// <summary>
        /// These controls are created in InitializeComponent rather than by XAML, so they are null
        /// before it runs.
        /// </summary>
        private StackLayout activityIndicator;
        private ActivityIndicator Loading;
        private ListView lvManifestLines;
        private Button btnCompleteManifest;

        public ManifestList()
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, true);
            NavigationPage.SetHasNavigationBar(this, true);
            BindingContext = this;
            // Must follow InitializeComponent, which is where lvManifestLines is created.
            ManList = lvManifestLines;          
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including the return from a pushed LineDetail page, so the
            // list shows the current local data.
            LoadManifestList();
        }

        void LoadManifestList()
        {
            lvManifestLines.ItemsSource = DataBaseInit.GetManifest_Local();
            Loading.IsEnabled = false;
            Loading.IsRunning = false;
            // The indicator is stopped right after the items are assigned, because the load above
            // is synchronous.
            activityIndicator.IsVisible = false;
        }

        public void OnPhoneClicked(object sender, System.EventArgs e)
        {
            string phonenumber = ((Button)sender).CommandParameter.ToString();
            // Only an exact empty string triggers the alert. If the device cannot dial, the tap
            // does nothing.
            if (phonenumber == "")
            {
                DisplayAlert("", "No contact number available for this contact", "OK");
                return;
            }
            var phoneTask = CrossMessaging.Current.PhoneDialer;
            if (phoneTask.CanMakePhoneCall)
                phoneTask.MakePhoneCall(phonenumber);
        }

        public void OnEmailClicked(object sender, System.EventArgs e)
        {
            string email = ((Button)sender).CommandParameter.ToString();
            if (email == "")
            {
                DisplayAlert("", "No email address available for this contact", "OK");
                return;
            }
            var emailTask = CrossMessaging.Current.EmailMessenger;
            if (emailTask.CanSendEmail)
                emailTask.SendEmail(email);
        }

        //----To to deal with the Page Itemtaped event.

        async void OnListViewItemSelected(object sender, System.EventArgs e)
        {
            (sender as ListView).SelectedItem = null;
            // Clearing SelectedItem above raises this handler again with a null item, and this
            // check makes that call do nothing. Clearing the selection also lets the same row be
            // tapped again.
            var arg = (SelectedItemChangedEventArgs)e;
            if (arg.SelectedItem != null)
            {
                var pageData = arg.SelectedItem as DataBaseInit.Manifest;
                
                // The hold flag is a string compared exactly with "True", so a value such as
                // "true" opens the detail page without a prompt.
                if (DataBaseInit.GetDespatchInfo(pageData._id).OnHoldStatus == "True")
                {
                    var result = await DisplayAlert("", "The customer is currently on hold. Continue?", "Yes", "No");
                    if (result)
                        await Navigation.PushAsync(new LineDetail(pageData._id));
                }
                else
                    await Navigation.PushAsync(new LineDetail(pageData._id));
            }
        }

        protected async void OnCompleteManifestBTNClick(object sender, EventArgs args)
        {
            // The warning does not stop the steps below.
            if (!DataBaseInit.IsNetworkAvilable())
            {
                {
                    await DisplayAlert("", "Network unavailable - the manifest will not be synchronised with the Garrozo database", "OK");
                }
            }

            // This check comes before IsBusy is set, so returning here leaves it untouched.
            if (!DataBaseInit.IsManifestActive())
            {
                await DisplayAlert("", "Manifest is in an incorrect state and has been removed from this device", "Ok");
                await Navigation.PopToRootAsync();
                return;
            }

            // IsBusy is set from here and reset on every path below.
            DataBaseInit.IsBusy = true;

            // A failed sync ends the process before the driver is asked anything or any data is
            // deleted.
            if (!DataBaseInit.SyncManifest())
            {
                await DisplayAlert("", "Error Occured while updating the completed despatch lines - process abandoned ", "OK");
                DataBaseInit.IsBusy = false;
                return;
            }

            if (!DataBaseInit.IsManifestLinesCompleted())
            {
                var answer = await DisplayAlert("Exit", "The lines that are not completed will be removed from this device. Continue?", "Yes", "No");
                if (answer == false)
                {
                    DataBaseInit.IsBusy = false;
                    return;
                }
            }

            // The local manifest is deleted only after the external update with "T" succeeds. If
            // that update fails, the local copy is kept and the driver is told.
            if (DataBaseInit.UpdateManifest_External("T"))
            {
                DataBaseInit.IsBusy = false;
                DataBaseInit.DeleteManifest_Local();
                await DisplayAlert("", "Manifest Completed Successfully", "OK");
                await Navigation.PopToRootAsync();               
            }
            else
            {
                DataBaseInit.IsBusy = false;
                await DisplayAlert("", "Error Occured while completing the manifest - process abandoned", "OK");
            }
        }

        protected void OnTelephoneClick(object sender, SelectedItemChangedEventArgs e)
        {
            var _data = e.SelectedItem as DataBaseInit.Manifest;
            var phoneTask = CrossMessaging.Current.PhoneDialer;
            if (phoneTask.CanMakePhoneCall)
                phoneTask.MakePhoneCall(_data.ContactPhone);
        }

        protected void OnDirectionsClick(object sender, System.EventArgs e)
        {
            // The address is encoded into the map URI query. Each platform gets its own maps scheme.
            string address = Uri.EscapeDataString(((Button)sender).CommandParameter.ToString());
            // For example, "1 Main St" is appended as "1%20Main%20St". Any platform other than
            // Android and iOS gets the bingmaps scheme.
            if (Device.RuntimePlatform == Device.Android)
                Launcher.OpenAsync("geo:0,0?q=" + address);
            else if (Device.RuntimePlatform == Device.iOS)
                Launcher.OpenAsync("http://maps.apple.com/?q=" + address);
            else
                Launcher.OpenAsync("bingmaps:?where=" + address);                
        }

        /// <summary>
        /// Registers the value converters by key, reads two colours from the application resources,
        /// then stacks a running activity indicator, the list templated by CreateManifestLineCell,
        /// and the completion button. The indicator keeps spinning until LoadManifestList stops it.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            resources.Add("StatusColour", new StatusColour());
            resources.Add("StatusDescription", new StatusDescription());
            resources.Add("DateFormat", new DateFormat());
            resources.Add("TimeFormat", new TimeFormat());
            resources.Add("DateVisibility", new DateVisibility());
            resources.Add("PhoneNumber", new ContactNumberVisibility());
            resources.Add("Email", new ContactEmailVisibility());
            resources.Add("StatusImage", new StatusImage());
            resources.Add("SyncStatus", new SyncStatus());
            resources.Add("AreaDescription", new AreaDescription());
            resources.Add("DespatchIdVisibility", new DespatchIdVisibility());
            resources.Add("AreaDescriptionVisibility", new AreaDescriptionVisibility());
            resources.Add("CheckValidValue", new CheckValidValue());
            resources.Add("CheckValidStringValue", new CheckValidStringValue());
            resources.Add("CheckHoldStatus", new CheckHoldStatus());
            resources.Add("CheckValidStringSpaceValue", new CheckValidStringSpaceValue());
            Resources = resources;

            Title = "Today's Jobs";

            var pageBackgroundColour = (Color)Application.Current.Resources["PageBackgroundColour"];
            var buttonBackColour = (Color)Application.Current.Resources["ButtonBackColour"];

            var mainLayout = new StackLayout
            {
                Spacing = 5,
                BackgroundColor = pageBackgroundColour,
                Padding = new Thickness(0, 10, 0, 0)
            };

            Loading = new ActivityIndicator
            {
                IsEnabled = true,
                IsVisible = true,
                IsRunning = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            activityIndicator = new StackLayout();
            activityIndicator.Children.Add(Loading);
            mainLayout.Children.Add(activityIndicator);

            lvManifestLines = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = pageBackgroundColour,
                ItemTemplate = new DataTemplate(CreateManifestLineCell)
            };
            lvManifestLines.ItemSelected += OnListViewItemSelected;
            mainLayout.Children.Add(lvManifestLines);

            btnCompleteManifest = new Button
            {
                Text = "Complete Manifest",
                TextColor = Color.White,
                BackgroundColor = buttonBackColour,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                WidthRequest = 300,
                BorderRadius = 20,
                Margin = new Thickness(0, 0, 0, 15)
            };
            btnCompleteManifest.Clicked += OnCompleteManifestBTNClick;
            mainLayout.Children.Add(btnCompleteManifest);

            Content = mainLayout;
        }
    }
}
