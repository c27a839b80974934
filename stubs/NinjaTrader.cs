// Stand-in for the NinjaTrader platform (NinjaTrader.*): only the members that the Custom folder
// calls, a Playback connection with its clock, and instruments with recorded one-minute bars.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using NinjaTrader.Cbi;

namespace NinjaTrader.Core
{
	public class CoreEnumConverter : EnumConverter
	{
		public CoreEnumConverter(Type type) : base(type)
		{
		}
	}
}

namespace NinjaTrader.NinjaScript
{
	public enum State
	{
		SetDefaults,
		Active,
		Terminated
	}

	public abstract class AddOnBase
	{
		private State state;

		public string Name { get; set; }
		public string Description { get; set; }

		// The platform sets each new State and then calls OnStateChange.
		public State State
		{
			get { return state; }
			set
			{
				state = value;
				OnStateChange();
			}
		}

		protected virtual void OnStateChange()
		{
		}

		// Writes to standard output, as the platform's output window would show it.
		public void Print(string message)
		{
			Console.WriteLine(message);
		}
	}

	public abstract class PerformanceMetricBase
	{
	}
}

namespace NinjaTrader.Cbi
{
	public enum ConnectionStatus
	{
		Disconnected,
		Connected
	}

	public enum ErrorCode
	{
		NoError
	}

	public class Connection
	{
		public static Connection PlaybackConnection { get; set; }

		public ConnectionStatus Status { get; set; }
		public PlaybackAdapter Adapter { get; } = new PlaybackAdapter();
	}

	public class PlaybackAdapter
	{
		// The Playback clock.
		public DateTime NowEst { get; set; }

		public void Reset(DateTime time, Action<bool> callback)
		{
			NowEst = time;
			callback(true);
		}
	}

	public class Instrument
	{
		private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>();

		// The platform's part: an instrument of that name with its recorded one-minute bars.
		public Instrument(string name, Data.Bars recorded)
		{
			Recorded = recorded;
			known[name] = this;
		}

		internal Data.Bars Recorded { get; }

		// The stand-in knows only the instruments made above; the flag is not used.
		public static Instrument GetInstrument(string name, bool flag)
		{
			return known.TryGetValue(name, out Instrument instrument) ? instrument : null;
		}
	}
}

namespace NinjaTrader.Data
{
	public enum BarsPeriodType
	{
		Minute
	}

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
	}

	public class TradingHours
	{
		public static TradingHours Get(string name)
		{
			return new TradingHours();
		}
	}

	public class Bars
	{
		private readonly List<DateTime> times = new List<DateTime>();
		private readonly List<double> opens = new List<double>();
		private readonly List<double> closes = new List<double>();

		public int Count { get { return times.Count; } }

		public DateTime GetTime(int index) { return times[index]; }
		public double GetOpen(int index) { return opens[index]; }
		public double GetClose(int index) { return closes[index]; }

		public void Add(DateTime time, double open, double close)
		{
			times.Add(time);
			opens.Add(open);
			closes.Add(close);
		}
	}

	public class BarsRequest : IDisposable
	{
		private readonly Instrument instrument;
		private readonly DateTime from;
		private readonly DateTime to;

		public BarsRequest(Instrument instrument, DateTime from, DateTime to)
		{
			this.instrument = instrument;
			this.from = from;
			this.to = to;
		}

		public BarsPeriod BarsPeriod { get; set; }
		public TradingHours TradingHours { get; set; }
		public Bars Bars { get; private set; }

		// Hands back the instrument's recorded bars from "from" to "to".
		public void Request(Action<BarsRequest, ErrorCode, string> callback)
		{
			Bars = new Bars();
			Bars recorded = instrument.Recorded;
			for (int i = 0; i < recorded.Count; i++)
				if (recorded.GetTime(i) >= from && recorded.GetTime(i) <= to)
					Bars.Add(recorded.GetTime(i), recorded.GetOpen(i), recorded.GetClose(i));
			callback(this, ErrorCode.NoError, "");
		}

		public void Dispose()
		{
			Bars = null;
		}
	}
}
