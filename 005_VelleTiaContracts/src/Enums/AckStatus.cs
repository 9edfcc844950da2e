/*
 * Acknowledgement outcome: Accepted is 0 and Rejected is 1, in declaration order.
 */
namespace VelleTia.Contracts.Enums;

public enum AckStatus { Accepted, Rejected }
