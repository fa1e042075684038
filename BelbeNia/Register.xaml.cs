/*
 * Runs the device registration page. The constructor adjusts entry colours for the platform, and
 * OnAppearing removes a Setting page from the stack and prefills the database field. The Register
 * button drives a staged sequence: it locks the controls, shows each stage on the button with
 * two-second pauses, calls AppRegister with the entries and device ID, then runs CreateTables and
 * UpdateRegistration. On success it pushes the tabbed page and drops this page. Each failure shows
 * an alert, restores the Register label and unlocks the controls.
 */
using GarrozoAndroidConnection;
using Plugin.DeviceInfo;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Register : ContentPage
    {
        bool RegisterFailed;

        public Register()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            var Platform = Device.RuntimePlatform;
            switch (Platform)
            {
                // Only Android gets lighter text and placeholder colours on the three entries; iOS
                // and UWP keep their XAML values.
                case "Android":
                    ebDBReg.TextColor = Color.WhiteSmoke;
                    ebUN.TextColor = Color.WhiteSmoke;
                    ebPW.TextColor = Color.WhiteSmoke;
                    ebDBReg.PlaceholderColor = Color.LightGray;
                    ebUN.PlaceholderColor = Color.LightGray;
                    ebPW.PlaceholderColor = Color.LightGray;
                    break;

                case "iOS":
                    break;

                case "UWP":
                    break;
            }
        }

        /// <summary>
        /// Uses the button's colour and label as the progress display; the body contains no await,
        /// so awaiting it completes as soon as both properties are set.
        /// </summary>
        async Task SetRegisterButton(string BGColor, string Text)
        {
            btnReg.BackgroundColor = Color.FromHex(BGColor);
            btnReg.Text = Text;
        }

        async void OnRegisterBTNClick(object sender, EventArgs e)
        {
            string CompanyName = "";
            string DBName = "";
            string RegStatus = "";
            string LoginName = "";
            double Version = 0;
            string EMail = "";
            string Error = "";
            string DisplayVersion = "";
            string DeviceID;

            // Making the entries and button input-transparent blocks edits and repeat clicks while
            // registration runs; each path through the try or catch below clears it again.
            ebDBReg.InputTransparent = true;
            ebUN.InputTransparent = true;
            ebPW.InputTransparent = true;
            btnReg.InputTransparent = true;

            await SetRegisterButton("#6fcbd1", "Starting Registration...");
            // Each stage pauses two seconds so its label can be read, so a fully successful run
            // waits about ten seconds in total.
            await Task.Delay(2000);
            // The device ID is sent to AppRegister and later stored by UpdateRegistration.
            DeviceID = CrossDeviceInfo.Current.Id;

            try
            {
                await SetRegisterButton("#6fcbd1", "Logging in...");
                await Task.Delay(2000);

                if (DataBaseInit.IsNetworkAvilable() == true)
                {
                    // AppRegister takes the database key, user name and password from the entries
                    // plus the device ID, and receives the other locals by ref; the values left in
                    // them decide the branches below and feed UpdateRegistration.
                    if (DataBaseInit.pda.AppRegister(ref DisplayVersion, ref Version, ebDBReg.Text, ebUN.Text, ebPW.Text, DeviceID, ref CompanyName, ref DBName, ref RegStatus, ref LoginName, ref EMail, ref Error) == GarrozoDataAccess.pdaResult.pda_SUCCESS)
                    {
                        // A successful call is not enough on its own: any other RegStatus is
                        // appended to the alert, for example Registration Failed - followed by the
                        // status text.
                        if (RegStatus == "Authenticated")
                        {
                            await SetRegisterButton("#6fcbd1", "Authenticated...");
                            await Task.Delay(2000);

                            // If CreateTables returns false the failure is shown and the button
                            // reset.
                            if (DataBaseInit.CreateTables() == true)
                            {
                                await SetRegisterButton("#6fcbd1", "Updating Device...");
                                await Task.Delay(2000);

                                // Stores the AppRegister outputs together with the entered key,
                                // credentials and device ID; a false result shows the generic
                                // failure alert.
                                if (DataBaseInit.UpdateRegistration(DisplayVersion, Version, CompanyName, DBName, ebDBReg.Text, ebUN.Text, ebPW.Text, DeviceID, LoginName, EMail) == true)
                                {
                                    await SetRegisterButton("#00e64d", "Successfully Registered");
                                    await Task.Delay(2000);

                                    // After pushing the tabbed page, the Register page is removed
                                    // from the stack so Back cannot return to it; the break ends
                                    // the loop at the first match.
                                    Application.Current.MainPage.Navigation.PushAsync(new GarrozoTabbedPage(0, ""));
                                    foreach (Page p in Navigation.NavigationStack)
                                    {
                                        if (p.GetType().Name.ToUpper() == "REGISTER")
                                        {
                                            Application.Current.MainPage.Navigation.RemovePage(p);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    await DisplayAlert("", "Registration Failed", "OK");
                                    await SetRegisterButton("#FF7F50", "Register");
                                }
                            }
                            else
                            {
                                await DisplayAlert("", "Registration Failed", "OK");
                                await SetRegisterButton("#FF7F50", "Register");
                            }
                        }
                        else
                        {
                            await DisplayAlert("", "Registration Failed - " + RegStatus, "OK");
                            await SetRegisterButton("#FF7F50", "Register");
                        }
                    }
                    else
                    {
                        // When AppRegister does not return Success, Error carries the message to
                        // show; an empty Error falls back to the network message.
                        if (Error == "")
                        {
                            Error = "Could Not Connect - Please Check Your Network Connection & Try Again";
                        }

                        await DisplayAlert("", Error, "OK");
                        await SetRegisterButton("#FF7F50", "Register");
                    }
                }
                else
                {
                    await DisplayAlert("", "Could Not Connect - Please Check Your Network Connection & Try Again", "OK");
                    await SetRegisterButton("#FF7F50", "Register");
                }

                // Reached on every branch of the try, including after a successful navigation.
                btnReg.InputTransparent = false;
                ebDBReg.InputTransparent = false;
                ebUN.InputTransparent = false;
                ebPW.InputTransparent = false;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above resets the button to Register and shows the
                // exception message.
                SetRegisterButton("#FF7F50", "Register");
                DisplayAlert("Error", ex.Message, "OK");

                btnReg.InputTransparent = false;
                ebDBReg.InputTransparent = false;
                ebUN.InputTransparent = false;
                ebPW.InputTransparent = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Removes a Setting page (pushed inside its own NavigationPage) left on the stack so
            // Back from here does not return to it; only the first match is removed.
            foreach (Page p in Navigation.NavigationStack)
            {
                if (((p as NavigationPage)?.RootPage ?? p).GetType().Name.ToUpper() == "SETTING")
                {
                    Application.Current.MainPage.Navigation.RemovePage(p);
                    break;
                }
            }

            // Prefills the database key from DataBaseInit each time the page appears, replacing
            // any text left in the entry.
            ebDBReg.Text = DataBaseInit.GetDBKey();
        }
    }
}
