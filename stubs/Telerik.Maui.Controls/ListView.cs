// Stand-in for Telerik's compatibility RadListView: it realizes a row for each item of its source
// from the item template, in the order its sort descriptors give, into a vertical stack, and
// realizes them again whenever the source or the descriptors change.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.Maui.Controls;
using Telerik.Maui.Controls.Compatibility.Common;
using Telerik.Maui.Controls.Compatibility.DataControls.ListView;

namespace Telerik.Maui.Controls
{
    internal static class ItemViews
    {
        /// <summary>
        /// The view the template (or the template a selector picks) makes for the item, with the
        /// item as its BindingContext; null when there is no template to make it from.
        /// </summary>
        public static View Create(DataTemplate template, object item, BindableObject container)
        {
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, container);
            if (template?.LoadTemplate == null)
                return null;
            var content = template.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view != null)
                view.BindingContext = item;
            return view;
        }

        /// <summary>Follows the collection's changes when it reports them.</summary>
        public static void Observe(ref INotifyCollectionChanged observed, object source, NotifyCollectionChangedEventHandler onChanged)
        {
            if (observed != null)
                observed.CollectionChanged -= onChanged;
            observed = source as INotifyCollectionChanged;
            if (observed != null)
                observed.CollectionChanged += onChanged;
        }
    }
}

namespace Telerik.Maui.Controls.Compatibility.Common
{
    public enum SortOrder
    {
        Ascending,
        Descending,
    }
}

namespace Telerik.Maui.Controls.Compatibility.DataControls.ListView
{
    public class ListViewPropertySortDescriptor
    {
        public string PropertyName { get; set; }
        public SortOrder SortOrder { get; set; }
    }

    public class ListViewTemplateCell : ViewCell
    {
    }
}

namespace Telerik.Maui.Controls.Compatibility.DataControls
{
    public class RadListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadListView),
            propertyChanged: (b, o, n) =>
            {
                var list = (RadListView)b;
                ItemViews.Observe(ref list._observed, n, list.OnSourceChanged);
                list.Refresh();
            });

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(RadListView),
            propertyChanged: (b, o, n) => ((RadListView)b).Refresh());

        private readonly VerticalStackLayout _rows = new();
        private INotifyCollectionChanged _observed;

        public RadListView()
        {
            Content = _rows;
            SortDescriptors.CollectionChanged += (s, e) => Refresh();
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        /// <summary>A DataTemplate or a DataTemplateSelector.</summary>
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }

        /// <summary>Rows are ordered by these properties of the items, the first descriptor first.</summary>
        public ObservableCollection<ListViewPropertySortDescriptor> SortDescriptors { get; } = new();

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            if (Dispatcher.IsDispatchRequired)
                Dispatcher.Dispatch(Realize);
            else
                Realize();
        }

        private void Realize()
        {
            _rows.Children.Clear();
            if (ItemsSource == null)
                return;
            IEnumerable<object> items = ItemsSource.Cast<object>().ToList();
            IOrderedEnumerable<object> sorted = null;
            foreach (var sort in SortDescriptors)
            {
                Func<object, object> key = item => item?.GetType().GetProperty(sort.PropertyName)?.GetValue(item);
                var descending = sort.SortOrder == SortOrder.Descending;
                sorted = sorted == null
                    ? (descending ? items.OrderByDescending(key) : items.OrderBy(key))
                    : (descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
            }
            foreach (var item in sorted ?? items)
            {
                var row = ItemViews.Create(ItemTemplate, item, this);
                if (row != null)
                    _rows.Children.Add(row);
            }
        }
    }
}
