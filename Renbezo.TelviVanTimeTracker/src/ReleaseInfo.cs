namespace Renbezo.TelviVanTimeTracker
{
    /// <summary>
    /// Release details printed in the start-up banner; Version matches the vsixmanifest and
    /// InstalledProductRegistration.
    /// </summary>
    public static class ReleaseInfo
    {
        public const string ReleaseCodeName = "First release";
        public const string ReleaseAdditionInfo = "Times your work from the toolbar and books it to Telvivan";
        public const string Version = "1.0";
    }
}
