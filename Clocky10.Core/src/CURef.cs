/*
 * Reference with a required identifier; its name and hidden flag may stay null.
 */
namespace Clocky10.Core;

public sealed record CURef
{
	public required FlexString Id { get; init; }
	public string? Name { get; init; }
	public bool? Hidden { get; init; }
}
