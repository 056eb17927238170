/*
 * Names that the client side and the Hub share for a ping request and for Agent connect,
 * disconnect, heartbeat and pong notifications.
 */
namespace ERP.Shared.Contracts;

/// <summary>Client ↔ hub method and notification names.</summary>
public static class ClientHubMethodNames
{
    public const string RequestAgentPing = "RequestAgentPing";
    public const string AgentConnected = "AgentConnected";
    public const string AgentDisconnected = "AgentDisconnected";
    public const string AgentHeartbeat = "AgentHeartbeat";
    public const string AgentPongReceived = "AgentPongReceived";
}
