namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Which set of installed-software registry entries a scan should read.
    /// </summary>
    internal enum InstalledSoftwareScope
    {
        /// <summary>
        /// Only the machine-wide entries under HKEY_LOCAL_MACHINE.
        /// </summary>
        Machine,
        CurrentUser,
        LoadedUsers,
        // The name the inventory action uses for the calling user's own entries.
        User = CurrentUser
    }
}
