/*
 * Settings page showing the database version, account details and a preferred-use picker, with
 * actions for logout and sending the device database. On each appearance it reads stored values
 * through DataBaseInit, raising DataBaseInit.IsBusy while it fills the controls, then reveals the
 * content. Picker changes are written back to DataBaseInit at once.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Setting : ContentPage
    {
        /// <summary>
        /// Seven color entries, filled in the constructor before the binding context is set.
        /// </summary>
        public List<Colors> colors { get; set; }

        public Setting()
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, true);
            NavigationPage.SetHasNavigationBar(this, false);

            colors = new List<Colors>();
            colors.Add(new Colors("Red"));
            colors.Add(new Colors("Blue"));
            colors.Add(new Colors("Green"));
            colors.Add(new Colors("Orange"));
            colors.Add(new Colors("#E82583"));
            colors.Add(new Colors("Purple"));
            colors.Add(new Colors("Yellow"));
            // The page is its own binding context, set once the colors list is filled so bindings
            // see its colors.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DataBaseInit.IsBusy = true;
            LoadSettings();
            DBLabel.Text = "Database Version: " + DataBaseInit.GetDisplayVersion();
            tvUserName.Text = DataBaseInit.GetLoginName();
            tvEmail.Text = DataBaseInit.GetUserEmail();
            // Account sections show only when a login name is present; an empty name hides both.
            AccSettings.IsVisible = (tvUserName.Text != "");
            AccSettingsLabel.IsVisible = (tvUserName.Text != "");
            tvSendData.IsVisible = false;
            DataBaseInit.IsBusy = false;
            Content.IsVisible = true;
        }

        void LoadSettings()
        {
            // If this changes the index, SelectedIndexChanged fires and writes the loaded value
            // back.
            PreferredUse.SelectedIndex = DataBaseInit.GetPreferredUse();
        }

        void OnLogout(object sender, EventArgs e)
        {
            // Logout and the move to Register happen only when a registration exists; otherwise
            // the tap does nothing.
            if(DataBaseInit.CheckRegistration())
            {
                DataBaseInit.AppLogout();
                Application.Current.MainPage.Navigation.PushAsync(new Register());
            }
        }

        void OnPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = (Picker)sender;
            int selectedIndex = picker.SelectedIndex;

            // An index of -1 means nothing is selected, so no setting is written.
            if (selectedIndex != -1)
            {
                // The picker's ClassId serves as the setting key, so one handler can serve several
                // pickers.
                DataBaseInit.UpdateSetting_Local(picker.ClassId.ToString(), selectedIndex);
            }
        }

        void OnSendDatabase(object sender, EventArgs e)
        {
            // A false result is reported to the user as an empty device database.
            if(DataBaseInit.SendDatabase_External())
                DisplayAlert("", "Journal created in the Garrozo database containing the device's database details", "OK");
            else
                DisplayAlert("", "Contents of device's database is empty", "OK");
        }
    }
}
