namespace ERP.Shared.Contracts;

/// <summary>SignalR auth claim types used between Client, Agent, and Hub.</summary>
public static class AgentClaimTypes
{
    /// <summary>
    /// The claim name is looked up by exact string, so changing it breaks auth between peers that
    /// disagree.
    /// </summary>
    public const string AgentId = "agentId";
}
