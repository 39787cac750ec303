/*
 * Describes a list by identifier and name, both required when it is initialized.
 */
namespace Clocky10.Core;

public sealed record CUList
{
	public required FlexString Id { get; init; }
	public required string Name { get; init; }	
}
