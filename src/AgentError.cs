namespace QuameRo;

/// <summary>An error whose message is meant for the user and is shown as it is.</summary>
public sealed class AgentError(string message) : Exception(message);
