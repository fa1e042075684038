/*
 * Shows one journal entry, picked by the activity id given to the constructor, and reloads it each
 * time the page appears. The entry is looked up and copied into the labels only if the journal
 * fetch reports success; otherwise an alert is shown. Either way, the loading indicators are then
 * hidden and the content shown.
 */
using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class JournalDetail : ContentPage
    {
        /// <summary>
        /// Id of the entry to show, kept from the constructor for each later load.
        /// </summary>
        double ActId;
        public JournalDetail(double ActivityId)
        {
            InitializeComponent();
            ActId = ActivityId;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Loading here rather than in the constructor means each return to the page reads the
            // entry again.
            LoadJournalDetail();
        }

        private void LoadJournalDetail()
        {
            //get and populate all the journals in the database
            DataTable journalsTable = null;
            // Only the success flag is used here; the filled table is not read later in this
            // method.
            if (DataBaseInit.GetJournalsExternal(ref journalsTable, -1, -1, 0))
            {
                //get relevant journal
                DataBaseInit.JournalList currentJournal = DataBaseInit.GetJournalInfo(ActId);
                //set variables to allow parsing
                DateTime endDate = DateTime.Parse(currentJournal.EndDate);
                //load data
                JournalSubject.Text = currentJournal.EntrySubject;
                JournalText.Text = currentJournal.EntryText;
                Day.Text = currentJournal.Day;
                Month.Text = currentJournal.Month;
                EntryOwner.Text = currentJournal.EntryOwner.ToUpper();
                Category.Text = currentJournal.EntryType.ToUpper();
                // Shows only the hour and minute of the end date in 24-hour form, such as 14:05.
                Time.Text = endDate.ToString("HH:mm");

            }
            else
            {
                DisplayAlert("", "Unable to load journal detail", "OK");
            }
            //make content visible
            Loading.IsVisible = false;
            Loading.IsEnabled = false;
            Loading.IsRunning = false;
            activityIndicator.IsVisible = false;
            // Runs after both branches, so a failed load still shows the content, with its labels
            // left unfilled.
            Content.IsVisible = true;
        }
    }
}
