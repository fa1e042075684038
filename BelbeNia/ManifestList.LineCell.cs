/*
 * Builds, in code, the view cell that shows one manifest line as a card. The card has a coloured
 * status strip on the left, a header with status icon, hold warning, area button and counts, and a
 * body with company, detail, contact buttons, modified date and time, ids and a trailing arrow.
 * CreateManifestLineCell assembles the whole tree and uses CreateCountLabel and CreateIdLabel for
 * repeated label shapes. RegisterName records named elements in a scope owned by each cell, while
 * Converter and GetResource fetch colours and value converters from page resources first and
 * application resources second. No binding is given a source, so every one resolves against the
 * data item set as the cell's binding context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BelbeNia
{
    public partial class ManifestList : ContentPage
    {
        /// <summary>
        /// Each call returns a new, independent cell tree, so the same element names and bindings
        /// can be reused for every row without sharing elements between rows.
        /// </summary>
        private ViewCell CreateManifestLineCell()
        {
            var cell = new ViewCell();
            // A fresh name scope per cell lets every cell register the same names, such as
            // tvStatus and tvQuantity, without them clashing with those of other cells or with the
            // page.
            var nameScope = new NameScope();
            NameScope.SetNameScope(cell, nameScope);

            // The outer layout takes the page background colour, and its padding (15 left, 2 top,
            // 15 right, 10 bottom) leaves a gap around the white card so cards in a list look
            // separated.
            var cellRoot = new StackLayout
            {
                Padding = new Thickness(15, 2, 15, 10),
                BackgroundColor = GetResource<Color>("PageBackgroundColour")
            };

            // Spacing 0 keeps the card's single child, the horizontal row, flush against its
            // edges.
            var card = new StackLayout
            {
                Spacing = 0,
                BackgroundColor = Color.White
            };

            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // The strip is a fixed 5 units wide and fills the row's height, because the row and
            // its content expand vertically. Its colour is whatever the StatusColour converter
            // returns for LineStatus.
            var statusBar = new BoxView { WidthRequest = 5 };
            // The converter is looked up in resources now, when the cell is built, so a missing
            // StatusColour key fails at cell creation rather than when the binding updates.
            statusBar.SetBinding(VisualElement.BackgroundColorProperty, new Binding("LineStatus", converter: Converter("StatusColour")));
            row.Children.Add(statusBar);

            var content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Header: status, hold warning, area, quantity and boxes
            var header = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(15, 10, 0, 5),
                Spacing = 0
            };

            // The status image's source and its visibility come from two different properties:
            // LineStatus through StatusImage, and VersionVisibility bound directly with no
            // converter.
            var tvStatus = new Image { HeightRequest = 35 };
            RegisterName(nameScope, tvStatus, "tvStatus");
            tvStatus.SetBinding(Image.SourceProperty, new Binding("LineStatus", converter: Converter("StatusImage")));
            tvStatus.SetBinding(VisualElement.IsVisibleProperty, new Binding("VersionVisibility"));
            header.Children.Add(tvStatus);

            // The container itself is always visible. Whether the warning shows is decided by the
            // inner tvHoldStatus layout, so the 5-unit left padding is kept even when the warning
            // is hidden.
            var holdContainer = new StackLayout
            {
                IsVisible = true,
                Spacing = 0,
                Padding = new Thickness(5, 0, 0, 0)
            };

            var tvHoldStatus = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
            RegisterName(nameScope, tvHoldStatus, "tvHoldStatus");
            tvHoldStatus.SetBinding(VisualElement.IsVisibleProperty, new Binding("OnHoldStatus", converter: Converter("CheckHoldStatus")));
            tvHoldStatus.Children.Add(new Image { Source = "Warning.png", HeightRequest = 35 });
            holdContainer.Children.Add(tvHoldStatus);
            header.Children.Add(holdContainer);

            // The area button has no Clicked handler or command attached, so it only displays
            // text. Its fixed colour and a 40-unit left margin set it apart from the status icons.
            var areaButton = new Button
            {
                TextColor = Color.White,
                HeightRequest = 25,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(40, 0, 0, 0),
                Padding = new Thickness(5, 0, 5, 0),
                BackgroundColor = Color.FromRgb(112, 203, 209),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 15
            };
            // Visibility and text both derive from AreaCode through two separate converters,
            // AreaDescriptionVisibility and AreaDescription.
            areaButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("AreaCode", converter: Converter("AreaDescriptionVisibility")));
            areaButton.SetBinding(Button.TextProperty, new Binding("AreaCode", converter: Converter("AreaDescription")));
            header.Children.Add(areaButton);

            // This spacer uses the same OnHoldStatus binding and converter as tvHoldStatus, so it
            // appears and disappears together with the warning icon.
            var holdSpacer = new BoxView { HeightRequest = 10 };
            holdSpacer.SetBinding(VisualElement.IsVisibleProperty, new Binding("OnHoldStatus", converter: Converter("CheckHoldStatus")));
            header.Children.Add(holdSpacer);

            // EndAndExpand pushes the box icon and the two counts to the right end of the header.
            // The 25-unit right padding keeps them off the card's edge.
            var counts = new StackLayout
            {
                IsVisible = true,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = 0,
                Padding = new Thickness(0, 0, 25, 0)
            };

            var boxImage = new Image { Source = "Box5.png" };
            // The box icon's visibility uses the same Boxes binding and CheckValidValue converter
            // as tvBoxes, so icon and number show or hide as a pair.
            boxImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("Boxes", converter: Converter("CheckValidValue")));
            counts.Children.Add(boxImage);

            var tvQuantity = CreateCountLabel("Quantity");
            RegisterName(nameScope, tvQuantity, "tvQuantity");
            counts.Children.Add(tvQuantity);

            var tvBoxes = CreateCountLabel("Boxes");
            RegisterName(nameScope, tvBoxes, "tvBoxes");
            counts.Children.Add(tvBoxes);

            header.Children.Add(counts);
            content.Children.Add(header);

            // The separator is a 1-unit line in the page background colour. It shows under the
            // same VersionVisibility condition as the status image.
            var separator = new BoxView
            {
                BackgroundColor = GetResource<Color>("PageBackgroundColour"),
                HeightRequest = 1,
                Margin = new Thickness(15, 0, 20, 10)
            };
            separator.SetBinding(VisualElement.IsVisibleProperty, new Binding("VersionVisibility"));
            content.Children.Add(separator);

            var bodyOuter = new StackLayout { Orientation = StackOrientation.Horizontal };

            // A WidthRequest of 400 is a layout hint, not a hard width. Details request 225 of it,
            // the arrow image 80, and the ids column takes what remains.
            var body = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = 400,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Details: company, line detail, contact buttons, date and time
            var details = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                WidthRequest = 225,
                Padding = new Thickness(15, -10, 0, 15),
                BackgroundColor = Color.White,
                Spacing = 0
            };

            // These two labels are never shown. They keep the line's ManifestId and _id in the
            // cell's tree under registered names, readable from the named elements.
            var tvmanifestid = new Label { IsVisible = false };
            RegisterName(nameScope, tvmanifestid, "tvmanifestid");
            tvmanifestid.SetBinding(Label.TextProperty, new Binding("ManifestId"));
            details.Children.Add(tvmanifestid);

            var tvmanifestlineid = new Label { IsVisible = false };
            RegisterName(nameScope, tvmanifestlineid, "tvmanifestlineid");
            tvmanifestlineid.SetBinding(Label.TextProperty, new Binding("_id"));
            details.Children.Add(tvmanifestlineid);

            // A fixed 10-unit gap sits between the hidden id labels and the company row.
            details.Children.Add(new BoxView { HeightRequest = 10 });

            var companyRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            // The row and the label inside it bind visibility to the same CompanyName check. When
            // that check hides them, the whole row collapses and takes no height.
            companyRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("CompanyName", converter: Converter("CheckValidStringValue")));

            // The -10 bottom margin draws the following detail label up under the company name.
            var tvCompanyName = new Label
            {
                WidthRequest = 150,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                Margin = new Thickness(0, 0, 0, -10)
            };
            RegisterName(nameScope, tvCompanyName, "tvCompanyName");
            tvCompanyName.SetBinding(VisualElement.IsVisibleProperty, new Binding("CompanyName", converter: Converter("CheckValidStringValue")));
            tvCompanyName.SetBinding(Label.TextProperty, new Binding("CompanyName"));
            companyRow.Children.Add(tvCompanyName);
            details.Children.Add(companyRow);

            var tvdetail = new Label
            {
                IsVisible = true,
                FontSize = 13,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            RegisterName(nameScope, tvdetail, "tvdetail");
            tvdetail.SetBinding(Label.TextProperty, new Binding("LineDetail"));
            details.Children.Add(tvdetail);

            var contactOuter = new StackLayout { Orientation = StackOrientation.Horizontal };
            var contactRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

            // BorderRadius 21 on a 40 by 40 button makes it round.
            var btnPhone = new Button
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BorderRadius = 21,
                Image = "Phone",
                Margin = new Thickness(0, 0, 10, 0),
                Padding = new Thickness(10)
            };
            RegisterName(nameScope, btnPhone, "btnPhone");
            // The phone button binds three properties from ContactPhone. Visibility and background
            // colour come from converters, and the raw value goes to CommandParameter. No Command
            // is set, so a tap raises Clicked and runs OnPhoneClicked with the button as sender.
            btnPhone.SetBinding(VisualElement.IsVisibleProperty, new Binding("ContactPhone", converter: Converter("CheckValidStringSpaceValue")));
            btnPhone.SetBinding(Button.CommandParameterProperty, new Binding("ContactPhone"));
            btnPhone.SetBinding(VisualElement.BackgroundColorProperty, new Binding("ContactPhone", converter: Converter("PhoneNumber")));
            // The handler is attached per cell. Each cell owns its buttons, so a handler receives
            // the button of the row that was tapped.
            btnPhone.Clicked += OnPhoneClicked;
            contactRow.Children.Add(btnPhone);

            var btnEmail = new Button
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                BorderRadius = 21,
                Image = "Mail",
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0)
            };
            RegisterName(nameScope, btnEmail, "btnEmail");
            // The email button mirrors the phone button, with ContactEmail as the value,
            // CheckValidStringSpaceValue for visibility and the Email converter for colour.
            btnEmail.SetBinding(VisualElement.IsVisibleProperty, new Binding("ContactEmail", converter: Converter("CheckValidStringSpaceValue")));
            btnEmail.SetBinding(Button.CommandParameterProperty, new Binding("ContactEmail"));
            btnEmail.SetBinding(VisualElement.BackgroundColorProperty, new Binding("ContactEmail", converter: Converter("Email")));
            btnEmail.Clicked += OnEmailClicked;
            contactRow.Children.Add(btnEmail);

            var btnDirections = new Button
            {
                BackgroundColor = Color.Transparent,
                HeightRequest = 40,
                WidthRequest = 50,
                ImageSource = "Directions36x36"
            };
            RegisterName(nameScope, btnDirections, "btnDirections");
            // The directions button carries LongLat as its CommandParameter and shows only when
            // LongLat passes CheckValidStringValue. Its background stays transparent whatever the
            // value.
            btnDirections.SetBinding(Button.CommandParameterProperty, new Binding("LongLat"));
            btnDirections.SetBinding(VisualElement.IsVisibleProperty, new Binding("LongLat", converter: Converter("CheckValidStringValue")));
            btnDirections.Clicked += OnDirectionsClick;
            contactRow.Children.Add(btnDirections);

            contactOuter.Children.Add(contactRow);
            details.Children.Add(contactOuter);

            var dateRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 10, 0, 0),
                Spacing = 0
            };

            var calendarImage = new Image
            {
                Source = "Calendar.png",
                WidthRequest = 17,
                HeightRequest = 17,
                Margin = new Thickness(0, 0, 5, 0)
            };
            // The calendar icon, the date label, the clock icon and the time label all bind
            // visibility to LineStatus through DateVisibility, so the four appear together or not
            // at all.
            calendarImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("LineStatus", converter: Converter("DateVisibility")));
            dateRow.Children.Add(calendarImage);

            var date = new Label
            {
                Margin = new Thickness(0, 0, 5, 0),
                WidthRequest = 110,
                FontSize = 12,
                TextColor = Color.FromRgb(102, 102, 102),
                VerticalTextAlignment = TextAlignment.Center
            };
            RegisterName(nameScope, date, "Date");
            date.SetBinding(VisualElement.IsVisibleProperty, new Binding("LineStatus", converter: Converter("DateVisibility")));
            // Date and time both read ModifiedDT. They differ only in the converter used,
            // DateFormat here and TimeFormat for the time label.
            date.SetBinding(Label.TextProperty, new Binding("ModifiedDT", converter: Converter("DateFormat")));
            dateRow.Children.Add(date);

            var clockImage = new Image
            {
                Source = "Clock.png",
                WidthRequest = 17,
                HeightRequest = 17,
                Margin = new Thickness(0, 0, 5, 0)
            };
            clockImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("LineStatus", converter: Converter("DateVisibility")));
            dateRow.Children.Add(clockImage);

            var time = new Label
            {
                WidthRequest = 50,
                FontSize = 12,
                TextColor = Color.FromRgb(102, 102, 102),
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0)
            };
            RegisterName(nameScope, time, "Time");
            time.SetBinding(VisualElement.IsVisibleProperty, new Binding("LineStatus", converter: Converter("DateVisibility")));
            time.SetBinding(Label.TextProperty, new Binding("ModifiedDT", converter: Converter("TimeFormat")));
            dateRow.Children.Add(time);

            details.Children.Add(dateRow);
            body.Children.Add(details);

            // Ids: area, despatch and sales orders
            var ids = new StackLayout { Padding = new Thickness(0, 3, 0, 0) };
            var idColumn = new StackLayout { Spacing = 0 };

            // The caption "ID: " has its own visibility binding on AreaId. It matches the binding
            // CreateIdLabel puts on tvAreaId, so the caption never shows without its value.
            var areaIdCaption = new Label
            {
                Text = "ID: ",
                TextColor = Color.Black,
                FontSize = 14
            };
            // The area and despatch ids each get a caption and a value label bound to the same
            // property. When both pass the check, two "ID: " captions are stacked in the column.
            areaIdCaption.SetBinding(VisualElement.IsVisibleProperty, new Binding("AreaId", converter: Converter("CheckValidValue")));
            idColumn.Children.Add(areaIdCaption);

            var tvAreaId = CreateIdLabel("AreaId");
            RegisterName(nameScope, tvAreaId, "tvAreaId");
            idColumn.Children.Add(tvAreaId);

            var despatchIdCaption = new Label
            {
                Text = "ID: ",
                TextColor = Color.Black,
                FontSize = 14
            };
            despatchIdCaption.SetBinding(VisualElement.IsVisibleProperty, new Binding("DespatchId", converter: Converter("CheckValidValue")));
            idColumn.Children.Add(despatchIdCaption);

            var tvDespatchId = CreateIdLabel("DespatchId");
            RegisterName(nameScope, tvDespatchId, "tvDespatchId");
            idColumn.Children.Add(tvDespatchId);

            ids.Children.Add(idColumn);

            var orderRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            // The whole order row hides when SalesOrderIDs fails CheckValidStringValue, which
            // takes both the fixed caption span and the ids span out of view.
            orderRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("SalesOrderIDs", converter: Converter("CheckValidStringValue")));

            var orderIds = new Label
            {
                FontSize = 13,
                WidthRequest = 150
            };
            // A FormattedString lets one label show the black caption and the grey bound ids side
            // by side, wrapping within the label's 150-unit width.
            var orderText = new FormattedString();
            orderText.Spans.Add(new Span { Text = "Order ID(s): ", TextColor = Color.Black });
            var orderIdsSpan = new Span { TextColor = Color.FromRgb(133, 133, 133) };
            orderIdsSpan.SetBinding(Span.TextProperty, new Binding("SalesOrderIDs"));
            orderText.Spans.Add(orderIdsSpan);
            orderIds.FormattedText = orderText;
            orderRow.Children.Add(orderIds);

            ids.Children.Add(orderRow);
            body.Children.Add(ids);

            // The arrow image uses EndAndExpand horizontally, so it sits at the right end of the
            // body row, vertically centred.
            body.Children.Add(new Image
            {
                Source = "ArrowHeadRight.png",
                HeightRequest = 80,
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            });

            // The tree is assembled from the inside out, and the finished layout becomes the
            // cell's View just before the cell is returned.
            bodyOuter.Children.Add(body);
            content.Children.Add(bodyOuter);
            row.Children.Add(content);
            card.Children.Add(row);
            cellRoot.Children.Add(card);
            cell.View = cellRoot;
            return cell;
        }

        /// <summary>
        /// Builds a bold, dark grey count label. Its text is the raw value at the given path, with
        /// no formatting converter. Its visibility comes from the same value through
        /// CheckValidValue. For example, CreateCountLabel("Quantity") shows the item's Quantity as
        /// text and shows or hides according to what that converter returns for it.
        /// </summary>
        private Label CreateCountLabel(string path)
        {
            var label = new Label
            {
                Margin = new Thickness(5, 0, 0, 0),
                HeightRequest = 20,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontAttributes = FontAttributes.Bold,
                FontFamily = "Montserrat",
                FontSize = 14,
                TextColor = Color.DarkGray
            };
            label.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: Converter("CheckValidValue")));
            label.SetBinding(Label.TextProperty, new Binding(path));
            return label;
        }

        /// <summary>
        /// Same pattern as CreateCountLabel, with a narrower grey style: the raw value at path as
        /// text, and visibility through CheckValidValue on that same path.
        /// </summary>
        private Label CreateIdLabel(string path)
        {
            var label = new Label
            {
                Padding = new Thickness(0, 0, 0, 0),
                WidthRequest = 50,
                FontSize = 13,
                TextColor = Color.FromRgb(133, 133, 133)
            };
            label.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: Converter("CheckValidValue")));
            label.SetBinding(Label.TextProperty, new Binding(path));
            return label;
        }

        /// <summary>
        /// Registers the element in the given scope under name. It also copies the name into
        /// StyleId when the element has none, so an already set StyleId is kept.
        /// </summary>
        private static void RegisterName(INameScope nameScope, Element element, string name)
        {
            nameScope.RegisterName(name, element);
            if (element.StyleId == null)
            {
                element.StyleId = name;
            }
        }

        /// <summary>
        /// Converters are fetched by resource key through GetResource, so a missing key or an entry
        /// that is not an IValueConverter fails while the cell is being built.
        /// </summary>
        private IValueConverter Converter(string key)
        {
            return GetResource<IValueConverter>(key);
        }

        /// <summary>
        /// The page's own Resources are checked first. Only if they are null or lack the key does
        /// the lookup fall back to the application dictionary. That dictionary's indexer throws for
        /// a missing key.
        /// </summary>
        private T GetResource<T>(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                // The cast is an unboxing conversion when T is a value type such as Color, so the
                // stored object must be exactly that type. A null entry fails the cast.
                return (T)value;
            }
            return (T)Application.Current.Resources[key];
        }
    }
}
