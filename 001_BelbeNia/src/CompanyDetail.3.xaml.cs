#region Summary
/**************************************************************************
 * @brief           CompanyDetail C# Code-Behind File
 * 
 *@file             CompanyDetail.xaml.cs
 *@details          This page displays the detail information about a company and its contacts.
 ***************************************************************************/
#endregion

#region Using Statements
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.DataControls.ListView;
using System.Collections.Generic;
using Plugin.Connectivity;
using System.Linq;
using System.IO;
#endregion

namespace BelbeNia
{
    // This establishes the page as navigatable and assigns this code-behind file with this UI 
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CompanyDetail : ContentPage
    {
        #region Page Globals

        // This Client object will be used to call REST Services to query data
        Client eClient = new Client(Settings.WCFAddress, Settings.WCFApp);

        //Create string lists to contain Company and Contact header info
        public List<string> AccSearchString = new List<string>();
        public List<string> ConSearchString = new List<string>();

        public string accCode;

        // Header template: centred header text with an underline that is shown while the header is selected
        private static readonly ControlTemplate HeaderTemplate = new ControlTemplate(() =>
        {
            var headerGrid = new Grid
            {
                Padding = new Thickness(0, 10, 0, 20)
            };
            headerGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBackgroundColour");

            var selectedLine = new BoxView
            {
                BackgroundColor = Color.FromHex("#70CBD1"),
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 5
            };
            // The underline follows the template's IsSelected, so only the selected header shows
            // it.
            selectedLine.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("IsSelected"));
            headerGrid.Children.Add(selectedLine);

            var headerStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 0, 0, 13)
            };

            var headerText = new Label
            {
                FontSize = 20,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center
            };
            headerText.SetBinding(Label.TextProperty, new TemplateBinding("Text"));
            headerStack.Children.Add(headerText);

            headerGrid.Children.Add(headerStack);
            return headerGrid;
        });
        #endregion
        public CompanyDetail()
        {
            //Initializes the visual layout defined in XAML
            InitializeComponent();  
            // The name is assigned to both the title and the label's binding context before any
            // service data arrives, so the header shows without waiting for the load.
            tvCompanyName.BindingContext = this.Title = PageData.accName;
        }

        /// <summary>
        /// async void is used because the override must return void; exceptions are caught inside
        /// so none escape to the caller.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            //page content visibility
            Content.IsVisible = false;
          
            //activity indicator visibility
            activityIndicator.IsVisible = true;
            Loading.IsRunning = true;

            try
            {
                // Lists are reused across appearances, so on a second OnAppearing the code is
                // appended after any entries left from the last call rather than sent alone.
                AccSearchString.Add(PageData.accCode);
                //Get list of Audit companies from midware
                eClient.Option = "getCompaniesData";

                // The reply replaces the request list; indexes 0 to 4 below are read positionally,
                // so a reply with fewer than five entries throws and lands in the catch.
                AccSearchString = await eClient.CallAsync(AccSearchString);

                //Selected data from accounts
                tvAccCode.Text = AccSearchString.First();
                tvCompanyName.Text = PageData.accName;
                txtPrimaryContact.Text = AccSearchString.ElementAt(1);
                txtPhone.Text = AccSearchString.ElementAt(2);
                txtWebSite.Text = AccSearchString.ElementAt(3);
                tvLocationDetails.Text = AccSearchString.ElementAt(4);

                // Empty, "-" and "0" are all treated as no phone number, which hides the call
                // button; any other text shows it.
                if (txtPhone.Text == "" || txtPhone.Text == "-" || txtPhone.Text == "0")
                {
                    btnPhone.IsVisible = false;
                }
                else
                {
                    btnPhone.IsVisible = true;
                }

                

                {
                    // AccSearchString now holds the company reply, so this code is appended after
                    // those five values for this request.
                    AccSearchString.Add(PageData.accCode);

                    eClient.Option = "getContactsData";

                    // This result is assigned back to AccSearchString but nothing below reads it.
                    AccSearchString = await eClient.CallAsync(AccSearchString);

                    //Get list of Contacts from midware
                    eClient.Option = "getTaskContacts";
                    // Option is set before the call because the client sends whichever option was
                    // set last.
                    ConSearchString.Add(PageData.accCode);

                    ConSearchString = await eClient.CallAsync(ConSearchString);

                    //Sets the binding source of the Employee List
                    await TaskList.refreshContacts(ConSearchString);
                }

                //Binds data form local DB to the columns.
                lvContacts.ItemsSource = TaskList.Contacts;

                // Content stays hidden until every call has finished and the list is bound, so a
                // partly filled page is never shown.
                Content.IsVisible = true;
                activityIndicator.IsVisible = false;
                Loading.IsRunning = false;
            }
            catch (Exception)
            {
                // On failure the indicator is stopped but Content stays hidden, leaving the page
                // blank behind the alert.
                await DisplayAlert("Exception Occurred", "Error", "OK");
                activityIndicator.IsVisible = false;
                Loading.IsRunning = false;
            }
        }

        /// <summary>
        /// This TableView Event occurs when a single contact item is clicked. 
        /// The page then navigates to a contact detail page where contact information is displayed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnContactsTableViewItemClicked(object sender, EventArgs e)
        {
            // Assumes the event arguments are ItemTappedEventArgs carrying a Contact; other
            // arguments make the cast fail or produce null.
            var contact = e as ItemTappedEventArgs;
            var theAccReferCode = (Contact)contact.Item;

            Navigation.PushAsync(new ContactDetail(theAccReferCode.ReferCode));
        }
    }
}
