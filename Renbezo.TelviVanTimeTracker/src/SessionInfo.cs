using System;

namespace Renbezo.TelviVanTimeTracker
{
    /// <summary>
    /// An unfinished timing session read back from its session file.
    /// </summary>
    public class SessionInfo
    {
        public DateTime Time { get; set; }

        public string ProjectName { get; set; }

        public string ServiceName { get; set; }
    }
}
