// The start's screen: what Android shows of the app, as text, and the user's touches and the
// device's inputs as commands. The console program and the tests both drive the app through it.
using System.Reflection;
using System.Text;
using AndroidStandIn;
using Microsoft.Maui.Controls;
using ZXing.Net.Maui.Controls;

namespace AndroidHost
{
    public sealed class Phone
    {
        private readonly List<Element> _numbered = new();

        /// <summary>
        /// Starts the app as Android does: the device with the app's data folder, the
        /// application, then the launcher activity, whose window opens on the first page.
        /// </summary>
        public Phone(string dataDirectory)
        {
            AndroidDevice.Install(dataDirectory, Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
            AndroidDevice.StartApplication<TaldeNo.MainApplication>();
            AndroidDevice.Launch<TaldeNo.MainActivity>();
            AndroidDevice.Dispatcher.RunUntilIdle();
        }

        public Window Window => Application.Current.Windows[0];

        /// <summary>
        /// The page on top: the last modal page, else the window's page, inside its NavigationPage.
        /// </summary>
        public Page Page
        {
            get
            {
                var page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page;
                return page is NavigationPage navigation ? navigation.CurrentPage : page;
            }
        }

        /// <summary>
        /// Runs one command line, lets the app settle, and answers what it did when that is not
        /// the screen itself (an error or a device's answer).
        /// </summary>
        public string Do(string line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            string result = null;
            AndroidDevice.Dispatcher.RunUntilIdle(() => result = Run(parts, line));
            return result;
        }

        private string Run(string[] parts, string line)
        {
            string result = null;
            try
            {
                switch (parts[0])
                {
                    case "tap": Tap(Target(parts)); break;
                    case "type": Type(Target(parts), parts.Length > 2 ? parts[2] : ""); break;
                    case "pick": Pick(Target(parts), parts.Length > 2 ? parts[2] : ""); break;
                    case "check": Check(Target(parts)); break;
                    case "answer": AndroidDevice.Answer(Rest(line)); break;
                    case "scan": result = AndroidDevice.ScannerReads(Rest(line)) ? null : "the scanner is not connected to the app"; break;
                    case "camera": result = Camera(Rest(line)); break;
                    case "network": AndroidDevice.IsNetworkOn = Rest(line) == "on"; break;
                    case "wait": AndroidDevice.Dispatcher.Wait(TimeSpan.FromSeconds(double.Parse(Rest(line), System.Globalization.CultureInfo.InvariantCulture))); break;
                    default: result = $"unknown command '{parts[0]}'"; break;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
            {
                result = ex.Message;
            }
            return result;
        }

        private static string Rest(string line) => line.Trim().Split(' ', 2).ElementAtOrDefault(1)?.Trim() ?? "";

        private Element Target(string[] parts)
        {
            if (parts.Length < 2 || !int.TryParse(parts[1], out var number) || number < 1 || number > _numbered.Count)
                throw new ArgumentException("no such element on the screen");
            return _numbered[number - 1];
        }

        private static void Tap(Element element)
        {
            switch (element)
            {
                case Button button when button.IsEnabled: button.SendClicked(); break;
                case ImageButton imageButton when imageButton.IsEnabled: imageButton.SendClicked(); break;
                case CheckBox or Switch: Check(element); break;
                case ViewCell cell when cell.Parent is ListView list:
                    list.NotifyRowTapped(list.TemplatedItems.IndexOf(cell), cell);
                    break;
                case View view when TapRecognizers(view).Any():
                    var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);
                    foreach (var recognizer in TapRecognizers(view).ToList())
                        send.Invoke(recognizer, new object[] { view, null });
                    break;
                default: throw new ArgumentException("that element does not respond to a tap");
            }
        }

        private static void Type(Element element, string text)
        {
            if (element is not InputView input)
                throw new ArgumentException("that element takes no text");
            input.Text = text;
        }

        private static void Pick(Element element, string item)
        {
            if (element is not Picker picker)
                throw new ArgumentException("that element is not a picker");
            var index = picker.Items.IndexOf(item);
            picker.SelectedIndex = index >= 0 ? index : throw new ArgumentException($"the picker has no item '{item}'");
        }

        private static void Check(Element element)
        {
            switch (element)
            {
                case CheckBox box: box.IsChecked = !box.IsChecked; break;
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; break;
                default: throw new ArgumentException("that element is not a check box or a switch");
            }
        }

        private string Camera(string code)
        {
            var reader = Visible(Page).OfType<CameraBarcodeReaderView>().FirstOrDefault();
            if (reader == null) return "no camera view is on the screen";
            reader.OnCodesSeen(code);
            return null;
        }

        private static IEnumerable<TapGestureRecognizer> TapRecognizers(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>();

        /// <summary>
        /// The screen as text: the page, then each visible element with its number, and any open
        /// dialog.
        /// </summary>
        public string Render()
        {
            _numbered.Clear();
            var text = new StringBuilder();
            var page = Page;
            text.AppendLine($"== {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"")}");
            var titleView = page.Parent is NavigationPage ? NavigationPage.GetTitleView(page) : null;
            // The title view is also among the page's own children: it is shown once, first.
            var title = titleView == null ? new List<Element>() : Visible(titleView).ToList();
            foreach (var element in title.Concat(Visible(page).Except(title)))
            {
                var line = Describe(element)?.ReplaceLineEndings(" ");
                if (line == null) continue;
                _numbered.Add(element);
                text.AppendLine($"{_numbered.Count,3} {line}");
            }
            foreach (var dialog in AndroidDevice.Dialogs.Take(1))
                text.AppendLine($"** {(dialog.IsPrompt ? "prompt" : "alert")} \"{dialog.Title}\": {dialog.Message} [{string.Join(" | ", dialog.Buttons)}]");
            return text.ToString();
        }

        /// <summary>
        /// The visible elements under the root, in order; list rows are made from their templates.
        /// </summary>
        public static IEnumerable<Element> Visible(Element root)
        {
            if (root is VisualElement { IsVisible: false })
                yield break;
            yield return root;
            IEnumerable<Element> children = root switch
            {
                ListView list => Enumerable.Range(0, list.TemplatedItems.Count).Select(i => (Element)list.TemplatedItems[i]),
                ViewCell cell => new[] { cell.View },
                IVisualTreeElement tree => tree.GetVisualChildren().OfType<Element>(),
                _ => Enumerable.Empty<Element>(),
            };
            foreach (var child in children.ToList())
                foreach (var element in Visible(child))
                    yield return element;
        }

        private static string Describe(Element element) => element switch
        {
            Label label => $"{(label.GestureRecognizers.Count > 0 ? "link" : "text")}: {LabelText(label)}",
            Entry entry => $"entry {Name(entry, entry.Placeholder)}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}",
            Editor editor => $"editor {Name(editor, editor.Placeholder)}: {editor.Text}",
            Button button => $"button ({button.Text}){(button.IsEnabled ? "" : " disabled")}",
            ImageButton image => $"image button ({image.Source})",
            Image image when image.GestureRecognizers.Count > 0 => $"image ({image.Source})",
            CheckBox box => $"check box [{(box.IsChecked ? "x" : " ")}]",
            Switch toggle => $"switch [{(toggle.IsToggled ? "on" : "off")}]",
            Picker picker => $"picker {picker.Title}: {string.Join(" | ", picker.Items)} (chosen: {picker.SelectedItem switch { null => "none", _ => picker.Items.ElementAtOrDefault(picker.SelectedIndex) }})",
            ViewCell => "row",
            TextCell cell => $"row: {cell.Text} {cell.Detail}".TrimEnd(),
            _ => null,
        };

        private static string Name(Element element, string placeholder)
            => string.IsNullOrEmpty(placeholder) ? (element.AutomationId ?? element.StyleId ?? "") : $"\"{placeholder}\"";

        private static string LabelText(Label label)
            => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
    }
}
