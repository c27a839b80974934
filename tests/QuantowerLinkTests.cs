/*
 * Runs the Quantower indicator on charts of the stub History Player and checks that its replies
 * follow the bars played. Chart plays the first bar before any line is sent. step and advance play
 * further bars through the step request, and status reads the newest bar played, shown in New York
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TradingPlatform.BusinessLayer;
using DeltaBridge;
using Xunit;

namespace DeltaBridgeTests
{
    public class QuantowerLinkTests
    {
        static readonly int Port = Client.FreePort();

        // A chart of the History Player (bars a minute apart from 14:30 UTC) after its first bar,
        // with the indicator as the platform starts it.
        static DeltaBridgeLink Chart(ConnectionType type)
        {
            // A new id for each chart keeps its player a separate entry among the shared
            // Core.Instance connections.
            var player = new Connection(Guid.NewGuid().ToString(), type,
                Enumerable.Range(0, 6).Select(i => new HistoryItem(new DateTime(2026, 3, 2, 14, 30 + i, 0))));
            var indicator = new DeltaBridgeLink { Port = Port, Zone = "America/New_York" };
            indicator.AddToChart(new Symbol(player));
            Core.Instance.SendCustomRequest(player.Id, new HistoryPlayerStepRequest());
            return indicator;
        }

        [Fact]
        public void Hello_and_status_give_the_newest_bar_in_the_zone()
        {
            // The first bar, 14:30 UTC, is 09:30 in New York on that date.
            Chart(ConnectionType.Emulator);
            Assert.Equal(new[] { "ok name=Quantower v=1 caps=goto,advance,step,probe", "ok time=2026-03-02T09:30:00 replay=on" },
                Client.Ask(Port, "hello", "status"));
        }

        [Fact]
        public void Step_and_advance_play_bars_forward_only()
        {
            Chart(ConnectionType.Emulator);
            // step plays the 14:31 bar. advance plays bars until 09:34, which is 14:34 UTC. A goto
            // to an earlier time is refused, because played bars cannot be taken back.
            Assert.Equal(new[] { "ok ", "ok time=2026-03-02T09:31:00 replay=on", "ok ", "ok time=2026-03-02T09:34:00 replay=on",
                    "err History Player is past 2026-03-02T09:32:00 - restart it at an earlier date" },
                Client.Ask(Port, "step", "status", "advance 2026-03-02T09:34:00", "status", "goto 2026-03-02T09:32:00"));
        }

        [Fact]
        public void Advance_waits_for_each_step_to_play()
        {
            // StepMilliseconds is set after Chart, so the first bar has already played at once.
            // Only the later steps wait 20 ms each on the Played chain.
            Chart(ConnectionType.Emulator).Symbol.Connection.StepMilliseconds = 20;
            Assert.Equal("ok ", Client.Ask(Port, "advance 2026-03-02T09:33:00")[0]);
            // Steps sent and not yet played would move the replay on after the reply.
            Thread.Sleep(200);
            // Reading 09:33 after the wait shows that advance replied only once its steps had
            // played, and sent no more steps than it needed.
            Assert.Equal("ok time=2026-03-02T09:33:00 replay=on", Client.Ask(Port, "status")[0]);
        }

        [Fact]
        public void Step_needs_the_History_Player()
        {
            // On a Live connection the step request plays nothing, so no bar exists and the time
            // is unknown.
            Chart(ConnectionType.Live);
            Assert.Equal(new[] { "err connect the History Player first", "ok time=? replay=off" }, Client.Ask(Port, "step", "status"));
        }

        [Fact]
        public void Probe_lists_the_step_request()
        {
            Chart(ConnectionType.Emulator);
            // The probe writes its file to the Desktop folder, which a test machine may lack.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            var reply = Client.Ask(Port, "probe")[0];
            // The reply gives the written file's path after "ok wrote ".
            Assert.StartsWith("ok wrote ", reply);
            Assert.Contains("TradingPlatform.BusinessLayer.HistoryPlayerStepRequest", File.ReadAllText(reply.Substring("ok wrote ".Length)));
        }
    }
}
