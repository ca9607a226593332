/*
 * Reads a LogLevel from either a JSON number or a name, so the enterprise configuration's LogLevel
 * accepts both, and writes it back as the enum name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Core.Models;

/// <summary>
/// Deserializes LogLevel from either the enum name string ("Debug") or its
/// numeric value (1).
/// </summary>
public class FlexibleLogLevelConverter : JsonConverter<LogLevel>
{
    public override LogLevel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers are cast directly, so 1 reads as Debug.
        if (reader.TokenType == JsonTokenType.Number)
            return (LogLevel)reader.GetInt32();

        if (reader.TokenType == JsonTokenType.String)
        {
            // A null string becomes empty, which matches no name or alias and falls through to
            // Information.
            var text = reader.GetString()?.Trim() ?? "";
            // Case-insensitive, so "WARNING" parses; Enum.TryParse also accepts digit strings such
            // as "3".
            if (Enum.TryParse<LogLevel>(text, true, out var parsed))
                return parsed;

            // Short forms and synonyms such as "warn", "err" or "fatal" map here; any other text
            // gives Information.
            return text.ToLowerInvariant() switch
            {
                "verbose" or "trace" => LogLevel.Trace,
                "debug" or "dbg" => LogLevel.Debug,
                "info" or "information" => LogLevel.Information,
                "warning" or "warn" => LogLevel.Warning,
                "error" or "err" => LogLevel.Error,
                "fatal" or "critical" => LogLevel.Critical,
                _ => LogLevel.Information
            };
        }

        // Any other token, such as true or null, also yields Information.
        return LogLevel.Information;
    }

    /// <summary>
    /// Writes the name, for example "Warning", so a round trip goes through the string branch.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, LogLevel value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
