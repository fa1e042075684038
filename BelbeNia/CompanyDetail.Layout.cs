/*
 * Builds the company detail page in code. A running loading indicator sits above a content stack,
 * which starts hidden. That stack holds a header with call and e-mail buttons, then tabs for
 * company fields, contacts and journals.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.Primitives;
using Xamarin.Essentials;

namespace BelbeNia
{
    public partial class CompanyDetail : ContentPage
    {
        private StackLayout activityIndicator;
        private ActivityIndicator Loading;
        /// <summary>
        /// Hides the page's own Content property and refers only to the inner stack; the page
        /// itself is filled through base.Content.
        /// </summary>
        private StackLayout Content;
        private Label CompanyHeaderLabel;
        private Button btnPhone;
        private Button btnEmail;
        private Label capAccCode;
        private Label tvAccCode;
        private Label capCompanyName;
        private Label tvCompanyName;
        private Label capPrimaryContact;
        private Span txtPrimaryContact;
        private TapGestureRecognizer tvPrimaryContact;
        private Label capPhone;
        private Span txtPhone;
        private TapGestureRecognizer tvPhone;
        private Label capWebsite;
        private Span txtWebSite;
        private TapGestureRecognizer tvWebSite;
        private Label capLocationDetails;
        private Label tvLocationDetails;
        private ListView lvContacts;
        /// <summary>
        /// Starts hidden, as does its label.
        /// </summary>
        private StackLayout JournalsMessageContainer;
        private Label JournalsMessage;
        private ListView lvJournals;

        public CompanyDetail()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            var tabViewTemplate = HeaderTemplate;
            var resources = new ResourceDictionary();
            resources.Add("TabViewTemplate", tabViewTemplate);
            Resources = resources;

            var pageBackgroundColour = (Color)Application.Current.Resources["PageBackgroundColour"];
            var buttonColour = Color.FromRgb(112, 203, 209);
            var captionColour = Color.FromRgb(161, 174, 192);

            BackgroundColor = pageBackgroundColour;
            Title = "Company Detail";
            var editItem = new ToolbarItem { Text = "Edit" };
            editItem.Clicked += OnEditClick;
            ToolbarItems.Add(editItem);

            Label CreateCaption(string text) => new Label
            {
                Text = text,
                IsVisible = true,
                FontSize = 15,
                Margin = new Thickness(0, 5, 0, 5),
                TextColor = captionColour,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            Label CreateValue() => new Label
            {
                IsVisible = true,
                TextColor = Color.Black,
                FontSize = 17,
                Margin = new Thickness(10, 0, 0, 5)
            };

            BoxView CreateSeparator() => new BoxView
            {
                HeightRequest = 1,
                Margin = new Thickness(-15, 0, 0, 0),
                BackgroundColor = pageBackgroundColour
            };

            Label CreateLink(Span span, TapGestureRecognizer tap, EventHandler onTapped)
            {
                tap.Tapped += onTapped;
                span.GestureRecognizers.Add(tap);
                var label = CreateValue();
                var formatted = new FormattedString();
                formatted.Spans.Add(span);
                label.FormattedText = formatted;
                return label;
            }

            // Loading indicator
            Loading = new ActivityIndicator
            {
                IsEnabled = true,
                IsVisible = true,
                IsRunning = true,
                HeightRequest = 30,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            activityIndicator = new StackLayout { Children = { Loading } };

            // Header with company name and call / e-mail buttons
            CompanyHeaderLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                FontSize = 21,
                FontAttributes = FontAttributes.Bold
            };

            btnPhone = new Button
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = buttonColour,
                BorderRadius = 20,
                Image = "Phone",
                Margin = new Thickness(0, 0, 10, 0),
                Padding = new Thickness(10)
            };
            btnPhone.Clicked += ClickCommandPhone;

            btnEmail = new Button
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = buttonColour,
                BorderRadius = 20,
                Image = "Mail",
                Padding = new Thickness(10)
            };
            btnEmail.Clicked += ClickCommandEmail;

            var buttonBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 5, 0, 0),
                Children = { btnPhone, btnEmail }
            };

            var header = new StackLayout
            {
                BackgroundColor = Color.White,
                HeightRequest = 90,
                MinimumHeightRequest = 90,
                Padding = new Thickness(0, 15, 0, 25),
                Children = { CompanyHeaderLabel, buttonBar }
            };

            // Company tab
            capAccCode = CreateCaption("Account Code");
            capAccCode.Margin = new Thickness(0, 0, 0, 5);
            tvAccCode = CreateValue();
            capCompanyName = CreateCaption("Company Name");
            tvCompanyName = CreateValue();
            capPrimaryContact = CreateCaption("Primary Contact");
            txtPrimaryContact = new Span();
            tvPrimaryContact = new TapGestureRecognizer();
            var primaryContactLabel = CreateLink(txtPrimaryContact, tvPrimaryContact, ClickPrimaryContact);
            capPhone = CreateCaption("Contact Number (Primary Location)");
            txtPhone = new Span();
            tvPhone = new TapGestureRecognizer();
            var phoneLabel = CreateLink(txtPhone, tvPhone, ClickCommandPhone);
            capWebsite = CreateCaption("Website");
            txtWebSite = new Span();
            tvWebSite = new TapGestureRecognizer();
            var webSiteLabel = CreateLink(txtWebSite, tvWebSite, ClickCommand);
            capLocationDetails = CreateCaption("Location Details");
            tvLocationDetails = CreateValue();

            var details = new StackLayout
            {
                Padding = new Thickness(15, 10, 1, 10),
                BackgroundColor = Color.White,
                Spacing = 0,
                Children =
                {
                    capAccCode,
                    tvAccCode,
                    CreateSeparator(),
                    capCompanyName,
                    tvCompanyName,
                    CreateSeparator(),
                    capPrimaryContact,
                    primaryContactLabel,
                    CreateSeparator(),
                    capPhone,
                    phoneLabel,
                    CreateSeparator(),
                    capWebsite,
                    webSiteLabel,
                    CreateSeparator(),
                    capLocationDetails,
                    tvLocationDetails
                }
            };

            var companyTab = new TabViewItem
            {
                Header = new TabViewHeaderItem { Text = "Company", ControlTemplate = tabViewTemplate },
                Content = new ScrollView
                {
                    Content = new StackLayout
                    {
                        Padding = new Thickness(1, 1, 1, 1),
                        BackgroundColor = pageBackgroundColour,
                        Children = { details }
                    }
                }
            };

            // Contacts tab
            var contactTemplate = CreateContactTemplate();
            lvContacts = new ListView
            {
                BackgroundColor = pageBackgroundColour,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                ItemTemplate = contactTemplate
            };
            lvContacts.ItemSelected += OnContactClick;

            var contactsGrid = new Grid { Children = { lvContacts } };
            var contactsTab = new TabViewItem
            {
                Header = new TabViewHeaderItem { Text = "Contacts", ControlTemplate = tabViewTemplate },
                Content = contactsGrid
            };

            // Journals tab
            JournalsMessage = new Label
            {
                IsVisible = false,
                Text = "There are no journals to show for this company.",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            JournalsMessageContainer = new StackLayout
            {
                IsVisible = false,
                Margin = new Thickness(10, 0, 10, 0),
                Children = { JournalsMessage }
            };

            var journalTemplate = new DataTemplate(CreateJournalEntryCell);
            lvJournals = new ListView
            {
                BackgroundColor = pageBackgroundColour,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                ItemTemplate = journalTemplate
            };
            lvJournals.ItemSelected += OnJournalSelected;

            var journalsLayout = new StackLayout { Children = { JournalsMessageContainer, lvJournals } };
            var journalsTab = new TabViewItem
            {
                Header = new TabViewHeaderItem { Text = "Journals", ControlTemplate = tabViewTemplate },
                Content = journalsLayout
            };

            var tabView = new RadTabView
            {
                BackgroundColor = pageBackgroundColour,
                HeaderPosition = TabViewHeaderPosition.Top
            };
            tabView.Items.Add(companyTab);
            tabView.Items.Add(contactsTab);
            tabView.Items.Add(journalsTab);

            Content = new StackLayout
            {
                IsVisible = false,
                Children = { header, tabView }
            };

            var rootLayout = new StackLayout { Children = { activityIndicator, Content } };

            base.Content = rootLayout;
        }
    }
}
