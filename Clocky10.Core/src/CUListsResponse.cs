/*
 * Internal record whose only member is a read-only list of lists.
 */
namespace Clocky10.Core;

internal sealed record CUListsResponse(IReadOnlyList<CUList> Lists);
