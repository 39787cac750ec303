/*
 * Checks text output: the semicolon-separated CSV export with Spanish headers and decimal commas,
 * the quoting of single cells, and durations in clock, short and percent form.
 */
namespace Clocky10.Core.Tests;

using static Fx;

public class FormatTests
{
    [Fact]
    public void CsvHasHeaderAndOneEscapedRowPerEntryInLocalTime()
    {
        var acme = Folder("f1", "Acme");
        // The 10:30:15 end gives 1:30:15. The Horas column shows 1,50, with two decimals and a
        // comma.
        var review = Entry(Task("t1", "Review", acme), "2026-06-10 09:00", "2026-06-10 10:30:15", note: "a;b");
        var utc = new TimeEntry // 00:30 in Madrid, the next day
        {
            Task = Task("t2", "Fix; \"urgent\"", acme), Origin = EntryOrigin.Hotkey,
            Start = new DateTimeOffset(2026, 6, 10, 22, 30, 0, TimeSpan.Zero),
            End = new DateTimeOffset(2026, 6, 10, 23, 0, 0, TimeSpan.Zero),
        };
        var running = Entry(Task("t3", "Call", Folder("f2", "Beta")), "2026-06-11 08:00", origin: EntryOrigin.Reminder);

        // Rows come out sorted by start although the input is not. The running entry has an empty
        // Fin and is measured up to the now passed in, 08:45, giving 0:45:00 and 0,75.
        var csv = CsvExporter.Csv([running, utc, review], ClientLevel.Folder, L("2026-06-11 08:45"), Madrid);

        Assert.Equal(
            "Fecha;Inicio;Fin;Duración;Horas;Cliente;Espacio;Carpeta;Lista;Tarea;ID tarea;Origen;Nota\n" +
            "2026-06-10;09:00:00;10:30:15;1:30:15;1,50;Acme;Ops;Acme;Web;Review;t1;manual;\"a;b\"\n" +
            "2026-06-11;00:30:00;01:00:00;0:30:00;0,50;Acme;Ops;Acme;Web;\"Fix; \"\"urgent\"\"\";t2;hotkey;\n" +
            "2026-06-11;08:00:00;;0:45:00;0,75;Beta;Ops;Beta;Web;Call;t3;reminder;\n",
            csv);
    }

    /// <summary>
    /// Only a cell holding the separator, a quote or a line break is quoted, and inner quotes are
    /// doubled, as the t2 row shows.
    /// </summary>
    [Theory]
    [InlineData("a,b", "a,b")]             // commas are not the separator
    [InlineData("a\nb", "\"a\nb\"")]
    public void CsvQuotesOnlyWhatBreaksACell(string cell, string expected) =>
        Assert.Equal(expected, CsvExporter.Escape(cell));

    /// <summary>
    /// 93909 s is 26 h 5 min 9 s. A negative span shows as zero.
    /// </summary>
    [Theory]
    [InlineData(93909, true, "26:05:09")]  // hours don't wrap at 24
    [InlineData(93909, false, "26:05")]
    [InlineData(59.9, true, "0:00:59")]    // truncated, not rounded
    [InlineData(-5, true, "0:00:00")]
    public void ClockFormat(double seconds, bool withSeconds, string expected) =>
        Assert.Equal(expected, DurationFormat.Clock(TimeSpan.FromSeconds(seconds), withSeconds));

    /// <summary>
    /// After whole hours, zero minutes are left off and other minutes are padded to two digits.
    /// Under a minute, seconds are shown.
    /// </summary>
    [Theory]
    [InlineData(3600, "1 h")]
    [InlineData(3660, "1 h 01 min")]
    [InlineData(600, "10 min")]
    [InlineData(45, "45 s")]
    public void ShortFormat(int seconds, string expected) =>
        Assert.Equal(expected, DurationFormat.Short(TimeSpan.FromSeconds(seconds)));

    /// <summary>
    /// A nonzero share below one percent shows as &lt;1% rather than rounding down to 0%.
    /// </summary>
    [Theory]
    [InlineData(0.004, "<1%")]
    [InlineData(0.0, "0%")]
    [InlineData(0.125, "13%")]             // halves round away from zero
    public void PercentFormat(double fraction, string expected) =>
        Assert.Equal(expected, DurationFormat.Percent(fraction));
}
