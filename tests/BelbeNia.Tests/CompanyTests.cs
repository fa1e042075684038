/*
 * Drives the app through the phone host to check the Companies tab: the grouped and searchable
 * company list, refreshing it from the server, the old-key "Coming Soon" path, and the company and
 * contact pages with their journals, edit locks and saves. Each test starts the phone through its
 * own Harness. It changes the back office's store directly, under Store.Sync, to set up data,
 * locks and faults. It then reads the result either from the rendered screen text or from the
 * store.
 */
using System;
using System.Linq;
using Xunit;

namespace BelbeNia.Tests
{
    /// <summary>
    /// Company and contact lookup and editing through the phone host.
    /// </summary>
    public class CompanyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh back office and
        /// phone data folder, and Dispose tears them down afterwards.
        /// </summary>
        readonly Harness harness = new Harness();

        public void Dispose() => harness.Dispose();

        [Fact]
        public void CompaniesAreGroupedSearchedAndRefreshedFromTheServer()
        {
            // Passing a user to Start writes that registration into the phone database before the
            // app shows, so the test opens on the tabbed page rather than the Register page.
            harness.Start("driver1", "pass1");
            var list = harness.Run("tap Companies");
            // Names that begin with a digit go under "-- # --" and the rest under their first
            // letter. Row numbers run on across the groups, so Acme is row 2 after the single "#"
            // entry.
            Assert.Contains("-- # --\n  1. 3DDS01    | 3D Design Studio\n  -- A --\n  2. ACME01    | Acme Office Supplies", list);

            // "Eve Lin" is not part of any company name shown here, yet it finds Dunmore, so the
            // search also matches the companies' contacts.
            var byContact = harness.Run("type CompanySearch Eve Lin");
            Assert.Contains("1. DUNM01    | Dunmore Veterinary Practice", byContact);
            Assert.DoesNotContain("No results", byContact);
            // A lower-case fragment "gree" finds "Greenleaf Cafe", so the match is by substring
            // and ignores case.
            Assert.Contains("| Greenleaf Cafe", harness.Run("type CompanySearch gree"));
            // When nothing matches, the NoResults label appears instead of an empty list.
            Assert.Contains("NoResults: No results", harness.Run("type CompanySearch zzz"));

            // Company 108 is renamed on the server only after the phone has loaded its list, so
            // the new name can reach the phone only through a refresh.
            var harbour = harness.Server.Store.Companies.First(c => c.CompId == 108);
            // The store is shared with the running back office, so the rename and the later
            // Modified time are applied together under its Sync lock.
            lock (harness.Server.Store.Sync)
            {
                harbour.CompanyName = "Harbour Print & Sign";
                harbour.Modified = DateTime.Now.AddMinutes(1);
            }
            // Typing an empty search clears the filter, and pulling lvCustomers then asks the
            // server for changes.
            harness.Run("type CompanySearch ", "pull lvCustomers");
            // The refresh completes asynchronously, so the test waits for the new name to be
            // rendered rather than reading the screen at once.
            Assert.Contains("| Harbour Print & Sign", harness.Run("wait Harbour Print & Sign"));
        }

        [Fact]
        public void OldDatabaseVersionSaysComingSoonAndReturnsToManifests()
        {
            // The registration is written with the key "OLD-KEY-0001" in place of the default
            // "DEMO-KEY-0001". With that key, the Companies tab shows a notice instead of the
            // list.
            harness.Start("driver1", "pass1", "OLD-KEY-0001");
            Assert.Contains("Company & Contact Lookup - Coming Soon! [OK]", harness.Run("tap Companies"));
            // Dismissing the notice leaves the user on the tabs with Manifests still selected, as
            // the asterisk marks the current tab.
            Assert.Contains("Tabs: Manifests* | Companies | Stock", harness.Run("answer OK"));
        }

        [Fact]
        public void CompanyDetailShowsContactsJournalsAndSavesAnEdit()
        {
            // The web site of company 109 is set before the phone starts, so it is loaded with the
            // list. The last step of the test reads it back from a company other than the one
            // being edited.
            harness.Server.Store.Companies.First(c => c.CompId == 109).WebSite = "http://www.3d-design.example";
            harness.Start("driver1", "pass1");
            // Row 2 is Acme Office Supplies, company 101 in the store, which the rest of the test
            // edits.
            var detail = harness.Run("tap Companies", "select lvCustomers 2");
            Assert.Contains("CompanyHeaderLabel: Acme Office Supplies", detail);
            Assert.Contains("txtPrimaryContact: Alice Moss (tap)", detail);
            // The phone, mail and web-site buttons do not navigate. The host reports the requested
            // action as a "phone:" line, with the number or URL it was given.
            Assert.Contains("phone: dial 01632 960101", harness.Run("tap btnPhone"));
            Assert.Contains("phone: mail", harness.Run("tap btnEmail"));
            Assert.Contains("phone: open http://www.acme-office.example", harness.Run("tap txtWebSite"));
            Assert.Contains("2. Ben Hart | Buyer", harness.Run("tap Contacts"));
            Assert.Contains("Quarterly stationery review", harness.Run("tap Journals"));

            // The page shows the journals again each time it reappears, here after leaving the edit page unsaved.
            var journals = harness.Server.Store.Journals.ToList();
            // Only the server's journals for company 101 are removed. The copy taken just before
            // is put back afterwards so the reload can be seen in both directions.
            lock (harness.Server.Store.Sync) harness.Server.Store.Journals.RemoveAll(j => j.CompId == 101);
            // Opening Edit and going back without saving brings the company page back, which
            // reloads its journals.
            var noJournals = harness.Run("tap Edit", "back");
            // Leaving the edit page unsaved must also release the edit lock. An empty Locks
            // collection shows that none is left behind.
            Assert.Empty(harness.Server.Store.Locks);
            Assert.Contains("There are no journals to show for this company.", noJournals);
            Assert.DoesNotContain("Quarterly stationery review", noJournals);
            lock (harness.Server.Store.Sync) harness.Server.Store.Journals = journals;
            var again = harness.Run("tap Edit", "back");
            Assert.Contains("Quarterly stationery review", again);
            Assert.DoesNotContain("There are no journals", again);

            // The lock is recorded against a different device id, so the phone refuses to open the
            // edit page. Setting the holder to null at the next step removes the lock again.
            harness.Server.Store.SetLock("COM", 101, "another-phone");
            Assert.Contains("Company is currently locked for editing [OK]", harness.Run("tap Edit"));
            harness.Server.Store.SetLock("COM", 101, null);
            // "answer OK" dismisses the locked alert before Edit is tapped again. This time no
            // lock is held, so the edit page opens.
            harness.Run("answer OK", "tap Edit", "type tvCompanyName Acme Office Supplies Ltd");
            // The update procedure is made to fail with SQL error 50000. The user sees a generic
            // retry message rather than the server's text.
            harness.Server.Store.Faults["app_UpdateCompany"] = new GarrozoServer.SqlFault(50000, "Company is in use");
            Assert.Contains("Company could not be updated - please try again [OK]", harness.Run("tap Save"));
            // After the failed save, the edit page keeps the typed name, so the user can retry
            // without typing it again.
            Assert.Contains("tvCompanyName = \"Acme Office Supplies Ltd\"", harness.Run("answer OK"));
            harness.Server.Store.Faults.Clear();
            // With the fault cleared, the same Save succeeds without the name being entered again.
            Assert.Contains("Company successfully updated [OK]", harness.Run("tap Save"));
            Assert.Contains("CompanyHeaderLabel: Acme Office Supplies Ltd", harness.Run("answer OK"));
            // The save must reach the server record and release its lock, and the company header
            // must show the new name.
            Assert.Equal("Acme Office Supplies Ltd", harness.Server.Store.Companies.First(c => c.CompId == 101).CompanyName);
            Assert.Empty(harness.Server.Store.Locks);
            // The list and its search reflect the saved name once the user goes back, without a
            // manual refresh.
            Assert.Contains("| Acme Office Supplies Ltd", harness.Run("back", "type CompanySearch acme"));
            // Company 109 is row 1 for the search "3d". Its web site comes from the server value
            // set before start, not from the edited company.
            Assert.Contains("phone: open http://www.3d-design.example", harness.Run("type CompanySearch 3d", "select lvCustomers 1", "tap txtWebSite"));
        }

        [Fact]
        public void ContactDetailShowsJournalsAndSavesAnEdit()
        {
            harness.Start("driver1", "pass1");
            // The primary contact field on the company page opens that contact's own page.
            var contact = harness.Run("tap Companies", "select lvCustomers 2", "tap txtPrimaryContact");
            Assert.Contains("ContactHeaderLabel: Alice Moss", contact);
            Assert.Contains("phone: dial", harness.Run("tap txtDirectPhone"));
            Assert.Contains("phone: dial", harness.Run("tap txtMobile"));
            Assert.Contains("phone: mail", harness.Run("tap btnEmail"));

            // A contact is looked up by its id among the contacts the company page stored.
            harness.Run("back", "tap Contacts");
            // Making the contact-list procedure fail does not stop Ben Hart from opening. This
            // shows the page uses contacts already held rather than asking the server again.
            harness.Server.Store.Faults["app_ContactList"] = new GarrozoServer.SqlFault(50000, "Contacts are in use");
            Assert.Contains("ContactHeaderLabel: Ben Hart", harness.Run("select lvContacts 2"));
            harness.Server.Store.Faults.Clear();
            // The Company tab and the primary contact field bring back Alice Moss's page, whose
            // journals are checked next.
            harness.Run("back", "tap Company", "tap txtPrimaryContact");

            // Row 1 of the contact's journals opens the journal page, which splits the entry's
            // date and time into separate fields.
            var journal = harness.Run("tap Journals", "select lvJournals 1");
            Assert.Contains("JournalSubject: Quarterly stationery review", journal);
            // The month is shown as a three-letter capitalised name, and the owner and category
            // also appear in capitals.
            Assert.Contains("Day: 14", journal);
            Assert.Contains("Month: MAY", journal);
            Assert.Contains("JournalText: Agreed to trial recycled copier paper next quarter.", journal);
            Assert.Contains("EntryOwner: DAN MILLER", journal);
            Assert.Contains("Category: MEETING", journal);
            Assert.Contains("Time: 10:45", journal);

            // Opening the contact edit page and leaving it unsaved releases its lock, just as for
            // a company.
            harness.Run("back", "tap Edit", "back");
            Assert.Empty(harness.Server.Store.Locks);
            // Only the mobile number is changed, and the save must reach contact 201 on the
            // server.
            harness.Run("tap Edit", "type tvMobile 07700 900999");
            Assert.Contains("Contact successfully updated [OK]", harness.Run("tap Save"));
            harness.Run("answer OK");
            Assert.Equal("07700 900999", harness.Server.Store.Contacts.First(c => c.ContactId == 201).Mobile);
        }
    }
}
