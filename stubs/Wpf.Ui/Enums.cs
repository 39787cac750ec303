// Stand-in for the WPF-UI package: holds only the members this app calls.
namespace Wpf.Ui.Controls
{
    public enum ControlAppearance { Primary, Secondary, Danger }

    public enum WindowBackdropType { Mica }

    public enum MessageBoxResult { None, Primary }

    /// <summary>Each value is the glyph's code point in Segoe Fluent Icons / Segoe MDL2 Assets.</summary>
    public enum SymbolRegular
    {
        Empty = 0,
        Options24 = 0xE713,          // Setting
        CheckboxUnchecked24 = 0xE739, // Checkbox
        CheckboxChecked24 = 0xE73A,   // CheckboxComposite
        Organization24 = 0xE821,      // Org
        ChatHelp24 = 0xE8BD,          // Message
        Stopwatch20 = 0xE916,         // Stopwatch
        Alert16 = 0xEA8F,             // Ringer (bell)
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Dark, Light }
}
