namespace NinjaTrader.NinjaScript.Indicators
{
    using System;

    // Last known position of a drawn rectangle, to tell on mouse-up whether the trader moved it
    public class RectState
    {
        /// <summary>
        /// Plain values, so later drags of the rectangle leave this copy unchanged.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double StartPrice { get; set; }
        public double EndPrice { get; set; }
    }
}
