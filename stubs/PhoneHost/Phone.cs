// Stand-in for the Android head / Xamarin.Forms Android platform: starts BelbeNia.App on a UI thread, keeps the visible
// pages platform-enabled and sends them Appearing/Disappearing, holds alerts until answered, and runs typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace PhoneHost
{
    /// <summary>
    /// Drives the app as a scripted phone. The constructor starts the platform and the app on the
    /// UI loop. Each Run splits a verb from its argument, executes it on the UI thread, waits for
    /// the UI to settle and returns the screen as text, with new errors and phone log lines
    /// appended. Track runs whenever the loop goes idle: it enables every reachable page and sends
    /// Appearing and Disappearing by comparing the visible page chain with the previous one. Alerts
    /// are queued instead of shown in a dialog and stay until an answer command resolves the first
    /// one. While any alert is pending, only show, answer and photo are accepted.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        readonly UiLoop ui = new UiLoop();
        readonly List<AlertArguments> alerts = new List<AlertArguments>();
        List<Page> chain = new List<Page>();
        int logMark, errorMark;

        /// <summary>Starts the phone: platform services, then <c>new BelbeNia.App()</c> on the UI thread, showing its MainPage.
        /// <paramref name="beforeApp"/> (optional) runs on the UI thread once the platform is up, before the app is created
        /// (e.g. to point <c>DataBaseInit.DBpath</c> elsewhere).</summary>
        public Phone(Action beforeApp = null)
        {
            lock (DevicePlugins.PhoneLog.Lines) logMark = DevicePlugins.PhoneLog.Lines.Count;
            ui.Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices(ui);
                Device.SetIdiom(TargetIdiom.Phone);
                Device.Info = new PhoneDeviceInfo();
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => alerts.Add(a));
                beforeApp?.Invoke();
                var app = new BelbeNia.App();
                Application.Current = app;
                app.SendStart();
                ui.OnIdle = Track;
                return 0;
            });
            ui.Settle(() => alerts.Count > 0);
        }

        /// <summary>Runs one command line on the UI thread, lets the UI settle, and returns the screen text.</summary>
        public string Run(string command)
        {
            command = (command ?? "").Trim();
            var sp = command.IndexOf(' ');
            var verb = sp < 0 ? command : command.Substring(0, sp);
            var arg = sp < 0 ? "" : command.Substring(sp + 1).Trim();
            string note;
            if (verb == "wait") return Wait(arg);
            try { note = ui.Invoke(() => Execute(verb, arg)); }
            catch (Exception e) { note = "!! " + e.GetType().Name + ": " + e.Message; }
            ui.Settle(() => alerts.Count > 0);
            return Show(note, true);
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            ui.Stop();
        }

        string Wait(string text)
        {
            var end = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                ui.Settle(() => true, 1000);
                var screen = Show(null, false);
                if (screen.Contains(text)) return Show(null, true);
                if (DateTime.UtcNow > end) return "TIMEOUT waiting for " + text + "\n" + Show(null, true);
                Thread.Sleep(100);
            }
        }

        /// <summary>The screen text: notes, page, tabs, toolbar, alert, content, then what the phone did since the last command.</summary>
        string Show(string note, bool advance) => ui.Invoke(() =>
        {
            var lines = new List<string>();
            if (note != null) lines.Add(note);
            lines.AddRange(Build().Lines);
            lock (ui.Errors)
            {
                foreach (var e in ui.Errors.Skip(errorMark)) lines.Add("!! unhandled " + e.GetType().Name + ": " + e.Message);
                if (advance) errorMark = ui.Errors.Count;
            }
            lock (DevicePlugins.PhoneLog.Lines)
            {
                lines.AddRange(DevicePlugins.PhoneLog.Lines.Skip(logMark).Select(l => "phone: " + l));
                if (advance) logMark = DevicePlugins.PhoneLog.Lines.Count;
            }
            return string.Join("\n", lines) + "\n";
        });

        Screen Build()
        {
            Track();
            return new Screen(chain, alerts.FirstOrDefault(), Math.Max(0, alerts.Count - 1));
        }

        /// <summary>Runs on the UI thread; returns a note for the top of the screen, or null.</summary>
        string Execute(string verb, string arg)
        {
            var screen = Build();
            string word = arg, rest = "";
            var sp = arg.IndexOf(' ');
            if (sp >= 0) { word = arg.Substring(0, sp); rest = arg.Substring(sp + 1); }
            // An alert is modal: nothing behind it can be touched until it is answered.
            if (alerts.Count > 0 && verb != "" && verb != "show" && verb != "answer" && verb != "photo")
                return "?? alert pending: answer it first";
            switch (verb)
            {
                case "": case "show": return null;
                case "tap":
                    {
                        var target = arg; int n = 1;
                        var at = arg.LastIndexOf('@');
                        if (at > 0 && int.TryParse(arg.Substring(at + 1), out var k)) { target = arg.Substring(0, at); n = k; }
                        var hit = screen.Items.Where(i => i.Tap != null && (i.Name == target || i.Text == target)).Skip(n - 1).FirstOrDefault();
                        if (hit == null) return "?? not found: " + arg;
                        if (!hit.Enabled) return "?? disabled: " + arg;
                        hit.Tap();
                        return null;
                    }
                case "type":
                    {
                        var iv = screen.Items.Select(i => i.El).OfType<InputView>().FirstOrDefault(v => Named(screen, v, word));
                        if (iv == null) return "?? not found: " + word;
                        iv.Text = rest;
                        return null;
                    }
                case "pick":
                    {
                        var p = screen.Items.Select(i => i.El).OfType<Picker>().FirstOrDefault(v => Named(screen, v, word));
                        if (p == null) return "?? not found: " + word;
                        if (!int.TryParse(rest, out var idx) || idx < 0 || idx >= p.Items.Count) return "?? no index " + rest + " in " + word;
                        p.SelectedIndex = idx;
                        return null;
                    }
                case "select":
                    {
                        var list = screen.Lists.FirstOrDefault(l => l.Name == word);
                        if (list == null) return "?? not found: " + word;
                        if (!int.TryParse(rest, out var n) || n < 1 || n > list.Rows.Count) return "?? no item " + rest + " in " + word;
                        list.Rows[n - 1]();
                        return null;
                    }
                case "pull":
                    {
                        var list = screen.Lists.FirstOrDefault(l => l.Name == arg);
                        if (list == null) return "?? not found: " + arg;
                        list.Pull();
                        return null;
                    }
                case "answer":
                    {
                        var a = alerts.FirstOrDefault();
                        if (a == null || (a.Accept != arg && a.Cancel != arg)) return "?? not found: " + arg;
                        alerts.RemoveAt(0);
                        a.SetResult(a.Accept == arg);
                        return null;
                    }
                case "back":
                    {
                        var app = Application.Current;
                        var modal = app.NavigationProxy.ModalStack.LastOrDefault();
                        if (modal != null) { if (!modal.SendBackButtonPressed()) app.MainPage.Navigation.PopModalAsync(); }
                        else if (app.MainPage?.SendBackButtonPressed() != true) return "(back: nothing to go back to)";
                        return null;
                    }
                case "sign":
                    {
                        var pad = screen.Items.Select(i => i.El).OfType<SignaturePad.Forms.SignaturePadView>().FirstOrDefault();
                        if (pad == null) return "?? not found: signature pad";
                        // Signing adds one fixed five-point stroke instead of one drawn by a
                        // finger.
                        pad.AddStroke(new[] { new Point(10, 40), new Point(40, 10), new Point(80, 60), new Point(120, 20), new Point(160, 50) });
                        return null;
                    }
                case "photo":
                    {
                        var path = Path.GetFullPath(arg);
                        if (!File.Exists(path)) return "?? no such file: " + arg;
                        Plugin.Media.CrossMedia.NextPhoto = path;
                        return null;
                    }
                case "scan":
                    {
                        if (!(screen.Chain.LastOrDefault() is ZXingScannerPage scanner)) return "?? not found: scanner page";
                        var path = Path.GetFullPath(arg);
                        if (!File.Exists(path)) return "?? no such file: " + arg;
                        return scanner.ScanFile(path) ? null : "?? no barcode read from " + arg;
                    }
                default:
                    return "?? unknown command: " + verb;
            }
        }

        static bool Named(Screen s, Element e, string name) => s.Items.Any(i => i.El == e && (i.Name == name || i.Text == name));

        /// <summary>Runs on the UI thread whenever it goes idle: enables every reachable page (so alerts arrive) and sends
        /// Disappearing/Appearing to the pages that left/joined the visible chain.</summary>
        void Track()
        {
            var app = Application.Current;
            if (app == null) return;
            var seen = new HashSet<Page>();
            Enable(app.MainPage, seen);
            foreach (var m in app.NavigationProxy.ModalStack) Enable(m, seen);
            var now = new List<Page>();
            for (var p = app.NavigationProxy.ModalStack.LastOrDefault() ?? app.MainPage; p != null; p = Inner(p)) now.Add(p);
            var old = chain;
            chain = now;
            foreach (var p in Enumerable.Reverse(old)) if (!now.Contains(p)) p.SendDisappearing();
            foreach (var p in now) if (!old.Contains(p)) p.SendAppearing();
        }

        static Page Inner(Page p)
        {
            switch (p)
            {
                case NavigationPage n: return n.CurrentPage;
                case TabbedPage t: return t.CurrentPage;
                case CarouselPage c: return c.CurrentPage;
                case FlyoutPage f: return f.Detail;
                default: return null;
            }
        }

        static void Enable(Page p, HashSet<Page> seen)
        {
            if (p == null || !seen.Add(p)) return;
            // Pages are platform-enabled as soon as they are reachable, not when a native renderer
            // is attached as on Android.
            if (!p.IsPlatformEnabled) p.IsPlatformEnabled = true;
            switch (p)
            {
                case NavigationPage n: foreach (var c in n.Navigation.NavigationStack) Enable(c, seen); break;
                case TabbedPage t: foreach (var c in t.Children) Enable(c, seen); break;
                case CarouselPage cp: foreach (var c in cp.Children) Enable(c, seen); break;
                case FlyoutPage f: Enable(f.Flyout, seen); Enable(f.Detail, seen); break;
            }
        }
    }
}
