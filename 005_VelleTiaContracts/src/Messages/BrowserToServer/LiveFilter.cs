using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.BrowserToServer;

/// <summary>
/// Sets the live log tail filter; <c>null</c> means no filter.
/// </summary>
[MessageType("LiveFilter", Direction.BrowserToServer)]
public sealed record LiveFilter(VelleTia.Contracts.Logs.LogFilter? Filter = null) : IMessage;
