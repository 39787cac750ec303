/*
 * Span from Start to End; Contains treats both endpoints as inside.
 */
namespace Clocky10.Core;

public readonly record struct DateInterval(DateTimeOffset Start, DateTimeOffset End)
{
    public TimeSpan Duration => End - Start;
    public bool Contains(DateTimeOffset date) => date >= Start && date <= End;
}
