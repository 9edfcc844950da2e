using System.Text.Json.Serialization;

namespace VelleTia.Contracts.ExtractDefinitions;

// Per-type extract definitions the source-end node pre-populates onto a freshly-synthesized
// task_fact when the watcher reads a ds/task/v1 file. Each node side defines its own type; the
// JSON fragment is what crosses the wire (see ds-design task-links.md). Both source- and
// destination-side node executables reference these records so the wire shape is one source of truth.

/// <summary>API-extractor extract definition. <paramref name="Resource"/> names the resource to pull.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ApiExtractorExtractDefinition(string Resource);

/// <summary>CSV extract definition. <paramref name="File"/> is the local path to read;
/// <paramref name="Columns"/> selects and orders columns and also drives the CSV header row.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CsvExtractDefinition(string? File = null, IReadOnlyList<string>? Columns = null);

/// <summary>Excel extract definition. <paramref name="Sheet"/> is the worksheet name;
/// <paramref name="Range"/> is an optional A1 range (e.g. <c>"A2:A20"</c>) inside the sheet;
/// <paramref name="Header"/> toggles row-1-as-header; <paramref name="Columns"/> selects and
/// orders output columns.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExcelExtractDefinition(
    string? Sheet = null,
    string? Range = null,
    bool? Header = null,
    IReadOnlyList<string>? Columns = null);
