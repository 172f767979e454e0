/*
 * Enums for a drawing tool: where a text label is placed, and whether a highlighted region spans
 * time or price.
 */
#region Using declarations
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.DrawingTools
{
	#region Enums

	/// <summary>
	/// The converter type is named by a string, so it is looked up by name at run time when the
	/// value is converted for display.
	/// </summary>
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition
	{
		BottomLeft,
		BottomRight,
		Center,
		TopLeft,
		TopRight
	}

	/// <summary>
	/// Internal, so only this assembly can use it; Time is the default value (0).
	/// </summary>
	internal enum RegionHighlightMode
	{
		Time,
		Price
	}
	#endregion
	
}
