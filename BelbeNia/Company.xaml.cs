/*
 * Shows companies in a Telerik list view grouped by first letter and filtered by the search box,
 * and opens a detail page when a row is tapped. CreateCompanies asks
 * DataBaseInit.GetCompanyExternal for data, and on success LoadCompanyList binds the list from
 * DataBaseInit.GetCustomer_Local. Both statics are shared by every instance of the page, so one
 * page's load or delay flag changes what the next OnAppearing does. A pull-to-refresh waits,
 * reloads, then ends the refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Telerik.XamarinForms.DataControls;
using Telerik.XamarinForms.DataControls.ListView;

using Plugin.DeviceInfo;
using Environment = System.Environment;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Company : ContentPage
    {
        /// <summary>
        /// Set true only when LoadCompanyList finds at least one company; after that, OnAppearing
        /// binds the local list instead of fetching again.
        /// </summary>
        public static bool IsCompaniesLoaded = false;
        /// <summary>
        /// When true, the next OnAppearing clears it, hides the loading indicators and returns
        /// before any loading or base.OnAppearing.
        /// </summary>
        public static bool DelayLoading = false;

        public Company()
        {
            InitializeComponent();
            this.lvCustomers.RefreshRequested += RefreshRequested;
            // Groups rows by the key from FirstLetterKeyExtractor, e.g. "acme" goes under "A" and
            // "3M Ltd" under "#".
            DelegateGroupDescriptor groupDescriptor = new DelegateGroupDescriptor();
            groupDescriptor.KeyExtractor = this.FirstLetterKeyExtractor;
            NavigationPage.SetHasNavigationBar(this, true);

            lvCustomers.GroupDescriptors.Add(groupDescriptor);
        }

        async void RefreshRequested(object sender, PullToRefreshRequestedEventArgs e)
        {
            await Task.Delay(3000);
            // CreateCompanies is async void and is not awaited, so EndRefresh can run before the
            // load finishes.
            CreateCompanies();
            lvCustomers.EndRefresh(false);
        }

        object FirstLetterKeyExtractor(object arg)
        {
            DataBaseInit.CompanyList company = arg as DataBaseInit.CompanyList;
            if (company != null)
            {
                // Substring(0, 1) is one character, so All(Char.IsDigit) tests only whether the
                // name starts with a digit.
                if (company.CompanyName.Substring(0, 1).All(Char.IsDigit))
                {
                    return "#";
                }
                return company.CompanyName.Substring(0, 1).ToUpper();
            }
            // Items that are not CompanyList get a null group key.
            return null;
        }

        async Task LoadCompanyList()
        {
            // Only a non-empty local list sets IsCompaniesLoaded, so an empty result lets the next
            // OnAppearing try the fetch again.
            if (DataBaseInit.GetCustomer_Local().Any())
            {
                lvCustomers.ItemsSource = DataBaseInit.GetCustomer_Local();
                IsCompaniesLoaded = true;
                lvCustomers.IsVisible = true;
                NoResults3.IsVisible = false;
                CompanySearch.IsEnabled = true;
            }
            else
            {
                lvCustomers.IsVisible = false;
                NoResults3.IsVisible = true;
                // With no local companies the search box is disabled until companies load, since
                // filtering an empty list could only show "No results".
                CompanySearch.IsEnabled = false;
            }
        }

        public async void CreateCompanies()
        {
            System.Data.DataTable dt = null;
            // Only the boolean result chooses between binding the list and showing the failure
            // alert.
            if (DataBaseInit.GetCompanyExternal(ref dt))
            {
                await LoadCompanyList();
            }
            else
            {
                await DisplayAlert("", "Failed to load companies", "OK");
            }
        }

        protected override void OnAppearing()
        {
            // Cleared first; LoadCompanyList shows it again if there are still no companies.
            NoResults3.IsVisible = false;

            if (DelayLoading == true)
            {
                DelayLoading = false;

                Loading.IsVisible = false;
                Loading.IsEnabled = false;
                Loading.IsRunning = false;
                activityIndicator.IsVisible = false;
                return;
            }
            else
            {
                // Fetches only when the search box is empty and no page has loaded companies yet.
                if (string.IsNullOrEmpty(CompanySearch.Text) && !IsCompaniesLoaded)
                {
                    CreateCompanies();
                }
                // Another Company page has loaded the companies; this one shows the local copy.
                else if (lvCustomers.ItemsSource == null)
                {
                    // Not awaited, but LoadCompanyList contains no await, so it finishes before
                    // the indicators below are hidden.
                    LoadCompanyList();
                }
            }


            Loading.IsVisible = false;
            Loading.IsEnabled = false;
            Loading.IsRunning = false;
            activityIndicator.IsVisible = false;
            base.OnAppearing();
        }

        async Task CheckDBVersion()
        {

        }

        void OnRefreshClick(object sender, EventArgs e)
        {
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank or whitespace-only text restores the full list.
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {

                lvCustomers.ItemsSource = DataBaseInit.GetCustomer_Local();
            }

            else
            {
                // Both sides are lowercased, so matching is case-insensitive; e.g. typing "ac"
                // matches "ACME Ltd" by name or an account code containing "AC".
                lvCustomers.ItemsSource = DataBaseInit.GetCustomer_Local().Where(i => i.CompanyName.ToLower().Contains(e.NewTextValue.ToLower()) || i.AccCode.ToLower().Contains(e.NewTextValue.ToLower()) || i.PrimaryContact.ToLower().Contains(e.NewTextValue.ToLower()));
            }

            // The emptiness check matches the same fields as the filter above: name, account code
            // and primary contact.
            if (!DataBaseInit.GetCustomer_Local().Where(i => i.CompanyName.ToLower().Contains(e.NewTextValue.ToLower()) || i.AccCode.ToLower().Contains(e.NewTextValue.ToLower()) || i.PrimaryContact.ToLower().Contains(e.NewTextValue.ToLower())).Any())
            {
                NoResults.IsVisible = true;
                NoResults2.IsVisible = true;
                lvCustomers.IsVisible = false;
            }
            else
            {
                NoResults.IsVisible = false;
                NoResults2.IsVisible = false;
                lvCustomers.IsVisible = true;
            }

            // Ends any pull-to-refresh still in progress so the indicator stops after a search.
            lvCustomers.EndRefresh(false);
        }

        async void OnClick(object sender, ItemTapEventArgs e)
        {
            if (e.Item is DataBaseInit.CompanyList)
            {
                var c = e.Item as DataBaseInit.CompanyList;
                // Opens the detail page for the tapped company, identified by its CompId.
                await Navigation.PushAsync(new CompanyDetail(c.CompId));
            }
        }


    }
}
