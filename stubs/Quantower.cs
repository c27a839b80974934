// Stand-in for the Quantower platform (TradingPlatform.BusinessLayer): only the members that
// Delta Bridge Link calls, and a History Player that plays the bars an Emulator connection holds.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TradingPlatform.BusinessLayer
{
    public class InputParameterAttribute : Attribute
    {
        public InputParameterAttribute(string name, int index) { }
    }

    public abstract class Indicator
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool SeparateWindow { get; set; }
        public Symbol Symbol { get; private set; }
        public HistoricalData HistoricalData { get; } = new HistoricalData();

        protected virtual void OnInit() { }
        protected virtual void OnUpdate(UpdateArgs args) { }
        protected virtual void OnClear() { }

        // The platform's part: a chart of the symbol gets this indicator, or loses it.
        public void AddToChart(Symbol symbol)
        {
            Symbol = symbol;
            symbol.Connection.Charts.Add(this);
            OnInit();
        }

        public void RemoveFromChart()
        {
            Symbol.Connection.Charts.Remove(this);
            OnClear();
        }

        internal void Play(HistoryItem bar)
        {
            HistoricalData.Items.Add(bar);
            Symbol.LastDateTime = bar.TimeLeft;
            OnUpdate(new UpdateArgs());
        }
    }

    public class UpdateArgs
    {
    }

    public enum SeekOriginHistory
    {
        Begin,
        End
    }

    public class HistoryItem
    {
        public HistoryItem(DateTime timeLeft) { TimeLeft = timeLeft; }

        public DateTime TimeLeft { get; }
    }

    public class HistoricalData
    {
        internal readonly List<HistoryItem> Items = new List<HistoryItem>();

        public HistoryItem this[int offset, SeekOriginHistory origin]
        {
            get { return Items[origin == SeekOriginHistory.End ? Items.Count - 1 - offset : offset]; }
        }
    }

    public class Symbol
    {
        public Symbol(Connection connection) { Connection = connection; }

        public Connection Connection { get; }
        public DateTime LastDateTime { get; internal set; }
    }

    public enum ConnectionType
    {
        Live,
        Emulator
    }

    public class Connection
    {
        internal readonly Queue<HistoryItem> ToPlay;
        internal readonly List<Indicator> Charts = new List<Indicator>();

        // An Emulator connection is the History Player: it holds the bars still to play.
        public Connection(string id, ConnectionType type, IEnumerable<HistoryItem> bars)
        {
            Id = id;
            Type = type;
            ToPlay = new Queue<HistoryItem>(bars);
            Core.Instance.Connections[id] = this;
        }

        public string Id { get; }
        public ConnectionType Type { get; }

        // How long the History Player takes to play a step; 0 plays it before the request returns.
        public int StepMilliseconds { get; set; }

        internal Task Played = Task.FromResult(0);
    }

    public class HistoryPlayerStepRequest
    {
    }

    public class Core
    {
        public static Core Instance { get; } = new Core();

        internal readonly Dictionary<string, Connection> Connections = new Dictionary<string, Connection>();

        // A step plays the History Player's next bar into each chart on that connection.
        public void SendCustomRequest(string connectionId, HistoryPlayerStepRequest request)
        {
            var connection = Connections[connectionId];
            if (connection.Type != ConnectionType.Emulator || connection.ToPlay.Count == 0) return;
            var bar = connection.ToPlay.Dequeue();
            Action play = () => { foreach (var chart in connection.Charts.ToArray()) chart.Play(bar); };
            if (connection.StepMilliseconds == 0) play();
            else connection.Played = connection.Played.ContinueWith(t => { Thread.Sleep(connection.StepMilliseconds); play(); });
        }
    }
}
