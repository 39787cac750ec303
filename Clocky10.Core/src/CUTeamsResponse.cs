/*
 * Internal record whose only member is a read-only list of teams.
 */
namespace Clocky10.Core;

internal sealed record CUTeamsResponse(IReadOnlyList<CUTeam> Teams);
