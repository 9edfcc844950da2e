/*
 * Kinds of object; an unset value reads as Table, numbered zero upward.
 */
namespace VelleTia.Contracts.Enums;

public enum ObjectKind
{
    Table,
    View,
    Sheet,
    File,
    Endpoint
}
