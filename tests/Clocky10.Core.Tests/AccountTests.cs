namespace Clocky10.Core.Tests;

public class AccountTests
{
    [Theory]
    [InlineData("mi-equipo azul", "ME")]   // split on hyphen and space, first two words
    [InlineData("uno_dos tres", "UD")]
    [InlineData("e\u0301xito total", "E\u0301T")] // a combining sequence stays whole
    [InlineData("  - ", "?")]
    public void Initials(string name, string expected) =>
        Assert.Equal(expected, new ClickUpAccount { Name = name }.Initials);

    [Theory]
    [InlineData(new string[0], null, true)]    // no filter: everything, even no space
    [InlineData(new[] { "s1" }, null, false)]
    [InlineData(new[] { "s1" }, "s1", true)]
    public void IncludesSpace(string[] spaceIds, string? spaceId, bool expected) =>
        Assert.Equal(expected, new ClickUpAccount { Name = "A", SpaceIds = spaceIds }.Includes(spaceId));

    [Theory]
    [InlineData(new[] { 0, 2 }, 3, 1)]          // first free color
    [InlineData(new[] { 0, 1, 2, 0, 1 }, 3, 2)] // all taken: wraps by account count
    [InlineData(new[] { 0 }, 0, 0)]             // empty palette
    public void NextColorIndex(int[] used, int palette, int expected)
    {
        var accounts = used.Select(i => new ClickUpAccount { Name = "A", ColorIndex = i }).ToList();

        Assert.Equal(expected, accounts.NextColorIndex(palette));
    }
}
