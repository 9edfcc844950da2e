/*
 * Immutable record pairing a database id and schema with a SchemaAction, where DropObjects
 * defaults to false.
 */
using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.StepConfigs;

public sealed record ManageSchemaConfig(
    long DatabaseId,
    SchemaAction Action,
    string Schema,
    string? TargetSchema = null,
    bool DropObjects = false
);
