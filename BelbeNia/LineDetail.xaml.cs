/*
 * Shows the details of one manifest line, looked up through DataBaseInit by the id given to the
 * constructor, and lets the user call or email the contact, open the line's items, capture a
 * signature, skip the line or complete it. The record is read again each time the page appears,
 * and every handler re-reads it by _ManifestLineId rather than keeping a copy. Completing first
 * asks for confirmation, checks the network (a warning only) and that the manifest is still
 * active, then saves locally and pops the page. After that it sends the update externally on a
 * background thread, and if that fails the line is marked "S" locally, with the alert and list
 * refresh posted to the main thread.
 */
namespace BelbeNia {
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Plugin.Messaging;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LineDetail : ContentPage {
        /// <summary>
        /// Id of the line this page shows, set once in the constructor and passed to every
        /// DataBaseInit call on the page.
        /// </summary>
        private double _ManifestLineId;
        private string _AreaCode;
        public string LineStatus { get; set; }
        public double AreaId { get; set; }
        /// <summary>
        /// Reads the record once only to set LineStatus and _AreaCode. The controls are filled
        /// later by Load_LineDetails_Page from OnAppearing, so these two values reflect the record
        /// at construction time.
        /// </summary>
        public LineDetail(double LineId) {
            this.InitializeComponent();
            
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
            this._ManifestLineId = LineId;
            DataBaseInit.Manifest mlstatus = DataBaseInit.GetManifestLineDetail(this._ManifestLineId);
            this.LineStatus = mlstatus.LineStatus;
            this._AreaCode = mlstatus.AreaCode;
            // Binding to the page itself lets the XAML bind to LineStatus and AreaId.
            this.BindingContext = this;
        }
        
        /// <summary>
        /// Fills every control from a fresh read of the record. A value of -1 for Boxes or AreaId
        /// means hide it: Boxes -1 gives empty quantity text with QuantityBox hidden, while Boxes 3
        /// shows "3".
        /// </summary>
        private void Load_LineDetails_Page() {
            
            DataBaseInit.Manifest res = DataBaseInit.GetManifestLineDetail(this._ManifestLineId);
            this.tvLineDetail.Text = res.LineDetail;
            this.ebLineNotes.Text = res.Notes;
            this.tvCompanyName.Text = res.CompanyName;
            this.tvQuantity.Text = (res.Boxes == -1 ? "" : res.Boxes.ToString());
            this.tvDespatchId.Text = (res.AreaId == -1 ? "" : res.AreaId.ToString());
            this.tvSalesOrderIDs.Text = res.SalesOrderIDs;
            // Any AreaCode other than "STKDEL" shows "Collection". An empty code is hidden a few
            // lines below.
            this.tvAreaCode.Text = (res.AreaCode == "STKDEL" ? "Delivery" : "Collection");
            this.btnPhone.CommandParameter = res.ContactPhone;
            this.btnEmail.CommandParameter = res.ContactEmail;
            // The button colour is grey when the contact value is empty. CommandParameter carries
            // the value to OnPhoneClick and OnEmailClick.
            this.btnPhone.BackgroundColor = (res.ContactPhone == "" ? Color.LightGray : Color.FromHex("#6fcbd1"));
            this.btnEmail.BackgroundColor = (res.ContactEmail == "" ? Color.LightGray : Color.FromHex("#6fcbd1"));
            // The hold text is shown only when OnHoldStatus is exactly the string "True".
            this.tvHoldStatus.IsVisible = res.OnHoldStatus == "True";
            this.tvCompanyName.IsVisible = res.CompanyName != "";
            this.tvDespatchId.IsVisible = res.AreaId != -1;
            this.btnPhone.IsVisible = res.ContactPhone != " ";
            this.btnEmail.IsVisible = res.ContactEmail != " ";
            this.tvDespatchIdCaption.IsVisible = res.AreaId != -1;
            this.QuantityBox.IsVisible = res.Boxes != -1;
            this.tvAreaCode.IsVisible = res.AreaCode != "";
            this.tvSalesOrderIDsCaption.IsVisible = res.SalesOrderIDs != "";
            // The items button appears only when this line has a non-zero item count.
            this.btnLines.IsVisible = DataBaseInit.GetManifestItemCount(_ManifestLineId) != 0;
            MemoryStream signatureStream = new MemoryStream(res.Signature);
            this.imgSignature.Source = ImageSource.FromStream(() => signatureStream);

            // Status "T" disables skip, complete and signature. Status "S" leaves only complete
            // enabled. Any other status leaves the buttons as they already were.
            if (res.LineStatus == "T") {
                this.btnSkip.IsEnabled = false;
                this.btnComplete.IsEnabled = false;
                this.btnGetSignature.IsEnabled = false;
                this.btnSkip.BackgroundColor = Color.LightGray;
                this.btnComplete.BackgroundColor = Color.LightGray;
                this.btnGetSignature.BackgroundColor = Color.LightGray;
            }
            else if (res.LineStatus == "S") {
                this.btnSkip.IsEnabled = false;
                this.btnComplete.IsEnabled = true;
                this.btnGetSignature.IsEnabled = false;
                this.btnSkip.BackgroundColor = Color.LightGray;
                this.btnComplete.BackgroundColor = Color.Black;
                this.btnGetSignature.BackgroundColor = Color.LightGray;
            }
            
            // Hides the loading indicator and shows the content only after all controls are
            // filled.
            this.Loading.IsEnabled = false;
            this.Loading.IsRunning = false;
            this.activityIndicator.IsVisible = false;
            this.Content.IsVisible = true;

        }
        
        /// <summary>
        /// Passes the record's AreaId, not the line id, to ItemLineDetail.
        /// </summary>
        private async void OnViewItems(object sender, EventArgs e) {
            DataBaseInit.Manifest man = DataBaseInit.GetManifestLineDetail(this._ManifestLineId);
            await Navigation.PushAsync(new ItemLineDetail(man.AreaId));
        }
        
        /// <summary>
        /// An empty number shows an alert. Otherwise the call is made only if the device reports it
        /// can dial, and nothing happens if it can't.
        /// </summary>
        public void OnPhoneClick(object sender, EventArgs e) {
            string phonenumber = ((Button)sender).CommandParameter.ToString();
            if (phonenumber == "") {
                DisplayAlert("", "No contact number available for this company", "OK");
            }
            else {
                var phoneDialer = CrossMessaging.Current.PhoneDialer;
                if (phoneDialer.CanMakePhoneCall) {
                    phoneDialer.MakePhoneCall(phonenumber);
                }
            }
        }
        
        /// <summary>
        /// An empty address shows an alert. Otherwise an email is opened only if the device reports
        /// it can send one.
        /// </summary>
        public void OnEmailClick(object sender, EventArgs e) {
            string text = ((Button)sender).CommandParameter.ToString();
            if (text == "") {
                DisplayAlert("", "No email address available for this company", "OK");
            }
            else {
                var email = CrossMessaging.Current.EmailMessenger;
                if (email.CanSendEmail) {
                    email.SendEmail(text);
                }
            }
        }
        
        /// <summary>
        /// Reloading on every appearance means data changed on the signature or items pages shows
        /// when the user returns.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();
            this.Load_LineDetails_Page();
        }
        
        /// <summary>
        /// Reveals the signature image, hides the signature button and attaches
        /// OnGetSignatureBTNClick to complete's Clicked event. A later tap on complete then also
        /// saves the notes and opens the signature page, alongside its existing handlers.
        /// </summary>
        private void SignatureBTNClick(object sender, EventArgs e) {
            this.imgSignature.IsVisible = true;
            this.btnGetSignature.IsVisible = false;
            this.btnComplete.BackgroundColor = Color.FromHex("#FF7F50");
            btnComplete.Clicked += OnGetSignatureBTNClick;
        }
        
        /// <summary>
        /// Saves the notes locally with an empty status and a false flag. CustSignature is pushed
        /// only if that save succeeds.
        /// </summary>
        private async void OnGetSignatureBTNClick(object sender, EventArgs e) {
            if (DataBaseInit.UpdateManifestLine_Local(this._ManifestLineId, "", ebLineNotes.Text, false)) {
                await Navigation.PushAsync(new CustSignature(this._ManifestLineId));
            }
            else {
                await DisplayAlert("", "Unable to Update Notes", "Ok");
            }
        }
        
        /// <summary>
        /// Contains no awaits, so the returned task is already complete when the method returns.
        /// </summary>
        private async Task SetCompleteButton(string BGColor, string Text) {
            this.btnComplete.BackgroundColor = Color.FromHex(BGColor);
            this.btnComplete.Text = Text;
        }
        
        /// <summary>
        /// Runs the action on the thread pool. Awaiting surfaces the action's own exception, so the
        /// catch applies only when the action itself throws an AggregateException, and then
        /// rethrows its first inner exception.
        /// </summary>
        public static async Task ExecuteTask(Action codeBlock) {
            try {
                await Task.Run(() => codeBlock());
            }
            catch (AggregateException ex) {
                throw ex.InnerExceptions[0];
            }
        }
        
        /// <summary>
        /// InputTransparent blocks further taps on complete while the dialog and update run. It is
        /// reset when the user answers No and again at the end.
        /// </summary>
        private async void OnCompleteBTNClick(object sender, EventArgs e) {
            var error = "";
            this.btnComplete.InputTransparent = true;
            bool ans = await DisplayAlert("", "Are you sure you wish to complete this note?", "Yes", "No");
            if (ans) {
                // The network check only warns; completion continues without a network.
                if (!DataBaseInit.IsNetworkAvilable()) {
                    await DisplayAlert("", "Network unavailable - the manifest will not be synchronised with the Garrozo database", "OK");
                }

                // If the manifest is no longer active, the app returns to the root page and stops
                // here.
                if (!DataBaseInit.IsManifestActive()) {
                    await DisplayAlert("", "Manifest is in incorrect state and has been removed from this device", "OK");
                    await Navigation.PopToRootAsync();
                    return;
                }
                
                // The local update must succeed before any external update is attempted.
                bool upd_MF = DataBaseInit.UpdateManifestLine(this._ManifestLineId, ebLineNotes.Text, out error);
                if (upd_MF) {
                    // The page is popped before the external update, so the user is already back
                    // on the list while it runs. This method stays suspended until ExecuteTask
                    // ends.
                    await Navigation.PopAsync();
                    
                    await ExecuteTask(() => {
                        // The notes, signature and ModifiedDT sent here are read fresh from the
                        // local record.
                        bool upd = DataBaseInit.UpdateManifestLine_External(this._ManifestLineId, ebLineNotes.Text,
                                                                            DataBaseInit.GetManifestLineDetail(this._ManifestLineId).Signature,
                                                                            DataBaseInit.GetManifestLineDetail(this._ManifestLineId).ModifiedDT,
                                                                            out error);
                        if (!upd) {
                            // If the external update fails, the line is marked "S" locally with
                            // the current notes. When that succeeds, the user is alerted with the
                            // line's AreaId and ManifestList.ManList is reloaded from local data.
                            bool upd_Local = DataBaseInit.UpdateManifestLine_Local(this._ManifestLineId, "S",
                                                                                   ebLineNotes.Text, false);
                            if (upd_Local) {
                                // This code runs off the UI thread, so the alerts and the list
                                // refresh are posted to the main thread.
                                Device.BeginInvokeOnMainThread(() =>
                                    { Application.Current.MainPage.DisplayAlert("", "Unable to Complete Note (ID: " + DataBaseInit.GetManifestLineDetail(this._ManifestLineId).AreaId.ToString() + ") Externally - Please Synchronise", "OK"); });
                                Device.BeginInvokeOnMainThread(() =>
                                    { ManifestList.ManList.ItemsSource = DataBaseInit.GetManifest_Local(); });
                            }
                            else {
                                Device.BeginInvokeOnMainThread(() =>
                                    { Application.Current.MainPage.DisplayAlert("", "Unable to Complete Manifest Locally - Please Synchronise", "OK"); });
                            }
                        }
                    });
                }
                else {
                    // If the local update fails, the controls are reloaded from the stored record
                    // before the alert, and the page stays open.
                    Load_LineDetails_Page();
                    await DisplayAlert("", "Error Completing this Line" , "OK");
                }
            }
            else {
                this.btnComplete.InputTransparent = false;
                return;
            }
            this.btnComplete.InputTransparent = false;
        }

        /// <summary>
        /// Skip stores status "V" with the flag set to true. The page is popped whether the update
        /// succeeds or not, and on failure the alert is shown after the pop.
        /// </summary>
        private async void OnSkipBTNClick(object sender, EventArgs e) {
            if (DataBaseInit.UpdateManifestLine_Local(this._ManifestLineId, "V", ebLineNotes.Text, true)) {
                await Navigation.PopAsync();
            }
            else {
                await Navigation.PopAsync();
                await DisplayAlert("", "Error Occurred Updating Notes Externally - Please Check Internet Connection & Try Again", "OK");
            }
        }
    }
}
