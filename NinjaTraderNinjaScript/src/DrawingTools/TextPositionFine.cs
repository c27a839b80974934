/*
 * Names eight text anchor positions, the corners and the middle of each edge with no center,
 * converted through a converter named by a string.
 */
using System.ComponentModel;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	#region Enums
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPositionFine
	{
		BottomLeft,
		BottomMiddle,
		BottomRight,
		MiddleLeft,
		MiddleRight,
		TopLeft,
		TopMiddle,
		TopRight
	}
	#endregion
}
