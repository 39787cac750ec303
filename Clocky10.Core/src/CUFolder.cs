/*
 * Describes a folder with an identifier and a required name, plus an optional hidden flag and an
 * optional set of lists.
 */
namespace Clocky10.Core;

public sealed record CUFolder
{
	public required FlexString Id { get; init; }
	public required string Name { get; init; }
	public bool? Hidden { get; init; }
	public IReadOnlyList<CUList>? Lists { get; init; }
}
