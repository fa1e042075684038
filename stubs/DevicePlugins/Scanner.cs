// Stand-in for ZXing.Net.Mobile.Forms (scanner page), used where the real device library can't run.
// Only the members the app calls; the phone host gives the camera frame as an image file (ScanFile), decoded with ZXing.Net.
using System.IO;
using StbImageSharp;
using Xamarin.Forms;
using ZXing;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        /// <summary>Raised for each barcode found while scanning.</summary>
        public event ScanResultDelegate OnScanResult;

        /// <summary>True while the page is shown, until the app turns it off.</summary>
        public bool IsScanning { get; set; }

        protected override void OnAppearing() { base.OnAppearing(); IsScanning = true; }

        protected override void OnDisappearing() { IsScanning = false; base.OnDisappearing(); }

        /// <summary>Phone host: the camera sees this PNG/JPEG image. Raises OnScanResult and returns true when scanning and a barcode is found.</summary>
        public bool ScanFile(string path)
        {
            if (!IsScanning) return false;
            var image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            var reader = new BarcodeReaderGeneric { Options = { TryHarder = true } };
            var result = reader.Decode(new RGBLuminanceSource(image.Data, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32));
            if (result == null) return false;
            OnScanResult?.Invoke(result);
            return true;
        }
    }
}
