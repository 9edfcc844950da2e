using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VelleTia.Contracts.Warehouse;

/// <summary>
/// A Now table name is a <b>schema-qualified name</b>: a schema and a table - schema.Name. A name spelled without
/// a schema lands in <see cref="DefaultSchema"/>, or in the default schema the caller passes.
///
/// Pure functions - no database access - shared by the warehouse host and the UI, like
/// <see cref="VelleTia.Contracts.Tunnels.TunnelProtocol"/>.
/// </summary>
public static partial class NowTableName
{
    /// <summary>The schema that holds a table when the spelled name does not name one.</summary>
    public const string DefaultSchema = "dbo";

    /// <summary>Longest schema a Now table name may spell.</summary>
    public const int MaxSchemaLength = 31;

    /// <summary>Longest a Now table's own name can be.</summary>
    public const int MaxNameLength = 59;

    /// <summary>The schemas a Now table is never in, whatever else the spelled name is.</summary>
    public static readonly IReadOnlySet<string> ReservedSchemas = new HashSet<string>(
        ["main", "temp", "sqlite", "sys", "information_schema"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What is spelled is schema.Name, or just Name - and a three-part name is rejected, a name with more than one
    /// dot rather than dropping all but its last two parts.
    /// defaultSchema is where an un-spelled schema lands.
    /// </summary>
    public static bool TryParse(string? text, string? defaultSchema, out string schema, out string name, out string? problem)
    {
        schema = string.Empty;
        name = string.Empty;

        var spelled = text?.Trim() ?? string.Empty;

        if (spelled.Length == 0)
        {
            problem = "A table name is schema.Name or Name, and this one is empty.";
            return false;
        }

        var parts = spelled.Split('.');

        if (parts.Length > 2)
        {
            problem = $"'{spelled}' has more than one dot: a table name is schema.Name or Name.";
            return false;
        }

        string spelledSchema, spelledName;

        if (parts.Length == 2)
        {
            spelledSchema = parts[0];
            spelledName = parts[1];
        }
        else
        {
            var schemaAfterAll = string.IsNullOrWhiteSpace(defaultSchema) ? DefaultSchema : defaultSchema.Trim();

            spelledSchema = schemaAfterAll;

            spelledName = parts[0];
        }

        problem = SchemaProblem(spelledSchema) ?? NameProblem(spelledName);

        if (problem is not null)
        {
            return false;
        }

        schema = spelledSchema;

        name = spelledName;

        return true;
    }

    /// <summary>Why a schema is not one this warehouse database can hold, or null when it can.</summary>
    public static string? SchemaProblem(string? schema)
    {
        var spelled = schema ?? string.Empty;

        if (!SchemaPattern().IsMatch(spelled))
        {
            return $"'{spelled}' is not a schema of a Now table: it starts with a letter and has letters, digits and '_', "
                + $"up to {MaxSchemaLength} characters, like dbo or acu2.";
        }

        return ReservedSchemas.Contains(spelled)
            ? $"'{spelled}' is a reserved schema ({string.Join(", ", ReservedSchemas)}); a Now table goes in another one, like dbo."
            : null;
    }

    /// <summary>Why a table's name is not one a Now query can name, or null when it is - a bare name, not a schema.Name: the schema is spelled on its own, or defaulted.</summary>
    public static string? NameProblem(string? name)
    {
        var spelled = name ?? string.Empty;

        return NamePattern().IsMatch(spelled)
            ? null
            : $"'{spelled}' is not the name of a Now table: it starts with a letter or '_' and has letters, digits and '_', "
                + $"up to {MaxNameLength} characters, like SOOrder.";
    }

    /// <summary>schema.Name - the schema-qualified name of a table.</summary>
    public static string Of(string schema, string name)
    {
        return $"{schema}.{name}";
    }

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]{0,30}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SchemaPattern();

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,58}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();
}
