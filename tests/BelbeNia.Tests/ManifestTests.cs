/*
 * Follows a driver's day through the phone host. This covers loading a manifest, the job list and
 * its on-hold prompt, job details and items, and proof of delivery by signature or photo. It also
 * covers completing lines with the upload server down and closing the manifest. Each test starts
 * the phone through its own Harness and sets up the back office store beforehand or injects
 * faults. It then checks both the phone's local database, through DataBaseInit, and the server's
 * manifest lines.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelbeNia.Tests
{
    /// <summary>
    /// A driver's day through the phone host: the Manifests tab, the job list, job details, items,
    /// proof of delivery, synchronising and completing the manifest.
    /// </summary>
    public class ManifestTests : IDisposable
    {
        /// <summary>
        /// A new Harness per test gives each one its own server and phone folder. DataBaseInit is
        /// static, so the tests rely on the assembly running them one at a time.
        /// </summary>
        readonly Harness harness = new Harness();

        public void Dispose() => harness.Dispose();

        /// <summary>
        /// Returns the server's copy of a manifest line, as opposed to
        /// DataBaseInit.GetManifestLineDetail, which reads the phone's copy.
        /// </summary>
        GarrozoServer.ManifestLine Line(double id) => harness.Server.Store.FindLine(id);

        [Fact]
        public void ManifestsTabShowsTheDayAndLoadsTheManifest()
        {
            // Day and date are taken from the clock, as the Manifests tab shows today's.
            var screen = harness.Start("driver1", "pass1");
            Assert.Contains("Day: " + DateTime.Now.DayOfWeek, screen);
            Assert.Contains("Date: " + DateTime.Now.ToString("dd MMM yyyy"), screen);
            // With a manifest loaded, Open Manifest is enabled and Refresh is disabled. The
            // trailing newline checks that no "(disabled)" follows the button.
            Assert.Contains("[Open Manifest] btnOpenManifest\n", screen);
            Assert.Contains("[Refresh] btnRefresh (disabled)", screen);
            // The four lines of driver1's manifest are stored in the phone database at start,
            // before the job list is opened.
            Assert.Equal(4, DataBaseInit.GetManifest_Local().Count);
        }

        [Fact]
        public void DriverWithoutAManifestIsToldAndCanRefresh()
        {
            // driver2 has no manifest, so the start shows an alert. Afterwards the buttons are
            // reversed: Open Manifest is disabled and Refresh is enabled.
            Assert.Contains("No Manifest Available To Load [Ok]", harness.Start("driver2", "pass2"));
            var screen = harness.Run("answer Ok");
            Assert.Contains("[Open Manifest] btnOpenManifest (disabled)", screen);
            Assert.Contains("[Refresh] btnRefresh\n", screen);
        }

        [Fact]
        public void ManifestCompletedOnTheServerIsRemovedFromThePhone()
        {
            harness.Start("driver1", "pass1");
            // The manifest is marked "T" on the server after the phone has loaded it.
            harness.Server.Store.Manifests[0].Status = "T";
            // Start with no user keeps the stored registration and data. The restart finds the
            // server's status and deletes the manifest from the phone.
            Assert.Contains("Manifest is in incorrect state  and Removed from this Device", harness.Start());
            Assert.False(DataBaseInit.IsManifestLoaded());
        }

        [Fact]
        public void JobListShowsLinesAsksBeforeAnOnHoldJobAndReachesPhoneMailAndMaps()
        {
            harness.Server.Store.FindLine(2002).ContactPhone = "";
            harness.Start("driver1", "pass1");
            var list = harness.Run("tap Open Manifest");
            Assert.Contains("1. [Delivery] | tvQuantity: 14 | tvBoxes: 2 | tvCompanyName: Acme Office Supplies", list);
            Assert.Contains("Order ID(s): SO-50211, SO-50212", list);
            Assert.Contains("4. [Collection]", list);

            // Row 3 belongs to an on-hold customer. Answering No stays on the list instead of
            // opening the job.
            Assert.Contains("The customer is currently on hold. Continue? [Yes] [No]", harness.Run("select lvManifestLines 3"));
            Assert.Contains("Page: Today's Jobs", harness.Run("answer No"));

            Assert.Contains("phone: dial 01632 960101", harness.Run("tap btnPhone"));
            Assert.Contains("phone: mail orders@acme-office.example", harness.Run("tap btnEmail"));
            // Directions go out as a geo: URI with a query.
            Assert.Contains("phone: open geo:0,0?q=", harness.Run("tap btnDirections"));

            harness.Run("select lvManifestLines 2");
            // With the phone number blanked, the phone button shows an alert instead of dialling.
            Assert.Contains("No contact number available for this company [OK]", harness.Run("tap btnPhone"));
        }

        [Fact]
        public void SaveSkipKeepsTheNotesAndSkipsTheLine()
        {
            harness.Start("driver1", "pass1");
            harness.Run("tap Open Manifest", "select lvManifestLines 1", "type ebLineNotes Gate code 1234");
            Assert.Contains("Page: Today's Jobs", harness.Run("tap Save / Skip"));
            // The phone marks the line "V", which displays as Skipped, and the notes reach the
            // server's copy.
            Assert.Equal("V", DataBaseInit.GetManifestLineDetail(2001).LineStatus);
            Assert.Equal("Gate code 1234", Line(2001).Notes);
        }

        [Fact]
        public void ViewItemsShowsOnlyOnALineThatHasItems()
        {
            // Clearing 2002's items before start means only row 1 still has items, so only its
            // page offers View Items.
            Line(2002).Items.Clear();
            harness.Start("driver1", "pass1");
            Assert.Contains("[View Items]", harness.Run("tap Open Manifest", "select lvManifestLines 1"));
            Assert.DoesNotContain("[View Items]", harness.Run("back", "select lvManifestLines 2"));
        }

        [Fact]
        public void RemovedItemAndSignatureReachTheServerWhenTheJobIsCompleted()
        {
            harness.Start("driver1", "pass1");
            harness.Run("tap Open Manifest", "select lvManifestLines 1");
            var items = harness.Run("tap View Items");
            Assert.Contains("lvItems:", items);
            Assert.Equal(3, items.Split('\n').Count(l => l.StartsWith("  ") && l.Contains("|")));
            Assert.Contains("Remove this Item? [Yes] [No]", harness.Run("tap Trash"));
            Assert.Contains("Item has been marked for deletion", harness.Run("answer Yes"));
            // The notes entered after removing the item are the ones checked on the server once
            // the job completes.
            harness.Run("answer OK", "back", "type ebLineNotes Left at reception", "tap Get POD");

            // A fresh POD page starts with a blank signature pad.
            Assert.Contains("signature pad (blank)", harness.Run("show"));
            // After signing, Complete on the POD page goes back to Job Details. The final Complete
            // is tapped there and asks for confirmation.
            harness.Run("sign", "tap Complete");
            Assert.Contains("Page: Job Details", harness.Run("show"));
            Assert.Contains("Are you sure you wish to complete this note? [Yes] [No]", harness.Run("tap Complete"));
            harness.Run("answer Yes", "wait Today's Jobs");

            // The phone's own copy is checked first; the server copy is polled below.
            Assert.Equal("T", DataBaseInit.GetManifestLineDetail(2001).LineStatus);
            var line = Line(2001);
            // The server update arrives asynchronously, so this waits up to 50 × 100 ms = 5 s for
            // the status to change before asserting.
            for (int i = 0; i < 50 && line.LineStatus != "T"; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("T", line.LineStatus);
            Assert.Equal("Left at reception", line.Notes);
            Assert.NotNull(line.CompletedDT);
            // Only item 11, the one trashed earlier, is flagged as deleted on the server.
            Assert.Equal(new[] { 11 }, line.Items.Where(i => i.Deleted).Select(i => i.ItemId));
            var upload = File.ReadAllBytes(Path.Combine(harness.Server.UploadDir, "DEMO-KEY-0001", "ManifestLineId2001.png"));
            // The signature is uploaded under the registration key's folder as
            // ManifestLineId2001.png. The first four bytes are the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, upload.Take(4));
        }

        [Fact]
        public void BlankPadAsksAndTakePhotoStoresTheCameraPicture()
        {
            harness.Start("driver1", "pass1");
            harness.Run("tap Open Manifest", "select lvManifestLines 1", "tap Get POD");
            // Completing with a blank pad asks first. Answering No keeps the POD page open.
            Assert.Contains("Proof Of Delivery not entered, do you want to continue? [Yes] [No]", harness.Run("tap Complete"));
            Assert.Contains("signature pad (blank)", harness.Run("answer No"));

            var photo = Path.Combine(harness.Dir, "door.jpg");
            // The content only has to round-trip, since the test compares the stored bytes with
            // the file.
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            Assert.Contains("Page: Job Details", harness.Run("photo " + photo, "tap Take Photo"));
            // The camera picture is stored in the line's Signature field byte for byte, in place
            // of a drawn signature.
            Assert.Equal(File.ReadAllBytes(photo), DataBaseInit.GetManifestLineDetail(2001).Signature);
        }

        [Fact]
        public void LinesCompletedWhileTheServerIsUnreachableAreSyncedLater()
        {
            harness.Start("driver1", "pass1");
            var upload = DataBaseInit.SoapUrl;
            // Port 1 on loopback refuses connections, so every upload fails until the real URL is
            // restored.
            DataBaseInit.SoapUrl = "http://127.0.0.1:1/FileService2.asmx";
            harness.Run("tap Open Manifest");
            // Lines sort by status, so the second outstanding line is second once the first waits to sync.
            foreach (var n in new[] { "1", "2" })
            {
                harness.Run("select lvManifestLines " + n, "tap Complete", "answer Yes");
                // Each completed line shows an asynchronous alert telling the driver to sync
                // later, which is waited for and dismissed.
                Assert.Contains("Externally - Please Synchronise", harness.Run("wait Please Synchronise"));
                harness.Run("answer OK");
            }
            // Two lines wait to be synchronised, which is the count shown on the Sync Manifest
            // button after going back.
            Assert.Equal(2, DataBaseInit.IsManifestSynced());
            Assert.Contains("[Sync Manifest (2)] btnSyncManifest\n", harness.Run("back"));

            DataBaseInit.SoapUrl = upload;
            // With the URL restored, syncing clears the count and disables the button, and the
            // server then has both lines at "T".
            Assert.Contains("[Sync Manifest] btnSyncManifest (disabled)", harness.Run("tap Sync Manifest (2)"));
            Assert.Equal(2, harness.Server.Store.Manifests[0].Lines.Count(l => l.LineStatus == "T"));
        }

        [Fact]
        public void CompleteManifestConfirmsThenClosesItOnTheServer()
        {
            harness.Start("driver1", "pass1");
            harness.Run("tap Open Manifest");
            // The manifest status procedure is made to fail, so the confirmed completion is
            // abandoned.
            harness.Server.Store.Faults["pod_ManifestStatusUpdate"] = new GarrozoServer.SqlFault(50000, "Manifest is in use");
            Assert.Contains("Error Occured while completing the manifest - process abandoned [OK]", harness.Run("tap Complete Manifest", "answer Yes"));
            // After the failure the busy flag is cleared and the manifest stays on the phone, so
            // the driver can try again.
            Assert.False(DataBaseInit.IsBusy);
            Assert.True(DataBaseInit.IsManifestLoaded());

            harness.Server.Store.Faults.Clear();
            harness.Run("answer OK");
            // The first Complete Manifest prompt warns that lines not yet completed will be
            // removed from the device.
            Assert.Contains("The lines that are not completed will be removed from this device. Continue? [Yes] [No]", harness.Run("tap Complete Manifest"));
            Assert.Contains("Manifest Completed Successfully", harness.Run("answer Yes"));
            // Success closes the manifest on the server and removes it from the phone.
            Assert.Equal("T", harness.Server.Store.Manifests[0].Status);
            Assert.False(DataBaseInit.IsManifestLoaded());
        }
    }
}
