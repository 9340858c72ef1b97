/*
 * Saves and loads a string-to-string map for each instrument as one file of key=value lines.
 * SaveState rewrites the whole file, and LoadState reads it back into a new dictionary. Neither
 * method lets an I/O error escape: the message goes to the indicator's Print, and LoadState then
 * returns whatever it had gathered.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    // Keeps the Position Tool's drawing per instrument: one file of key=value lines under NinjaTrader's user data folder
    public class StatePersistencePTool
    {
        /// <summary>
        /// Used only to report errors through Print.
        /// </summary>
        private readonly Indicator indicator;

        public StatePersistencePTool(Indicator indicator)
        {
            this.indicator = indicator;
        }

        public void SaveState(string instrumentName, Dictionary<string, string> state)
        {
            try
            {
                string path = GetStatePath(instrumentName);
                // Does nothing if the folder already exists, so every save may call it.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> entry in state)
                {
                    lines.Add($"{entry.Key}={entry.Value}");
                }
                // Replaces the file outright, so keys from an earlier save that are absent now are
                // lost.
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                indicator.Print($"Error saving Position Tool state: {ex.Message}");
            }
        }

        public Dictionary<string, string> LoadState(string instrumentName)
        {
            // Created before the try, so a missing or unreadable file yields an empty map, never
            // null.
            Dictionary<string, string> state = new Dictionary<string, string>();
            try
            {
                string path = GetStatePath(instrumentName);
                if (!File.Exists(path))
                {
                    return state;
                }

                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    // Splits at the first '=', and a position of 0 or -1 skips lines with an empty
                    // key or no '='. So a key "a=b" with value "c" is saved as "a=b=c" and loads
                    // back as key "a" with value "b=c".
                    if (separator > 0)
                    {
                        // If a key repeats, the later line wins.
                        state[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                indicator.Print($"Error loading Position Tool state: {ex.Message}");
            }
            return state;
        }

        private static string GetStatePath(string instrumentName)
        {
            // The instrument name becomes the file name as it stands, for example "ES 03-27" gives
            // PositionTool\ES 03-27.txt.
            return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "PositionTool", instrumentName + ".txt");
        }
    }
}
