using System.Text.Json;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// The one switch the source configs all carry, so its checks are not written once per engine.
/// </summary>
public static class UnsafeDownload
{
    /// <summary>The switch's field name in a config.</summary>
    public const string Field = "allow_unsafe_download";

    /// <summary>
    /// Whether the switch is on: only a config object whose field is true turns it on.
    /// </summary>
    public static bool IsOn(JsonElement config) =>
        config.ValueKind == JsonValueKind.Object &&
        config.TryGetProperty(Field, out var value) &&
        value.ValueKind is JsonValueKind.True;

    /// <summary>
    /// The complaint against a field value that is not true, false or null, or null where the
    /// value holds or is absent.
    /// </summary>
    public static string? Problem(string engine, JsonElement config)
    {
        // A default is needed because the out value is unassigned when the config is not an
        // object.
        JsonElement value = default;
        // Only a present field of the wrong kind counts: a string "true" or a number 1 is wrong,
        // while absent or null passes.
        var wrong = config.ValueKind == JsonValueKind.Object &&
                    config.TryGetProperty(Field, out value) &&
                    value.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null);

        // The article follows the engine's first letter, so "odata" reads "An odata source" and
        // "sqlite" reads "A sqlite source".
        return wrong
            ? $"A{(StartsWithVowel(engine) ? "n" : string.Empty)} {engine} source {Field} is " +
              $"true or false (absent is false), and {value.GetRawText()} is not."
            : null;
    }

    /// <summary>
    /// The complaint when a config's own switch and its file's own switch are both set but say
    /// different things, or null where they say one thing (or where only one is said).
    /// </summary>
    public static string? FileConflict(string engine, bool? config, bool? file)
    {
        // A null on either side means only one switch is said, which is never a conflict.
        if (config is not { } c || file is not { } f || c == f)
        {
            return null;
        }

        return $"The {engine} source config has {Field} {Lower(c)} and its file has {Lower(f)}; " +
               "they are the same setting, so set one of them (the config's is the one every source has).";
    }

    /// <summary>Whether the switch is on through the config's switch or its file's.</summary>
    public static bool FileIsOn(bool? config, FileLocation? file) =>
        config == true || file?.AllowUnsafeDownload == true;

    /// <summary>
    /// Written out rather than bool.ToString, which gives "True" and would not match the JSON
    /// spelling.
    /// </summary>
    private static string Lower(bool value) => value ? "true" : "false";

    private static bool StartsWithVowel(string text) =>
        text.Length > 0 && "aeiouAEIOU".Contains(text[0]);
}
