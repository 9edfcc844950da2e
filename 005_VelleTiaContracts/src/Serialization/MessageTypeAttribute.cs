/*
 * Gives a class a message type string and a Direction, at most one per class, and subclasses do
 * not inherit it.
 */
using System;

namespace VelleTia.Contracts.Serialization;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class MessageTypeAttribute : Attribute
{
    public MessageTypeAttribute(string type, Direction direction)
    {
        Type = type;
        Direction = direction;
    }

    public string Type { get; }

    public Direction Direction { get; }
}
