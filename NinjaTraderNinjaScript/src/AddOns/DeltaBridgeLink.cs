/*
 * Runs a local text-command server that keeps NinjaTrader's Playback connection in step with an
 * outside caller. The server sits in a static field: it is created when the add-on becomes Active
 * and stopped at Terminated. Each command goes through Handle. The status and price commands read
 * the replay clock, and goto moves Playback to a given time. No typed API is used to reach the
 * playback adapter: reflection walks the connection's fields and properties to find an object with
 * a Reset(DateTime, Action<bool>) method, and Seek calls it on the UI thread. Price and Seek each
 * block their caller for up to 30 seconds while they wait.
 */
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns
{
	public class DeltaBridgeLink : AddOnBase
	{
		private const int Port = 8768;

		/// <summary>
		/// Static, so every instance of the add-on shares one server; the null checks in
		/// OnStateChange stop a second Active transition from opening another listener.
		/// </summary>
		private static DeltaBridge.LinkServer server;

		/// <summary>
		/// Covers instance members of any visibility; callers add Static or FlattenHierarchy where
		/// they also need those members.
		/// </summary>
		private const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name = "Delta Bridge Link";
				Description = "Keeps Playback on the same candle as your backtest (Delta Bridge).";
			}
			else if (State == State.Active && server == null)
			{
				server = new DeltaBridge.LinkServer(Port, Handle);
				try
				{
					server.Start();
				}
				catch (Exception e)
				{
					// Reset to null so that a later Active transition can try to start the server
					// again.
					server = null;
					Print("Delta Bridge Link: " + e.Message);
				}
			}
			else if (State == State.Terminated && server != null)
			{
				server.Stop();
				server = null;
			}
		}

		// The adapter exists only once Playback has connected.
		private static Connection Playback()
		{
			Connection c = Connection.PlaybackConnection;
			return c != null && c.Status == ConnectionStatus.Connected ? c : null;
		}

		/// <summary>
		/// Returns the reply text, and an unknown command throws. Status does not throw when
		/// Playback is disconnected: it reports time=? and replay=off. Goto returns an empty reply
		/// on success, and errors from Seek propagate to the caller.
		/// </summary>
		private static string Handle(string cmd, string arg)
		{
			switch (cmd)
			{
				case "hello":
					return "name=NinjaTrader v=1 caps=goto,probe";
				case "status":
					bool on = Playback() != null;
					return "time=" + (on ? DeltaBridge.LinkServer.Iso(Now()) : "?") + " replay=" + (on ? "on" : "off");
				case "goto":
					Seek(DeltaBridge.LinkServer.ParseIso(arg));
					return "";
				case "price":
					return Price(string.IsNullOrWhiteSpace(arg) ? "NQ 12-26" : arg.Trim());
				case "probe":
					var sb = new System.Text.StringBuilder();
					DeltaBridge.LinkServer.DumpTypes(sb, "Playback");
					// The window dump runs on the UI thread and is added to the same builder after
					// the type dump.
					DeltaBridge.WpfUi.OnUi(() => { DeltaBridge.WpfUi.DumpWindows(sb); return 0; });
					return "wrote " + DeltaBridge.LinkServer.WriteProbe("ninjatrader", sb.ToString());
				default:
					throw DeltaBridge.LinkServer.Unknown(cmd);
			}
		}

		/// <summary>
		/// Throws unless Playback is connected. If the search fails, the error lists up to 30
		/// distinct member paths it visited.
		/// </summary>
		private static object Adapter()
		{
			Connection c = Playback();
			if (c == null)
				throw new InvalidOperationException("connect to Playback Connection first");
			List<string> seen = new List<string>();
			return Find(c, 2, seen) ??
				throw new InvalidOperationException("playback adapter not found among: " + string.Join(", ", seen.Distinct().Take(30)));
		}

		private static bool IsPlayback(object o)
		{
			// Either the type name or the Reset signature is enough to count as the adapter.
			return o != null && (o.GetType().Name == "PlaybackAdapter" || ResetMethod(o.GetType()) != null);
		}

		private static System.Reflection.MethodInfo ResetMethod(Type t)
		{
			return t.GetMethods(All | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)
				.FirstOrDefault(IsReset);
		}

		private static bool IsReset(System.Reflection.MethodInfo m)
		{
			var p = m.GetParameters();
			// Matches by type name, so Reset(DateTime, Action<bool>) qualifies, while
			// Reset(DateTime) fails on the parameter count.
			return m.Name == "Reset" && p.Length == 2
				&& p[0].ParameterType.FullName == "System.DateTime"
				&& p[1].ParameterType.Name == "Action`1"
				&& p[1].ParameterType.GetGenericArguments()[0].FullName == "System.Boolean";
		}

		/// <summary>
		/// Depth-first search that tests o itself before looking at depth, so the objects at the
		/// last level are still checked. For each type up the hierarchy it walks declared fields
		/// and then properties, skipping primitives, strings, indexers, nulls and getters that
		/// throw. Every non-null value visited is added to seen, duplicates included.
		/// </summary>
		private static object Find(object o, int depth, List<string> seen)
		{
			if (IsPlayback(o)) return o;
			if (o == null || depth == 0) return null;
			for (Type t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (var f in t.GetFields(All | System.Reflection.BindingFlags.DeclaredOnly))
				{
					if (f.FieldType.IsPrimitive || f.FieldType == typeof(string)) continue;
					object v;
					try { v = f.GetValue(o); } catch { continue; }
					if (v == null) continue;
					seen.Add(t.Name + "." + f.Name + ":" + v.GetType().Name);
					object r = Find(v, depth - 1, seen);
					if (r != null) return r;
				}
				foreach (var pr in t.GetProperties(All | System.Reflection.BindingFlags.DeclaredOnly))
				{
					if (pr.GetIndexParameters().Length > 0 || pr.PropertyType.IsPrimitive || pr.PropertyType == typeof(string)) continue;
					object v;
					try { v = pr.GetValue(o); } catch { continue; }
					if (v == null) continue;
					seen.Add(t.Name + "." + pr.Name + ":" + v.GetType().Name);
					object r = Find(v, depth - 1, seen);
					if (r != null) return r;
				}
			}
			return null;
		}

		private static DateTime Now()
		{
			object a = Adapter();
			// Reads NowEst whether it is an instance or a static property.
			return (DateTime)a.GetType().GetProperty("NowEst", All | System.Reflection.BindingFlags.Static).GetValue(a);
		}

		// Under playback the replay clock is the "now" BarsRequest resolves its
		// range against; DateTime.Now would request from the wrong day entirely.
		private static string Price(string symbol)
		{
			Instrument instrument = Instrument.GetInstrument(symbol, false) ??
				throw new InvalidOperationException("unknown instrument " + symbol);
			// For example, a replay clock of 14:30 requests one-minute bars from 14:25 to 14:30
			// under the ETH session hours.
			DateTime now = Now();
			string text = null;
			using (var done = new System.Threading.ManualResetEventSlim())
			using (var request = new BarsRequest(instrument, now.AddMinutes(-5), now)
			{
				BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 },
				TradingHours = TradingHours.Get("CME US Index Futures ETH"),
			})
			{
				// The callback builds the reply and sets the event; the calling thread waits up to
				// 30 seconds for it.
				request.Request((req, code, msg) =>
				{
					var sb = new System.Text.StringBuilder("now=" + DeltaBridge.LinkServer.Iso(now) + " code=" + code + " " + msg);
					for (int i = 0; i < req.Bars.Count; i++)
					{
						sb.Append(" | " + DeltaBridge.LinkServer.Iso(req.Bars.GetTime(i)) + " o=" + req.Bars.GetOpen(i) + " c=" + req.Bars.GetClose(i));
					}
					text = sb.ToString();
					done.Set();
				});
				if (!done.Wait(TimeSpan.FromSeconds(30)))
					throw new InvalidOperationException("bars request timed out");
			}
			return text;
		}

		private static void Seek(DateTime t)
		{
			object adapter = Adapter();
			var reset = ResetMethod(adapter.GetType());
			if (reset == null)
				throw new InvalidOperationException("no playback Reset(DateTime, Action<bool>); Reset overloads: " +
					string.Join(" | ", adapter.GetType().GetMethods(All | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)
						.Where(m => m.Name == "Reset").Select(m => string.Join(",", m.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName)))));
			using (var done = new System.Threading.ManualResetEventSlim())
			{
				// The bool passed to the callback is ignored; a time check below decides whether
				// the jump succeeded.
				Action<bool> callback = r => done.Set();
				DeltaBridge.WpfUi.OnUi(() => reset.Invoke(adapter, new object[] { t, callback }));
				// Two signals: the callback, and the clock arriving where asked.
				DateTime limit = DateTime.UtcNow.AddSeconds(30);
				// Polls every 100 ms and stops once the callback fires or the clock is within one
				// second of the target; after 30 seconds it throws.
				while (!done.Wait(100)
					&& Math.Abs((Now() - t).TotalSeconds) > 1)
					if (DateTime.UtcNow > limit)
						throw new InvalidOperationException("playback jump timed out");
				// A clock more than a minute off the target is treated as missing replay data; for
				// example, a request for 09:30 that lands at 09:32 throws here.
				if (Math.Abs((Now() - t).TotalMinutes) > 1)
					throw new InvalidOperationException("playback has no data at " + DeltaBridge.LinkServer.Iso(t) + " - download Market Replay data for that day");
			}
		}
	}
}
