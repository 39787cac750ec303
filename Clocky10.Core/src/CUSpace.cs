/*
 * Describes a space by identifier and name, both required when it is initialized.
 */
namespace Clocky10.Core;

public sealed record CUSpace
{
	public required FlexString Id { get; init; }
	public required string Name { get; init; }	
}
