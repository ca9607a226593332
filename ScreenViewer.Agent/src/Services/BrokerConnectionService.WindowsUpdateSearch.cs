/*
 * Builds Windows Update search criteria, creates the Windows Update COM objects by ProgID, and
 * maps each found update into a WindowsUpdateInfo. Scheduling requests are handed straight to the
 * schedule command object. The COM objects are used through dynamic, so their members are resolved
 * only at runtime. ConfigureOnlineSearch works on a searcher the caller already has and hands the
 * created service manager back through its out parameter.
 */
using System;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    private WindowsUpdateScheduleResponse ScheduleWindowsUpdates(WindowsUpdateScheduleRequest request)
        => _updateScheduleCommands.Schedule(request);

    /// <summary>
    /// IncludePendingReboot is only consulted when IncludeInstalled is false. For example, with
    /// IncludeHidden false, IncludeInstalled false and IncludePendingReboot true, the result is
    /// "(IsInstalled=0 and IsHidden=0) or (RebootRequired=1 and IsHidden=0)".
    /// </summary>
    internal static string BuildUpdateSearchCriteria(WindowsUpdateListRequest request)
    {
        // When hidden updates are wanted this clause is empty, so every branch of the criteria
        // drops the hidden filter together.
        var visibleOnly = request.IncludeHidden ? string.Empty : " and IsHidden=0";
        var criteria = $"(IsInstalled=0{visibleOnly})";

        if (request.IncludeInstalled)
        {
            criteria += $" or (IsInstalled=1{visibleOnly})";
        }
        else if (request.IncludePendingReboot)
        {
            criteria += $" or (RebootRequired=1{visibleOnly})";
        }

        return criteria;
    }

    private static object CreateUpdateSession()
    {
        // GetTypeFromProgID returns null when the COM class is not registered, so that case
        // becomes a clear exception here rather than a failure later.
        var type = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (type is null)
        {
            throw new InvalidOperationException("Windows Update API is not available.");
        }

        return Activator.CreateInstance(type) ?? throw new InvalidOperationException("Failed to create Windows Update session.");
    }

    private static void ConfigureOnlineSearch(object session, object searcher, out object serviceManager)
    {
        var serviceManagerType = Type.GetTypeFromProgID("Microsoft.Update.ServiceManager");
        if (serviceManagerType is null)
        {
            throw new InvalidOperationException("Windows Update ServiceManager is not available.");
        }

        serviceManager = Activator.CreateInstance(serviceManagerType) ?? throw new InvalidOperationException("Failed to create Windows Update ServiceManager.");
        dynamic manager = serviceManager;
        // The service is registered with the manager first, and only then is the searcher pointed
        // at that service ID instead of the default server.
        manager.AddService2(MicrosoftUpdateServiceId, 7, "");

        ((dynamic)searcher).ServerSelection = 3; // ssOthers
        ((dynamic)searcher).ServiceID = MicrosoftUpdateServiceId;
    }

    private static object CreateUpdateCollection()
    {
        var collectionType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
        if (collectionType is null)
        {
            throw new InvalidOperationException("Windows Update collection type is not available.");
        }

        return Activator.CreateInstance(collectionType) ?? throw new InvalidOperationException("Failed to create Windows Update collection.");
    }

    /// <summary>
    /// IsAwaitingReboot reflects only RebootRequired, while RequiresReboot also takes the update's
    /// installation behavior into account.
    /// </summary>
    private static WindowsUpdateInfo MapUpdate(dynamic update) =>
        new()
        {
            UpdateId = SafeString(() => update.Identity.UpdateID),
            Title = SafeString(() => update.Title),
            Description = SafeNullableString(() => update.Description),
            KbArticleIds = ToStringList(SafeObject(() => update.KBArticleIDs)),
            MaxDownloadSizeBytes = ToLong(SafeObject(() => update.MaxDownloadSize)),
            IsDownloaded = SafeBool(() => update.IsDownloaded),
            IsInstalled = SafeBool(() => update.IsInstalled),
            IsAwaitingReboot = SafeBool(() => update.RebootRequired),
            IsMandatory = SafeBool(() => update.IsMandatory),
            RequiresReboot = GetUpdateRebootRequired(update),
            Categories = GetUpdateCategories(update)
        };

    /// <summary>
    /// A pending reboot (RebootRequired) counts at once. Otherwise, as for an update not yet
    /// installed, InstallationBehavior.RebootBehavior decides, where any non-zero value counts as
    /// requiring a reboot. If both reads throw, the result is false.
    /// </summary>
    private static bool GetUpdateRebootRequired(dynamic update)
    {
        try
        {
            if (update.RebootRequired) return true;
        }
        catch
        {
        }

        // This second read runs both when the first read threw and when it returned false.
        try
        {
            dynamic behavior = update.InstallationBehavior;
            return Convert.ToInt32(SafeObject(() => behavior.RebootBehavior)) != 0;
        }
        catch
        {
        }

        return false;
    }
}
