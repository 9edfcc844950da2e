namespace VelleTia.Contracts.Serialization;

/// <summary>
/// Marks a record as a wire message payload. Each one carries a <see cref="MessageTypeAttribute"/>
/// naming it in the <see cref="MessageCatalog"/>.
/// </summary>
public interface IMessage;
