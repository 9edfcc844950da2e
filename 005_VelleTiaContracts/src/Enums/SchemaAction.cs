/*
 * Schema change kinds: Create, Move or Drop; unset reads as Create.
 */
namespace VelleTia.Contracts.Enums;

public enum SchemaAction { Create, Move, Drop }
