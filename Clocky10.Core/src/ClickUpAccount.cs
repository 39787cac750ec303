/*
 * Holds one connected ClickUp account's identity, workspace, display color and task filters,
 * serialized to JSON under the given property names. It has no token field: TokenKey derives a
 * lookup key from Id. Equality is redefined so SpaceIds is compared by content, and GetHashCode
 * hashes the same fields to stay consistent with it. The extensions find an account by id, pick a
 * free palette color, and decide which account a task belongs to.
 */
using System.Text.Json.Serialization;

namespace Clocky10.Core;

/// <summary>
/// Una cuenta de ClickUp conectada. Cada cuenta guarda su token y sus filtros.
/// </summary>
public sealed record ClickUpAccount
{
    /// <summary>
    /// Defaults to a new uppercase GUID when not set or absent from JSON.
    /// </summary>
    [JsonPropertyName("id")]    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    [JsonPropertyName("name")]  public required string Name { get; init; }
    [JsonPropertyName("colorIndex")] public int ColorIndex { get; init; }

    /// <summary>El workspace conectado.</summary>
    [JsonPropertyName("teamId")]    public string? TeamId { get; init; }
    [JsonPropertyName("teamName")]  public string? TeamName { get; init; }

    [JsonPropertyName("userId")]    public long? UserId { get; init; }
    [JsonPropertyName("userName")]  public string UserName { get; init; } = "";

    /// <summary>Vacío = todos los espacios del equipo.</summary>
    [JsonPropertyName("spaceIds")]  public IReadOnlyList<string> SpaceIds { get; init; } = Array.Empty<string>();
    [JsonPropertyName("onlyMyTasks")] public bool OnlyMyTasks { get; init; } = true;

    /// <summary>
    /// Not serialized; for Id "ABC" this yields "clickup.token.ABC".
    /// </summary>
    [JsonIgnore] public string TokenKey => $"clickup.token.{Id}";
    /// <summary>
    /// An empty list accepts every space, even a null id; otherwise a null id never matches.
    /// </summary>
    public bool Includes(string? spaceId) => SpaceIds.Count == 0 || (spaceId is not null && SpaceIds.Contains(spaceId));

    [JsonIgnore]
    public string Initials
    {
        get
        {
            // Takes the first text element of each of the first two words, so combined characters
            // stay whole; "mi-cuenta personal" gives "MC".
            var letters = string.Concat(Name.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
                                            .Take(2)
                                            .Select(w => System.Globalization.StringInfo.GetNextTextElement(w).ToUpperInvariant()));
            // A name that is empty or only separators yields "?".
            return letters.Length == 0 ? "?" : letters;
        }
    }

    /// <summary>Compares the contents of SpaceIds, not the list reference.</summary>
    public bool Equals(ClickUpAccount? other)
        => other is not null
           && Id == other.Id
           && Name == other.Name
           && ColorIndex == other.ColorIndex
           && TeamId == other.TeamId
           && TeamName == other.TeamName
           && UserId == other.UserId
           && UserName == other.UserName
           && OnlyMyTasks == other.OnlyMyTasks
           && SpaceIds.SequenceEqual(other.SpaceIds);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Name);
        hash.Add(ColorIndex);
        hash.Add(TeamId);
        hash.Add(TeamName);
        hash.Add(UserId);
        hash.Add(UserName);
        hash.Add(OnlyMyTasks);
        // Space ids are added in order, matching SequenceEqual, so the same ids in a different
        // order are unequal.
        foreach (var spaceId in SpaceIds) hash.Add(spaceId);
        return hash.ToHashCode();
    }
}

public static class ClickUpAccountExtensions
{
    /// <summary>
    /// A null id returns the first account; an unknown id returns null.
    /// </summary>
    public static ClickUpAccount? Account(this IEnumerable<ClickUpAccount> accounts, string? accountId)
        => accountId is null ? accounts.FirstOrDefault() : accounts.FirstOrDefault(a => a.Id == accountId);

    public static int NextColorIndex(this IReadOnlyCollection<ClickUpAccount> accounts, int paletteCount)
    {
        var used = accounts.Select(a => a.ColorIndex).ToHashSet();
        // Returns the lowest unused index; used {0, 2} with a palette of 4 gives 1.
        for (var i = 0; i < paletteCount; i++) if (!used.Contains(i)) return i;
        // When every color is taken, 5 accounts and 4 colors give 1; a non-positive palette
        // returns 0 instead of dividing by zero.
        return paletteCount <= 0 ? 0 : accounts.Count % paletteCount;
    }

    /// <summary>
    /// Non-ClickUp tasks belong to every account; a ClickUp task with a null AccountId resolves to
    /// the first account.
    /// </summary>
    public static bool BelongsTo(this TaskRef task, ClickUpAccount account, IEnumerable<ClickUpAccount> accounts)
        => task.Source != TaskSource.ClickUp || accounts.Account(task.AccountId)?.Id == account.Id;
}
