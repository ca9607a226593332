/*
 * Holds a helper process's session role and converts it to and from its command-line form.
 * ParseSessionRole reads the value after a case-insensitive --session-role flag, and
 * ToArgumentValue writes a role back as text.
 */
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Infrastructure;

// Session-specific role for concurrent interactive helpers.
public sealed class AgentRuntimeContext
{
    public AgentRuntimeContext(AgentSessionRole sessionRole)
    {
        SessionRole = sessionRole;
    }

    public AgentSessionRole SessionRole { get; }
    public bool IsUserSessionHelper => SessionRole == AgentSessionRole.User;
    public bool IsElevatedSessionHelper => SessionRole == AgentSessionRole.Elevated;
    public bool IsRoleAwareSessionHelper => IsUserSessionHelper || IsElevatedSessionHelper;

    public static AgentSessionRole ParseSessionRole(string[] args)
    {
        var index = Array.FindIndex(
            args,
            arg => string.Equals(arg, "--session-role", StringComparison.OrdinalIgnoreCase));

        // A missing flag, or a flag that is the last argument with no value after it, yields
        // Unknown rather than throwing.
        if (index < 0 || index + 1 >= args.Length)
            return AgentSessionRole.Unknown;

        return ParseSessionRole(args[index + 1]);
    }

    public static AgentSessionRole ParseSessionRole(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return AgentSessionRole.Unknown;

        // Matching ignores case and surrounding whitespace, so " USER " parses as User.
        return value.Trim().ToLowerInvariant() switch
        {
            "user" => AgentSessionRole.User,
            "elevated" => AgentSessionRole.Elevated,
            _ => AgentSessionRole.Unknown
        };
    }

    /// <summary>
    /// Unknown and any other role become "legacy". ParseSessionRole does not recognise "legacy", so
    /// that text parses back as Unknown.
    /// </summary>
    public static string ToArgumentValue(AgentSessionRole role) => role switch
    {
        AgentSessionRole.User => "user",
        AgentSessionRole.Elevated => "elevated",
        _ => "legacy"
    };
}
