/*
 * Runs the NinjaTrader add-on against the stub Playback connection and checks its replies on fixed
 * port 8768. xUnit builds a new instance for each test, so the constructor registers fresh bars
 * and a connected Playback and sets the add-on Active. Dispose terminates the add-on and waits
 * until the port can be bound again, so the next test's add-on can take it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace DeltaBridgeTests
{
	public class NinjaTraderAddOnTests : IDisposable
	{
		private const int Port = 8768;
		private readonly DeltaBridgeLink addOn = new DeltaBridgeLink();

		// Recorded bars of NQ 12-26 a minute apart from 14:30, Playback connected at 14:37, and the
		// add-on set Active.
		public NinjaTraderAddOnTests()
		{
			var recorded = new Bars();
			// Bar i opens at 100+i and closes at 100.5+i, so the 14:37 bar reads o=107 c=107.5.
			for (int i = 0; i < 8; i++)
				recorded.Add(new DateTime(2026, 3, 2, 14, 30 + i, 0), 100 + i, 100.5 + i);
			new Instrument("NQ 12-26", recorded);
			Connection.PlaybackConnection = new Connection { Status = ConnectionStatus.Connected, Adapter = { NowEst = new DateTime(2026, 3, 2, 14, 37, 0) } };
			addOn.State = State.SetDefaults;
			addOn.State = State.Active;
		}

		public void Dispose()
		{
			addOn.State = State.Terminated;
			Client.WaitFree(Port);
		}

		[Fact]
		public void Hello_status_and_price_read_Playback()
		{
			// Times come back as the clock and the bars hold them, with no zone shift. price with
			// no argument lists the bars from 14:32 up to the 14:37 Playback clock. An instrument
			// the stub never made is refused.
			Assert.Equal(new[]
				{
					"ok name=NinjaTrader v=1 caps=goto,probe",
					"ok time=2026-03-02T14:37:00 replay=on",
					"ok now=2026-03-02T14:37:00 code=NoError  | 2026-03-02T14:32:00 o=102 c=102.5 | 2026-03-02T14:33:00 o=103 c=103.5 | 2026-03-02T14:34:00 o=104 c=104.5"
						+ " | 2026-03-02T14:35:00 o=105 c=105.5 | 2026-03-02T14:36:00 o=106 c=106.5 | 2026-03-02T14:37:00 o=107 c=107.5",
					"err unknown instrument ES 03-27"
				},
				Client.Ask(Port, "hello", "status", "price", "price ES 03-27"));
		}

		[Fact]
		public void Without_Playback_status_is_off_and_goto_fails()
		{
			// Only the status changes; the adapter's clock still holds 14:37, yet status reports
			// no time.
			Connection.PlaybackConnection.Status = ConnectionStatus.Disconnected;
			Assert.Equal(new[] { "ok time=? replay=off", "err connect to Playback Connection first" },
				Client.Ask(Port, "status", "goto 2026-03-02T14:35:00"));
		}

		[Fact]
		public void Terminated_frees_the_port_and_a_later_Active_retries()
		{
			// The port is freed and then held by another listener. A second add-on set Active then
			// fails to bind and reports through Print, which is captured here from standard
			// output.
			addOn.State = State.Terminated;
			Client.WaitFree(Port);
			var taken = new TcpListener(IPAddress.Loopback, Port);
			taken.Start();
			var output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				new DeltaBridgeLink().State = State.Active;
			}
			finally
			{
				// The console is restored and the port released before the asserts run, so a
				// failing assert cannot leave either taken.
				Console.SetOut(console);
				taken.Stop();
			}
			Assert.StartsWith("Delta Bridge Link: ", output.ToString());
			// Setting the first add-on Active again binds the port, which is free once more.
			addOn.State = State.Active;
			Assert.Equal("ok name=NinjaTrader v=1 caps=goto,probe", Client.Ask(Port, "hello")[0]);
		}
	}
}
