/*
 * Internal record pairing a list identifier with its optional statuses.
 */
namespace Clocky10.Core;

internal sealed record CUListDetail
{
	public required FlexString Id { get; init; }
	public IReadOnlyList<CUStatus>? Statuses { get; init; }
}
