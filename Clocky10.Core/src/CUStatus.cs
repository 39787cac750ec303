/*
 * Status entry with an optional name, color and type, plus a helper that picks a completion status
 * from a set of statuses.
 */
namespace Clocky10.Core;

public sealed record CUStatus
{
	public string? Status { get; init; }
	public string? Color { get; init; }
	public string? Type { get; init; }

	public static string? Completion(IEnumerable<CUStatus> statuses)
	{
		// Builds the list once so the two searches below don't enumerate the input twice.
		IReadOnlyList<CUStatus> list = statuses as IReadOnlyList<CUStatus> ?? statuses.ToList();
		// A "closed" status wins; otherwise the last "done" one is used, so [open, done "A", done
		// "B"] gives "B". A "closed" entry with a null Status falls through to the "done" search,
		// and with neither type the result is null.
		return list.FirstOrDefault(s => s.Type == "closed")?.Status
		       ?? list.LastOrDefault(s => s.Type == "done")?.Status;
	}
}
