// Stand-in for Telerik UI for Xamarin (RadTabView), used where the real device library can't run.
// Only the members the app calls or its XAML sets. The phone host selects a tab by setting SelectedItem.
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    public enum TabViewHeaderPosition { Top, Bottom }

    /// <summary>A grid: row 0 holds the headers (a tap selects), row 1 every item's content, only the selected one visible.
    /// All contents stay children so they share the page's binding context.</summary>
    public class RadTabView : Grid
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(TabViewItem), typeof(RadTabView),
            propertyChanged: (b, o, n) => ((RadTabView)b).Show());

        readonly StackLayout headers = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };

        public RadTabView()
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition());
            Children.Add(headers);
            Items.CollectionChanged += (s, e) =>
            {
                foreach (TabViewItem item in e.NewItems ?? new TabViewItem[0])
                {
                    if (item.Header != null)
                    {
                        var tap = new TapGestureRecognizer();
                        tap.Tapped += (_, __) => SelectedItem = item;
                        item.Header.GestureRecognizers.Add(tap);
                        item.Header.HorizontalOptions = LayoutOptions.FillAndExpand;
                        headers.Children.Add(item.Header);
                    }
                    if (item.Content != null) Children.Add(item.Content, 0, 1);
                }
                if (SelectedItem == null) SelectedItem = Items.FirstOrDefault();
                else Show();
            };
        }

        public ObservableCollection<TabViewItem> Items { get; } = new ObservableCollection<TabViewItem>();

        public TabViewItem SelectedItem { get => (TabViewItem)GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public TabViewHeaderPosition HeaderPosition { get; set; }

        void Show()
        {
            foreach (var item in Items)
            {
                if (item.Content != null) item.Content.IsVisible = item == SelectedItem;
                if (item.Header != null) item.Header.IsSelected = item == SelectedItem;
            }
        }
    }

    public class TabViewItem
    {
        public TabViewHeaderItem Header { get; set; }
        public View Content { get; set; }
    }

    /// <summary>A tab header; its ControlTemplate binds Text and IsSelected.</summary>
    public class TabViewHeaderItem : TemplatedView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TabViewHeaderItem));
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(TabViewHeaderItem), false);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
    }
}
