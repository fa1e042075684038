/*
 * Drives a start page that decides whether a manifest can be opened: it fetches one through
 * DataBaseInit when none is loaded locally, or checks that a stored one is still active.
 * OnAppearing and the refresh button both run SetupManifestList, which sets the
 * IsManifestAvailable flag and then enables either the open button or the refresh button from it.
 * The open handler reads the same flag. The sync button's label and state come from SyncState,
 * which reads a count from DataBaseInit.IsManifestSynced, and the setup and sync paths set
 * DataBaseInit.IsBusy before their calls and clear it afterwards.
 */
using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    /// <summary>
    /// The MainPage class.
    /// </summary>
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Flag to determine if the manifest is available
        /// </summary>
        bool IsManifestAvailable;

        /// <summary>
        /// Instantiates a new MainPage instance.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, true);
            // Starts false, so the open button does nothing until SetupManifestList has confirmed
            // an active manifest.
            IsManifestAvailable = false;

            DataBaseInit.GetUserName();
            NavigationPage.SetHasBackButton(this, false);
        }

        /// <summary>
        /// Event fires when manifest selected
        /// </summary>
        /// <param name="sender">The object which sent the event.</param>
        /// <param name="e">The event type.</param>
        private void OnManifestBTNClick(object sender, EventArgs e)
        {
            // Without an available manifest the click is ignored with no alert.
            if (IsManifestAvailable)
            {
                Navigation.PushAsync(new ManifestList());
            }
        }

        /// <summary>
        /// Sets the manifest up.
        /// </summary>
        void SetupManifestList()
        {
 
            // Two paths: with nothing loaded locally, the header is fetched externally and the
            // loaded state is checked again; with a manifest already stored, only its active state
            // decides availability.
            if (!DataBaseInit.IsManifestLoaded())
            {

                DataTable dtManifest = null;

                // Success is judged by the returned bool; a fetch that succeeds but still leaves
                // nothing loaded falls through to the "No Manifest Available" alert below.
                if (!DataBaseInit.GetManifestExternal(ref dtManifest))
                {
                    IsManifestAvailable = false;
                    DisplayAlert("", "Getting Manifest failed", "Ok");
                }
                else

                if (DataBaseInit.IsManifestLoaded())
                {
                    if (!DataBaseInit.IsManifestActive())
                    {
                        IsManifestAvailable = false;
                       DisplayAlert("", "Manifest is in incorrect state  and Removed from this Device", "Ok");
                    }
                    else
                    {
                        IsManifestAvailable = true;
                    }

                }

                else
                {
                    DisplayAlert("", "No Manifest Available To Load", "Ok");
                    IsManifestAvailable = false;
                }

                //Now get the line items for this manifest
                DataTable dt = null;

                // Runs after whichever of the three outcomes above occurred; its result only
                // raises an alert and never changes IsManifestAvailable.
                if (!DataBaseInit.GetManifestLineExternal(ref dt))
                {
                    DisplayAlert("", "Getting manifest line details failed", "OK");
                }

            }
            else
            {
                
                //Old Manifest In Local Storage - Remove
                if (!DataBaseInit.IsManifestActive())
                {
                    DisplayAlert("", "Manifest is in incorrect state  and Removed from this Device", "Ok");
                    IsManifestAvailable = false;

                }
                //Manifest still active
                else
                {
                    IsManifestAvailable = true;
                }
            }

            // The two buttons are kept opposite: with a manifest, open is enabled and refresh is
            // disabled and grayed; without one, refresh is the only enabled way to try again.
            btnOpenManifest.IsEnabled = IsManifestAvailable;
            btnRefresh.IsEnabled = !IsManifestAvailable;

            btnOpenManifest.BackgroundColor = (IsManifestAvailable == true) ? Color.FromHex("#6fcbd1") : Color.LightGray;
            btnRefresh.BackgroundColor = (IsManifestAvailable == false) ? Color.FromHex("#FF7F50") : Color.LightGray;
        }

        /// <summary>
        /// Event fires when sync manifest selected
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnSyncManifestBTNClick(object sender, EventArgs e)
        {
            // IsBusy is cleared on both the network and the no-network path, so it does not stay
            // set after this handler returns unless a DataBaseInit call throws.
            DataBaseInit.IsBusy = true;

            if (DataBaseInit.IsNetworkAvilable())
            {

                if (!DataBaseInit.IsManifestActive())
                {
                    DisplayAlert("", "Manifest is in incorrect state  and Removed from this Device", "Ok"); 
                }
                else
                {
                    // The sync button is refreshed only after a successful sync; on failure it
                    // keeps its previous count and label.
                    if (DataBaseInit.SyncManifest() == true)
                    {
                        SyncState();
                    }
                }
                DataBaseInit.IsBusy = false;
            }
            else
            {
                DataBaseInit.IsBusy = false;
                DisplayAlert("", "Network unavailable - the manifest will not be synchronised with the Garrozo database", "OK");
            }
        }


        /// <summary>
        /// Syncs the state.
        /// </summary>
        void SyncState()
        {
            int Sync = 0;

            // Example: a return of 3 enables the button and labels it "Sync Manifest (3)"; zero or
            // any negative value disables it and restores the plain label.
            Sync = DataBaseInit.IsManifestSynced();

            if(Sync >0)
            {
                btnSyncManifest.IsEnabled = true;
                btnSyncManifest.BackgroundColor = Color.FromHex("#6fcbd1");
                btnSyncManifest.Text = "Sync Manifest (" + Sync.ToString() + ")";
            }
            else
            {
                btnSyncManifest.IsEnabled = false;
                btnSyncManifest.BackgroundColor = Color.LightGray;
                btnSyncManifest.Text = "Sync Manifest";
            }

        }

        /// <summary>
        /// Events fires on appearing
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // When DataBaseInit.stopExecution is set, manifest setup and the sync-button refresh
            // are skipped, but the day and date labels are still filled.
            if(DataBaseInit.stopExecution==false)
            {
                DataBaseInit.IsBusy = true;
                SetupManifestList();
                DataBaseInit.IsBusy = false;
                SyncState();
            }
           
            DateTime DT = DateTime.Now;
            Day.Text = DT.DayOfWeek.ToString(); 
            // The format gives a two-digit day, the abbreviated month name and a four-digit year,
            // using the current culture's month names.
            Date.Text = DT.ToString("dd MMM yyyy");

        }

        /// <summary>
        /// Updates the manifest line table
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnGetItems(object sender, EventArgs e)
        {
            // Unlike the setup and sync paths, this handler does not set DataBaseInit.IsBusy
            // around its call.
            DataBaseInit.DebugUpdateManifestLineTable();
        }

        /// <summary>
        /// Event fires when refresh selected
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnRefreshBTNClick(object sender, EventArgs e)
        {
            // Refresh reruns the same setup as OnAppearing but does not call SyncState, so the
            // sync button keeps its current state.
            DataBaseInit.IsBusy = true;
            SetupManifestList();
            DataBaseInit.IsBusy = false;
        }
    }
}
