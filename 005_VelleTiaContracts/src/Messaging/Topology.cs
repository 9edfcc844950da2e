/*
 * Builds the exchange, queue and routing-key names that server and agent share for RabbitMQ.
 * Commands to an agent are keyed agent.{id} on the commands exchange. Agent events carry
 * request.{id}.{event} or agent.{id}.{event} keys. Client updates are keyed per entity or with a
 * shared pool key.
 */
using System;

namespace VelleTia.Contracts.Messaging;

/// <summary>RabbitMQ exchanges, queues, and routing-key builders. String contract between server and agent.</summary>
public static class Topology
{
    public static class Commands
    {
        public const string Exchange = "commands";

        public static string RoutingKey(Guid agentId) => $"agent.{agentId}";

        /// <summary>
        /// The queue name is the routing key prefixed with "commands.". An example is
        /// commands.agent.{guid}, where the Guid appears in its default hyphenated form.
        /// </summary>
        public static string Queue(Guid agentId) => $"commands.agent.{agentId}";
    }

    public static class AgentEvents
    {
        public const string Exchange = "agent.events";
        public const string Queue = "orchestrator.agent-events";

        public const string AgentIdHeader = "x-agent-id";

        /// <summary>
        /// eventName goes in unescaped, so a dot in it adds a segment to the key.
        /// </summary>
        public static string RequestKey(Guid requestId, string eventName)
            => $"request.{requestId}.{eventName}";

        public static string PresenceKey(Guid agentId, string eventName) => $"agent.{agentId}.{eventName}";

        public static class Presence
        {
            public const string Connected = "connected";
            public const string Heartbeat = "heartbeat";
            public const string Disconnected = "disconnected";
        }
    }

    public static class ClientUpdates
    {
        public const string Exchange = "client.updates";
        public const string PoolRoutingKey = "entity.pool";

        public static string RoutingKey(long entityId) => $"entity.{entityId}";
    }

    public static class AgentDirect
    {
        public const string Exchange = "agent.direct";

        public static string RoutingKey(Guid agentId) => $"agent.{agentId}";
    }

    public static class DeadLetter
    {
        public const string Exchange = "dlx";
        public const string CommandQueue = "dlq.commands";
        public const string CommandKey = "dlq.commands";
    }
}
