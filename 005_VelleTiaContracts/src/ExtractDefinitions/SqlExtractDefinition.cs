/*
 * Describes a SQL extract by object, column list or query, all optional.
 */
using System.Collections.Generic;

namespace VelleTia.Contracts.ExtractDefinitions;

public sealed record SqlExtractDefinition(
    string? Object = null,
    IReadOnlyList<string>? Columns = null,
    string? Query = null);
