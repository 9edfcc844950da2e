using System.Collections.Immutable;
using System.Reflection;

namespace VelleTia.Contracts.Fixtures;

/// <summary>
/// Embedded example documents grouped into two pools: <see cref="Valid"/> (must validate
/// cleanly) and <see cref="Invalid"/> (must be rejected). Used by the certification harness
/// (<c>ContractsCertification.cs</c>) and by contract tests.
/// </summary>
/// <remarks>
/// The lists are built once on first access by scanning the assembly's manifest resources.
/// Resource names follow <c>VelleTia.Contracts.Fixtures.{valid|invalid}.{name}.json</c>; the
/// logical <see cref="Fixture.Name"/> is the resource path with the prefix and the
/// <c>.json</c> suffix stripped, and <see cref="Fixture.TypeName"/> is the stripped path's
/// first dot-segment.
/// </remarks>
public static class ExampleFixtures
{
    private static readonly Assembly Assembly = typeof(ExampleFixtures).Assembly;
    private const string ValidPrefix = "VelleTia.Contracts.Fixtures.valid.";
    private const string InvalidPrefix = "VelleTia.Contracts.Fixtures.invalid.";

    public static IReadOnlyList<Fixture> Valid { get; } = Load(ValidPrefix, isValid: true);
    public static IReadOnlyList<Fixture> Invalid { get; } = Load(InvalidPrefix, isValid: false);
    /// <summary>
    /// Declared after Valid and Invalid because static initializers run in textual order; moved
    /// above them, it would read two nulls.
    /// </summary>
    public static IReadOnlyList<Fixture> All { get; } = [.. Valid, .. Invalid];

    private static ImmutableArray<Fixture> Load(string prefix, bool isValid)
    {
        var list = new List<Fixture>();
        foreach (var name in Assembly.GetManifestResourceNames())
        {
            // Only resources under this pool's prefix with a .json suffix count; everything else
            // embedded in the assembly is skipped.
            if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.Ordinal)) continue;
            var stripped = name[prefix.Length..^".json".Length];
            // Split with a count of 2 keeps only the first dot-segment, e.g. "sql.query-db" gives
            // "sql".
            var typeName = stripped.Split('.', 2)[0];
            using var stream = Assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            list.Add(new Fixture(stripped, typeName, isValid, reader.ReadToEnd()));
        }
        // Sorting by ordinal name makes the order independent of how the runtime lists manifest
        // resources, so harness runs and test cases enumerate fixtures identically.
        return [.. list.OrderBy(f => f.Name, StringComparer.Ordinal)];
    }
}
