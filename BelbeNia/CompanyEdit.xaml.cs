using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CompanyEdit : ContentPage
    {
        double CompanyId;
        public CompanyEdit (double CompId)
		{
			InitializeComponent ();
            CompanyId = CompId;
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
        }

        //# Update for Company
        protected async void OnUpdateCompany(object sender, EventArgs e)
        {
            // The lock is released first; if releasing or saving fails, nothing is saved and the
            // screen stays open with the edits.
            if (DataBaseInit.UpdateLocking_External(CompanyId,"N", "COM"))
            {
                if (DataBaseInit.UpdateCompany_External(CompanyId, tvAccCode.Text, tvCompanyName.Text, tvPhone.Text, tvWebSite.Text))
                {
                    System.Data.DataTable dtCompanies = null;
                    if(DataBaseInit.GetCompanyExternal(ref dtCompanies))
                    {
                        await DisplayAlert("", "Company successfully updated", "OK");
                    }
                    // The screen closes once the company is saved, even when the reload fails. The
                    // success alert shows only when the reload succeeds too.
                    await Navigation.PopModalAsync();
                    return;
                }
            }
            await DisplayAlert("", "Company could not be updated - please try again", "OK");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadCompanyDetails();
            // The lock is taken after the fields are filled from the local copy, so the form shows
            // local data even if locking fails.
            DataBaseInit.UpdateLocking_External(CompanyId, "Y", "COM");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Leaving without saving releases the lock taken on appearing.
            DataBaseInit.UpdateLocking_External(CompanyId, "N", "COM");
        }

        private void LoadCompanyDetails()
        {
            DataBaseInit.CompanyList objDetail;

            objDetail = DataBaseInit.GetCustomerDetail_Local(CompanyId);
            tvAccCode.Text = objDetail.AccCode;
            tvCompanyName.Text = objDetail.CompanyName;
            tvPhone.Text = objDetail.Phone;
            tvWebSite.Text = objDetail.Website;
            // The spinner is visible and the fields are hidden until the details are loaded.
            activityIndicator.IsVisible = false;
            Content.IsVisible = true;
        }
    }
}
