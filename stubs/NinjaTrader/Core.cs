// Stand-in for NinjaTrader 8's instruments and global folders.
namespace NinjaTrader.Cbi
{
    public class MasterInstrument
    {
        public double PointValue { get; set; }
        public double TickSize { get; set; }
    }

    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; } = new MasterInstrument();
    }
}

namespace NinjaTrader.Core
{
    using System;
    using System.IO;

    public static class Globals
    {
        /// <summary>NinjaTrader's user data folder: "NinjaTrader 8" in the user's documents.</summary>
        public static string UserDataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "NinjaTrader 8");
    }
}
