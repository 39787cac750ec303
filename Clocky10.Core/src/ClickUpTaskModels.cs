/*
 * Records for task and time-entry payloads read with System.Text.Json, with init-only members and
 * nullable fields so that absent values stay null. Time entries and their response envelope are
 * bound by attribute to the converters in ClickUpTimeCodec, which read each field separately.
 * CUTasksResponse carries a page of tasks plus an optional last-page flag.
 */
using System.Text.Json.Serialization;

namespace Clocky10.Core;

public sealed record CUTask
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Url { get; init; }
    public CUStatus? Status { get; init; }
    public CURef? List { get; init; }
    public CURef? Folder { get; init; }
    public CURef? Space { get; init; }
    public FlexString? DateUpdated { get; init; }
    public FlexString? DueDate { get; init; }
    public bool? DueDateTime { get; init; }
}

internal sealed record CUTasksResponse
{
    public required IReadOnlyList<CUTask> Tasks { get; init; }
    /// <summary>
    /// Nullable, so a missing flag can be told apart from an explicit false.
    /// </summary>
    public bool? LastPage { get; init; }
}

public sealed record CUTimeEntryTask
{
    public required FlexString Id { get; init; }
    public string? Name { get; init; }
    public CUStatus? Status { get; init; }
}

public sealed record CUTaskLocation
{
    public FlexString? ListId { get; init; }
    public FlexString? FolderId { get; init; }
    public FlexString? SpaceId { get; init; }
    public string? ListName { get; init; }
    public string? FolderName { get; init; }
    public string? SpaceName { get; init; }
}

/// <summary>
/// Every serialization of this record, nested or top-level, goes through CUTimeEntryConverter; only
/// Id is required there, and the other members end up null when unreadable.
/// </summary>
[JsonConverter(typeof(CUTimeEntryConverter))]
public sealed record CUTimeEntry
{
    public required FlexString Id { get; init; }
    public CUTimeEntryTask? Task { get; init; }
    public FlexString? Start { get; init; }
    public FlexString? Duration { get; init; }
    public CUTaskLocation? TaskLocation { get; init; }
}

/// <summary>
/// Data is null when "data" is absent, JSON null, or fails to convert; only a non-object root
/// throws.
/// </summary>
[JsonConverter(typeof(CUTimeEntryResponseConverter))]
internal sealed record CUTimeEntryResponse(CUTimeEntry? Data);
