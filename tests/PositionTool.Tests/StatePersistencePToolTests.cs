/*
 * Checks StatePersistencePTool against real files under the user data folder. A second save must
 * replace the first entirely, and an instrument that was never saved must load as empty.
 */
namespace PositionTool.Tests
{
    using NinjaTrader.NinjaScript.Indicators;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;

    public class StatePersistencePToolTests
    {
        /// <summary>
        /// Repeats the path rule of GetStatePath so the test can delete the file it made.
        /// </summary>
        private static string StateFile(string instrumentName) =>
            Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "PositionTool", instrumentName + ".txt");

        [Fact]
        public void SavedStateOfAnInstrumentComesBackAsLastSaved()
        {
            // A fresh GUID-based name means no run or test shares a file with another.
            string instrument = "PTOOL-TEST-SAVE " + Guid.NewGuid().ToString("N");
            // A bare PositionTool only serves as the indicator that receives error prints; it is
            // never loaded.
            StatePersistencePTool persistence = new StatePersistencePTool(new PositionTool());
            DateTime start = new DateTime(2026, 12, 11, 9, 50, 0);
            // Values are stored as strings, so the comparison does not depend on how the culture
            // formats them.
            Dictionary<string, string> state = new Dictionary<string, string>
            {
                { "lastSlPrice", 5976.5.ToString() },
                { "lastTpPrice", 6051.5.ToString() },
                { "lastStartPrice", 6001.5.ToString() },
                { "isBuySetup", false.ToString() },
                { "slStartTime", start.ToString("O") },
                { "slEndTime", start.AddMinutes(56).ToString("O") },
                { "slStartPrice", 6001.5.ToString() },
                { "slEndPrice", 5976.5.ToString() },
                { "tpStartTime", start.ToString("O") },
                { "tpEndTime", start.AddMinutes(56).ToString("O") },
                { "tpStartPrice", 6001.5.ToString() },
                { "tpEndPrice", 6051.5.ToString() }
            };
            try
            {
                // The first save has a "stale" key and a different "lastSlPrice", so equality
                // proves the file was overwritten and not merged.
                persistence.SaveState(instrument, new Dictionary<string, string> { { "stale", "1" }, { "lastSlPrice", "0" } });
                persistence.SaveState(instrument, state);

                // Loading through a separate instance shows the state lives in the file, not in
                // the object.
                Assert.Equal(state, new StatePersistencePTool(new PositionTool()).LoadState(instrument));
            }
            finally
            {
                // Runs even if the assertion fails; the PositionTool folder itself is left in
                // place.
                File.Delete(StateFile(instrument));
            }
        }

        [Fact]
        public void InstrumentWithNothingSavedGivesAnEmptyState()
        {
            string instrument = "PTOOL-TEST-NONE " + Guid.NewGuid().ToString("N");

            // No file exists under this name, so LoadState returns its empty map early and nothing
            // needs cleanup.
            Assert.Empty(new StatePersistencePTool(new PositionTool()).LoadState(instrument));
        }
    }
}
