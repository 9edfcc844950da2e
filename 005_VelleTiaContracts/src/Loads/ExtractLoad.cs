namespace VelleTia.Contracts.Loads;

/// <summary>
/// Type of step <c>extract_load</c> — table-load step from the plan.
/// The server validates the payload against the schema and against <c>mode</c>;
/// on error it rejects the plan in the NOW Editor.
/// </summary>
/// <param name="Mode">
/// <list type="bullet">
///   <item><c>"replace"</c> — destination table will be truncated before INSERT; no other parameters.</item>
///   <item><c>"insert"</c> — INSERT without cleaning up.</item>
///   <item><c>"upsert"</c> — DELETE rows from <c>key_columns</c> + INSERT batch.</item>
///   <item><c>"insert_pg_copy"</c> (only on PostgreSQL/YugabyteDB target) — binary <c>COPY FROM STDIN</c> + INSERT batch.</item>
///   <item><c>"upsert_pg_copy"</c> (only on PostgreSQL/YugabyteDB target) — binary COPY into a <c>TEMP</c> table + DELETE + INSERT.</item>
///   <item><c>"replace_filter"</c> — <c>DELETE</c> by <c>replace_filter</c> + INSERT. For all DBs.</item>
///   <item><c>"replace_filter_pg_copy"</c> (only on PostgreSQL/YugabyteDB target) — <c>DELETE</c> by <c>replace_filter</c> + binary COPY.</item>
/// </list>
/// <para>
/// Rules per target:
/// <list type="bullet">
///   <item><term>Oracle target</term> — all modes except the <c>*_pg_copy</c> ones (not allowed).</item>
///   <item><term>SQL Server target</term> — all modes except the <c>*_pg_copy</c> ones (not allowed).</item>
///   <item><term>PostgreSQL/YugabyteDB target</term> — all values including all three <c>*_pg_copy</c> modes.</item>
/// </list>
/// </para>
/// </param>
/// <param name="KeyColumns">For <c>upsert</c> / <c>upsert_pg_copy</c> — list of columns for <c>DELETE … WHERE (cols) IN SELECT</c>. Required in those modes.</param>
/// <param name="WatermarkColumn">
/// Column for incremental load. Same name in both source and destination.
/// </param>
/// <param name="ReplaceFilter">For <c>replace_filter</c> / <c>replace_filter_pg_copy</c> — see <see cref="ReplaceFilter"/>.</param>
/// <param name="Note">Admin note — shown in the runner but not used by the engine.</param>
/// <param name="BeforeFullLoad">
/// For <c>insert_pg_copy</c> and <c>upsert_pg_copy</c> — cleanup mode of the destination table
/// before a full (non-incremental) load. Ignored (warning) when <c>@lastloaded</c>=YES or an
/// extraction script with separate DDL/DML/COUNT is used.
/// </param>
/// <param name="DeletionSync">
/// For full loads — propagate deletions from the source to the warehouse. <c>"off"</c> (default)
/// — nothing. <c>"delete"</c> — rows missing from the source are deleted from the destination
/// (only when the destination table has a primary key). <c>"mark"</c> — rows missing from the
/// source are stamped in the <c>ds_deleted_at</c> column.
/// </param>
public sealed record ExtractLoad(
    string Mode,
    IReadOnlyList<string>? KeyColumns = null,
    string? WatermarkColumn = null,
    ReplaceFilter? ReplaceFilter = null,
    string? Note = null,
    string? BeforeFullLoad = null,
    string? DeletionSync = null);

/// <summary>
/// <c>before_full_load</c> — cleanup mode of the destination table before a
/// full load via PostgreSQL COPY.
/// </summary>
public static class BeforeFullLoads
{
    /// <summary>
    /// <c>TRUNCATE</c>. The table has to exist — otherwise the run fails (suitable even for
    /// restricted users without <c>CREATE TABLE</c>).
    /// </summary>
    public const string Truncate = "truncate";

    /// <summary>
    /// <c>DROP TABLE + recreate</c> from the single-row projection of the SELECT.
    /// Recreates the schema — requires permissions for <c>DROP</c> + <c>CREATE TABLE</c>
    /// in the destination database.
    /// </summary>
    public const string DropRecreate = "drop_recreate";

    /// <summary>
    /// Default when <c>BeforeFullLoad</c> is not specified.
    /// </summary>
    public const string Default = Truncate;

    /// <summary>All allowed values.</summary>
    public static IReadOnlyList<string> All { get; } = [Truncate, DropRecreate];
}

/// <summary>
/// <c>deletion_sync</c> — whether and how to propagate deletions from the source in full loads.
/// </summary>
public static class DeletionSyncModes
{
    /// <summary>No propagation.</summary>
    public const string Off = "off";

    /// <summary>Rows missing from the source are deleted from the warehouse.
    /// Requires a primary key on the destination table (server-checked).</summary>
    public const string Delete = "delete";

    /// <summary>Soft delete: rows missing from the source are stamped with the run time in the
    /// <c>ds_deleted_at</c> column (no table truncation; idempotent within one run).
    /// The server validates the presence of the column in the plan before marking.</summary>
    public const string Mark = "mark";

    /// <summary>Name of the soft-delete marker column used by <c>"mark"</c>.</summary>
    public const string MarkColumn = "ds_deleted_at";

    /// <summary>
    /// Maximum fraction of destination rows allowed to be deleted in a single run.
    /// Combined with <see cref="AlwaysAllowed"/>: a cap of <c>max(1000, ceil(Fraction · N))</c>.
    /// </summary>
    public const double MaxFraction = 0.2;

    /// <summary>Row count always allowed (the cap floor).</summary>
    public const long AlwaysAllowed = 1000L;

    /// <summary>All allowed values.</summary>
    public static IReadOnlyList<string> All { get; } = [Off, Delete, Mark];
}
