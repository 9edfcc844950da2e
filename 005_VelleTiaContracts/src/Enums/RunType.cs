/*
 * Kinds of run; unset reads as Extract, and inserting a member renumbers every later one.
 */
namespace VelleTia.Contracts.Enums;

public enum RunType
{
    Extract,
    SqlScript,
    Shell,
    Powershell,
    Python,
    HttpCall,
    BiRefresh,
    CreateDatabase,
    TestConnection,
    RenameTable,
    Transformation,
    ManageSchema,
    Discover,
    DropView
}
