// Does NinjaTrader 8's part with the stand-in of stubs/NinjaTrader: loads Position Tool on a one-minute chart,
// drags its stop, then reloads it on the same instrument. Runs on Windows only, as WPF does.
namespace PositionToolExample
{
    using NinjaTrader.Cbi;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.NinjaScript.DrawingTools;
    using NinjaTrader.NinjaScript.Indicators;
    using System;
    using System.Linq;
    using System.Windows.Media;

    public static class Program
    {
        /// <summary>
        /// Both loads share this instrument, so the reloaded tool sees the same name and tick size
        /// as the first one.
        /// </summary>
        private static readonly Instrument Instrument = new Instrument
        {
            FullName = "ES 03-27",
            MasterInstrument = new MasterInstrument { TickSize = 0.25, PointValue = 50 }
        };

        [STAThread]
        public static void Main()
        {
            PositionTool tool = Load();
            Console.WriteLine("Drawn once the bars were loaded:");
            PrintObjects(tool);

            // For a tag that was never drawn the collection gives null, and the next line would
            // then throw.
            Rectangle stop = (Rectangle)tool.DrawObjects["SL_Rectangle"];
            stop.EndAnchor.Price -= 10;  // the trader drags the stop 10 points further
            // Changing an anchor raises no event, so the tool only notices the drag when the chart
            // reports the mouse release.
            tool.ChartControl.RaiseMouseUp();
            Console.WriteLine("After dragging the stop 10 points further:");
            PrintObjects(tool);

            tool.SetState(State.Terminated);
            // A new tool starts with an empty DrawObjects, so anything printed after this was
            // drawn by the new tool itself.
            PositionTool reloaded = Load();
            Console.WriteLine("Restored by a new Position Tool on the same instrument:");
            PrintObjects(reloaded);
            reloaded.SetState(State.Terminated);
        }

        private static PositionTool Load()
        {
            ChartControl chart = new ChartControl { BarWidth = 3, BarMarginLeft = 5 };
            chart.Properties.ChartBackground = Brushes.White;
            PositionTool tool = new PositionTool { Instrument = Instrument, ChartControl = chart };
            // Follows the host's order: defaults, data, then historical bars, and realtime only
            // after the last bar.
            tool.SetState(State.SetDefaults);
            tool.SetState(State.DataLoaded);
            tool.SetState(State.Historical);
            DateTime start = new DateTime(2026, 12, 11, 9, 30, 0);
            for (int i = 0; i < 25; i++)
            {
                // Closes step by one 0.25 tick and cycle every 7 bars: i=6 gives 6001.5 and i=7
                // gives 6000 again. The last bar, i=24, closes at 6000.75 at 9:54. Each AddBar
                // runs OnBarUpdate with CurrentBar = i.
                tool.AddBar(start.AddMinutes(i), 6000 + (i % 7) * 0.25);
            }
            tool.SetState(State.Realtime);
            return tool;
        }

        private static void PrintObjects(PositionTool tool)
        {
            // Sorted by tag because the collection enumerates in dictionary order, which is not
            // guaranteed.
            foreach (DrawingTool drawn in tool.DrawObjects.OrderBy(d => d.Tag))
            {
                if (drawn is Rectangle rectangle)
                {
                    Console.WriteLine($"  {rectangle.Tag}: {rectangle.StartAnchor.Time:t} {rectangle.StartAnchor.Price} to {rectangle.EndAnchor.Time:t} {rectangle.EndAnchor.Price}");
                }
                else if (drawn is Text text)
                {
                    // Multi-line labels print on one line.
                    Console.WriteLine($"  {text.Tag} at {text.Anchor.Price}: {text.DisplayText.Replace("\n", " / ")}");
                }
            }
        }
    }
}
