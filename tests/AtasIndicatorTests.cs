/*
 * Drives the ATAS indicator through the stub chart and reads its replies over the loopback port.
 * Each test builds charts with Chart, which starts the indicator, and sends lines through
 * Client.Ask. The clock in the replies is the newest candle's time, cut to whole seconds, and read
 * as UTC and shown in New York time unless CandlesUtc is false.
 */
using System;
using ATAS.Indicators;
using DeltaBridgeAtas;
using Xunit;

namespace DeltaBridgeTests
{
    public class AtasIndicatorTests
    {
        /// <summary>
        /// One free port for the whole class. xUnit runs a class's tests one after another and
        /// every Chart reuses this port.
        /// </summary>
        static readonly int Port = Client.FreePort();

        // The indicator as the chart starts it, with one candle that closed at 14:30:07.840 UTC.
        static DeltaBridgeLink Chart(bool candlesUtc = true)
        {
            var indicator = new DeltaBridgeLink { Port = Port, Zone = "America/New_York", CandlesUtc = candlesUtc };
            indicator.Initialize();
            indicator.AddCandle(new Candle { LastTime = new DateTime(2026, 3, 2, 14, 30, 7, 840) }, 21000m);
            return indicator;
        }

        [Fact]
        public void Hello_names_the_platform()
        {
            Chart();
            Assert.Equal("ok name=ATAS v=1 caps=goto,advance,step,probe", Client.Ask(Port, "hello")[0]);
        }

        [Fact]
        public void Goto_the_clock_answers_at_once_and_behind_it_fails()
        {
            Chart();
            // 14:30:07.840 UTC is 09:30:07 in New York, UTC-5 on that date. A goto to that second
            // answers at once, and a goto one second earlier is refused.
            Assert.Equal(new[] { "ok ", "err replay is past 2026-03-02T09:30:06 - start Market Replay at an earlier time" },
                Client.Ask(Port, "goto 2026-03-02T09:30:07", "goto 2026-03-02T09:30:06"));
            // With CandlesUtc false the candle's time is already zone time, so 14:30:07 is the
            // clock and 09:30:07 lies behind it.
            Chart(candlesUtc: false);
            Assert.Equal(new[] { "ok ", "err replay is past 2026-03-02T09:30:07 - start Market Replay at an earlier time" },
                Client.Ask(Port, "goto 2026-03-02T14:30:07", "goto 2026-03-02T09:30:07"));
        }

        [Fact]
        public void Disposing_detaches_only_the_active_instance()
        {
            var older = Chart();
            var newer = Chart();
            // Disposing the older instance leaves the newer one serving. Only disposing the active
            // one makes the server answer with the error.
            older.Dispose();
            Assert.Equal("ok ", Client.Ask(Port, "goto 2026-03-02T09:30:07")[0]);
            newer.Dispose();
            Assert.Equal("err add Delta Bridge Link to a chart", Client.Ask(Port, "hello")[0]);
        }
    }
}
