using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// How long a source waits to connect, in whole seconds: the <c>connection_timeout_seconds</c>
/// field of a source's configuration. 0 means no limit, <see cref="Max"/> is the most allowed.
/// </summary>
public static class ConnectionTimeout
{
    public const string Field = "connection_timeout_seconds";

    /// <summary>
    /// 0 is a real value meaning no limit, not unset. Unset is null everywhere in this class.
    /// </summary>
    public const int NoLimit = 0;
    /// <summary>
    /// 3,600 seconds is one hour.
    /// </summary>
    public const int Max = 3_600;

    /// <summary>True for a whole number of seconds the platform allows, none or 1 through <see cref="Max"/>.</summary>
    public static bool IsAllowed(int seconds) => seconds is >= NoLimit and <= Max;

    /// <summary>The value of a connection's <see cref="Field"/>, when it holds an allowed one: whole seconds, 0 for none.</summary>
    public static int? SecondsOf(JsonElement config)
    {
        // A config that is not an object, or that lacks the field, gives null, just as an invalid
        // value does. Callers cannot tell these cases apart from the result alone.
        if (config.ValueKind != JsonValueKind.Object || !config.TryGetProperty(Field, out var property))
        {
            return null;
        }

        return ValueOf(property);
    }

    /// <summary>The exact problem with a connection's <see cref="Field"/>, or null: absent or null, to take the entity's default.</summary>
    public static string? Problem(string engine, JsonElement config)
    {
        // Null means no problem: the field is absent, is JSON null, or holds an allowed value.
        // Only a present, non-null, invalid value produces a message.
        if (config.ValueKind != JsonValueKind.Object || !config.TryGetProperty(Field, out var property) || property.ValueKind == JsonValueKind.Null || ValueOf(property) is not null)
        {
            return null;
        }

        // Only the first letter is checked: "api_extractor" gives "An api_extractor source", and
        // "csv" gives "A csv source".
        var article = StartsWithVowel(engine) ? "n" : string.Empty;

        return $"A{article} {engine} source {Field} is how long to wait to connect, in " +
               $"seconds: {NoLimit} for no limit, or {NoLimit + 1} to {Max}; absent or null takes the entity's default. {property.GetRawText()} is not.";
    }

    /// <summary>The exact problem with an entity's own value, or null when it is null or allowed.</summary>
    public static string? EntityProblem(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null || ValueOf(value) is not null ? null :
            $"{Field} is how long to wait to connect to a source, in seconds: {NoLimit} for no limit, or {NoLimit + 1} to {Max}; " +
            $"or null for the default (each engine's own). {value.GetRawText()} is not.";

    /// <summary>The source's value, or the entity's when the source's is absent; null when both are.</summary>
    public static int? Resolve(int? source, int? entity) => source ?? entity;

    /// <summary>The TimeSpan a value stands for, or null for the engine's own default: 0 is no limit, any other reads in seconds.</summary>
    public static TimeSpan? TimeSpanOf(int? seconds) => seconds switch
    {
        null => null,
        NoLimit => Timeout.InfiniteTimeSpan,
        int value => TimeSpan.FromSeconds(value),
    };

    /// <summary>How a value reads to a person: "no limit" for 0, else its seconds.</summary>
    public static string Describe(int seconds) => seconds == NoLimit ? "no limit" : $"{seconds} s";

    /// <summary>
    /// Only a JSON number that fits an int and lies in range counts. So 30.5, 1e10, the string "30"
    /// and -1 all give null.
    /// </summary>
    private static int? ValueOf(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int seconds) && IsAllowed(seconds) ?
            seconds : null;

    /// <summary>
    /// Empty text gives false, so the article becomes "A".
    /// </summary>
    private static bool StartsWithVowel(string text) => text.Length > 0 && "aeiouAEIOU".Contains(text[0]);

    /// <summary>The offered values, no limit first, then ascending.</summary>
    public static IReadOnlyList<int> Suggested { get; } = [NoLimit, 15, 30, 45, 60, 90, 120];
}
