using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ScreenViewer.Shared.Models;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Decides whether an application is present from the file, registry, MSI, installed-program and
/// script clauses of a detection rule set. A clause it cannot evaluate throws NotSupportedException
/// rather than passing as "not installed".
/// </summary>
internal static class DetectionEvaluator
{
    private const int InstallStateDefault = 5;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);

    /// <summary>
    /// executionContext is "user" or "system". In system context the current-user hive is the
    /// service account's, so HKCU clauses cannot be evaluated there. Every clause is evaluated, so
    /// an unsupported one is refused wherever it stands in the list.
    /// </summary>
    public static async Task<bool> EvaluateAsync(DetectionRuleSet rules, CancellationToken ct, string executionContext)
    {
        if (!ApplicationExecutionContext.IsValid(executionContext))
            throw new ArgumentException("Execution context must be \"user\" or \"system\".", nameof(executionContext));
        if (!rules.HasClauses) return false;

        var any = string.Equals(rules.Logic, "or", StringComparison.OrdinalIgnoreCase);
        var detected = new List<bool>();
        foreach (var clause in rules.Clauses)
        {
            ct.ThrowIfCancellationRequested();
            detected.Add(clause is not null && await EvaluateClauseAsync(clause, executionContext, ct));
        }
        return any ? detected.Contains(true) : !detected.Contains(false);
    }

    internal static async Task<bool> EvaluateClauseAsync(DetectionClause clause, string executionContext, CancellationToken ct)
    {
        var op = string.IsNullOrWhiteSpace(clause.Operator) ? null : clause.Operator.Trim();
        switch (clause.Type?.Trim().ToLowerInvariant())
        {
            case DetectionClauseType.FileExists:
            {
                var path = ExpandPath(clause.Path);
                var exists = path is not null && (File.Exists(path) || Directory.Exists(path));
                return IsNegation(op) ? !exists : exists;
            }
            case DetectionClauseType.FileVersion:
            case "exe-file":
            {
                var path = ExpandPath(clause.Path);
                if (path is null || !File.Exists(path)) return IsNegation(op);
                if (op is null || op == DetectionOperator.Exists) return true;
                var info = FileVersionInfo.GetVersionInfo(path);
                var version = info.ProductVersion ?? info.FileVersion;
                return Compare(version, op, clause.Value);
            }
            case DetectionClauseType.RegistryKeyExists:
            {
                using var key = OpenRegistryKey(clause.RegistryKeyPath, executionContext);
                return IsNegation(op) ? key is null : key is not null;
            }
            case DetectionClauseType.RegistryValue:
            {
                using var key = OpenRegistryKey(clause.RegistryKeyPath, executionContext);
                var value = key?.GetValue(clause.RegistryValueName ?? string.Empty);
                if (value is null) return IsNegation(op);
                if (op == DetectionOperator.Exists) return true;
                var text = value is string[] lines ? string.Join("\n", lines) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                return Compare(text, op ?? DetectionOperator.Equals, clause.Value);
            }
            case DetectionClauseType.MsiProduct:
            {
                if (!Guid.TryParse(clause.MsiProductCode, out var productCode)) return false;
                var installed = MsiQueryProductState(productCode.ToString("B").ToUpperInvariant()) == InstallStateDefault;
                return IsNegation(op) ? !installed : installed;
            }
            case DetectionClauseType.InstalledProgram:
            case "program-installed":
            {
                // As with HKCU clauses, the signed-in user's own entries count only in the user
                // context; the system context sees the machine entries.
                var scopes = executionContext == "user"
                    ? new[] { InstalledSoftwareScope.Machine, InstalledSoftwareScope.CurrentUser }
                    : new[] { InstalledSoftwareScope.Machine };
                return IsProgramDetected(scopes.SelectMany(InstalledSoftwareReader.Read), clause, op);
            }
            case DetectionClauseType.Script:
                return await EvaluateScriptAsync(clause, ct);
            default:
                throw new NotSupportedException($"Detection clause type \"{clause.Type}\" is not supported by this agent.");
        }
    }

    /// <summary>
    /// By default exit code 0 detects; with ScriptExitCodeZeroMeansDetected off a non-zero exit
    /// detects, and then only when stdout holds ScriptStdoutContains (without case). A script killed
    /// at its timeout has given no answer, so it throws rather than passing as "not installed".
    /// </summary>
    private static async Task<bool> EvaluateScriptAsync(DetectionClause clause, CancellationToken ct)
    {
        var type = clause.ScriptType?.Trim().ToLowerInvariant();
        if (type is not ("powershell" or "cmd"))
            throw new NotSupportedException($"Detection script type \"{clause.ScriptType}\" is not supported by this agent.");
        var scriptPath = Path.Combine(Path.GetTempPath(), $"detect-{Guid.NewGuid():N}.{(type == "cmd" ? "cmd" : "ps1")}");
        // PowerShell reads a file without a byte-order mark in the ANSI code page; cmd would take
        // the mark as part of the first command.
        await File.WriteAllTextAsync(scriptPath, clause.Script ?? string.Empty,
            type == "cmd" ? new System.Text.UTF8Encoding(false) : System.Text.Encoding.UTF8, ct);
        try
        {
            var system = Environment.SystemDirectory;
            var start = type == "cmd"
                ? new ProcessStartInfo(Path.Combine(system, "cmd.exe"), $"/d /c \"\"{scriptPath}\"\"")
                : new ProcessStartInfo(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"),
                    $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"");
            var result = await NativeProcessRunner.RunAsync(start, clause.ScriptTimeoutSeconds, ct, 4194304);
            if (result.TimedOut)
                throw new TimeoutException($"Detection script timed out after {clause.ScriptTimeoutSeconds} seconds.");
            return IsScriptDetected(clause, result.ExitCode, result.Output);
        }
        finally
        {
            File.Delete(scriptPath);
        }
    }

    internal static bool IsScriptDetected(DetectionClause clause, int exitCode, string output) =>
        clause.ScriptExitCodeZeroMeansDetected
            ? exitCode == 0
            : exitCode != 0 && output.Contains(clause.ScriptStdoutContains ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The programs named ProgramName (without case); with a version operator, one of their versions
    /// has to match Value.
    /// </summary>
    internal static bool IsProgramDetected(IEnumerable<InstalledProgram> programs, DetectionClause clause, string? op)
    {
        var versions = programs
            .Where(program => Compare(program.Name, DetectionOperator.Equals, clause.ProgramName))
            .Select(program => program.Version).ToList();
        if (versions.Count == 0) return IsNegation(op);
        if (op is null || op == DetectionOperator.Exists) return true;
        return versions.Any(version => Compare(version, op, clause.Value));
    }

    private static bool IsNegation(string? op) =>
        op is not null && (op.Equals("notExists", StringComparison.OrdinalIgnoreCase) ||
                           op.Equals("not-exists", StringComparison.OrdinalIgnoreCase));

    private static string? ExpandPath(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Environment.ExpandEnvironmentVariables(path.Trim());

    /// <summary>
    /// Plain operators compare text without case; gt/ge/lt/le and the version-* operators compare
    /// versions part by part, so 1.10 is above 1.9.
    /// </summary>
    internal static bool Compare(string? actual, string op, string? expected)
    {
        if (actual is null) return false;
        actual = actual.Trim();
        var wanted = expected?.Trim() ?? string.Empty;
        switch (op)
        {
            case DetectionOperator.Exists: return true;
            case DetectionOperator.Equals: return string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
            case DetectionOperator.NotEquals: return !string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
            case DetectionOperator.Contains: return actual.Contains(wanted, StringComparison.OrdinalIgnoreCase);
        }
        var order = CompareVersions(actual, wanted);
        if (order is null) return false;
        return op switch
        {
            DetectionOperator.VersionEquals => order == 0,
            DetectionOperator.GreaterThan or DetectionOperator.VersionGreaterThan => order > 0,
            DetectionOperator.GreaterThanOrEqual or DetectionOperator.VersionGreaterThanOrEqual or "greater-or-equal" => order >= 0,
            DetectionOperator.LessThan or DetectionOperator.VersionLessThan => order < 0,
            DetectionOperator.LessThanOrEqual or DetectionOperator.VersionLessThanOrEqual => order <= 0,
            _ => false
        };
    }

    private static int? CompareVersions(string left, string right)
    {
        var leftParts = NumericParts(left);
        var rightParts = NumericParts(right);
        if (leftParts is null || rightParts is null) return null;
        for (var i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            var a = i < leftParts.Length ? leftParts[i] : 0;
            var b = i < rightParts.Length ? rightParts[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        return 0;
    }

    /// <summary>
    /// "1.2.3-beta" and "v1.2.3" read as 1,2,3: leading non-digits are skipped and each part keeps
    /// its leading digits.
    /// </summary>
    private static long[]? NumericParts(string version)
    {
        var trimmed = version.TrimStart('v', 'V');
        var parts = trimmed.Split('.');
        var numbers = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var digits = new string(parts[i].TakeWhile(char.IsDigit).ToArray());
            if (digits.Length == 0 || !long.TryParse(digits, out numbers[i])) return null;
        }
        return numbers;
    }

    /// <summary>
    /// Accepts HKLM/HKEY_LOCAL_MACHINE and HKCU/HKEY_CURRENT_USER paths. Machine keys are looked up in
    /// the 64-bit view first and then the 32-bit view.
    /// </summary>
    private static RegistryKey? OpenRegistryKey(string? fullPath, string executionContext)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) return null;
        var path = fullPath.Trim().Replace('/', '\\');
        var split = path.IndexOf('\\');
        var hiveName = (split < 0 ? path : path[..split]).TrimEnd(':').ToUpperInvariant();
        var subKey = split < 0 ? string.Empty : path[(split + 1)..].Trim('\\');
        RegistryHive hive;
        switch (hiveName)
        {
            case "HKLM" or "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
            case "HKCU" or "HKEY_CURRENT_USER":
                if (executionContext != "user")
                    throw new NotSupportedException("HKCU detection clauses need the user execution context.");
                hive = RegistryHive.CurrentUser;
                break;
            default: throw new NotSupportedException($"Registry hive {hiveName} is not supported for detection.");
        }
        var views = hive == RegistryHive.LocalMachine && Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Default };
        foreach (var view in views)
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            var key = subKey.Length == 0 ? root.OpenSubKey(string.Empty) : root.OpenSubKey(subKey);
            if (key is not null) return key;
        }
        return null;
    }
}
