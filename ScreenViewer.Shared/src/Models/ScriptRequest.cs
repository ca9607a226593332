namespace ScreenViewer.Shared.Models;

/// <summary>
/// Outcome-criteria for determining whether a deployed script actually succeeded.
/// </summary>
public static class ScriptSuccessCriteria
{
    /// <summary>Classical: 0 = success, anything else = failure.</summary>
    public const string ExitCode = "exit-code";

    /// <summary>Pure detection-rule logic. No script return code semantics.</summary>
    public const string Detection = "detection";

    /// <summary>Both: rule must evaluate true AND exit code must indicate success.</summary>
    public const string ExitCodeAndDetection = "exit-and-detection";

    /// <summary>Either: rule evaluates true OR exit code indicates success.</summary>
    public const string ExitCodeOrDetection = "exit-or-detection";
}

/// <summary>
/// Command sent to run a script on a client; TimeoutSeconds defaults to 300 and scripts run without
/// elevation unless RunAsAdmin is set.
/// </summary>
public class ScriptRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to PowerShell when the caller does not specify a script type.
    /// </summary>
    public string ScriptType { get; set; } = "powershell";
    public string Script { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 300;
    public bool RunAsAdmin { get; set; } = false;
    /// <summary>
    /// Empty by default; only meaningful together with an elevation path that needs credentials.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>Controls how the verdict is decided. Defaults to <see cref="ScriptSuccessCriteria.ExitCode"/>.</summary>
    public string SuccessCriteria { get; set; } = ScriptSuccessCriteria.ExitCode;
    /// <summary>Rules that determine success/failure when <see cref="SuccessCriteria"/> uses detection-based evaluation.</summary>
    public DetectionRuleSet? Detection { get; set; }
    /// <summary>
    /// Marks a run with no interactive operator, as opposed to one started from a live session.
    /// </summary>
    public bool IsUnattended { get; set; }
}
