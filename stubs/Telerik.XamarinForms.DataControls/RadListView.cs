// Stand-in for Telerik UI for Xamarin (RadListView), used where the real device library can't run.
// Only the members the app calls or its XAML sets, plus the phone host's hooks (TapItem, PullToRefresh, Groups).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataControls
{
    public class RadListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadListView));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(RadListView));

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public ListViewLinearLayout LayoutDefinition { get; set; }
        public IList<DelegateGroupDescriptor> GroupDescriptors { get; } = new List<DelegateGroupDescriptor>();
        public bool IsPullToRefreshEnabled { get; set; }
        public bool IsPullToRefreshActive { get; set; }

        public event EventHandler<ItemTapEventArgs> ItemTapped;
        public event EventHandler<PullToRefreshRequestedEventArgs> RefreshRequested;

        /// <summary>Ends the pull-to-refresh spinner.</summary>
        public void EndRefresh(bool shouldAnimate) => IsPullToRefreshActive = false;

        /// <summary>Phone host: the user taps the row of <paramref name="item"/>.</summary>
        public void TapItem(object item) => ItemTapped?.Invoke(this, new ItemTapEventArgs(item));

        /// <summary>Phone host: the user pulls the list down (nothing happens when pull-to-refresh is off).</summary>
        public void PullToRefresh()
        {
            if (!IsPullToRefreshEnabled) return;
            IsPullToRefreshActive = true;
            RefreshRequested?.Invoke(this, new PullToRefreshRequestedEventArgs());
        }

        /// <summary>Phone host: the rows as shown, grouped by the first group descriptor's key (headers in ascending order),
        /// or one group with a null key when there is no descriptor.</summary>
        public IEnumerable<(object Key, IList<object> Items)> Groups()
        {
            var items = ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var key = GroupDescriptors.FirstOrDefault()?.KeyExtractor;
            if (key == null) return new[] { ((object)null, (IList<object>)items) };
            return items.GroupBy(key).OrderBy(g => g.Key?.ToString(), StringComparer.Ordinal)
                .Select(g => (g.Key, (IList<object>)g.ToList())).ToList();
        }
    }
}

namespace Telerik.XamarinForms.DataControls.ListView
{
    /// <summary>Row template: its View is the row's content.</summary>
    public class ListViewTemplateCell : ViewCell { }

    public class ListViewLinearLayout
    {
        public double GroupHeaderLength { get; set; }
    }

    public class DelegateGroupDescriptor
    {
        /// <summary>Returns the group key of an item.</summary>
        public Func<object, object> KeyExtractor { get; set; }
    }

    public class ItemTapEventArgs : EventArgs
    {
        public ItemTapEventArgs(object item) => Item = item;
        public object Item { get; }
    }

    public class PullToRefreshRequestedEventArgs : EventArgs { }
}
