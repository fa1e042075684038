/*
 * Each time the page appears, it checks for an existing stock take and labels its button Open or
 * Create, and the click handler creates one externally only when none was found.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Stock : ContentPage
    {
        /// <summary>
        /// Set in OnAppearing and read by OnStockTakeClick; true only when neither the local check
        /// nor the external lookup found a stock take.
        /// </summary>
        bool IsNew;
        public Stock()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            DataBaseInit.CreateDummyStockTake_Local();
            System.Data.DataTable dataTable = null;
            // The local check comes first, so the external lookup runs only when nothing is loaded
            // locally.
            if (DataBaseInit.IsStockTakeLoaded())
            {
                btnCreateOpen.Text = "Open Stock Take";
                IsNew = false;
            }
            else if (DataBaseInit.GetExistingStockTake_External(ref dataTable))
            {
                btnCreateOpen.Text = "Open Stock Take";
                IsNew = false;
            }
            else
            {
                btnCreateOpen.Text = "Create Stock Take";
                IsNew = true;
            }
        }
        void OnStockTakeClick(object sender, EventArgs e)
        {
            if (IsNew)
            {
                DataBaseInit.CreateStockTake_External();
            }
            Navigation.PushAsync(new StockTake());
        }
    }
}
