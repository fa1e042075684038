using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ContactEdit : ContentPage
	{
		double ConId;
		public ContactEdit (double ContactId)
		{
			InitializeComponent ();
			ConId = ContactId;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Runs on every appearance, so returning to this page sets the lock to "Y" again; Save
			// and leaving the page set it back to "N".
			DataBaseInit.UpdateLocking_External(ConId, "Y", "COMCON");

			DataBaseInit.ContactList ObjContact = DataBaseInit.GetContact_Local(ConId);
			tvContactName.Text = ObjContact.ContactName;
			tvPhone.Text = ObjContact.DirectPhone;
			tvMobile.Text = ObjContact.Mobile;
			tvEmail.Text = ObjContact.EMail;

			// The XAML starts with Content hidden and the indicator showing; swapping them only
			// after the fields are filled keeps blank entries off screen.
			activityIndicator.IsVisible = false;
			Content.IsVisible = true;
		}

		protected async void OnUpdateContact(Object sender,EventArgs e)
		{
			if (DataBaseInit.UpdateLocking_External(ConId, "N", "COMCON"))
			{
				if (DataBaseInit.UpdateContact_External(tvContactName.Text, tvPhone.Text, tvMobile.Text, tvEmail.Text, ConId))
				{
					System.Data.DataTable dtContacts = null;
					if (DataBaseInit.GetContactExternal(ref dtContacts, -1, ConId))
					{
						await DisplayAlert("", "Contact successfully updated", "OK");
					}
					await Navigation.PopModalAsync();
					return;
				}
			}
			// The screen stays open with the edits when releasing the lock or saving fails.
			await DisplayAlert("", "Contact could not be updated - please try again", "OK");
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			DataBaseInit.UpdateLocking_External(ConId, "N", "COMCON");
		}
	}
}
