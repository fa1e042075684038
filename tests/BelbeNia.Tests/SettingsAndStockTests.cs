/*
 * Covers logging out, the Stock tab with its barcode scanning and line removal, the offline check
 * on that tab, and pages opened directly rather than through a start. The test class swaps the
 * static connectivity plugin and restores it in Dispose. It also writes a generated barcode image
 * into the harness folder for the host's scan command.
 */
using System;
using System.IO;
using System.Linq;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Xunit;
using ZXing;

namespace BelbeNia.Tests
{
    /// <summary>
    /// Settings, the stock tab and the screens no start reaches, through the phone host.
    /// </summary>
    public class SettingsAndStockTests : IDisposable
    {
        readonly Harness harness = new Harness();
        /// <summary>
        /// The current connectivity is saved because one test replaces the static
        /// CrossConnectivity.Current, and later tests need the real one back.
        /// </summary>
        readonly IConnectivity connectivity = CrossConnectivity.Current;

        public void Dispose()
        {
            // The connectivity is restored before the harness is disposed, even when a test has
            // failed.
            CrossConnectivity.Current = connectivity;
            harness.Dispose();
        }

        /// <summary>
        /// Reports no connection, so the Stock tab refuses to open.
        /// </summary>
        sealed class Offline : IConnectivity
        {
            public bool IsConnected => false;
        }

        [Fact]
        public void LogoutSignsOutOnTheServerAndOffersTheStoredKey()
        {
            // Start with no user shows the Register page. Register then signs in as a user would,
            // which creates a server session.
            harness.Start();
            harness.Register("DEMO-KEY-0001", "driver1", "pass1");
            var settings = harness.Run("tap Setting");
            Assert.Contains("tvEmail: dan.miller@garrozo.example", settings);
            Assert.Single(harness.Server.Store.Sessions);
            // Logging out ends that session on the server and clears the phone's registration. The
            // Register page comes back with the key already filled in.
            var register = harness.Run("tap Logout");
            Assert.Contains("ebDBReg = \"DEMO-KEY-0001\"", register);
            Assert.Empty(harness.Server.Store.Sessions);
            Assert.False(DataBaseInit.CheckRegistration());
            // Going back after logout does not return to Settings, since the Register page
            // replaced the stack.
            Assert.DoesNotContain("Page: Settings", harness.Run("back"));
        }

        /// <summary>A CODE 128 barcode as a 24-bit BMP file.</summary>
        string Barcode(string text)
        {
            // ZXing renders the text as CODE 128 into raw pixels with 4 bytes per pixel.
            var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.CODE_128, Options = { Width = 300, Height = 80, Margin = 10 } }.Write(text);
            // BMP rows are padded to a multiple of 4 bytes. For example, a width of 301 gives 903
            // bytes, and (903 + 3) & ~3 = 904.
            int stride = (pixels.Width * 3 + 3) & ~3;
            // The 54 bytes are the 14-byte file header plus the 40-byte info header, followed by
            // the padded rows.
            var bmp = new byte[54 + stride * pixels.Height];
            "BM"u8.CopyTo(bmp);
            // These fields are the total file size (offset 2), pixel data offset (10), info header
            // size (14), width (18) and height (22). After them come 1 plane and 24 bits per
            // pixel.
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(54).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(pixels.Width).CopyTo(bmp, 18);
            BitConverter.GetBytes(pixels.Height).CopyTo(bmp, 22);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
            // BMP stores rows bottom-up, so source row y goes to row Height - 1 - y. Only the
            // first three of each pixel's four bytes are copied.
            for (int y = 0; y < pixels.Height; y++)
                for (int x = 0; x < pixels.Width; x++)
                    for (int c = 0; c < 3; c++)
                        bmp[54 + (pixels.Height - 1 - y) * stride + x * 3 + c] = pixels.Pixels[(y * pixels.Width + x) * 4 + c];
            var path = Path.Combine(harness.Dir, "barcode.bmp");
            File.WriteAllBytes(path, bmp);
            return path;
        }

        [Fact]
        public void StockTakeListsLinesScansABarcodeAndRemovesALine()
        {
            harness.Start("driver1", "pass1");
            Assert.Contains("[Open Stock Take] btnCreateOpen", harness.Run("tap Stock"));
            var lines = harness.Run("tap Open Stock Take");
            Assert.Contains("1. KF24001 (Each) | Q-Connect Punched Pockets", lines);
            Assert.Contains("3. 297013 (Each)", lines);

            harness.Run("tap Scan Barcode");
            // The host's scan command reads the image file as the camera's barcode. The app shows
            // the decoded type and text, then stays on Stock Take.
            var scanned = harness.Run("scan " + Barcode("KF27001"));
            Assert.Contains("ALERT: The Barcode type is : CODE_128 | The text is : KF27001 [OK]", scanned);
            Assert.Contains("Page: Stock Take", scanned);

            // "Trash@2" taps the trash button in row 2. After confirming, KF27001 is gone from the
            // list.
            Assert.Contains("Remove this Item? [Yes] [No]", harness.Run("answer OK", "tap Trash@2"));
            Assert.Contains("Item removed from stock take", harness.Run("answer Yes"));
            Assert.DoesNotContain("KF27001", harness.Run("answer OK"));
        }

        [Fact]
        public void StockTabNeedsAConnection()
        {
            harness.Start("driver1", "pass1");
            harness.Run("tap Companies");
            // Connectivity goes offline after the Companies tab has loaded, so only the Stock tab
            // is affected.
            CrossConnectivity.Current = new Offline();
            Assert.Contains("An active network connection is required to access this tab [OK]", harness.Run("tap Stock"));
            Assert.Contains("Tabs: Manifests* | Companies | Stock", harness.Run("answer OK"));
            // The tabbed page opened here shows the companies loaded before.
            Assert.Contains("2. ACME01    | Acme Office Supplies", harness.Run("tap Companies"));
        }

        [Fact]
        public void NavigationGridAndContactsMenuOpenTheirPages()
        {
            harness.Start("driver1", "pass1");
            // Pages must be pushed on the UI thread. The "show" step then waits for the pushed
            // page to render.
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage.Navigation.PushAsync(new NavGrid()));
            harness.Run("show");
            var crm = harness.Run("tap Customers");
            Assert.Contains("UserLabel: Welcome Dan Miller", crm);
            Assert.Contains("Page: Companies", harness.Run("tap Companies"));
            // Two backs return from Companies to the navigation grid, where Manifests opens the
            // main manifests page.
            Assert.Contains("Page: Manifests (MainPage)", harness.Run("back", "back", "tap Manifests"));
            Assert.Contains("Tabs: Manifests* | Companies | Stock", harness.Run("back", "tap Home"));

            // The master-detail page opens on Manifests, and item 2 of its menu opens the page
            // with the welcome label.
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage.Navigation.PushAsync(new GarrozoMasterDetailPage()));
            Assert.Contains("Page: Manifests (MainPage)", harness.Run("show"));
            Assert.Contains("UserLabel: Welcome Dan Miller", harness.Run("select listView 2"));
        }
    }
}
