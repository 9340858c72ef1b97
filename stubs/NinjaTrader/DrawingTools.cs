// Stand-in for NinjaTrader 8's drawing tools: Draw makes the object from its arguments and keeps it under its
// tag in the script's DrawObjects, replacing one of the same tag. Nothing is rendered.
namespace NinjaTrader.NinjaScript.DrawingTools
{
    using NinjaTrader.Gui.Tools;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    public class ChartAnchor
    {
        public DateTime Time { get; set; }
        public double Price { get; set; }
        public string DisplayName { get; set; }
    }

    public abstract class DrawingTool
    {
        public string Tag { get; internal set; }
        public bool IsLocked { get; set; } = true;
    }

    public class Rectangle : DrawingTool
    {
        public ChartAnchor StartAnchor { get; } = new ChartAnchor { DisplayName = "Start" };
        public ChartAnchor EndAnchor { get; } = new ChartAnchor { DisplayName = "End" };
        public IEnumerable<ChartAnchor> Anchors => new[] { StartAnchor, EndAnchor };
    }

    public class Text : DrawingTool
    {
        public string DisplayText { get; set; }
        public ChartAnchor Anchor { get; } = new ChartAnchor();
    }

    public class DrawObjectCollection : IEnumerable<DrawingTool>
    {
        private readonly Dictionary<string, DrawingTool> tools = new Dictionary<string, DrawingTool>();

        public DrawingTool this[string tag] => tools.TryGetValue(tag, out DrawingTool tool) ? tool : null;

        internal T Put<T>(string tag, T tool) where T : DrawingTool
        {
            tool.Tag = tag;
            tools[tag] = tool;
            return tool;
        }

        internal void Remove(string tag) => tools.Remove(tag);

        public IEnumerator<DrawingTool> GetEnumerator() => tools.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Draw
    {
        /// <summary>
        /// Keeps only the tag and the two anchors. The autoscale, brush and opacity arguments are
        /// ignored in this stub, whereas NinjaTrader draws the rectangle with them.
        /// </summary>
        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY,
            DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            Rectangle rectangle = new Rectangle();
            rectangle.StartAnchor.Time = startTime;
            rectangle.StartAnchor.Price = startY;
            rectangle.EndAnchor.Time = endTime;
            rectangle.EndAnchor.Price = endY;
            return owner.DrawObjects.Put(tag, rectangle);
        }

        /// <summary>
        /// Keeps only the text, tag and anchor, and ignores the offset, font, alignment and brushes
        /// that NinjaTrader applies.
        /// </summary>
        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, DateTime time, double y,
            int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        {
            Text textTool = new Text { DisplayText = text };
            textTool.Anchor.Time = time;
            textTool.Anchor.Price = y;
            return owner.DrawObjects.Put(tag, textTool);
        }
    }
}
