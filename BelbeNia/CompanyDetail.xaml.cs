/*
 * Shows one company's record with its contacts and journals, and lets the user call, email, open
 * the website or open related pages. Each time the page appears, LoadCompanyDetail reads the
 * company from local data and fills the labels. It then calls GetContactExternal and, only if that
 * succeeds, GetJournalsExternal, binding the local results to the two lists before hiding the
 * loading indicator and showing the content. The handlers share only the stored company id, and
 * the company-level phone and email handlers read the company again instead of keeping the loaded
 * one.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static BelbeNia.DataBaseInit;
using System.Data;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Essentials;
using Plugin.Messaging;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CompanyDetail : ContentPage
    {
        /// <summary>
        /// Set once in the constructor; every local query, the lock check and the pages opened for
        /// editing use this id.
        /// </summary>
        double CompanyId;

        public CompanyDetail(double CompId)
        {
            

            this.InitializeComponent();
            this.CompanyId = CompId;
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
            // Bindings in the XAML resolve against the page's own members.
            this.BindingContext = this;
           
        }


        /// <summary>
        /// Runs on every OnAppearing, so returning to the page reloads every field and both lists
        /// from local data.
        /// </summary>
        private void LoadCompanyDetail()
        {
            var company = GetCustomerDetail_Local(CompanyId);


            // "N/A" marks a missing phone; the button is only greyed, stays tappable, and
            // ClickCommandPhone shows an alert instead of dialing.
            if (company.Phone == "N/A")
            {
                btnPhone.BackgroundColor = Color.LightGray;
            }


            if (company.EMail == "N/A")
            {
                btnEmail.BackgroundColor = Color.LightGray;

            }

            CompanyHeaderLabel.Text = company.CompanyName;
            capAccCode.IsVisible = true;
            tvAccCode.Text = company.AccCode;
            capCompanyName.IsVisible = true;
            tvCompanyName.Text = company.CompanyName;
            capPrimaryContact.IsVisible = true;
            txtPrimaryContact.Text = company.PrimaryContact;
            capPhone.IsVisible = true;
            txtPhone.Text = company.Phone;
            capWebsite.IsVisible = true;
            // The scheme is added only to a website stored without one.
            tvWebSite.CommandParameter = (company.Website.Contains("://") ? "" : "http://") + company.Website;
            txtWebSite.Text = company.Website;
            capLocationDetails.IsVisible = true;
            tvLocationDetails.Text = company.LocationDetails;

            DataTable contactsTable = null;
            DataTable journalTable = null;

            // A failed contact fetch skips the journal fetch as well, so the user sees one alert
            // and both lists stay unbound.
            if (GetContactExternal(ref contactsTable, this.CompanyId, -1))
            {
                lvContacts.ItemsSource = GetContactDetail_Local(CompanyId);
                if (GetJournalsExternal(ref journalTable, this.CompanyId, -1, 1))
                {
                    // The local journal query runs again for the binding below, so an empty result
                    // shows the message and clears the list, and journals hide the message.
                    if (GetJournal_Local(CompanyId).Count() == 0)
                    {
                        JournalsMessage.IsVisible = true;
                        JournalsMessageContainer.IsVisible = true;
                        lvJournals.ItemsSource = null;
                    }
                    else
                    {
                        JournalsMessage.IsVisible = false;
                        JournalsMessageContainer.IsVisible = false;
                        lvJournals.ItemsSource = GetJournal_Local(CompanyId);
                    }
                }
                else
                {
                    // The alert is not awaited, so the rest of the load runs and the content is
                    // shown behind it.
                    DisplayAlert("", "Unable to load journals", "OK");
                }
                
            }
            else
            {
                DisplayAlert("", "Unable to load contacts", "OK");
            }

            if (company.Website.Contains("http://"))
            {
                txtWebSite.TextDecorations = TextDecorations.Underline;
                txtWebSite.TextColor = Color.Blue;
            }
            if(company.Phone != "N/A")
            {
                txtPhone.TextDecorations = TextDecorations.Underline;
                txtPhone.TextColor = Color.Blue;
            }

            // The primary contact is always styled as a link; a tap with a null id is ignored in
            // ClickPrimaryContact.
            txtPrimaryContact.TextDecorations = TextDecorations.Underline;
            txtPrimaryContact.TextColor = Color.Blue;

            tvPrimaryContact.CommandParameter = company.PrimaryContactId;
            // The indicator is hidden and the content shown only at the end, after both fetches
            // have returned.
            Loading.IsVisible = false;
            Loading.IsEnabled = false;
            Loading.IsRunning = false;
            activityIndicator.IsVisible = false;
            Content.IsVisible = true;
            
        }





        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadCompanyDetail();
        }

        protected void ClickCommand(Object sender, EventArgs e)
        {
            // The link's parameter holds the website with its scheme (set in LoadCompanyDetail).
            Device.OpenUri(new Uri(((TappedEventArgs)e).Parameter.ToString()));
        }

        protected void ClickCommandPhone(Object sender, EventArgs e)
        {
            // Reads the company again on each tap rather than using the values shown on screen.
            var company = GetCustomerDetail_Local(CompanyId);
            if (company.Phone == "N/A")
            {
                DisplayAlert("", "No contact number available for this company", "OK");
            }
            else
            {
                var phoneCallTask = CrossMessaging.Current.PhoneDialer;
                // On a device that cannot place calls the tap does nothing and shows no message.
                if (phoneCallTask.CanMakePhoneCall)
                    phoneCallTask.MakePhoneCall(company.Phone);
            }
        }

        public void ClickContactPhone(Object sender, EventArgs e)
        {
            // The number comes from the tapped contact row's CommandParameter, so this handler is
            // used from the contacts list template.
            var phonenumber = ((Button)sender).CommandParameter.ToString();

            // Only a single space counts as missing; any other value, including an empty string,
            // goes to the dialer.
            if (phonenumber == " ")
            {
                DisplayAlert("", "No contact number available for this contact", "OK");
            }
            else
            {
                var phoneCallTask = CrossMessaging.Current.PhoneDialer;
                if (phoneCallTask.CanMakePhoneCall)
                    phoneCallTask.MakePhoneCall(phonenumber);
            }
        }

        public void ClickContactEmail(Object sender, EventArgs e)
        {
            var email = ((Button)sender).CommandParameter.ToString();
            // As with the phone handler, a single space is the only value treated as no address.
            if (email == " ")
            {
                DisplayAlert("", "No email address available for this contact", "OK");

            }
            else
            {
                var emailMessager = CrossMessaging.Current.EmailMessenger;
                // When no email client can send, the tap does nothing and shows no message.
                if (emailMessager.CanSendEmail)
                {
                    emailMessager.SendEmail(email);
                }
            }          
        }

        protected void ClickCommandEmail(Object sender, EventArgs e)
        {
            var company = GetCustomerDetail_Local(CompanyId);
            if (company.EMail == "N/A")
            {
                DisplayAlert("", "No email address available for this company", "OK");
            }
            else
            {
                var emailMessager = CrossMessaging.Current.EmailMessenger;
                if (emailMessager.CanSendEmail)
                {
                    emailMessager.SendEmail(company.EMail);
                }
            }
        }

        void OnContactClick(object sender, SelectedItemChangedEventArgs e)
        {
            ListView ls = sender as ListView;
            // Clearing the selection lets the same row be tapped again; the null check below
            // covers the second event that clearing raises.
            ls.SelectedItem = null;
            if (e.SelectedItem != null)
            {
                var item = e.SelectedItem as ContactList;
                Navigation.PushAsync(new ContactDetail(item.ContactId));
            }
            
        }

        protected void ClickPrimaryContact(Object sender, EventArgs e)
        {
            var tapped = (TappedEventArgs)e;
            
            var contactId = tapped.Parameter;
            if (contactId != null)
            {
                // ContactDetail takes a double id, so the tap parameter is converted before
                // navigating.
                Navigation.PushAsync(new ContactDetail(Convert.ToDouble(contactId)));
            }
            
        }

        void OnJournalSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ListView ls = sender as ListView;
            // Same pattern as the contacts list: clear the selection, then open the tapped journal
            // by its activity id.
            ls.SelectedItem = null;

            if (e.SelectedItem != null)
            {
                var item = e.SelectedItem as JournalList;
                Navigation.PushAsync(new JournalDetail(item.ActivityId));
            }
        }

        protected async void OnEditClick(Object sender, EventArgs e)
        {

            // The editor opens only when the lock check for this company id returns true; any
            // other result shows the locked message.
            if (LockingCheck_External(CompanyId, "COM") == true)
            {
                // Wrapping the editor in a NavigationPage gives the modal its own navigation bar.
                await Navigation.PushModalAsync(new NavigationPage(new CompanyEdit(CompanyId)));
            }
            else
            {
                await this.DisplayAlert("", "Company is currently locked for editing", "OK");
            }

        }


    }
}
