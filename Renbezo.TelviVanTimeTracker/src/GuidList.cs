using System;

namespace Renbezo.TelviVanTimeTracker
{
    /// <summary>
    /// The GUIDs of the package and its command set; TelviVanTimeTracker.vsct holds the same values.
    /// </summary>
    static class GuidList
    {
        public const string GuidTelviVanTimeTrackerPkgString = "295655f3-cba3-4526-a47e-4e2411227e8b";
        public const string GuidTelviVanTimeTrackerCmdSetString = "aa283e9f-b7ae-45c1-a8cb-dd6a8f99a0c6";

        public static readonly Guid GuidTelviVanTimeTrackerCmdSet = new Guid(GuidTelviVanTimeTrackerCmdSetString);
    }
}
