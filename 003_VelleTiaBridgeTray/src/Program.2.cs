/*
 * Declares ElevatedActionKind, seven named values with no explicit numbers.
 */
namespace VelleTia.Bridge.Tray;

internal enum ElevatedActionKind
{
    Add,
    Edit,
    Remove,
    AutoUpdateOn,
    AutoUpdateOff,
    UpdateNow,
    Enroll
}
