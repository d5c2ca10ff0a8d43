/*
 * Declares a connector with an identifier, a JSON Info snapshot, and Execute, which runs a named
 * command with a commit flag.
 */
using System.Text.Json.Nodes;

namespace QuameRo;

/// <summary>
/// Generic accounting connector/adapter.
/// </summary>
public interface IAccountingConnector
{
    string Id { get; }
    JsonObject Info();
    JsonNode Execute(string type, string? database, JsonObject payload, bool commit);
}
