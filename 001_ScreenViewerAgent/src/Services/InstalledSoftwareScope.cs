namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Which set of installed-software registry entries a scan should read.
    /// </summary>
    internal enum InstalledSoftwareScope
    {
        /// <summary>
        /// Each value selects one set of registry entries for a scan.
        /// </summary>
        Machine,
        CurrentUser,
        LoadedUsers
    }
}
