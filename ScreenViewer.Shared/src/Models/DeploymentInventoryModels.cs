/*
 * Two sets of string constants name detection clause kinds and comparison operators as lowercase
 * hyphenated values. Code that compares against them has to match these exact spellings.
 */
namespace ScreenViewer.Shared.Models;

public static class DetectionClauseType
{
    public const string FileExists = "file-exists";
    public const string FileVersion = "file-version";
    public const string RegistryKeyExists = "registry-key";
    public const string RegistryValue = "registry-value";
    public const string MsiProduct = "msi-product";
    public const string InstalledProgram = "installed-program";
    public const string Script = "script";
}

/// <summary>
/// Plain comparisons ("gt", "le") and version comparisons ("version-gt") are separate tags. A
/// clause names the kind of comparison it wants explicitly.
/// </summary>
public static class DetectionOperator
{
    public const string Exists = "exists";
    public const string Equals = "equals";
    public const string NotEquals = "not-equals";
    public const string Contains = "contains";
    public const string GreaterThan = "gt";
    public const string GreaterThanOrEqual = "ge";
    public const string LessThan = "lt";
    public const string LessThanOrEqual = "le";
    public const string VersionEquals = "version-eq";
    public const string VersionGreaterThan = "version-gt";
    public const string VersionGreaterThanOrEqual = "version-ge";
    public const string VersionLessThan = "version-lt";
    public const string VersionLessThanOrEqual = "version-le";
}
