/*
 * Builds one frozen set of System.Text.Json options the first time the class is used, and both
 * helpers serialize and deserialize through it, so they read and write the same JSON shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Serialization;

/// <summary>
/// Shared JSON settings for all participants: snake_case property names, dictionary keys
/// and enum values; nulls are not written.
/// </summary>
public static class NowContractsJson
{
    /// <summary>
    /// The same instance is returned every time, which lets System.Text.Json reuse its cached type
    /// metadata.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Options { get; } = Create();

    private static System.Text.Json.JsonSerializerOptions Create()
    {
        // The enum converter writes enum values in snake_case, and its true argument also lets it
        // read integer values.
        var o = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,
            WriteIndented = false,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.SnakeCaseLower, true) },
        };
        // Once frozen, any change to the options throws InvalidOperationException; true fills in
        // the default type resolver that read-only options need.
        o.MakeReadOnly(true);
        return o;
    }

    public static string Serialize<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// The literal null gives null, and malformed JSON throws JsonException.
    /// </summary>
    public static T? Deserialize<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
}
