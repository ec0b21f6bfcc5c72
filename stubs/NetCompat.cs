// Stand-in for the .NET 8 members that the two programs call and that net48 on Mono lacks
// (Polyfill supplies the others). Compiled into both programs.
using System.Runtime.CompilerServices;
using System.Text;

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

internal static class NetCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> _placeholders = new();

    extension(Application)
    {
        // Mono has no DPI awareness to set.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(StringBuilder builder)
    {
        public StringBuilder AppendLine(IFormatProvider? provider, FormattableString text) => builder.AppendLine(text.ToString(provider));
    }

    extension(TextBox textBox)
    {
        // The text is kept, but Mono's TextBox draws no placeholder.
        public string PlaceholderText
        {
            get => _placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
            set
            {
                _placeholders.Remove(textBox);
                _placeholders.Add(textBox, value ?? string.Empty);
            }
        }
    }
}
