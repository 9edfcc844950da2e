/*
 * Operating system of an agent; an unset value reads as Windows.
 */
namespace VelleTia.Contracts.Enums;

public enum AgentOs { Windows, Linux }
