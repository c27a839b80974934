/*
 * Runs a shared text-command server so an outside tool can read the chart's latest candle time and
 * drive History Player replay forward. The first instance to initialize starts the static server;
 * the instance that initialized last receives every command, and clearing it detaches it until
 * another chart adds the indicator. OnUpdate keeps lastUtc at the newest known time, which status
 * reports and Advance polls while it sends step requests built and dispatched through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TradingPlatform.BusinessLayer;

namespace DeltaBridge
{
    public class DeltaBridgeLink : Indicator
    {
        /// <summary>
        /// Shared by all instances and created once, so the Port of any later instance has no
        /// effect while it exists.
        /// </summary>
        private static LinkServer server;
        /// <summary>
        /// Commands act on the instance that initialized last; null once that instance is cleared.
        /// </summary>
        private static DeltaBridgeLink active;
        /// <summary>
        /// Treated as UTC by Local; stays MinValue until the first update.
        /// </summary>
        private DateTime lastUtc;

        [InputParameter("Port", 0)]
        public int Port = 8770;

        [InputParameter("Platform time zone (Windows id)", 1)]
        public string Zone = "Eastern Standard Time";

        public DeltaBridgeLink()
        {
            Name = "Delta Bridge Link";
            Description = "Keeps History Player replay on the same candle as your backtest.";
            SeparateWindow = false;
        }

        protected override void OnInit()
        {
            active = this;
            if (server == null)
            {
                server = new LinkServer(Port, Handle);
                server.Start();
            }
        }

        protected override void OnUpdate(UpdateArgs args)
        {
            var end = this.HistoricalData[0, SeekOriginHistory.End];
            var last = this.Symbol == null ? DateTime.MinValue : this.Symbol.LastDateTime;
            // Keeps the later of the symbol's last time and the last bar's TimeLeft, so lastUtc
            // can move while that bar is still forming.
            this.lastUtc = last > end.TimeLeft ? last : end.TimeLeft;
        }

        protected override void OnClear()
        {
            // Only the registered instance unregisters, so clearing an older copy leaves a newer
            // one active.
            if (ReferenceEquals(active, this)) active = null;
        }

        private static string Handle(string cmd, string arg)
        {
            // Every command, hello included, fails while no chart carries the indicator.
            var self = active ?? throw new InvalidOperationException("add Delta Bridge Link to a chart");
            switch (cmd)
            {
                case "hello":
                    return "name=Quantower v=1 caps=goto,advance,step,probe";
                case "status":
                    // For example, lastUtc 14:30 UTC in January with Eastern Standard Time reports
                    // 09:30 local.
                    return "time=" + (self.lastUtc == DateTime.MinValue ? "?" : LinkServer.Iso(self.Local(self.lastUtc)))
                        + " replay=" + (self.Playing() ? "on" : "off");
                case "step":
                    self.Step();
                    return "";
                case "advance":
                // Both names map to the same forward-only move; a target behind the replay is
                // rejected inside Advance.
                case "goto":
                    self.Advance(LinkServer.ParseIso(arg));
                    return "";
                case "probe":
                    var dump = new StringBuilder();
                    LinkServer.DumpTypes(dump, "HistoryPlayer|EmulatorBasedHelper|CustomRequest");
                    return "wrote " + LinkServer.WriteProbe("quantower", dump.ToString());
                default:
                    throw LinkServer.Unknown(cmd);
            }
        }

        private DateTime Local(DateTime utc)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(Zone);
            // ConvertTimeFromUtc rejects a Local kind, so the value is marked Unspecified, which
            // it reads as UTC.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), zone);
        }

        private bool Playing()
        {
            var connection = this.Symbol == null ? null : this.Symbol.Connection;
            // Replay is judged only by the connection being the emulator, not by whether playback
            // is running.
            return connection != null && connection.Type == ConnectionType.Emulator;
        }

        private void Advance(DateTime target)
        {
            if (!this.Playing()) throw new InvalidOperationException("connect the History Player first");
            // The target is compared in platform local time, the same form status reports.
            if (this.Local(this.lastUtc) > target)
                throw new InvalidOperationException("History Player is past " + LinkServer.Iso(target) + " - restart it at an earlier date");
            const int limit = 20000;
            // Stepping stops once the replay reaches or passes the target, or after 20000 polls,
            // so a stalled replay cannot hold the command thread forever; hitting the limit
            // returns without error.
            var stepped = DateTime.MinValue;
            for (int i = 0; i < limit && this.Local(this.lastUtc) < target; i++)
            {
                // A new step is sent only once the emulator has played the last one (lastUtc has
                // moved), or after half a second without that, so steps cannot pile up past the
                // target.
                if (this.lastUtc != stepped || i % 250 == 0)
                {
                    stepped = this.lastUtc;
                    this.Step();
                }
                Thread.Sleep(2);
            }
        }

        private void Step()
        {
            if (!this.Playing()) throw new InvalidOperationException("connect the History Player first");
            this.Send(Request("HistoryPlayerStepRequest"));
        }

        // The constructor varies across builds: bind by name and take the
        // constructor with the fewest parameters, filling each with its
        // default (null for reference types).
        private static object Request(string typeName)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null); }
                    catch { return new Type[0]; }
                })
                .FirstOrDefault(x => x.Name == typeName)
                ?? throw new InvalidOperationException(typeName + " not found in this Quantower version - run probe");
            var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .OrderBy(c => c.GetParameters().Length)
                .First();
            var args = ctor.GetParameters()
                .Select(p => p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null))
                .ToArray();
            return ctor.Invoke(args);
        }

        private void Send(object request)
        {
            var core = Core.Instance;
            // Takes the first public two-parameter method with this name.
            var send = core.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "SendCustomRequest" && m.GetParameters().Length == 2)
                ?? throw new InvalidOperationException("SendCustomRequest not found - run probe");
            // Targets the connection of this chart's symbol, which Step has already checked is the
            // emulator.
            send.Invoke(core, new object[] { this.Symbol.Connection.Id, request });
        }
    }
}
