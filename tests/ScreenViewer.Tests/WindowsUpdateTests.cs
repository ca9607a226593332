using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

public sealed class WindowsUpdateTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sv-wu-" + Guid.NewGuid().ToString("N"));
    private string StorePath => Path.Combine(_root, "scheduled-updates.json");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private WindowsUpdateScheduleStore NewStore() =>
        new(StorePath, storage: new WindowsUpdateScheduleStorage(_root));

    private static WindowsUpdateScheduleCommands Commands(WindowsUpdateScheduleStore store, bool elevated = true) =>
        new(store, () => elevated, NullLogger.Instance);

    [Fact]
    public void Schedule_is_stored_in_the_protected_store_and_read_back_once_per_command()
    {
        var store = NewStore();
        var jobRun = Guid.NewGuid();
        var request = new WindowsUpdateScheduleRequest
        {
            ClientId = "c1", CommandId = "cmd-1", ScheduledUtc = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            UpdateIds = ["kb-1", " KB-1 ", "", "kb-2"], AllowReboot = true, ManagementJobRunId = jobRun
        };

        var first = Commands(store).Schedule(request);
        var repeated = Commands(store).Schedule(request);

        Assert.True(first.Success, first.ErrorMessage);
        Assert.Equal(first.ScheduleId, repeated.ScheduleId);
        var stored = Assert.Single(NewStore().Read());
        Assert.Equal(first.ScheduleId, stored.ScheduleId);
        Assert.Equal("cmd-1", stored.CommandId);
        Assert.Equal(["kb-1", "kb-2"], stored.UpdateIds);
        Assert.Equal(request.ScheduledUtc, stored.ScheduledUtc);
        Assert.True(stored.AllowReboot);
        Assert.Equal(jobRun, stored.ManagementJobRunId);
        Assert.Equal("Scheduled", stored.Status);

        var list = new WindowsUpdateListResponse();
        Commands(store).AttachHistory(list);
        Assert.Equal(first.ScheduleId, Assert.Single(list.Schedules!).ScheduleId);
    }

    [Fact]
    public void Schedule_is_refused_without_elevation_or_without_updates()
    {
        var store = NewStore();
        var notElevated = Commands(store, elevated: false).Schedule(new WindowsUpdateScheduleRequest { InstallAll = true });
        var nothingSelected = Commands(store).Schedule(new WindowsUpdateScheduleRequest { UpdateIds = [" "] });

        Assert.False(notElevated.Success);
        Assert.False(nothingSelected.Success);
        Assert.Empty(store.Read());
    }

    [Fact]
    public void Storage_refuses_a_schedule_file_that_is_a_link_or_outside_its_root()
    {
        var store = NewStore();
        Commands(store).Schedule(new WindowsUpdateScheduleRequest { InstallAll = true, ScheduledUtc = DateTime.UtcNow });
        var elsewhere = Path.Combine(_root, "..", Path.GetFileName(_root) + "-other.json");
        File.WriteAllText(elsewhere, "[]");
        try
        {
            File.Delete(StorePath);
            File.CreateSymbolicLink(StorePath, elsewhere);
            var storage = new WindowsUpdateScheduleStorage(_root);

            Assert.Throws<UnauthorizedAccessException>(() => NewStore().Read());
            Assert.Throws<UnauthorizedAccessException>(() => storage.OpenWrite(elsewhere, FileMode.Open));
            Assert.False(WindowsUpdateScheduleStorage.ExistsWithoutReparsePoint(StorePath));
        }
        finally
        {
            File.Delete(elsewhere);
        }
    }

    [Fact]
    public async Task Coordinator_installs_the_earliest_due_schedule_and_leaves_future_ones()
    {
        var store = NewStore();
        var now = DateTime.UtcNow;
        string Add(string id, DateTime when) => Commands(store).Schedule(new WindowsUpdateScheduleRequest
        {
            CommandId = id, UpdateIds = [id], ScheduledUtc = when
        }).ScheduleId!;
        var future = Add("future", now.AddHours(1));
        var later = Add("later", now.AddMinutes(-1));
        var earliest = Add("earliest", now.AddMinutes(-10));
        var coordinator = new WindowsUpdateInstallationCoordinator(store);
        var installed = new List<string>();

        using (var lease = store.TryAcquireMonitorLease())
        {
            Assert.NotNull(lease);
            for (var i = 0; i < 3; i++)
            {
                await coordinator.RunNextScheduledAsync(now, lease, (item, _) =>
                {
                    installed.Add(item.ScheduleId);
                    Assert.Equal("Running", store.Read().Single(s => s.ScheduleId == item.ScheduleId).Status);
                    store.Complete(item, new WindowsUpdateInstallResponse { Success = true, UpdatesAttempted = 1, UpdatesInstalled = 1 }, now);
                    return Task.CompletedTask;
                }, CancellationToken.None);
            }
        }

        Assert.Equal([earliest, later], installed);
        var items = store.Read().ToDictionary(i => i.ScheduleId);
        Assert.Equal("Completed", items[earliest].Status);
        Assert.Equal("Completed", items[later].Status);
        Assert.Equal("Scheduled", items[future].Status);
        Assert.NotNull(items[earliest].PendingStatusReport);
    }

    [Fact]
    public void Install_outcome_counts_per_update_results_and_names_what_was_not_installed()
    {
        var items = new List<WindowsUpdateItemResult>
        {
            new("u1", 2, 0, false),
            new("u2", 4, unchecked((int)0x80240022), false),
            new("u3", 3, 0, true)
        };
        var selected = new HashSet<string>(["u1", "u2", "u3", "u4"], StringComparer.OrdinalIgnoreCase);

        var outcome = WindowsUpdateInstallOutcome.Create(3, 0, false, items, selected);
        var failed = WindowsUpdateInstallOutcome.Create(4, unchecked((int)0x80240022), false, [new("u1", 4, 0, false)], null);
        var nothing = WindowsUpdateInstallOutcome.Create(0, 0, true, [], null);

        Assert.True(outcome.Success);
        Assert.Equal("SucceededWithErrors", outcome.ResultCode);
        Assert.Equal(3, outcome.UpdatesAttempted);
        Assert.Equal(2, outcome.UpdatesInstalled);
        Assert.Equal(["u2"], outcome.FailedUpdateIds);
        Assert.True(outcome.RebootRequired);
        Assert.Contains("u4", outcome.ErrorMessage);
        Assert.False(failed.Success);
        Assert.Equal("Failed", failed.ResultCode);
        Assert.Contains("0x80240022", failed.ErrorMessage);
        Assert.True(nothing.Success);
        Assert.Equal(0, nothing.UpdatesAttempted);
        Assert.True(nothing.RebootRequired);
    }
}
