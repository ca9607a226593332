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
        LoadedUsers,
        // The name the inventory action uses for the calling user's own entries.
        User = CurrentUser
    }
}
