/*
 * Request states; the five names match RunStatus's first five, number for number.
 */
namespace VelleTia.Contracts.Enums;

public enum RequestStatus { Queued, Running, Succeeded, Failed, Cancelled }
