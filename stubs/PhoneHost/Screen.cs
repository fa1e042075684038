// Stand-in for the Android head / Xamarin.Forms Android platform: what the phone shows, as text. Walks the visible
// pages and views (as the renderers would draw them) into lines, and remembers what each line can be tapped, typed or picked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SignaturePad.Forms;
using Telerik.XamarinForms.DataControls;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    /// <summary>One thing on screen a command can reach.</summary>
    sealed class Item
    {
        public Element El;
        public string Name, Text;
        /// <summary>What a tap does; null when it cannot be tapped.</summary>
        public Action Tap;
        public bool Enabled = true;
    }

    /// <summary>A list on screen: its name and how to tap row n (1-based) or pull it.</summary>
    sealed class ListOnScreen
    {
        public string Name;
        public List<Action> Rows = new List<Action>();
        public Action Pull;
    }

    sealed class Screen
    {
        /// <summary>RadListView row cells kept from the last screen, so taps inside them reach live handlers.</summary>
        static readonly ConditionalWeakTable<RadListView, Dictionary<object, Cell>> radCells = new ConditionalWeakTable<RadListView, Dictionary<object, Cell>>();

        public readonly List<string> Lines = new List<string>();
        public readonly List<Item> Items = new List<Item>();
        public readonly List<ListOnScreen> Lists = new List<ListOnScreen>();
        public readonly List<Page> Chain;
        readonly Dictionary<object, string> names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);

        public Screen(List<Page> chain, AlertArguments alert, int moreAlerts)
        {
            Chain = chain;
            foreach (var p in chain) CollectNames(p);
            var leaf = chain.LastOrDefault();
            if (leaf == null) { Lines.Add("(no page)"); return; }
            Lines.Add(string.IsNullOrEmpty(leaf.Title) ? $"Page: ({leaf.GetType().Name})" : $"Page: {leaf.Title} ({leaf.GetType().Name})");
            foreach (var tabs in chain.OfType<TabbedPage>())
            {
                var parts = new List<string>();
                foreach (var child in tabs.Children)
                {
                    var c = child;
                    parts.Add(c.Title + (c == tabs.CurrentPage ? "*" : ""));
                    Items.Add(new Item { El = c, Text = c.Title, Tap = () => tabs.CurrentPage = c });
                }
                Lines.Add("Tabs: " + string.Join(" | ", parts));
            }
            var tools = new List<string>();
            foreach (var ti in chain.SelectMany(p => p.ToolbarItems))
            {
                var text = !string.IsNullOrEmpty(ti.Text) ? ti.Text : (ti.IconImageSource as FileImageSource)?.File;
                tools.Add("[" + text + "]");
                Items.Add(new Item { El = ti, Name = NameOf(ti), Text = text, Tap = () => ((IMenuItemController)ti).Activate(), Enabled = ti.IsEnabled });
            }
            if (tools.Count > 0) Lines.Add("Toolbar: " + string.Join(" ", tools));
            if (alert != null)
                Lines.Add($"ALERT: {alert.Title} | {alert.Message}" + (alert.Accept != null ? $" [{alert.Accept}]" : "") +
                          (alert.Cancel != null ? $" [{alert.Cancel}]" : "") + (moreAlerts > 0 ? $" (+{moreAlerts} more)" : ""));
            Lines.Add("---");
            // A flyout shows beside its detail while presented, or always when it splits in portrait.
            foreach (var f in chain.OfType<FlyoutPage>())
                if (f.IsPresented || f.FlyoutLayoutBehavior == FlyoutLayoutBehavior.Split || f.FlyoutLayoutBehavior == FlyoutLayoutBehavior.SplitOnPortrait)
                    Walk(f.Flyout, Lines);
            if (!(leaf is IPageContainer<Page>)) Walk(leaf, Lines);
        }

        /// <summary>Names of a page's elements: its instance fields holding them (XAML x:Name fields and code-built ones).</summary>
        void CollectNames(Page page)
        {
            for (var t = page.GetType(); t != null && t.Assembly != typeof(Page).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType && f.GetValue(page) is Element e && !names.ContainsKey(e) && !f.Name.Contains('<'))
                        names[e] = f.Name;
        }

        string NameOf(Element e) => names.TryGetValue(e, out var n) ? n : string.IsNullOrEmpty(e.StyleId) ? null : e.StyleId;

        static TapGestureRecognizer TapOf(IGestureRecognizers g) => g.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();

        /// <summary>The tap of the element or of the nearest tappable view holding it (what a finger on it reaches).</summary>
        static Action TapAt(Element e)
        {
            // Whatever tap recognizer is found fires through SendTapped on a single tap,
            // regardless of its NumberOfTapsRequired. On a device, a recognizer that asks for two
            // taps needs a double tap.
            for (; e != null && !(e is Page) && !(e is Cell); e = e.Parent)
                if (e is View v && TapOf(v) is TapGestureRecognizer r && v.IsEnabled && !v.InputTransparent) return () => r.SendTapped(v);
            return null;
        }

        static string Q(string s) => "\"" + s + "\"";

        Item Add(Element e, string text, Action tap, List<string> outp, string line, bool enabled = true)
        {
            var it = new Item { El = e, Name = NameOf(e), Text = text, Tap = tap, Enabled = enabled };
            Items.Add(it);
            if (line != null) outp.Add(line);
            return it;
        }

        void Walk(Element e, List<string> outp)
        {
            if (e is VisualElement ve && !ve.IsVisible) return;
            var name = NameOf(e);
            var pre = name != null ? name + ": " : "";
            switch (e)
            {
                case RadTabView tv:
                    var heads = new List<string>();
                    foreach (var tab in tv.Items)
                    {
                        var t = tab;
                        heads.Add(t.Header?.Text + (t == tv.SelectedItem ? "*" : ""));
                        if (t.Header != null) Add(t.Header, t.Header.Text, () => tv.SelectedItem = t, outp, null);
                    }
                    outp.Add("TabView: " + string.Join(" | ", heads));
                    if (tv.SelectedItem?.Content != null) Walk(tv.SelectedItem.Content, outp);
                    return;
                case RadListView rl:
                    WalkRadList(rl, name, outp);
                    return;
                case ListView lv:
                    WalkList(lv, name, outp);
                    return;
                case SignaturePadView sp:
                    Add(sp, name, null, outp, $"{pre}signature pad ({(sp.IsBlank ? "blank" : sp.Strokes.Count() + " strokes")})");
                    return;
                case Label l:
                    var spans = l.FormattedText?.Spans;
                    if (spans != null && spans.Any(s => TapOf(s) != null || NameOf(s) != null))
                        foreach (var s in spans)
                        {
                            var sn = NameOf(s) ?? (TapOf(s) is TapGestureRecognizer sr ? NameOf(sr) : null);
                            var srec = TapOf(s);
                            var tap = srec != null ? () => srec.SendTapped(l) : TapAt(l);
                            if (sn == null && string.IsNullOrEmpty(s.Text)) continue;
                            var it = Add(s, s.Text, tap, outp, (sn != null ? sn + ": " : "") + s.Text + (srec != null ? " (tap)" : ""));
                            it.Name = sn;
                        }
                    else
                    {
                        var text = spans != null ? string.Concat(spans.Select(s => s.Text)) : l.Text;
                        var own = TapOf(l) != null;
                        if (name != null || !string.IsNullOrEmpty(text))
                            Add(l, text, TapAt(l), outp, pre + text + (own ? " (tap)" : ""));
                    }
                    return;
                case Button b:
                    var bt = !string.IsNullOrEmpty(b.Text) ? b.Text : (b.ImageSource as FileImageSource)?.File;
                    var on = b.IsEnabled && !b.InputTransparent;
                    Add(b, bt, () => b.SendClicked(), outp, $"[{bt}]" + (name != null ? " " + name : "") + (on ? "" : " (disabled)"), on);
                    return;
                case InputView iv:
                    Add(iv, iv.Placeholder, TapAt(iv), outp,
                        (name ?? iv.Placeholder ?? iv.GetType().Name) + " = " + (string.IsNullOrEmpty(iv.Text) && !string.IsNullOrEmpty(iv.Placeholder) ? "(" + iv.Placeholder + ")" : Q(iv.Text)));
                    return;
                case Picker p:
                    var sel = p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "(none)";
                    Add(p, p.Title, null, outp, $"{name ?? p.Title ?? "Picker"}: {sel} / {string.Join(", ", p.Items)}");
                    return;
                case Image img:
                    // An image with no tap recognizer of its own adds no line and no item here,
                    // although a device still draws it.
                    if (TapOf(img) != null)
                    {
                        var src = (img.Source as FileImageSource)?.File ?? "image";
                        Add(img, src, TapAt(img), outp, $"image {name ?? src} (tap)");
                    }
                    return;
            }
            if (e is View v && TapOf(v) != null) Add(v, null, TapAt(v), outp, "(tap) " + (name ?? v.GetType().Name));
            foreach (var child in ((IElementController)e).LogicalChildren.ToList()) Walk(child, outp);
        }

        /// <summary>One list row on one line: the visible texts and buttons of its view.</summary>
        void WalkRow(Cell cell, int n, List<string> outp)
        {
            var parts = new List<string>();
            switch (cell)
            {
                case ViewCell vc when vc.View != null: Walk(vc.View, parts); break;
                case TextCell tc: parts.Add(tc.Text); if (!string.IsNullOrEmpty(tc.Detail)) parts.Add(tc.Detail); break;
            }
            outp.Add($"  {n}. " + string.Join(" | ", parts));
        }

        void WalkList(ListView lv, string name, List<string> outp)
        {
            // Pull calls BeginRefresh even when IsPullToRefreshEnabled is false. The Android
            // ListView, by contrast, cannot be pulled down while that setting is off.
            var list = new ListOnScreen { Name = name, Pull = () => lv.BeginRefresh() };
            Lists.Add(list);
            outp.Add((name ?? "list") + ":");
            var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                int index = i;
                list.Rows.Add(() => lv.NotifyRowTapped(index, cell));
                WalkRow(cell, i + 1, outp);
            }
        }

        void WalkRadList(RadListView rl, string name, List<string> outp)
        {
            var list = new ListOnScreen { Name = name, Pull = rl.PullToRefresh };
            Lists.Add(list);
            outp.Add((name ?? "list") + ":");
            var old = radCells.TryGetValue(rl, out var o) ? o : new Dictionary<object, Cell>();
            var kept = new Dictionary<object, Cell>(ReferenceEqualityComparer.Instance);
            foreach (var (key, items) in rl.Groups())
            {
                if (rl.GroupDescriptors.Count > 0) outp.Add($"  -- {key} --");
                foreach (var item in items)
                {
                    if (!old.TryGetValue(item, out var cell))
                    {
                        var template = rl.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, rl) : rl.ItemTemplate;
                        cell = template?.CreateContent() as Cell ?? new TextCell { Text = item?.ToString() };
                        cell.BindingContext = item;
                        cell.Parent = rl;
                    }
                    kept[item] = cell;
                    var it = item;
                    list.Rows.Add(() => rl.TapItem(it));
                    WalkRow(cell, list.Rows.Count, outp);
                }
            }
            radCells.AddOrUpdate(rl, kept);
        }
    }
}
