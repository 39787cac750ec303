using System.Windows.Media;
using Clocky10.Core;

namespace Clocky10.Support;

/// <summary>
/// The app's colours: one per account (chosen by the user from the palette) and one per client
/// (picked from the same palette by a stable hash of the client's key). Every brush returned is
/// frozen, so it can be shared between threads and views.
/// </summary>
internal static class Design
{
    /// <summary>Eight distinct colours that read on both light and dark backgrounds.</summary>
    public static IReadOnlyList<Color> AccountPalette { get; } =
    [
        Color.FromRgb(0x3B, 0x82, 0xF6), // azul
        Color.FromRgb(0xF9, 0x73, 0x16), // naranja
        Color.FromRgb(0x10, 0xB9, 0x81), // verde
        Color.FromRgb(0x8B, 0x5C, 0xF6), // violeta
        Color.FromRgb(0xEC, 0x48, 0x99), // rosa
        Color.FromRgb(0x06, 0xB6, 0xD4), // turquesa
        Color.FromRgb(0xEA, 0xB3, 0x08), // ámbar
        Color.FromRgb(0xEF, 0x44, 0x44), // rojo
    ];

    /// <summary>The neutral grey used when there is no account to colour by.</summary>
    private static readonly Color Neutral = Color.FromRgb(0x80, 0x80, 0x80);

    /// <summary>The account's palette colour; an index past the end wraps around.</summary>
    public static Color ColorFor(ClickUpAccount account) => AccountPalette[Wrap(account.ColorIndex)];

    /// <summary>The account's colour as a brush, or a neutral grey one for no account.</summary>
    public static SolidColorBrush BrushFor(ClickUpAccount? account, double opacity = 1)
        => Brush(account is null ? Neutral : ColorFor(account), opacity);

    /// <summary>
    /// A palette colour for <paramref name="clientKey"/>, the same in every run: the key is hashed
    /// with FNV-1a over its characters, since <see cref="string.GetHashCode()"/> changes per process.
    /// </summary>
    public static SolidColorBrush BrushFor(string clientKey, double opacity = 1)
    {
        var hash = 2166136261u;
        foreach (var c in clientKey)
        {
            hash = unchecked((hash ^ c) * 16777619u);
        }

        return Brush(AccountPalette[(int)(hash % (uint)AccountPalette.Count)], opacity);
    }

    /// <summary>A frozen brush of <paramref name="color"/> at <paramref name="opacity"/> (0 to 1).</summary>
    public static SolidColorBrush Brush(Color color, double opacity)
    {
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    private static int Wrap(int index)
    {
        var count = AccountPalette.Count;
        return ((index % count) + count) % count;
    }
}
