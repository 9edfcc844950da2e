/*
 * Kind of device; an unset value reads as Agent, not Bridge.
 */
namespace VelleTia.Contracts.Enums;

public enum DeviceKind { Agent, Bridge }
