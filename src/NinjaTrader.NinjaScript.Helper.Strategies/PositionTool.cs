/*
 * Draws a position-sizing overlay on a chart: a stop-loss rectangle and a take-profit rectangle
 * sharing one time span, plus three labels showing distance, loss or gain, contract count and
 * risk-reward. OnBarUpdate waits for the last loaded bar, takes entry, stop and target from the
 * close and inputs or from state reloaded in the Historical state, then draws everything once. In
 * real time, a chart mouse-up handler spots a dragged rectangle, re-aligns the other beside it and
 * redraws the labels. The last drawn corners live in slState and tpState and are saved per
 * instrument on termination.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.Tools;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.NinjaScript.DrawingTools;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Xml.Serialization;

    /// <summary>
    /// All chart objects live under five fixed tags, so each redraw removes and re-creates one set
    /// of objects per indicator instance by the same names.
    /// </summary>
    public class PositionTool : Indicator
    {
        #region Fields

        /// <summary>
        /// Every redraw removes these tags before drawing again, and the mouse-up handler finds the
        /// rectangles through DrawObjects by them.
        /// </summary>
        private const string SL_RECT_ID = "SL_Rectangle";
        private const string TP_RECT_ID = "TP_Rectangle";
        private const string SL_TEXT_ID = "SL_Text";
        private const string TP_TEXT_ID = "TP_Text";
        private const string ENTRY_TEXT_ID = "Entry_Text";

        /// <summary>
        /// Bar index last handled by UpdateObjectPositions; -1 means no bar yet, and DataLoaded
        /// resets it.
        /// </summary>
        private int LastBarChecked = -1;
        /// <summary>
        /// True when the stop sits below entry and the target above; set from the sign of
        /// InitialStopDistance, restored from saved state, or toggled when the user flips a
        /// rectangle.
        /// </summary>
        private bool isBuySetup = true;
        /// <summary>
        /// Last drawn corners of each rectangle; the mouse-up handler compares live anchors with
        /// these to tell a user edit from no change, and Terminated persists them.
        /// </summary>
        private RectState slState = new RectState();
        private RectState tpState = new RectState();
        private Gui.Tools.SimpleFont textFont;
        /// <summary>
        /// dataInitialized is set once entry, stop and target prices exist, computed or restored;
        /// objectsCreated is set once the drawings are on the chart; DataLoaded clears both and
        /// Historical clears objectsCreated so a reload redraws.
        /// </summary>
        private bool dataInitialized = false;
        private bool objectsCreated = false;
        private double lastSlPrice;  // equals to entry price when initialized
        private double lastTpPrice;  // equals to entry price when initialized
        /// <summary>
        /// Entry price from which the stop and target distances are measured.
        /// </summary>
        private double lastStartPrice;
        /// <summary>
        /// Loads and saves a string dictionary keyed by the instrument's full name; created in
        /// DataLoaded.
        /// </summary>
        private StatePersistencePTool statePersistence;
        /// <summary>
        /// True from a successful load until the first drawing, telling CreateDrawObjects to
        /// rebuild from saved corners instead of from the last prices.
        /// </summary>
        private bool stateRestored = false;

        #endregion

        #region Properties

        /// <summary>
        /// Any value above zero replaces risk-based sizing everywhere contracts are computed,
        /// including the labels.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, int.MaxValue)]
        [Display(Name = "Fixed Contracts", Description = "Fixed number of contracts (0 to use risk-based sizing)", Order = 3, GroupName = "Parameters")]
        public int FixedContracts { get; set; }

        /// <summary>
        /// A Brush cannot be written to XML, so it is ignored there and carried through the hidden
        /// string property below.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Stop Loss Color", Description = "Color for the stop loss rectangle", Order = 4, GroupName = "Parameters")]
        public Brush StopLossColor { get; set; }

        /// <summary>
        /// Hidden from the property grid; it only carries StopLossColor through settings
        /// serialization as a string.
        /// </summary>
        [Browsable(false)]
        public string StopLossColorSerializable
        {
            get { return Serialize.BrushToString(StopLossColor); }
            set { StopLossColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Take Profit Color", Description = "Color for the take profit rectangle", Order = 5, GroupName = "Parameters")]
        public Brush TakeProfitColor { get; set; }

        [Browsable(false)]
        public string TakeProfitColorSerializable
        {
            get { return Serialize.BrushToString(TakeProfitColor); }
            set { TakeProfitColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Also the base for the label percentages, e.g. a $500 loss on 50000 shows as 1.0%.
        /// </summary>
        [Range(1000, int.MaxValue)]
        [Display(Name = "Account Size", Description = "Trading account size", Order = 6, GroupName = "Parameters")]
        public double AccountSize { get; set; }

        [Range(0.1, 100)]
        [Display(Name = "Risk Percent", Description = "Risk percentage per trade", Order = 7, GroupName = "Parameters")]
        public double RiskPercent { get; set; }

        /// <summary>
        /// The sign picks the setup: below zero is a buy, zero or above is a sell; the magnitude is
        /// ticks from the entry close.
        /// </summary>
        [Range(-1000, 1000)]
        [Display(Name = "Initial Stop Distance", Description = "Initial stop loss distance in ticks (negative for buy, positive for sell)", Order = 8, GroupName = "Parameters")]
        public double InitialStopDistance { get; set; }

        /// <summary>
        /// Target distance in ticks is this value times the stop distance, e.g. 100 ticks and 2
        /// give a 200-tick target.
        /// </summary>
        [Range(0.1, 10.0)]
        [Display(Name = "Initial RR", Description = "Initial risk/reward ratio", Order = 9, GroupName = "Parameters")]
        public double InitialRR { get; set; }

        [Display(Name = "Show Values As Amount", Description = "Show risk/reward as dollar amount instead of percentage", Order = 10, GroupName = "Parameters")]
        public bool ShowValuesAsAmount { get; set; }

        /// <summary>
        /// Read only in DataLoaded, where textFont is built, so a change takes effect after the
        /// indicator reloads.
        /// </summary>
        [Display(Name = "Font Family", Description = "Font family for text objects", Order = 11, GroupName = "Text Settings")]
        public string FontFamily { get; set; }

        [Range(6, 48)]
        [Display(Name = "Font Size", Description = "Font size for text objects", Order = 12, GroupName = "Text Settings")]
        public int FontSize { get; set; }

        /// <summary>
        /// With both distance flags off, the labels show only the loss or gain value.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Display Distance in Points", Description = "Show distance in points in SL/TP text", Order = 13, GroupName = "Text Settings")]
        public bool ShowPointsDistance { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Display Distance in Ticks", Description = "Show distance in ticks in SL/TP text", Order = 14, GroupName = "Text Settings")]
        public bool ShowTicksDistance { get; set; }

        #endregion

        /// <summary>
        /// SetDefaults sets inputs, DataLoaded resets flags and builds the font, Historical clears
        /// drawings and reloads saved prices, Realtime hooks the mouse-up handler, and Terminated
        /// saves state, unhooks and removes drawings.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "Position sizing tool with adjustable SL and TP";
                Name = "Position Tool";
                Calculate = Calculate.OnBarClose;  // we use OnBarClose to avoid reserving a price level to a non-closed bar
                IsOverlay = true;
                StopLossColor = Brushes.Red;
                TakeProfitColor = Brushes.Green;
                AccountSize = 50000;
                RiskPercent = 1;
                InitialStopDistance = -100;
                InitialRR = 2;
                FixedContracts = 0;
                ShowValuesAsAmount = false;
                FontFamily = "Calibri";
                FontSize = 9;
                ShowPointsDistance = false;
                ShowTicksDistance = true;
            }
            else if (State == State.DataLoaded)
            {
                // Created here because the Historical branch needs it for LoadState.
                statePersistence = new StatePersistencePTool(this);
                LastBarChecked = -1;
                dataInitialized = false;
                objectsCreated = false;
                // The only place the font is built; MeasureTextWidth and UpdateTextObjects both
                // read it.
                textFont = new NinjaTrader.Gui.Tools.SimpleFont(FontFamily, FontSize);
            }
            else if (State == State.Historical)
            {
                if (Instrument != null) // need to check Instrument, otherwise exception occurs
                {
                    // Clear any existing drawing objects before loading state (it also clears drawing objects when adding the indicator to another chart or toggling trading hours templates, because these operations trigger reload and the state goes back to Historical)
                    RemoveDrawObject(SL_RECT_ID);
                    RemoveDrawObject(TP_RECT_ID);
                    RemoveDrawObject(SL_TEXT_ID);
                    RemoveDrawObject(TP_TEXT_ID);
                    RemoveDrawObject(ENTRY_TEXT_ID);
                    // Clearing this makes OnBarUpdate draw again once data is ready, whether or
                    // not saved state loads.
                    objectsCreated = false;

                    // An empty dictionary means nothing was saved for this instrument; the flags
                    // stay false and OnBarUpdate takes prices from the close.
                    Dictionary<string, string> state = statePersistence.LoadState(Instrument.FullName);
                    if (state.Count > 0)
                    {
                        // A missing key or unparsable value throws, and the catch leaves both
                        // flags false, so prices are computed fresh rather than restored.
                        try
                        {
                            // Numbers are parsed with the current culture, matching the
                            // culture-dependent ToString used when saving.
                            lastSlPrice = Convert.ToDouble(state["lastSlPrice"]);
                            lastTpPrice = Convert.ToDouble(state["lastTpPrice"]);
                            lastStartPrice = Convert.ToDouble(state["lastStartPrice"]);
                            isBuySetup = Convert.ToBoolean(state["isBuySetup"]);
                            // Times were saved in the round-trip "O" format.
                            slState.StartTime = DateTime.Parse(state["slStartTime"]);
                            slState.EndTime = DateTime.Parse(state["slEndTime"]);
                            slState.StartPrice = Convert.ToDouble(state["slStartPrice"]);
                            slState.EndPrice = Convert.ToDouble(state["slEndPrice"]);
                            tpState.StartTime = DateTime.Parse(state["tpStartTime"]);
                            tpState.EndTime = DateTime.Parse(state["tpEndTime"]);
                            tpState.StartPrice = Convert.ToDouble(state["tpStartPrice"]);
                            tpState.EndPrice = Convert.ToDouble(state["tpEndPrice"]);
                            // With both set, OnBarUpdate skips computing prices and
                            // CreateDrawObjects rebuilds from slState and tpState.
                            stateRestored = true;
                            dataInitialized = true;
                        }
                        catch (Exception ex)
                        {
                            Print($"Error restoring state: {ex.Message}");
                            stateRestored = false;
                            dataInitialized = false;
                        }
                    }
                }
            }
            else if (State == State.Realtime)
            {
                // Hooked only on entering real time; the handler also returns early before
                // Realtime.
                ChartControl.MouseUp += OnChartMouseUp;
            }
            else if (State == State.Terminated)
            {
                // Any exception here is printed and swallowed so termination continues.
                try
                {
                    // Save state before cleaning up
                    if (Instrument != null && slState != null && tpState != null &&
                        slState.StartTime != DateTime.MinValue && tpState.StartTime != DateTime.MinValue)
                    {
                        // Keys must match those read in the Historical branch; prices use the
                        // current culture and times the "O" format.
                        Dictionary<string, string> state = new Dictionary<string, string>
                        {
                            { "lastSlPrice", lastSlPrice.ToString() },
                            { "lastTpPrice", lastTpPrice.ToString() },
                            { "lastStartPrice", lastStartPrice.ToString() },
                            { "isBuySetup", isBuySetup.ToString() },
                            { "slStartTime", slState.StartTime.ToString("O") },
                            { "slEndTime", slState.EndTime.ToString("O") },
                            { "slStartPrice", slState.StartPrice.ToString() },
                            { "slEndPrice", slState.EndPrice.ToString() },
                            { "tpStartTime", tpState.StartTime.ToString("O") },
                            { "tpEndTime", tpState.EndTime.ToString("O") },
                            { "tpStartPrice", tpState.StartPrice.ToString() },
                            { "tpEndPrice", tpState.EndPrice.ToString() }
                        };

                        // Overwrites what was stored for this instrument; the guard above skips
                        // saving while either start time is still DateTime.MinValue.
                        statePersistence.SaveState(Instrument.FullName, state);
                    }

                    if (ChartControl != null)
                    {
                        // Unhooks the handler added in Realtime; skipped when there is no chart
                        // control.
                        ChartControl.MouseUp -= OnChartMouseUp;
                    }

                    RemoveDrawObject(SL_RECT_ID);
                    RemoveDrawObject(TP_RECT_ID);
                    RemoveDrawObject(SL_TEXT_ID);
                    RemoveDrawObject(TP_TEXT_ID);
                    RemoveDrawObject(ENTRY_TEXT_ID);

                    textFont = null;  // this will release resources occupied by the font, if not set to null, it will lead to performance issue
                }
                catch (Exception ex)
                {
                    Print($"Error in Terminated state: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Re-aligns the rectangles after a mouse release: if either changed, the changed one
        /// becomes the base, the other keeps its own height and is placed one tick beyond it on the
        /// side the setup direction dictates, both take the base's time span, and labels and stored
        /// state are refreshed. When both changed, the stop-loss rectangle is the base.
        /// </summary>
        private void OnChartMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Ensure we're in a valid state
                if (State < State.Realtime || ChartControl == null || CurrentBar < 1)
                {
                    return;
                }

                NinjaTrader.NinjaScript.DrawingTools.Rectangle slRect = DrawObjects[SL_RECT_ID] as NinjaTrader.NinjaScript.DrawingTools.Rectangle;
                NinjaTrader.NinjaScript.DrawingTools.Rectangle tpRect = DrawObjects[TP_RECT_ID] as NinjaTrader.NinjaScript.DrawingTools.Rectangle;

                // Returns quietly if either rectangle is no longer on the chart.
                if (slRect == null || tpRect == null)
                {
                    return;
                }

                // Get current coordinates
                DateTime slTime0 = slRect.StartAnchor.Time, slTime1 = slRect.EndAnchor.Time;
                // The stop-loss start anchor is read as entry and its end as stop; the take-profit
                // start as its entry side and its end as target.
                double startPrice = slRect.StartAnchor.Price, slPrice = slRect.EndAnchor.Price;
                DateTime tpTime0 = tpRect.StartAnchor.Time, tpTime1 = tpRect.EndAnchor.Time;
                double tpPrice = tpRect.StartAnchor.Price, tpEndPrice = tpRect.EndAnchor.Price;

                // Normalize dates
                DateTime slStart = slTime0 < slTime1 ? slTime0 : slTime1;
                // Either anchor can be dragged past the other, so start and end are ordered before
                // comparing and before reuse as the new span.
                DateTime slEnd = slTime0 < slTime1 ? slTime1 : slTime0;
                DateTime tpStart = tpTime0 < tpTime1 ? tpTime0 : tpTime1;
                DateTime tpEnd = tpTime0 < tpTime1 ? tpTime1 : tpTime0;

                // Check if any rectangle was moved/resized
                bool slMoved = slStart != slState.StartTime ||
                             slEnd != slState.EndTime ||
                             Math.Abs(startPrice - slState.StartPrice) > 0.0000001 ||
                             Math.Abs(slPrice - slState.EndPrice) > 0.0000001;

                // A tolerance of 1e-7 keeps floating-point noise in anchor prices from counting as
                // a move.
                bool tpMoved = tpStart != tpState.StartTime ||
                             tpEnd != tpState.EndTime ||
                             Math.Abs(tpPrice - tpState.StartPrice) > 0.0000001 ||
                             Math.Abs(tpEndPrice - tpState.EndPrice) > 0.0000001;

                // Only update if something changed
                if (slMoved || tpMoved)
                {
                    // Calculate rectangle heights (distances between entry and targets)
                    double slDistance = Math.Abs(startPrice - slPrice);
                    // The non-base rectangle is redrawn with its own current height.
                    double tpDistance = Math.Abs(tpPrice - tpEndPrice);

                    // Determine whether a rectangle was flipped across its entry
                    bool slFlipped = slMoved && ((slPrice > startPrice) != (slState.EndPrice > slState.StartPrice));
                    // Flipped means the end anchor is now on the other side of the start anchor
                    // compared with the stored corners, e.g. a stop end stored below its start now
                    // dragged above it.
                    bool tpFlipped = tpMoved && ((tpEndPrice > tpPrice) != (tpState.EndPrice > tpState.StartPrice));

                    // Calculate new H boundaries
                    DateTime newStart = slMoved ? slStart : tpStart;
                    // The moved rectangle dictates the shared time span; the stop-loss one wins if
                    // both moved.
                    DateTime newEnd = slMoved ? slEnd : tpEnd;

                    // Determine the setup direction from current positions (SL and TP rectangles are placed on either sides of entry bar).
                    bool isCurrentlyBuy = tpState.EndPrice > slState.EndPrice;
                    // A stored target end above the stored stop end reads as a buy; one flip
                    // inverts that, and when both flipped the stop-loss check alone decides, still
                    // a single inversion.
                    bool isBuy;

                    // If a rectangle is flipped, toggle the setup direction; otherwise keep it.
                    if (slFlipped)
                    {
                        isBuy = !isCurrentlyBuy; // If flipping one rectangle, invert relative to current
                    }
                    else if (tpFlipped)
                    {
                        isBuy = !isCurrentlyBuy; // If flipping one rectangle, invert relative to current
                    }
                    else
                    {
                        isBuy = isCurrentlyBuy; // Both rectangles are just moved, use current direction
                    }

                    // Calculate new V boundaries
                    double topPrice, botPrice, tpTop, tpBot;

                    // The one-tick gap keeps the two boxes from sharing an edge.
                    if (slMoved)
                    {
                        // Stop loss rectangle is the base
                        double baseTop = Math.Max(startPrice, slPrice);
                        double baseBot = Math.Min(startPrice, slPrice);

                        // Example buy with stop-loss base: a box from 95 to 100, TickSize 0.25 and
                        // target height 10 put the target box at 100.25 to 110.25.
                        if (isBuy)
                        {
                            // Buy setup: TP above
                            tpBot = baseTop + TickSize;
                            tpTop = tpBot + tpDistance;
                        }
                        else
                        {
                            // Sell setup: TP below
                            tpTop = baseBot - TickSize;
                            tpBot = tpTop - tpDistance;
                        }
                        topPrice = baseTop;
                        botPrice = baseBot;
                    }
                    else
                    {
                        // Take profit rectangle is the base
                        double baseTop = Math.Max(tpPrice, tpEndPrice);
                        double baseBot = Math.Min(tpPrice, tpEndPrice);

                        // Example buy with take-profit base: a target box from 100.25 to 110.25
                        // and stop height 5 put the stop box at 100 down to 95.
                        if (isBuy)
                        {
                            // Buy setup: SL below
                            topPrice = baseBot - TickSize;
                            botPrice = topPrice - slDistance;
                        }
                        else
                        {
                            // Sell setup: SL above
                            botPrice = baseTop + TickSize;
                            topPrice = botPrice + slDistance;
                        }
                        tpTop = baseTop;
                        tpBot = baseBot;
                    }

                    // Remove existing objects
                    RemoveDrawObject(SL_RECT_ID);
                    RemoveDrawObject(TP_RECT_ID);
                    RemoveDrawObject(SL_TEXT_ID);
                    RemoveDrawObject(TP_TEXT_ID);
                    RemoveDrawObject(ENTRY_TEXT_ID);

                    // update drawing tools positions
                    Draw.Rectangle(this, SL_RECT_ID, false, newStart, topPrice, newEnd, botPrice, StopLossColor, StopLossColor, 20);
                    // Both boxes are drawn from top price to bottom price, so for a sell the entry
                    // edge is the stop box's end anchor; the stored state below keeps the same
                    // order.
                    Draw.Rectangle(this, TP_RECT_ID, false, newStart, tpTop, newEnd, tpBot, TakeProfitColor, TakeProfitColor, 20);

                    // Update text objects
                    double textEntryPrice = isBuy ? topPrice : botPrice;
                    // Entry is the stop box edge facing the target, its top for a buy and its
                    // bottom for a sell; the target label goes at the far edge of the target box.
                    double textStopPrice = isBuy ? botPrice : topPrice;
                    double textTpPrice = isBuy ? tpTop : tpBot;
                    UpdateTextObjects(newEnd, textEntryPrice, textStopPrice, textTpPrice, isBuy);

                    // Update drawing objects state using the new values
                    isBuySetup = isBuy;
                    // Storing the redrawn corners makes the next mouse-up compare against this
                    // layout, so a click that moves nothing changes nothing.
                    slState.StartTime = newStart;
                    slState.EndTime = newEnd;
                    slState.StartPrice = topPrice;
                    slState.EndPrice = botPrice;
                    tpState.StartTime = newStart;
                    tpState.EndTime = newEnd;
                    tpState.StartPrice = tpTop;
                    tpState.EndPrice = tpBot;

                    // Keep rectangles editable
                    NinjaTrader.NinjaScript.DrawingTools.Rectangle newSlRect = DrawObjects[SL_RECT_ID] as NinjaTrader.NinjaScript.DrawingTools.Rectangle;
                    NinjaTrader.NinjaScript.DrawingTools.Rectangle newTpRect = DrawObjects[TP_RECT_ID] as NinjaTrader.NinjaScript.DrawingTools.Rectangle;

                    // Draw.Rectangle put new instances under the tags, so they are looked up again
                    // to leave them draggable.
                    if (newSlRect != null)
                    {
                        newSlRect.IsLocked = false;
                    }

                    if (newTpRect != null)
                    {
                        newTpRect.IsLocked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are printed and swallowed so a failed drag does not escape the mouse
                // event.
                Print($"Error in mouse up handler: {ex.Message}");
            }
        }

        /// <summary>
        /// After the validity checks it computes prices once data reaches the last loaded bar, then
        /// draws the objects once; later bars do nothing while both flags stay set.
        /// </summary>
        protected override void OnBarUpdate()
        {
            if (!IsValidProcessingState())
            {
                return;
            }

            try
            {
                // Initialize data on first bar
                if (!dataInitialized && DataIsFullyLoaded())
                {
                    // Prices come from Close[0] only when nothing was restored.
                    if (!stateRestored)
                    {
                        lastStartPrice = Close[0];
                        isBuySetup = InitialStopDistance < 0;
                        if (isBuySetup)
                        {
                            // Example buy: close 100, InitialStopDistance -100, TickSize 0.25 and
                            // InitialRR 2 give stop 100 - 25 = 75 and target 100 + 50 = 150.
                            lastSlPrice = Close[0] + InitialStopDistance * TickSize;
                            lastTpPrice = Close[0] - (InitialStopDistance * InitialRR * TickSize);
                        }
                        else
                        {
                            // Example sell: InitialStopDistance 40 with a close of 100 gives stop
                            // 110 and target 100 - 20 = 80.
                            lastSlPrice = Close[0] + InitialStopDistance * TickSize;
                            lastTpPrice = Close[0] - (InitialStopDistance * InitialRR * TickSize);
                        }
                    }
                    dataInitialized = true;
                }

                // Create objects if they don't exist
                if (dataInitialized && !objectsCreated)
                {
                    CreateDrawObjects();
                    objectsCreated = true;
                    // Restored corners are used only for the first drawing.
                    stateRestored = false;
                }
            }
            catch (Exception ex)
            {
                Print($"Error in OnBarUpdate: {ex.Message}");
                // Clearing the flag retries on the next bar; CreateDrawObjects rethrows into this
                // catch, leaving objectsCreated false, and a still-true stateRestored makes the
                // retry use the saved corners again.
                dataInitialized = false;
            }
        }

        /// <summary>
        /// Width in the units compared with chart bar width in CreateDrawObjects; it reads
        /// textFont, so DataLoaded must have run.
        /// </summary>
        private double MeasureTextWidth(string text)
        {
            FormattedText formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textFont.Family.Source),
                textFont.Size,
                Brushes.Black,
                new NumberSubstitution(),
                TextFormattingMode.Display);

            return formattedText.Width * (96.0 / 72.0) * 2.5; // both ninja and wpf are relative to 96 dpi, but ninja is relative to 72 dpi actually, thus we need the multiplier
        }

        /// <summary>
        /// With restored state, entry, stop, target and span come from the saved corners; otherwise
        /// from the last prices, starting at the current bar with a span wide enough for the widest
        /// label. Both rectangles and the labels are then drawn and their corners recorded.
        /// </summary>
        private void CreateDrawObjects()
        {
            try
            {
                DateTime startTime, endTime;
                double startPrice, slPrice, tpPrice;
                // Reading Time[1] needs CurrentBar of at least 1, which IsValidProcessingState
                // ensures on the OnBarUpdate path.
                TimeSpan barDuration = Time[0] - Time[1];

                // If we have restored state, use that, otherwise calculate from scratch
                if (stateRestored)
                {
                    startTime = slState.StartTime;
                    endTime = slState.EndTime;
                    if (isBuySetup)
                    {
                        // Buy setup: SL below, TP above
                        startPrice = Math.Max(slState.StartPrice, slState.EndPrice);
                        // Buy: entry is the top of the stored stop box, stop its bottom, target
                        // the top of the target box; sell mirrors this.
                        slPrice = Math.Min(slState.StartPrice, slState.EndPrice);
                        tpPrice = Math.Max(tpState.StartPrice, tpState.EndPrice);
                    }
                    else
                    {
                        // Sell setup: SL above, TP below
                        startPrice = Math.Min(slState.StartPrice, slState.EndPrice);
                        slPrice = Math.Max(slState.StartPrice, slState.EndPrice);
                        tpPrice = Math.Min(tpState.StartPrice, tpState.EndPrice);
                    }
                    // Saved corners overwrite the last prices so later sizing starts from them.
                    lastStartPrice = startPrice;
                    lastSlPrice = slPrice;
                    lastTpPrice = tpPrice;
                }
                else
                {
                    // Calculate prices based on last known values or current price
                    startPrice = lastStartPrice;
                    slPrice = lastSlPrice;
                    tpPrice = lastTpPrice;

                    // First calculate position details for SL
                    double stopDistance = Math.Abs(startPrice - slPrice);
                    double desiredRR = Math.Round(Math.Abs(startPrice - tpPrice) / stopDistance, 2);
                    // The cast truncates, e.g. 24.9 points at a 0.25 tick size is 99.6, shown as
                    // 99 ticks.
                    int stopTicks = (int)(stopDistance / TickSize);
                    int tpTicks = (int)(Math.Abs(startPrice - tpPrice) / TickSize);
                    double contracts = FixedContracts > 0 ? FixedContracts :
                        CalculateContractsFromRisk(AccountSize, RiskPercent, stopDistance);

                    double pointValue = Instrument.MasterInstrument.PointValue;
                    double lossAmount = contracts * stopDistance * pointValue;
                    double tpValue = contracts * Math.Abs(startPrice - tpPrice) * pointValue;
                    double slPercentLoss = (lossAmount / AccountSize) * 100;
                    double tpPercentGain = (tpValue / AccountSize) * 100;

                    // Build combined SL text
                    System.Text.StringBuilder slText = new System.Text.StringBuilder();
                    // These strings are only measured for width; UpdateTextObjects builds the
                    // labels that are drawn, in the same layout.
                    System.Text.StringBuilder tpText = new System.Text.StringBuilder();
                    if (ShowPointsDistance)
                    {
                        slText.Append($"{stopDistance:F2} points");
                        tpText.Append($"{Math.Abs(startPrice - tpPrice):F2} points");
                    }
                    if (ShowTicksDistance)
                    {
                        if (slText.Length > 0)
                        {
                            slText.Append("; ");
                            tpText.Append("; ");
                        }
                        slText.Append($"{stopTicks} ticks");
                        tpText.Append($"{tpTicks} ticks");
                    }
                    if (slText.Length > 0)
                    {
                        slText.Append("; ");
                        tpText.Append("; ");
                    }
                    slText.Append(ShowValuesAsAmount ? $"${lossAmount:F2} loss" : $"{slPercentLoss:F1}% loss");
                    tpText.Append(ShowValuesAsAmount ? $"${tpValue:F2} gain" : $"{tpPercentGain:F1}% gain");

                    // Build entry text
                    string entryText = FixedContracts > 0 ?
                        $"{FixedContracts} contracts\nRisk-Reward: {desiredRR:F1}" :
                        $"{RiskPercent:F1}% risk; {contracts:F0} contracts\nRisk-Reward: {desiredRR:F1}";

                    // First, calculate text size based on the maximum width needed
                    double slTextWidth = MeasureTextWidth(slText.ToString());
                    double tpTextWidth = MeasureTextWidth(tpText.ToString());
                    double entryTextWidth = MeasureTextWidth(entryText);
                    // Example: a widest label of 60 becomes 60 × 96/72 × 2.5 = 200, then 240 with
                    // the margin.
                    double maxTextWidth = Math.Max(Math.Max(slTextWidth, tpTextWidth), entryTextWidth) * 1.2; // 20% extra space

                    // Get current bar width and margins
                    double barWidth = ChartControl.BarWidth + ChartControl.BarMarginLeft;
                    // Ensure we have a minimum bar width to prevent extreme rectangles
                    barWidth = Math.Max(barWidth, 8);

                    // Calculate how many bars we need, with 6 extra bars
                    int barsNeeded = (int)Math.Ceiling(maxTextWidth / barWidth) + 6;

                    // Set initial positions
                    startTime = Time[0];
                    // Continuing the example, a bar width of 8 needs ceil(240 / 8) + 6 = 36 bars,
                    // so with 5-minute bars the span ends 180 minutes after the current bar.
                    endTime = startTime.AddMinutes(barsNeeded * barDuration.TotalMinutes);
                }

                // Remove existing objects
                RemoveDrawObject(SL_RECT_ID);
                RemoveDrawObject(TP_RECT_ID);
                RemoveDrawObject(SL_TEXT_ID);
                RemoveDrawObject(TP_TEXT_ID);
                RemoveDrawObject(ENTRY_TEXT_ID);

                // Create rectangles with transparency
                NinjaTrader.NinjaScript.DrawingTools.Rectangle slRect = Draw.Rectangle(this, SL_RECT_ID, false,
                    startTime, startPrice, endTime, slPrice,
                    StopLossColor, StopLossColor, 20);

                // Both boxes start at the entry price, so when created they share the entry edge;
                // the mouse-up handler later separates them by a tick.
                NinjaTrader.NinjaScript.DrawingTools.Rectangle tpRect = Draw.Rectangle(this, TP_RECT_ID, false,
                    startTime, startPrice, endTime, tpPrice,
                    TakeProfitColor, TakeProfitColor, 20);

                // Make rectangles editable by unlocking them
                if (slRect != null)
                {
                    slRect.IsLocked = false;
                }

                if (tpRect != null)
                {
                    tpRect.IsLocked = false;
                }

                // Add text objects (and also update position values)
                UpdateTextObjects(endTime, startPrice, slPrice, tpPrice, isBuySetup);

                // Store initial values
                slState.StartTime = startTime;
                // Corners are recorded from entry outwards, the order in which the mouse-up
                // handler reads start as entry and end as stop or target.
                slState.EndTime = endTime;
                slState.StartPrice = startPrice;
                slState.EndPrice = slPrice;
                tpState.StartTime = startTime;
                tpState.EndTime = endTime;
                tpState.StartPrice = startPrice;
                tpState.EndPrice = tpPrice;
            }
            catch (Exception ex)
            {
                Print($"Error creating drawing objects: {ex.Message}");
                // Rethrows so the catch in OnBarUpdate resets dataInitialized and creation is
                // retried.
                throw;
            }
        }

        /// <summary>
        /// Recomputes sizing from the given entry, stop and target and redraws the three labels at
        /// textTime; errors are printed, not rethrown.
        /// </summary>
        private void UpdateTextObjects(DateTime textTime, double entryPrice, double slPrice, double tpPrice, bool isBuy)
        {
            try
            {
                // Calculate position details for SL
                double stopDistance = Math.Abs(entryPrice - slPrice);
                double tpDistance = Math.Abs(entryPrice - tpPrice);
                int stopTicks = (int)(stopDistance / TickSize);
                int tpTicks = (int)(tpDistance / TickSize);
                // Example: entry 100, stop 75 and target 150 give 25 and 50 points, 100 and 200
                // ticks at 0.25, and a risk-reward of 2.
                double desiredRR = Math.Round(tpDistance / stopDistance, 2);

                double pointValue = Instrument.MasterInstrument.PointValue;
                double contracts = FixedContracts > 0 ? FixedContracts :
                    CalculateContractsFromRisk(AccountSize, RiskPercent, stopDistance);

                // Continuing with point value 2 and risk-based sizing on 50000 at 1%: 10
                // contracts, a $500 loss (1.0%) and a $1000 gain (2.0%).
                double stopLossValue = contracts * stopDistance * pointValue;
                double takeProfitValue = contracts * tpDistance * pointValue;
                double slPercentLoss = (stopLossValue / AccountSize) * 100;
                double tpPercentGain = (takeProfitValue / AccountSize) * 100;

                // Build combined SL text
                System.Text.StringBuilder slText = new System.Text.StringBuilder();
                System.Text.StringBuilder tpText = new System.Text.StringBuilder();

                if (ShowPointsDistance)
                {
                    slText.Append($"{stopDistance:F2} points");
                    tpText.Append($"{tpDistance:F2} points");
                }

                if (ShowTicksDistance)
                {
                    if (slText.Length > 0)
                    {
                        slText.Append("; ");
                        tpText.Append("; ");
                    }
                    slText.Append($"{stopTicks} ticks");
                    tpText.Append($"{tpTicks} ticks");
                }

                if (slText.Length > 0)
                {
                    // With ticks on, points off and percentages, the labels read "100 ticks; 1.0%
                    // loss" and "200 ticks; 2.0% gain".
                    slText.Append("; ");
                    tpText.Append("; ");
                }

                slText.Append(ShowValuesAsAmount ? $"${stopLossValue:F2} loss" : $"{slPercentLoss:F1}% loss");
                tpText.Append(ShowValuesAsAmount ? $"${takeProfitValue:F2} gain" : $"{tpPercentGain:F1}% gain");

                // Convert to string to keep NinjaTrader happy
                string slTextStr = slText.ToString();
                // The entry label has two rows, e.g. "1.0% risk; 10 contracts" over "Risk-Reward:
                // 2.0"; with fixed contracts the risk part is dropped.
                string tpTextStr = tpText.ToString();

                // Build entry text
                string entryText = FixedContracts > 0 ?
                    $"{FixedContracts} contracts\nRisk-Reward: {desiredRR:F1}" :
                    $"{RiskPercent:F1}% risk; {contracts:F0} contracts\nRisk-Reward: {desiredRR:F1}";

                // Remove existing text objects
                RemoveDrawObject(SL_TEXT_ID);
                RemoveDrawObject(TP_TEXT_ID);
                RemoveDrawObject(ENTRY_TEXT_ID);

                // Add text objects with adjusted positioning
                double textPriceOffset = 1.0 * TickSize; // Lower the text more

                // Create text objects depending on setup direction
                if (isBuy)
                {
                    // For buy setup: SL below, TP above
                    NinjaTrader.NinjaScript.DrawingTools.Text slTextObj = Draw.Text(this, SL_TEXT_ID, false, slTextStr, textTime, slPrice - textPriceOffset,
                        0, ChartControl.Properties.ChartBackground, textFont,
                        TextAlignment.Right, StopLossColor, StopLossColor, 80);

                    if (slTextObj != null)
                    {
                        // Left unlocked so the label can be dragged like the rectangles.
                        slTextObj.IsLocked = false;
                    }

                    // For a buy, labels sit one tick outside the boxes, below the stop and above
                    // the target, while the entry label sits on the entry price.
                    NinjaTrader.NinjaScript.DrawingTools.Text tpTextObj = Draw.Text(this, TP_TEXT_ID, false, tpTextStr, textTime, tpPrice + textPriceOffset,
                        0, ChartControl.Properties.ChartBackground, textFont,
                        TextAlignment.Right, TakeProfitColor, TakeProfitColor, 80);

                    if (tpTextObj != null)
                    {
                        tpTextObj.IsLocked = false;
                    }

                    // Text is drawn in the chart background color over an area filled with the box
                    // color at opacity 80; the entry label uses the take-profit color.
                    NinjaTrader.NinjaScript.DrawingTools.Text entryTextObj = Draw.Text(this, ENTRY_TEXT_ID, false, entryText, textTime, entryPrice,
                        0, ChartControl.Properties.ChartBackground, textFont,
                        TextAlignment.Right, TakeProfitColor, TakeProfitColor, 80);

                    if (entryTextObj != null)
                    {
                        entryTextObj.IsLocked = false;
                    }
                }
                else
                {
                    // For sell setup: SL above, TP below
                    NinjaTrader.NinjaScript.DrawingTools.Text slTextObj = Draw.Text(this, SL_TEXT_ID, false, slTextStr, textTime, slPrice + textPriceOffset,
                        0, ChartControl.Properties.ChartBackground, textFont,
                        TextAlignment.Right, StopLossColor, StopLossColor, 80);

                    if (slTextObj != null)
                    {
                        slTextObj.IsLocked = false;
                    }

                    // Sell mirror: the stop label goes one tick above the stop and the target
                    // label one tick below the target.
                    NinjaTrader.NinjaScript.DrawingTools.Text tpTextObj = Draw.Text(this, TP_TEXT_ID, false, tpTextStr, textTime, tpPrice - textPriceOffset,
                        0, ChartControl.Properties.ChartBackground, textFont,
                        TextAlignment.Right, TakeProfitColor, TakeProfitColor, 80);

                    if (tpTextObj != null)
                    {
                        tpTextObj.IsLocked = false;
                    }

                    NinjaTrader.NinjaScript.DrawingTools.Text entryTextObj = Draw.Text(this, ENTRY_TEXT_ID, false, entryText, textTime, entryPrice,
                        0, ChartControl.Properties.ChartBackground, textFont,
                        TextAlignment.Right, TakeProfitColor, TakeProfitColor, 80);

                    if (entryTextObj != null)
                    {
                        entryTextObj.IsLocked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Print($"Error updating text objects: {ex.Message}");
            }
        }

        /// <summary>
        /// Whole contracts from the risk budget, never fewer than one.
        /// </summary>
        private double CalculateContractsFromRisk(double accountSize, double riskPercent, double stopDistance)
        {
            double riskAmount = accountSize * (riskPercent / 100.0);
            double pointValue = Instrument.MasterInstrument.PointValue;
            double riskPerContract = stopDistance * pointValue;
            // Example: 50000 at 1% is 500; a 25-point stop at point value 2 risks 50 per contract,
            // giving 10; a 300-point stop risks 600 and still yields 1.
            return Math.Max(1, Math.Floor(riskAmount / riskPerContract));
        }

        /// <summary>
        /// Once per bar, moves both rectangles' time anchors to run from the current bar to five
        /// bar durations later, matching anchors by display names containing "Start" or "End"; if
        /// either rectangle is missing it clears objectsCreated so OnBarUpdate draws them again.
        /// </summary>
        private void UpdateObjectPositions()
        {
            if (CurrentBar == LastBarChecked)
                return;

            try
            {
                // Get bar time difference for spacing
                TimeSpan barDuration = Time[0] - Time[1];

                // Get current time
                DateTime currentTime = Time[0];
                // Example: 1-minute bars put the end five minutes after the current bar.
                DateTime endTime = currentTime.AddMinutes(5 * barDuration.TotalMinutes);

                // Update rectangles
                NinjaTrader.NinjaScript.DrawingTools.Rectangle slRect = DrawObjects[SL_RECT_ID] as NinjaTrader.NinjaScript.DrawingTools.Rectangle;
                NinjaTrader.NinjaScript.DrawingTools.Rectangle tpRect = DrawObjects[TP_RECT_ID] as NinjaTrader.NinjaScript.DrawingTools.Rectangle;

                if (slRect != null && tpRect != null)
                {
                    // Update time anchors based on their role (start or end)
                    foreach (ChartAnchor anchor in slRect.Anchors)
                    {
                        if (anchor.DisplayName.Contains("Start"))
                        {
                            anchor.Time = currentTime;
                        }
                        else if (anchor.DisplayName.Contains("End"))
                        {
                            anchor.Time = endTime;
                        }
                    }

                    foreach (ChartAnchor anchor in tpRect.Anchors)
                    {
                        if (anchor.DisplayName.Contains("Start"))
                        {
                            anchor.Time = currentTime;
                        }
                        else if (anchor.DisplayName.Contains("End"))
                        {
                            anchor.Time = endTime;
                        }
                    }
                }
                else
                {
                    // Rebuild objects if they are missing
                    objectsCreated = false;
                }

                // Recorded only after a successful pass, so a failure is retried on the same bar.
                LastBarChecked = CurrentBar;
            }
            catch (Exception ex)
            {
                Print($"Error in UpdateObjectPositions: {ex.Message}");
            }
        }

        #region Helper Methods

        /// <summary>
        /// Requires at least Historical, a chart, loaded bar series and a second bar, since Time[1]
        /// is read later.
        /// </summary>
        private bool IsValidProcessingState()
        {
            // Ensure we're in a valid state and have all required components
            if (State < State.Historical)
                return false;

            if (ChartControl == null)
                return false;

            if (BarsArray == null || BarsArray.Length == 0)
                return false;

            if (CurrentBar < 1)
                return false;

            return true;
        }

        /// <summary>
        /// True only from bar 20 on and only at the last bar loaded so far, so prices are taken at
        /// the chart's right edge; with 500 bars that is bar 499.
        /// </summary>
        private bool DataIsFullyLoaded()
        {
            // Require enough bars for calculation
            if (CurrentBar < 20) // Minimum number for reliable calculations
                return false;

            // Make sure we're at or near the end of available data
            if (CurrentBar < (BarsArray[0].Count - 1))
                return false;

            return true;
        }

        #endregion
    }
}
