// Stand-in for NinjaTrader 8 (the host program, which no registry serves): the NinjaScript base that an
// indicator stands on, with only what Position Tool uses, and the host's part: SetState and AddBar.
namespace NinjaTrader.NinjaScript
{
    using NinjaTrader.Cbi;
    using NinjaTrader.Data;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.NinjaScript.DrawingTools;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Fewer states than NinjaTrader 8, which also has Configure, Active, Transition and Finalized.
    /// </summary>
    public enum State { SetDefaults, DataLoaded, Historical, Realtime, Terminated }

    public enum Calculate { OnBarClose }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }

    /// <summary>Values by bar, read as barsAgo from the bar being processed.</summary>
    public class Series<T>
    {
        private readonly List<T> values = new List<T>();
        private readonly NinjaScriptBase owner;

        public Series(NinjaScriptBase owner) { this.owner = owner; }

        public T this[int barsAgo] => values[owner.CurrentBar - barsAgo];

        internal void Add(T value) => values.Add(value);
    }

    public abstract class NinjaScriptBase
    {
        protected NinjaScriptBase()
        {
            Time = new Series<DateTime>(this);
            Close = new Series<double>(this);
        }

        public State State { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public Instrument Instrument { get; set; }
        public double TickSize => Instrument.MasterInstrument.TickSize;
        public ChartControl ChartControl { get; set; }
        public Series<DateTime> Time { get; }
        public Series<double> Close { get; }
        public int CurrentBar => BarsArray[0].Count - 1;
        public Bars[] BarsArray { get; } = { new Bars() };
        public DrawObjectCollection DrawObjects { get; } = new DrawObjectCollection();

        /// <summary>
        /// Writes to the console; NinjaTrader sends Print to its Output window.
        /// </summary>
        public void Print(object value) => Console.WriteLine(value);

        public void RemoveDrawObject(string tag) => DrawObjects.Remove(tag);

        /// <summary>The host moves the script to a new state and lets it react.</summary>
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        /// <summary>The host adds a closed bar and lets the script process it.</summary>
        public void AddBar(DateTime time, double close)
        {
            Time.Add(time);
            Close.Add(close);
            BarsArray[0].Count++;
            OnBarUpdate();
        }

        protected virtual void OnStateChange() { }

        protected virtual void OnBarUpdate() { }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public abstract class Indicator : NinjaScriptBase { }
}

namespace NinjaTrader.Data
{
    public class Bars
    {
        public int Count { get; internal set; }
    }
}
