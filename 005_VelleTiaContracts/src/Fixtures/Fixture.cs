namespace VelleTia.Contracts.Fixtures;

/// <summary>One embedded fixture: a JSON document of a known shape, either a valid example
/// or a deliberately-invalid one. Used by the certification harness and by contract tests.</summary>
/// <param name="Name">Logical name without the type prefix and the .json extension
/// (e.g. <c>sql-query-db-customers</c>).</param>
/// <param name="TypeName">Discriminator value present in the document (e.g. <c>sql.query</c>).</param>
/// <param name="IsValid">True for fixtures under <c>Fixtures/valid/</c>; false for those under
/// <c>Fixtures/invalid/</c>.</param>
/// <param name="Json">Raw document text.</param>
public sealed record Fixture(string Name, string TypeName, bool IsValid, string Json);
