// Stand-in for NinjaTrader 8's chart and GUI helpers, on WPF's own types; the host raises MouseUp.
namespace NinjaTrader.Gui.Chart
{
    using System.Windows.Input;
    using System.Windows.Media;

    public class ChartControlProperties
    {
        public Brush ChartBackground { get; set; }
    }

    public class ChartControl
    {
        public ChartControlProperties Properties { get; } = new ChartControlProperties();
        public double BarWidth { get; set; }
        public double BarMarginLeft { get; set; }

        /// <summary>
        /// Raised here with null args; WPF's own mouse-up always passes MouseButtonEventArgs.
        /// </summary>
        public event MouseButtonEventHandler MouseUp;

        /// <summary>The host raises a mouse-up on the chart, as when the trader lets go of a dragged object.</summary>
        public void RaiseMouseUp() => MouseUp?.Invoke(this, null);
    }
}

namespace NinjaTrader.Gui
{
    using System.Windows.Media;

    public static class Serialize
    {
        public static string BrushToString(Brush brush) => new BrushConverter().ConvertToString(brush);

        public static Brush StringToBrush(string value) => (Brush)new BrushConverter().ConvertFromString(value);
    }
}

namespace NinjaTrader.Gui.Tools
{
    using System.Windows.Media;

    public class SimpleFont
    {
        public SimpleFont(string familyName, double size)
        {
            Family = new FontFamily(familyName);
            Size = size;
        }

        public FontFamily Family { get; set; }
        public double Size { get; set; }
    }
}
