/*
 * Builds the row template for the page's contact list; the factory runs once per cell and builds
 * new labels and buttons bound to that row's item (ContactName, Position, ContactId, DirectPhone,
 * EMail and the two button colours). The text stack on the left and the round phone and e-mail
 * buttons on the right sit in a white box. A one-unit strip of page background below that box
 * separates the rows. Taps go to the page's ClickContactPhone and ClickContactEmail handlers.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace BelbeNia
{
	public partial class CompanyDetail : ContentPage
	{
        // Contact list row: name, position, hidden id, phone and e-mail buttons
        private DataTemplate CreateContactTemplate()
        {
            // Each cell runs this lambda, so every row gets its own controls and its own Clicked
            // subscriptions, and its bindings resolve against that row's item.
            return new DataTemplate(() =>
            {
                Label lblContactName = new Label
                {
                    TextColor = Color.Black,
                    FontSize = 17
                };
                lblContactName.SetBinding(Label.TextProperty, "ContactName");

                Label lblPosition = new Label
                {
                    TextColor = Color.DarkSlateGray,
                    FontSize = 13
                };
                lblPosition.SetBinding(Label.TextProperty, "Position");

                // The label is never shown; it only holds the bound ContactId inside the row's
                // visual tree.
                Label lblContactId = new Label
                {
                    IsVisible = false
                };
                lblContactId.SetBinding(Label.TextProperty, "ContactId");

                StackLayout contactTextLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0
                };
                contactTextLayout.Children.Add(lblContactName);
                contactTextLayout.Children.Add(lblPosition);
                contactTextLayout.Children.Add(lblContactId);

                // A 20 radius on a 40 by 40 button makes it round, and the padding of 10 leaves a
                // 20 by 20 area for the icon.
                Button btnPhone = new Button
                {
                    StyleId = "btnPhone",
                    HeightRequest = 40,
                    WidthRequest = 40,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    BorderRadius = 20,
                    Image = "Phone",
                    Margin = new Thickness(0, 0, 10, 0),
                    Padding = new Thickness(10)
                };
                // No Command is bound, so the phone number bound here is only data that a Clicked
                // handler can read from the sending button.
                btnPhone.SetBinding(Button.CommandParameterProperty, "DirectPhone");
                // The colour comes from each item, so rows can tint their buttons differently.
                btnPhone.SetBinding(VisualElement.BackgroundColorProperty, "PhoneButtonColor");
                btnPhone.Clicked += ClickContactPhone;

                Button btnEmail = new Button
                {
                    StyleId = "btnEmail",
                    HeightRequest = 40,
                    WidthRequest = 40,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    BorderRadius = 20,
                    Image = "Mail",
                    Padding = new Thickness(10)
                };
                btnEmail.SetBinding(Button.CommandParameterProperty, "EMail");
                btnEmail.SetBinding(VisualElement.BackgroundColorProperty, "EmailButtonColor");
                btnEmail.Clicked += ClickContactEmail;

                // EndAndExpand pushes the buttons to the right edge and leaves the text stack on
                // the left.
                StackLayout buttonLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Padding = new Thickness(0, 0, 5, 0)
                };
                buttonLayout.Children.Add(btnPhone);
                buttonLayout.Children.Add(btnEmail);

                StackLayout rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                rowLayout.Children.Add(contactTextLayout);
                rowLayout.Children.Add(buttonLayout);

                // The padding is 19 on the left, 10 at the top and bottom, and 3 on the right.
                StackLayout innerLayout = new StackLayout
                {
                    BackgroundColor = Color.White,
                    Spacing = 0,
                    Padding = new Thickness(19, 10, 3, 10)
                };
                innerLayout.Children.Add(rowLayout);

                // A bottom padding of 1 shows the outer background as a thin line under the white
                // box.
                StackLayout outerLayout = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 1)
                };
                object pageBackground;
                // The page resources are checked first; the application resources are tried only
                // when the key isn't found there and an application exists.
                if (!Resources.TryGetValue("PageBackgroundColour", out pageBackground) && Application.Current != null)
                {
                    Application.Current.Resources.TryGetValue("PageBackgroundColour", out pageBackground);
                }
                // If neither dictionary holds a Color under that key, the outer background keeps
                // its default.
                if (pageBackground is Color)
                {
                    outerLayout.BackgroundColor = (Color)pageBackground;
                }
                outerLayout.Children.Add(innerLayout);

                // The ViewCell hosts the built layout as the list row.
                return new ViewCell
                {
                    View = outerLayout
                };
            });
        }
    }
}
