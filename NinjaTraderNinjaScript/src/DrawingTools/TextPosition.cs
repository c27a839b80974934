/*
 * Names five text anchor positions, the four corners and the center, converted through a converter
 * named by a string.
 */
using System.ComponentModel;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	#region Enums
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition
	{
		BottomLeft,
		BottomRight,
		Center,
		TopLeft,
		TopRight
	}
	#endregion
}
