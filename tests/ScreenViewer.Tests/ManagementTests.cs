using System.Diagnostics;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

public sealed class ManagementTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sv-mgmt-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static ProcessStartInfo Shell(string script)
    {
        var start = new ProcessStartInfo("/bin/sh");
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(script);
        return start;
    }

    [Fact]
    public async Task Process_runner_kills_a_process_that_outlives_its_timeout()
    {
        var watch = Stopwatch.StartNew();
        var result = await NativeProcessRunner.RunAsync(Shell("echo started; sleep 30"), 1, CancellationToken.None, 4096);

        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
        Assert.True(result.TimedOut);
        Assert.False(result.Success);
        Assert.Contains("started", result.Output);
    }

    [Fact]
    public async Task Process_runner_caps_output_but_still_reports_exit_code_and_error()
    {
        var result = await NativeProcessRunner.RunAsync(
            Shell("head -c 200000 /dev/zero | tr '\\0' a; echo failed >&2; exit 3"), 30, CancellationToken.None, 1000);

        Assert.False(result.TimedOut);
        Assert.False(result.Success);
        Assert.Equal(3, result.ExitCode);
        Assert.True(result.OutputTruncated);
        Assert.Equal(new string('a', 1000), result.Output);
        Assert.Equal("failed", result.Error.Trim());
    }

    [Fact]
    public async Task Process_runner_reports_a_program_that_cannot_start_as_a_failure()
    {
        var result = await NativeProcessRunner.RunAsync(new ProcessStartInfo(Path.Combine(_dir, "missing-tool")), 5, CancellationToken.None, 1000);

        Assert.False(result.Success);
        Assert.Equal(-1, result.ExitCode);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Theory]
    [InlineData("and", true, true, true)]
    [InlineData("and", true, false, false)]
    [InlineData("or", true, false, true)]
    [InlineData("or", false, false, false)]
    public async Task Detection_rule_set_folds_file_clauses_by_its_logic(string logic, bool firstExists, bool secondExists, bool expected)
    {
        string Path(string name, bool exists)
        {
            var path = System.IO.Path.Combine(_dir, name);
            if (exists) File.WriteAllText(path, "x");
            return path;
        }
        var rules = new DetectionRuleSet
        {
            Logic = logic,
            Clauses =
            [
                new DetectionClause { Type = DetectionClauseType.FileExists, Path = Path("app.exe", firstExists) },
                new DetectionClause { Type = DetectionClauseType.FileExists, Path = Path("app.dll", secondExists) }
            ]
        };

        Assert.Equal(expected, await DetectionEvaluator.EvaluateAsync(rules, CancellationToken.None, "system"));
    }

    [Fact]
    public async Task Detection_negation_and_an_invalid_context_are_handled_closed()
    {
        var missing = Path.Combine(_dir, "gone.txt");
        var absent = new DetectionRuleSet { Clauses = [new DetectionClause { Type = "file-exists", Operator = "notExists", Path = missing }] };

        Assert.True(await DetectionEvaluator.EvaluateAsync(absent, CancellationToken.None, "user"));
        Assert.False(await DetectionEvaluator.EvaluateAsync(new DetectionRuleSet(), CancellationToken.None, "system"));
        await Assert.ThrowsAsync<ArgumentException>(() => DetectionEvaluator.EvaluateAsync(absent, CancellationToken.None, "admin"));
    }

    [Theory]
    [InlineData("wmi-query", null, null)]
    [InlineData(DetectionClauseType.Script, null, "bash")]
    [InlineData(DetectionClauseType.RegistryKeyExists, @"HKCU\Software\Contoso", null)]
    public async Task Detection_refuses_a_clause_it_cannot_evaluate_instead_of_reporting_not_installed(string type, string? key, string? scriptType)
    {
        // The first clause alone would decide "or"; the unsupported one must still be refused.
        var rules = new DetectionRuleSet
        {
            Logic = "or",
            Clauses =
            [
                new DetectionClause { Type = DetectionClauseType.FileExists, Path = _dir },
                new DetectionClause { Type = type, RegistryKeyPath = key, ScriptType = scriptType }
            ]
        };

        await Assert.ThrowsAsync<NotSupportedException>(() => DetectionEvaluator.EvaluateAsync(rules, CancellationToken.None, "system"));
    }

    [Theory]
    [InlineData("1.10.0", DetectionOperator.VersionGreaterThan, "1.9", true)]
    [InlineData("2.0", DetectionOperator.VersionGreaterThanOrEqual, "2.0.0", true)]
    [InlineData("v1.2.3-beta", DetectionOperator.LessThan, "1.3", true)]
    [InlineData("1.2", DetectionOperator.VersionEquals, "1.3", false)]
    [InlineData("Contoso Ltd", DetectionOperator.Equals, "contoso ltd", true)]
    [InlineData("abc", DetectionOperator.GreaterThan, "1.0", false)]
    public void Detection_compares_values_as_text_or_versions(string actual, string op, string expected, bool result)
    {
        Assert.Equal(result, DetectionEvaluator.Compare(actual, op, expected));
    }

    [Fact]
    public void Detection_of_an_installed_program_matches_its_name_and_then_its_version()
    {
        InstalledProgram[] programs = [new() { Name = "Other", Version = "9.0" }, new() { Name = "Contoso App", Version = "2.5.1" }];
        DetectionClause Clause(string? value = null) => new() { Type = "program-installed", ProgramName = " contoso app ", Value = value };

        Assert.True(DetectionEvaluator.IsProgramDetected(programs, Clause(), null));
        Assert.True(DetectionEvaluator.IsProgramDetected(programs, Clause("2.5"), DetectionOperator.VersionGreaterThanOrEqual));
        Assert.False(DetectionEvaluator.IsProgramDetected(programs, Clause("3.0"), DetectionOperator.VersionGreaterThanOrEqual));
        Assert.False(DetectionEvaluator.IsProgramDetected(programs, Clause(), "notExists"));
        Assert.True(DetectionEvaluator.IsProgramDetected(programs[..1], Clause(), "notExists"));
    }

    [Fact]
    public void Detection_script_detects_on_exit_zero_or_on_a_nonzero_exit_with_its_sentinel()
    {
        var zero = new DetectionClause { Type = DetectionClauseType.Script };
        var sentinel = new DetectionClause { Type = DetectionClauseType.Script, ScriptExitCodeZeroMeansDetected = false, ScriptStdoutContains = "ALREADY" };

        Assert.True(DetectionEvaluator.IsScriptDetected(zero, 0, ""));
        Assert.False(DetectionEvaluator.IsScriptDetected(zero, 234, "already"));
        Assert.True(DetectionEvaluator.IsScriptDetected(sentinel, 234, "product already installed"));
        Assert.False(DetectionEvaluator.IsScriptDetected(sentinel, 234, "other"));
        Assert.False(DetectionEvaluator.IsScriptDetected(sentinel, 0, "already"));
    }
}
