using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

/// <summary>net48's WinForms has no HighDpiMode; the values follow the modern enum.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>Modern WinForms members that net48 lacks, as C# 14 extension members.</summary>
public static class WinFormsShims
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>DPI awareness comes from the app manifest on net48; Mono has none, so no effect.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;

        /// <summary>net48 and Mono read the default font from Control.DefaultFont only, which has no setter; no effect.</summary>
        public static void SetDefaultFont(Font font) { }
    }

    extension(TextBox box)
    {
        /// <summary>Kept for the box; net48's TextBox draws no cue text.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }
}
