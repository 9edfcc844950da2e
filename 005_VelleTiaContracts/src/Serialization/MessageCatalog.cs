using System.Collections.Frozen;
using System.Reflection;

namespace VelleTia.Contracts.Serialization;

/// <summary>
/// Maps wire type names to payload types, built once from the <see cref="MessageTypeAttribute"/>
/// on every <see cref="IMessage"/> in this assembly.
/// </summary>
public static class MessageCatalog
{
    private static readonly FrozenDictionary<string, Type> ByName = typeof(IMessage).Assembly.GetTypes()
        .Where(t => typeof(IMessage).IsAssignableFrom(t) && t.GetCustomAttribute<MessageTypeAttribute>() is not null)
        .ToFrozenDictionary(t => t.GetCustomAttribute<MessageTypeAttribute>()!.Type, StringComparer.Ordinal);

    public static bool TryResolve(string typeName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Type? messageType) =>
        ByName.TryGetValue(typeName, out messageType);

    public static string TypeNameOf<TPayload>() where TPayload : IMessage => TypeNameOf(typeof(TPayload));

    public static string TypeNameOf(Type messageType) =>
        messageType.GetCustomAttribute<MessageTypeAttribute>()?.Type
        ?? throw new InvalidOperationException($"{messageType.Name} has no [MessageType] attribute.");
}
