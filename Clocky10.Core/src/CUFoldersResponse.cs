/*
 * Internal record whose only member is a read-only list of folders.
 */
namespace Clocky10.Core;

internal sealed record CUFoldersResponse(IReadOnlyList<CUFolder> Folders);
