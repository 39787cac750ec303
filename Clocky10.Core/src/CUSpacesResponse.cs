/*
 * Internal record whose only member is a read-only list of spaces.
 */
namespace Clocky10.Core;

internal sealed record CUSpacesResponse(IReadOnlyList<CUSpace> Spaces);
