/*
 * A page that records proof of delivery for one manifest line, either as a signature drawn on the
 * pad or as a camera photo. The image stream is passed with the line id to
 * DataBaseInit.StoreSignature, and then the page pops itself off the navigation stack. Taking a
 * photo clears signatureUsed, so a later save skips the pad.
 */
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustSignature : ContentPage
    {
        private double _ManifestLineId;
        private Stream stream;
        public System.Windows.Input.ICommand OnSignatureCleared;

        /// <summary>
        /// Starts true and is set false only once a photo is stored, so the save handler does not
        /// also store the pad image.
        /// </summary>
        private Boolean signatureUsed = true;

        public CustSignature(double LineId)
        {
            InitializeComponent();

            // iOS keeps the navigation bar; every other platform hides it.
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    NavigationPage.SetHasNavigationBar(this, true);
                    break;

                case "Android":
                case "UWP":
                default:
                    NavigationPage.SetHasNavigationBar(this, false);
                    break;
            }
            btnCamera.Clicked += btnCamera_Clicked;
            _ManifestLineId = LineId;
            spCustomerSignature.Cleared += SignatureCleared;
        }

        private async void btnCamera_Clicked(object sender, EventArgs e)
        {
            MediaFile _TakePicture = await CrossMedia.Current.TakePhotoAsync(
                           new Plugin.Media.Abstractions.StoreCameraMediaOptions
                           {
                               CompressionQuality = 10,
                               PhotoSize = PhotoSize.Custom,
                               CustomPhotoSize = 15

                           });
            // A null result leaves the page open and stores nothing.
            if (_TakePicture != null)
            {
                signatureUsed = false;
                stream = _TakePicture.GetStream();
                DataBaseInit.StoreSignature(_ManifestLineId, stream);
                // The stream is disposed as soon as StoreSignature returns, so StoreSignature must
                // have finished reading it by then.
                stream.Dispose();
                _TakePicture.Dispose();
                await Navigation.PopAsync();
            }
        }

        async void OnSignatureSaveBTNClick(object sender, EventArgs e)
        {
            if (signatureUsed)
            {
                var saveImageSettings = new SignaturePad.Forms.ImageConstructionSettings
                {
                    Padding = 12,
                    StrokeColor = Color.FromRgb(25, 25, 25),
                    BackgroundColor = Color.White,
                    DesiredSizeOrScale = 1f
                };
                var signature = await spCustomerSignature.GetImageStreamAsync(SignaturePad.Forms.SignatureImageFormat.Png, saveImageSettings);

                // A null stream is treated as no signature entered.
                if (signature == null)
                {
                    var DialogResult = await DisplayAlert("", "Proof Of Delivery not entered, do you want to continue?", "Yes", "No");
                    if (!DialogResult)
                    {
                        // Answering No keeps the page open so the user can still sign.
                        return;
                    }
                }
                else
                {
                    DataBaseInit.StoreSignature(_ManifestLineId, signature);
                }
            }
            // Reached after storing, after choosing to continue without a signature, or when a
            // photo was already taken.
            await Navigation.PopAsync();
        }

        async void OnSignatureCancelBTNClick(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        void RemoveSpecificPage()
        {
            foreach (var page in Navigation.NavigationStack)
            {
                // The type name is compared in upper case, so the match ignores case. The break
                // stops the loop after the first match, so it does not go on enumerating the stack
                // after a page is removed.
                if (page.GetType().Name.ToUpper() == "LINEDETAIL")
                {
                    Xamarin.Forms.Application.Current.MainPage.Navigation.RemovePage(page);
                    break;
                }
            }
        }
        private void SignatureCleared(object sender, EventArgs e)
        {
            // The alert is not awaited, so the handler returns at once.
            DisplayAlert("", "Signature has been cleared", "OK");
        }

    }
}
