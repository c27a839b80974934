/*
 * Declares an internal mode for highlighting by time or by price, and a marker size whose explicit
 * values run from 0 to 4.
 */
using System.ComponentModel;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	internal enum RegionHighlightMode { Time, Price }
	[TypeConverter(typeof(CoreEnumConverter))]
	public enum ChartMarkerSize : int
	{
		ExtraSmall = 0,
		Small = 1,
		Medium = 2,
		Large = 3,
		ExtraLarge = 4
	}
}
