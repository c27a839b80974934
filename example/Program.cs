// The platform's part, on the stand-ins of stubs/: creates the plug-in, feeds it the bars of a
// file (one a line: yyyy-MM-ddTHH:mm:ss,open,close) and runs its lifecycle until Enter.
// dotnet run --project example -- quantower|ninjatrader|atas example/bars.csv
using System;
using System.Globalization;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: quantower|ninjatrader|atas <bars.csv>"); return 2; }
        var bars = File.ReadLines(args[1]).Where(l => l.Trim() != "").Select(l => l.Split(','))
            .Select(f => new { Time = DeltaBridge.LinkServer.ParseIso(f[0]), Open = decimal.Parse(f[1], CultureInfo.InvariantCulture), Close = decimal.Parse(f[2], CultureInfo.InvariantCulture) })
            .ToList();
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        switch (args[0])
        {
            case "quantower":
            {
                // The bars are UTC, as Quantower keeps them; the History Player holds them and plays the first.
                var player = new TradingPlatform.BusinessLayer.Connection("History Player", TradingPlatform.BusinessLayer.ConnectionType.Emulator,
                    bars.Select(b => new TradingPlatform.BusinessLayer.HistoryItem(b.Time)));
                var indicator = new DeltaBridge.DeltaBridgeLink { Zone = "America/New_York" };
                indicator.AddToChart(new TradingPlatform.BusinessLayer.Symbol(player));
                TradingPlatform.BusinessLayer.Core.Instance.SendCustomRequest(player.Id, new TradingPlatform.BusinessLayer.HistoryPlayerStepRequest());
                Wait(indicator.Port);
                indicator.RemoveFromChart();
                break;
            }
            case "ninjatrader":
            {
                // The bars are the recorded data of the add-on's default instrument; Playback's clock stands on the last.
                var recorded = new NinjaTrader.Data.Bars();
                foreach (var b in bars) recorded.Add(b.Time, (double)b.Open, (double)b.Close);
                new NinjaTrader.Cbi.Instrument("NQ 12-26", recorded);
                NinjaTrader.Cbi.Connection.PlaybackConnection = new NinjaTrader.Cbi.Connection { Status = NinjaTrader.Cbi.ConnectionStatus.Connected, Adapter = { NowEst = bars.Last().Time } };
                var addOn = new NinjaTrader.NinjaScript.AddOns.DeltaBridgeLink();
                addOn.State = NinjaTrader.NinjaScript.State.SetDefaults;
                addOn.State = NinjaTrader.NinjaScript.State.Active;
                Wait(8768);
                addOn.State = NinjaTrader.NinjaScript.State.Terminated;
                break;
            }
            case "atas":
            {
                // Each bar becomes a candle, its time UTC as ATAS stores candles.
                var indicator = new DeltaBridgeAtas.DeltaBridgeLink { Zone = "America/New_York" };
                indicator.Initialize();
                foreach (var b in bars) indicator.AddCandle(new ATAS.Indicators.Candle { LastTime = b.Time }, b.Close);
                Wait(indicator.Port);
                indicator.Dispose();
                break;
            }
            default:
                Console.Error.WriteLine("unknown platform: " + args[0]);
                return 2;
        }
        return 0;
    }

    static void Wait(int port)
    {
        Console.WriteLine("Delta Bridge Link on 127.0.0.1:" + port + " - press Enter to stop");
        Console.ReadLine();
    }
}
