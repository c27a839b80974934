// Stand-in for the ATAS platform (ATAS.Indicators): only the members that Delta Bridge Link
// calls, and the chart's part: candles added one by one, each calculated as it comes.
using System;
using System.Collections.Generic;

namespace ATAS.Indicators
{
    public class Candle
    {
        public DateTime LastTime { get; set; }
    }

    public abstract class Indicator
    {
        readonly List<Candle> candles = new List<Candle>();

        protected Indicator(bool useCandles) { }

        public bool DenyToChangePanel { get; set; }
        public int CurrentBar { get { return candles.Count; } }

        public Candle GetCandle(int bar) { return candles[bar]; }

        protected virtual void OnInitialize() { }
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnDispose() { }

        // The platform's part: the chart initializes the indicator, adds candles and disposes it.
        public void Initialize() { OnInitialize(); }

        public void AddCandle(Candle candle, decimal value)
        {
            candles.Add(candle);
            OnCalculate(candles.Count - 1, value);
        }

        public void Dispose() { OnDispose(); }
    }
}
