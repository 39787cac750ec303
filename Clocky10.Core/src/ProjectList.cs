using System.Text.Json.Serialization;

namespace Clocky10.Core;

/// <summary>
/// Una lista de ClickUp con su ancestro conocido y la cuenta a la que pertenece. El
/// ancestro permite acotar la vista a un cliente y el sibling_count elegir el nombre
/// que identifica a la lista.
/// </summary>
public sealed record ProjectList
{
    /// <summary>
    /// Defaults to 1, so a list whose count was never set gets the list suffix only when it has no
    /// folder.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("location")]
    public TaskLocation Location { get; init; } = TaskLocation.None;

    [JsonPropertyName("siblingCount")]
    public int SiblingCount { get; init; } = 1;

    [JsonPropertyName("accountId")]
    public string? AccountId { get; init; }

    /// <summary>
    /// Cómo mostrar la lista. En la vista de lista el nombre la identifica; en las otras
    /// se antepone el cliente.
    /// </summary>
    public string DisplayName(ClientLevel level)
    {
        var client = this.Location.ClientName(level);
        if (level != ClientLevel.List)
        {
            // En la vista lista basta el nombre; si no, antepón el cliente salvo que se duplique.
            if (this.SiblingCount > 1 || this.Location.FolderName == null)
            {
                var list = this.Location.ListName;
                // A null list name, or one equal to the client, leaves the client alone: client
                // "A" and list "A" give "A", not "A › A".
                if (list != null && list != client) return client + " › " + list;
            }
        }
        return client;
    }
}
