/*
 * Exposes a line-based command server on the loopback interface so an outside program can drive
 * the platform's Market Replay and read where it stands. LinkServer accepts connections on a
 * background thread, splits each line into a command word and an argument, and passes them to a
 * callback whose result goes back prefixed "ok", or "err" with the exception message. WpfUi moves
 * work onto the UI dispatcher, walks visual trees and finds and presses buttons by their visible
 * labels. DeltaBridgeLink is the chart indicator: initializing makes it the active instance and
 * starts one shared server, its calculation records the newest candle's time, and its handler
 * reports that time and presses the replay step button until a target time is reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ATAS.Indicators;

namespace DeltaBridge {
    public sealed class LinkServer {
        readonly int port;
        readonly Func<string, string, string> handle;
        TcpListener listener;
        /// <summary>
        /// Volatile because Stop writes it on one thread while the accept loop and every client
        /// thread read it.
        /// </summary>
        volatile bool running;

        public LinkServer(int port, Func<string, string, string> handle) { this.port = port; this.handle = handle; }

        public void Start() {
            // Calling Start on a running server does nothing, so it never binds the port twice.
            if (running) return;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.ExclusiveAddressUse = true;
            listener.Start();
            running = true;
            // A background thread does not keep the process alive once the platform exits.
            new Thread(Accept) { IsBackground = true, Name = "DeltaBridgeLink" }.Start();
        }
        /// <summary>
        /// Stopping the listener makes the blocking AcceptTcpClient throw, which ends the accept
        /// loop; open clients are not closed here and leave their loop the next time they check the
        /// flag.
        /// </summary>
        public void Stop() { running = false; try { listener?.Stop(); } catch { } }

        void Accept() {
            while (running) {
                TcpClient c;
                // Any accept failure, including the one Stop causes, ends the loop for good.
                try { c = listener.AcceptTcpClient(); } catch { return; }
                // One thread per connection, so the handler can run for several clients at the
                // same time.
                new Thread(() => Talk(c)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// An unhandled exception on a thread would end the whole process, so a dropped connection
        /// is swallowed here.
        /// </summary>
        void Talk(TcpClient c) { try { Serve(c); } catch { } }

        void Serve(TcpClient c) {
            using (c)
            using (var d = c.GetStream())
            using (var r = new StreamReader(d, Encoding.UTF8))
            using (var w = new StreamWriter(d, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" }) {
                string line;
                while (running && (line = r.ReadLine()) != null) {
                    line = line.Trim();
                    // Example: "goto abc def" gives cmd "goto" and arg "abc def"; "status" gives
                    // cmd "status" and arg "".
                    var i = line.IndexOf(' ');
                    var cmd = i < 0 ? line : line.Substring(0, i);
                    var arg = i < 0 ? "" : line.Substring(i + 1);
                    string reply;
                    // ping is answered without calling the handler, so it succeeds even when no
                    // indicator is active.
                    try { reply = cmd == "ping" ? "ok pong" : "ok " + handle(cmd, arg); }
                    catch (Exception e) { reply = "err " + ((e.InnerException ?? e).Message).Replace('\n', ' '); }
                    w.WriteLine(reply);
                }
            }
        }

        // "yyyy-MM-ddTHH:mm:ss" -> DateTime.
        public static DateTime ParseIso(string s) {
            // Accepts only this exact pattern with no fraction or zone; anything else throws
            // FormatException, which Serve turns into an err reply.
            return DateTime.ParseExact(s.Trim(), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fractions of a second are dropped, matching the precision ParseIso accepts.
        /// </summary>
        public static string Iso(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture); }

        public static Exception Unknown(string cmd) { return new InvalidOperationException("unknown command: " + cmd); }

        /// <summary>
        /// Appends every loaded type whose full name matches the pattern case-insensitively, with
        /// all of its own declared members.
        /// </summary>
        public static void DumpTypes(StringBuilder sb, string typePattern) {
            var rx = new Regex(typePattern, RegexOptions.IgnoreCase);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types.Where(t => t.FullName != null && rx.IsMatch(t.FullName))) {
                    sb.AppendLine($"== {t.FullName}  [{asm.GetName().Name}]");
                    if (t.IsEnum) { sb.AppendLine("   enum: " + string.Join(", ", Enum.GetNames(t))); continue; }
                    foreach (var m in t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        sb.AppendLine("   " + m.MemberType + " " + m);
                }
            }
        }

        public static string WriteProbe(string name, string text) {
            // The file sits on the user's desktop and is overwritten on each call with the same
            // name.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "DeltaBridge-probe-" + name + ".txt");
            File.WriteAllText(path, text);
            return path;
        }
    }

    // Every call into a platform window runs on its UI thread - WPF objects are thread-bound,
    // and a line arrives on a worker thread.
    public static class WpfUi {
        public static T OnUi<T>(Func<T> f) {
            var app = Application.Current;
            // Invoke blocks the worker until the dispatcher has run f; on the UI thread f runs
            // directly.
            if (!app.Dispatcher.CheckAccess()) return app.Dispatcher.Invoke(f);
            return f();
        }

        public static IEnumerable<Window> Windows() { return Application.Current.Windows.Cast<Window>(); }

        /// <summary>
        /// Depth-first walk with an explicit stack; children are pushed in order, so the last child
        /// is visited first.
        /// </summary>
        public static IEnumerable<DependencyObject> Descendants(DependencyObject root) {
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0) {
                var d = stack.Pop();
                yield return d;
                // Only Visual and Visual3D nodes have visual children; other objects are yielded
                // but not descended into.
                var n = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(d) : 0;
                for (var i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(d, i));
            }
        }

        public static string Label(DependencyObject d) {
            var f = d as FrameworkElement;
            if (f == null) return "";
            // Example: a button named "btnStep" with string content "Step" gives "btnStep | Step";
            // non-string tooltips or content are skipped.
            var parts = new[] { f.ToolTip as string, AutomationProperties.GetName(f), f.Name, (f as ContentControl)?.Content as string, (f as TextBlock)?.Text, (f as TextBox)?.Text };
            return string.Join(" | ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>
        /// Returns the first button, in window and walk order, whose label contains any of the
        /// words; null when none match. Must run on the UI thread.
        /// </summary>
        public static ButtonBase FindButton(Func<Window, bool> inWindow, params string[] words) {
            return Windows().Where(inWindow).SelectMany(Descendants).OfType<ButtonBase>()
                .FirstOrDefault(b => words.Any(w => Label(b).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Tries the automation invoke pattern first, then toggle, and only then raises Click
        /// directly.
        /// </summary>
        public static void Press(ButtonBase b) {
            if (b == null) throw new InvalidOperationException("replay button not found - run probe");
            if (!b.IsEnabled) throw new InvalidOperationException("button disabled");
            var peer = UIElementAutomationPeer.CreatePeerForElement(b);
            if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider ip) { ip.Invoke(); return; }
            if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider tp) { tp.Toggle(); return; }
            b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Lists each window and every descendant that has a label or is a Control, marking
        /// disabled elements.
        /// </summary>
        public static void DumpWindows(StringBuilder sb) {
            foreach (var w in Windows()) {
                sb.AppendLine($"#### window '{w.Title}' {w.GetType().FullName}");
                foreach (var d in Descendants(w)) {
                    var lab = Label(d);
                    if (lab.Length > 0 || d is Control)
                        sb.AppendLine("   " + d.GetType().FullName + "  " + lab + (d is UIElement ue && !ue.IsEnabled ? "  (disabled)" : ""));
                }
            }
        }
    }
}

namespace DeltaBridgeAtas
{
    [DisplayName("Delta Bridge Link")]
    public class DeltaBridgeLink : Indicator
    {
        /// <summary>
        /// Shared by all instances and created only by the first to initialize, so Port on later
        /// instances has no effect.
        /// </summary>
        static DeltaBridge.LinkServer server;
        static DeltaBridgeLink active;   // the live instance whose candle clock the bridge reads
        DateTime last;                   // time of the latest candle = where replay sits

        /// <summary>
        /// A null title counts as empty, so untitled windows never match.
        /// </summary>
        static bool IsReplayWindow(Window w) { return (w.Title ?? "").IndexOf("Replay", StringComparison.OrdinalIgnoreCase) >= 0; }

        [Display(Name = "Port")]
        public int Port { get; set; } = 8769;
        [Display(Name = "Platform time zone (Windows id)")]
        public string Zone { get; set; } = "Eastern Standard Time";
        [Display(Name = "Candle times are UTC")]
        public bool CandlesUtc { get; set; } = true;

        public DeltaBridgeLink() : base(true) { DenyToChangePanel = true; }

        protected override void OnInitialize()
        {
            // The most recently initialized instance replaces any earlier one as the one the
            // handler reads.
            active = this;
            if (server == null) { server = new DeltaBridge.LinkServer(Port, Handle); server.Start(); }
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            // CurrentBar counts bars, so only the newest candle updates the clock, each time it is
            // recalculated as replay moves.
            if (bar == CurrentBar - 1) last = GetCandle(bar).LastTime;
        }

        /// <summary>
        /// Cleared only while this instance is still active, so disposing an older one leaves a
        /// newer one attached.
        /// </summary>
        protected override void OnDispose() { if (ReferenceEquals(active, this)) active = null; }

        // Candle time in the platform's zone, truncated to whole seconds.
        DateTime Now() {
            // The kind is set to Unspecified because ConvertTimeFromUtc rejects Local times; an
            // unknown zone id throws and becomes an err reply.
            var t = CandlesUtc ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(last, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(Zone)) : last;
            // Example: 10:00:05.7 becomes 10:00:05, so comparisons line up with second-precision
            // targets.
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond);
        }

        static bool ReplayOpen() {
            return DeltaBridge.WpfUi.OnUi(() => { foreach (var w in DeltaBridge.WpfUi.Windows()) if (IsReplayWindow(w)) return true; return false; });
        }

        static string Handle(string cmd, string arg)
        {
            // Copied once so a dispose on another thread cannot null it partway through a command.
            var ind = active;
            if (ind == null) throw new InvalidOperationException("add Delta Bridge Link to a chart");
            switch (cmd)
            {
                case "hello":   return "name=ATAS v=1 caps=goto,advance,step,probe";
                case "status":  return "time=" + (ind.last == default(DateTime) ? "?" : DeltaBridge.LinkServer.Iso(ind.Now())) + " replay=" + (ReplayOpen() ? "on" : "off");
                case "step":    Step(); return "";
                case "advance": case "goto":
                {
                    var dest = DeltaBridge.LinkServer.ParseIso(arg);
                    // Replay only moves forward here, so a target already behind the current time
                    // is refused.
                    if (ind.Now() > dest) throw new InvalidOperationException("replay is past " + arg + " - start Market Replay at an earlier time");
                    // At most 2000 steps; the loop stops once the time reaches the target and
                    // returns an empty result even if the cap ran out first.
                    for (var i = 0; i < 2000 && ind.Now() < dest; i++) {
                        var before = ind.Now();
                        Step();
                        for (var j = 0; j < 100 && ind.Now() == before; j++) Thread.Sleep(20);   // first repaint
                        // Settling samples every 75 ms until four unchanged samples in a row, at
                        // most 100 samples; a change resets the count.
                        var prev = ind.Now();
                        for (int k = 0, n = 0; k < 4 && n < 100; n++) { Thread.Sleep(75); var now = ind.Now(); k = now == prev ? k + 1 : 0; prev = now; }  // settle
                    }
                    return "";
                }
                case "probe":
                    var sb = new StringBuilder();
                    // The window dump needs the dispatcher thread; the type dump does not touch
                    // the UI and runs on the worker.
                    DeltaBridge.WpfUi.OnUi(() => { DeltaBridge.WpfUi.DumpWindows(sb); return 0; });
                    DeltaBridge.LinkServer.DumpTypes(sb, "Replay");
                    return "wrote " + DeltaBridge.LinkServer.WriteProbe("atas", sb.ToString());
                default:        throw DeltaBridge.LinkServer.Unknown(cmd);
            }
        }

        /// <summary>
        /// Each button is tested against all words, so the first matching button wins rather than
        /// the first word.
        /// </summary>
        static readonly string[] StepWords = { "Step", "Next candle", "Next bar", "Forward" };

        static void Step() {
            // Finding and pressing happen in one dispatcher call; Press throws when no button
            // matched, and that message reaches the client as an err reply.
            DeltaBridge.WpfUi.OnUi(() => { DeltaBridge.WpfUi.Press(DeltaBridge.WpfUi.FindButton(IsReplayWindow, StepWords)); return 0; });
        }
    }
}
