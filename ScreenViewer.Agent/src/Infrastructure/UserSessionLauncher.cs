using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Infrastructure;

/// <summary>
/// Shared pieces for starting agent processes in a user session: the environment a launched
/// (possibly elevated) child gets, and the per-session single-instance mutex names.
/// </summary>
public static class UserSessionLauncher
{
    /// <summary>
    /// Points the single-file bundle extraction folder and TEMP/TMP at folders this process can
    /// write, and restores SystemRoot/windir, the same variables the UAC wrapper script sets for
    /// the elevated child. Processes started afterwards inherit them.
    /// </summary>
    public static (string bundleDir, string tempDir) ApplySafeShellLaunchEnvironment()
    {
        var baseDir = ResolveWritableBaseDirectory();
        var bundleDir = Path.Combine(baseDir, "bundle");
        var tempDir = Path.Combine(baseDir, "Temp");
        Directory.CreateDirectory(bundleDir);
        Directory.CreateDirectory(tempDir);

        Environment.SetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR", bundleDir);
        Environment.SetEnvironmentVariable("TEMP", tempDir);
        Environment.SetEnvironmentVariable("TMP", tempDir);

        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrWhiteSpace(systemRoot))
        {
            Environment.SetEnvironmentVariable("SystemRoot", systemRoot);
            Environment.SetEnvironmentVariable("windir", systemRoot);
        }

        return (bundleDir, tempDir);
    }

    /// <summary>
    /// One name per session and role, so the user and elevated helpers of a session can run side
    /// by side while a second helper of the same role exits. Global, so the service in session 0
    /// can see the helpers of every session.
    /// </summary>
    public static string GetSessionMutexName(uint sessionId, AgentSessionRole role)
    {
        return $@"Global\ScreenViewer.Agent.Session.{sessionId}.{AgentRuntimeContext.ToArgumentValue(role)}";
    }

    private static string ResolveWritableBaseDirectory()
    {
        // The per-user local folder first; a profile without one (or a read-only one) falls back
        // to the process temp folder.
        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.GetTempPath()
        };

        foreach (var root in candidates)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            var dir = Path.Combine(root, "ScreenViewer", "Launch");
            try
            {
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return Path.Combine(Path.GetTempPath(), "ScreenViewer", "Launch");
    }
}
