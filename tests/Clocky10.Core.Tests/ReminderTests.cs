/*
 * Checks that the reminder picker puts the task name into its templates and rotates through every
 * template without repeating recent ones. It also checks that an empty template list falls back to
 * the active defaults.
 */
namespace Clocky10.Core.Tests;

public class ReminderTests
{
    [Fact]
    public void PickerRendersTheTaskAndSkipsTheRecentHalf()
    {
        var templates = ReminderMessages.DefaultActive; // 12: the last 6 picks are avoided
        var rendered = templates.Select(t => t.Replace("{tarea}", "«Informe»")).ToList();
        var picker = new ReminderMessagePicker(templates);
        var rng = new Random(7);

        // Each pick maps back to its template index, with the seeded Random making the run
        // repeatable. An index of -1 would mean text that matches no template rendered with
        // «Informe».
        var picks = Enumerable.Range(0, 200).Select(_ => rendered.IndexOf(picker.Next("Informe", rng))).ToList();

        Assert.DoesNotContain(-1, picks);
        Assert.Equal(templates.Count, picks.Distinct().Count());
        // Each pick must differ from up to six earlier picks. At the start GetRange takes fewer;
        // for example, at i=2 it checks only picks 0 and 1.
        for (var i = 1; i < picks.Count; i++)
            Assert.DoesNotContain(picks[i], picks.GetRange(Math.Max(0, i - 6), Math.Min(i, 6)));
    }

    [Fact]
    public void EmptyTemplatesFallBackToTheActiveDefaults()
    {
        var message = new ReminderMessagePicker([]).Next("Informe", new Random(1));

        Assert.Contains(message, ReminderMessages.DefaultActive.Select(t => ReminderMessagePicker.Render(t, "Informe")));
    }

    [Fact]
    public void NullTaskRendersGenericText() =>
        Assert.Equal("¿Sigues con tu tarea?", ReminderMessagePicker.Render("¿Sigues con {tarea}?", null));
}
