/*
 * Shows one contact's details and journal list, and lets the user edit the contact, phone or
 * e-mail them, or open a journal. Each time the page appears, LoadContacts asks DataBaseInit for
 * the contact through its external call, then reads the local copy to fill the labels and button
 * colors. It fetches the journals the same way, binds them to the list, and finally swaps the
 * loading indicators for the content. The call and e-mail handlers read the local contact again on
 * every tap. ConId is set once in the constructor and is the key for every call.
 */
using SQLite;
using System;
using System.Data;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;
using Plugin.Messaging;
using Plugin.DeviceInfo;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactDetail : ContentPage
    {
        /// <summary>
        /// Contact key passed to every DataBaseInit call; it is a double because the constructor
        /// takes one.
        /// </summary>
        double ConId;
        // Path to the SQLite database file
        public static string DBpath = DependencyService.Get<IFileHelper>().GetLocalFilePath("GarrozoPOD.db3");
        //Constructor
        public ContactDetail(double ContactId)
        {
            // Assigned before any appearance, so LoadContacts and the handlers always have the
            // key.
            ConId = ContactId;
            InitializeComponent();
        }

        protected async void OnEditClick(object sender, EventArgs e)
        {
            // A true result lets the edit go ahead; false means the contact is locked by someone
            // else.
            bool IsUnlocked = DataBaseInit.LockingCheck_External(ConId, "COMCON");

            if (IsUnlocked == true)
            {
                    // Wrapping the edit page in a NavigationPage gives the modal page its own
                    // navigation bar.
                    await Navigation.PushModalAsync(new NavigationPage(new ContactEdit(ConId)));
            }
            else
            {
                //means the record is already locked
                await DisplayAlert("", "Contact is currently locked for editing", "OK");
            }
        }
        // Load the list of Contacts on page appear.
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, not just the first, so the contact and journals are read
            // again each time the page is shown.
            LoadContacts();

        }

        private void LoadContacts()
        {
            DataTable dt = null;
            DataTable dta = null;

            // The local copy is read only after the external call reports success. On failure,
            // neither the contact nor the journals are filled in and an alert is shown instead.
            if (DataBaseInit.GetContactExternal(ref dt, -1, ConId))
            {
                var cde = DataBaseInit.GetContact_Local(ConId);
                ContactHeaderLabel.Text = cde.ContactName;

                capContactName.IsVisible = true;
                tvContactName.Text = cde.ContactName;

                capDirectPhone.IsVisible = true;
                txtDirectPhone.Text = cde.DirectPhone;

                capMobile.IsVisible = true;
                txtMobile.Text = cde.Mobile;

                capEmail.IsVisible = true;
                txtEmail.Text = cde.EMail;

                // Only the exact single-space string counts as missing. Any other value, including
                // an empty string, gets the active teal color.
                btnPhone.BackgroundColor = cde.DirectPhone != " " ? Color.FromHex("#70cbd1") : Color.LightGray;
                btnEmail.BackgroundColor = cde.EMail != " " ? Color.FromHex("#70cbd1") : Color.LightGray;

                var db = new SQLiteConnection(DBpath, true);

                // Journals are fetched only inside the contact-success branch, so a failed contact
                // load skips them entirely.
                if (DataBaseInit.GetJournalsExternal(ref dta, -1, ConId, 0))
                {
                   
                    var Journals = DataBaseInit.GetJournalForContact_Local(ConId); 
                    // With no journals the list is cleared and the placeholder message and its
                    // container are shown instead; journals hide them again.
                    if(!Journals.Any())
                    {
                        JournalsMessage.IsVisible = true;
                        JournalsMessageContainer.IsVisible = true;
                        lvJournals.ItemsSource = null;
                    }
                   else
                    {
                        JournalsMessage.IsVisible = false;
                        JournalsMessageContainer.IsVisible = false;
                        lvJournals.ItemsSource = Journals;
                    }
                }
                else
                {
                    // The alert is not awaited, so the method carries on at once and hides the
                    // loading indicators while the alert is up.
                    DisplayAlert("", "Unable to load journals", "OK");
                }
            }
            else
            {
                DisplayAlert("", "Unable to load contact", "OK");
            }
            // Reached on every path, success or failure, so the page never stays stuck on the
            // spinner.
            Loading.IsVisible = false;
            Loading.IsEnabled = false;
            Loading.IsRunning = false;
            activityIndicator.IsVisible = false;
            Content.IsVisible = true;
        }

        protected void ClickCommandDirectPhone(object sender, EventArgs e)
        {
            var cde = DataBaseInit.GetContact_Local(ConId);
            // Same single-space marker that greys out the button in LoadContacts.
            if (cde.DirectPhone == " ")
            {
                DisplayAlert("", "No contact number available for this contact", "OK");
            }
            else
            {
                var phoneDialer = CrossMessaging.Current.PhoneDialer;




                // When the device cannot place calls, the tap does nothing and no message is
                // shown.
                if (phoneDialer.CanMakePhoneCall)
                {
                    phoneDialer.MakePhoneCall(cde.DirectPhone);
                }
            }
        }
        protected void ClickCommandMobile(object sender, EventArgs e)
        {
            // Like the direct phone and e-mail handlers, the single-space marker means no number.
            var cde = DataBaseInit.GetContact_Local(ConId);
            if (cde.Mobile == " ")
            {
                DisplayAlert("", "No contact number available for this contact", "OK");
                return;
            }

            var phoneDialer = CrossMessaging.Current.PhoneDialer;
            if (phoneDialer.CanMakePhoneCall)
            {
                phoneDialer.MakePhoneCall(cde.Mobile);
            }
        }
        protected void ClickCommandEmail(object sender, EventArgs e)
        {
            var cde = DataBaseInit.GetContact_Local(ConId);

            if (cde.EMail == " ")
            {
                DisplayAlert("", "No email address available for this contact", "OK");

            }
            else
            {
                var emailMessenger = CrossMessaging.Current.EmailMessenger;
                // As with calls, a device that cannot send e-mail gets no feedback.
                if (emailMessenger.CanSendEmail)
                {
                    // Send simple e-mail to single receiver without attachments, bcc, cc etc.
                    emailMessenger.SendEmail(cde.EMail);
                }
            }
        }
        void OnJournalSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Deselect the item.
            var list = (sender as ListView);
            list.SelectedItem = null;
            // Clearing the selection above raises this event again with a null item. This return
            // ends that second pass before anything is navigated.
            if (e.SelectedItem == null) { return; }
            var select = e.SelectedItem as DataBaseInit.JournalList;
            //Go to Journal Detail
            Navigation.PushAsync(new JournalDetail(select.ActivityId));


        }
    }
}
