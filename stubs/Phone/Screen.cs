// Stand-in for the phone's renderer and touch screen: prints the visible views as text, numbering each one
// the user can act on, and carries out the typed commands on them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using EvsaLio.Components;
using CheckBox = EvsaLio.Components.CheckBox;

namespace EvsaLio.Phone
{
    public class Screen
    {
        public class Target
        {
            public Action Tap;
            public Action<string> Type;
            public Action Done;
            public Action<string> Pick;
        }

        static readonly Dictionary<char, string> _iconNames = new Dictionary<char, string>
        {
            ['\uf02a'] = "scan", ['\uf030'] = "camera", ['\uf1eb'] = "connection", ['\uf00d'] = "close",
            ['\uf059'] = "info", ['\uf00c'] = "check", ['\uf05d'] = "synced", ['\uf10c'] = "unsynced", ['\uf1ce'] = "syncing",
        };

        public readonly List<Target> Targets = new List<Target>();
        public AlertArguments Alert;
        readonly StringBuilder _text = new StringBuilder();

        public string Render(Page page)
        {
            Targets.Clear();
            _text.Clear();
            _text.AppendLine($"screen: {App.CurrentForm?.GetType().Name ?? "(starting)"}");
            if (Alert != null)
            {
                var alert = Alert;
                Line($"ALERT {alert.Title}: {alert.Message}");
                Number(alert.Accept, new Target { Tap = () => Answer(true) });
                if (alert.Cancel != null)
                    Number(alert.Cancel, new Target { Tap = () => Answer(false) });
            }
            if (Dialog.CurrentDialog != null)
                Walk(Dialog.CurrentDialog);
            else if (page is ContentPage contentPage)
                Walk(contentPage.Content);
            return _text.ToString();
        }

        void Answer(bool accept)
        {
            var alert = Alert;
            Alert = null;
            alert.SetResult(accept);
        }

        void Line(string text) => _text.AppendLine(text);

        void Number(string text, Target target)
        {
            Targets.Add(target);
            Line($"[{Targets.Count}] {text}");
        }

        static bool IsShown(Element element) =>
            !(element is VisualElement visual) || (visual.IsVisible && visual.Opacity > 0);

        static TapGestureRecognizer Recognizer(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();

        static void SendTapped(View view)
        {
            foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                recognizer.SendTapped(view);
        }

        static IEnumerable<Element> Children(Element element)
        {
            switch (element)
            {
                case ContentView contentView: return new Element[] { contentView.Content };
                case ScrollView scrollView: return new Element[] { scrollView.Content };
                case Layout<View> layout: return layout.Children;
                case ViewCell viewCell: return new Element[] { viewCell.View };
                default: return new Element[0];
            }
        }

        static bool HasTargets(Element element) =>
            Children(element).Any(child => child != null && IsShown(child) && (IsTarget(child) || HasTargets(child)));

        static bool IsTarget(Element element) =>
            element is InputView || element is Button || element is Switch || element is Picker || element is ListView
            || (element is View view && Recognizer(view) != null);

        /// <summary>
        /// The visible texts under an element, joined on one line.
        /// </summary>
        public static string Texts(Element element)
        {
            if (element == null || !IsShown(element))
                return "";
            if (element is Label label)
                return Show(label.Text ?? label.FormattedText?.ToString());
            if (element is CheckBox checkBox)
                return checkBox.IsToggled ? "[x]" : "[ ]";
            if (element is Image)
                return "(image)";
            return string.Join(" | ", Children(element).Select(Texts).Where(t => t.Length > 0));
        }

        static string Show(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            return string.Concat(text.Select(c => c >= '\ue000' && c <= '\uf8ff' ? $"<{(_iconNames.TryGetValue(c, out var name) ? name : ((int)c).ToString("x"))}>" : c.ToString()))
                .Replace("\n\n", " ").Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Every shown control gets a target here without any check of IsEnabled, so this stub can
        /// type into a disabled Entry or Editor and flip a disabled Switch, whereas on a device a
        /// view with IsEnabled false takes no touch or keyboard input.
        /// </summary>
        void Walk(Element element)
        {
            if (element == null || !IsShown(element))
                return;

            switch (element)
            {
                case CheckBox checkBox:
                    Number(Texts(checkBox), new Target { Tap = () => SendTapped(checkBox) });
                    return;
                case Button button:
                    Number($"({button.Text})", new Target { Tap = button.SendClicked });
                    return;
                case Entry entry:
                    Number($"entry \"{entry.Placeholder}\": {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}",
                        new Target { Type = text => entry.Text = text, Done = entry.SendCompleted });
                    return;
                case Editor editor:
                    Number($"editor \"{editor.Placeholder}\": {editor.Text}", new Target { Type = text => editor.Text = text });
                    return;
                case Switch toggle:
                    Number($"switch {(toggle.IsToggled ? "on" : "off")}", new Target { Tap = () => toggle.IsToggled = !toggle.IsToggled });
                    return;
                case Picker picker:
                    Number($"picker: {picker.SelectedItem ?? "(none)"} of {string.Join(", ", picker.Items)}",
                        new Target { Pick = item => picker.SelectedIndex = picker.Items.IndexOf(item) });
                    return;
                case ListView listView:
                    WalkList(listView);
                    return;
            }

            if (element is View view && Recognizer(view) != null && !HasTargets(view))
            {
                var texts = Texts(view);
                if (texts.Length > 0)
                    Number(texts, new Target { Tap = () => SendTapped(view) });
                return;
            }

            if (element is Label || element is Image)
            {
                var text = Texts(element);
                if (text.Length > 0)
                    Line(text);
                return;
            }

            foreach (var child in Children(element).ToList())
                Walk(child);
        }

        void WalkList(ListView listView)
        {
            if (listView.IsPullToRefreshEnabled)
                Number("(pull to refresh)", new Target { Tap = listView.BeginRefresh });

            ITemplatedItemsList<Cell> items = listView.TemplatedItems;
            if (!listView.IsGroupingEnabled)
            {
                for (var i = 0; i < items.Count; i++)
                    Row(listView, items[i], i, -1);
                return;
            }

            for (var g = 0; g < items.Count; g++)
            {
                var group = items.GetGroup(g);
                var header = Texts((group.HeaderContent as ViewCell)?.View);
                if (header.Length > 0)
                    Line($"-- {header} --");
                for (var i = 0; i < group.Count; i++)
                    Row(listView, group[i], i, g);
            }
        }

        void Row(ListView listView, Cell cell, int index, int groupIndex)
        {
            var texts = cell is ViewCell viewCell ? Texts(viewCell.View) : cell.ToString();
            if (texts.Length == 0)
                return;
            Number($"row: {texts}", new Target
            {
                Tap = () =>
                {
                    if (groupIndex < 0)
                        listView.NotifyRowTapped(index, cell);
                    else
                        listView.NotifyRowTapped(groupIndex, index, cell);
                }
            });
            if (cell is ViewCell rowCell)
                RowTargets(rowCell.View);
        }

        /// <summary>
        /// The views inside a row that take taps of their own, such as photos.
        /// </summary>
        void RowTargets(Element element)
        {
            foreach (var child in Children(element).Where(c => c != null && IsShown(c)))
            {
                if (child is View view && Recognizer(view) != null)
                    Number($"  in row: {Texts(view)}", new Target { Tap = () => SendTapped(view) });
                else
                    RowTargets(child);
            }
        }
    }
}
