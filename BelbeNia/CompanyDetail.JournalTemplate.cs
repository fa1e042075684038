/*
 * Builds, in code, the visual cell for one journal entry: a white card inset on a page-coloured
 * margin, with a header row holding the subject on the left and a stacked day/month date block on
 * the right, a thin grey rule, then the entry text beside a right-pointing arrow image. The labels
 * bind to EntrySubject, Day, Month and EntryText, so each cell draws its values from its binding
 * context. The method is static, shares no page state, and each call returns a fresh ViewCell
 * typed as object.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelbeNia
{
    public partial class CompanyDetail : ContentPage
    {
        private static object CreateJournalEntryCell()
        {
            var journalSubject = new Label
            {
                StyleId = "JournalSubject",
                TextColor = Color.Black,
                FontSize = 16,
                WidthRequest = 225,
                FontAttributes = FontAttributes.Bold
            };
            // Bindings are resolved by property name on the context, so a context lacking
            // EntrySubject leaves the label blank instead of throwing.
            journalSubject.SetBinding(Label.TextProperty, "EntrySubject");

            var subjectLayout = new StackLayout
            {
                Padding = new Thickness(20, 10, 0, 0)
            };
            subjectLayout.Children.Add(journalSubject);

            var day = new Label
            {
                StyleId = "Day",
                BackgroundColor = Color.FromHex("#70CBD1"),
                HeightRequest = 40,
                WidthRequest = 80,
                FontSize = 35,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            day.SetBinding(Label.TextProperty, "Day");

            var month = new Label
            {
                StyleId = "Month",
                BackgroundColor = Color.FromHex("#5BAEB4"),
                HeightRequest = 30,
                WidthRequest = 80,
                FontSize = 23,
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            month.SetBinding(Label.TextProperty, "Month");

            // EndAndExpand pushes the date block to the right edge of the horizontal header, while
            // the subject's 225 width request keeps it on the left.
            var dateLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = 0
            };
            // Day (40 high) sits directly on Month (30 high) with zero spacing, so the two colour
            // bands touch and read as one 80 by 70 block.
            dateLayout.Children.Add(day);
            dateLayout.Children.Add(month);

            var headerLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0),
                Spacing = 0
            };
            headerLayout.Children.Add(subjectLayout);
            headerLayout.Children.Add(dateLayout);

            // The 20 left margin matches the 20 left padding of the subject and text rows, so the
            // rule starts where the text does.
            var separator = new BoxView
            {
                HeightRequest = 2,
                Margin = new Thickness(20, 0, 0, 0),
                BackgroundColor = Color.FromHex("#DBDBDA")
            };

            var entryText = new Label
            {
                TextColor = Color.Black,
                FontSize = 14
            };
            entryText.SetBinding(Label.TextProperty, "EntryText");

            // EndAndExpand keeps the 60-wide arrow at the row's right end beside the entry text.
            var arrow = new Image
            {
                Source = ImageSource.FromFile("ArrowHeadRight.png"),
                HeightRequest = 60,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 60
            };

            var textLayout = new StackLayout
            {
                Padding = new Thickness(20, 10, 0, 15),
                Orientation = StackOrientation.Horizontal
            };
            textLayout.Children.Add(entryText);
            textLayout.Children.Add(arrow);

            var cardLayout = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(0),
                Spacing = 0
            };
            cardLayout.Children.Add(headerLayout);
            cardLayout.Children.Add(separator);
            cardLayout.Children.Add(textLayout);

            var outerLayout = new StackLayout
            {
                Padding = new Thickness(20, 10, 20, 10)
            };
            // A dynamic resource rather than a fixed colour lets the margin around the card follow
            // the PageBackgroundColour resource if it changes.
            outerLayout.SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBackgroundColour");
            outerLayout.Children.Add(cardLayout);

            return new ViewCell { View = outerLayout };
        }
	}
}
