namespace ERP.Shared.Contracts;

/// <summary>
/// Request body for agent enrollment at registration time (before any per-agent
/// token exists). The agent identifies itself with the single shared bootstrap
/// token and an optional human-readable machine name.
/// </summary>
public sealed record AgentEnrollRequest
{
    /// <summary>
    /// The same shared token serves every agent; the per-agent token exists only after this call
    /// succeeds.
    /// </summary>
    public required string EnrollmentToken { get; init; }
    /// <summary>
    /// Not marked required and given no default, so it stays null when omitted.
    /// </summary>
    public string MachineName { get; init; }
}

/// <summary>
/// Response to a successful agent enrollment. The per-agent <see cref="Token"/>
/// is returned ONLY here, once; the agent stores it and uses it for all later
/// connections and deployment endpoints.
/// </summary>
public sealed record AgentEnrollResponse
{
    public required string AgentId { get; init; }
    /// <summary>
    /// Sent only in this response; losing it means the agent has no credential for later
    /// connections.
    /// </summary>
    public required string Token { get; init; }
}
