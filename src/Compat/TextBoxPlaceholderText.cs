using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>
/// net48's TextBox has no PlaceholderText (it came with WinForms on .NET Core 3.0). This extension
/// property stands in for it: on Windows it shows the text as the edit control's cue banner, as
/// the newer property does; elsewhere it only keeps the value.
/// </summary>
internal static class TextBoxPlaceholderText
{
    private const int EmSetCueBanner = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(textBox, out string? text) ? text : string.Empty;
            set
            {
                bool first = !Texts.TryGetValue(textBox, out _);
                Texts.Remove(textBox);
                Texts.Add(textBox, value ?? string.Empty);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return;
                // The banner lives in the native control, so it is set again whenever the handle
                // is recreated.
                if (first)
                    textBox.HandleCreated += (_, _) => Apply(textBox);
                if (textBox.IsHandleCreated)
                    Apply(textBox);
            }
        }
    }

    private static void Apply(TextBox textBox) =>
        SendMessage(textBox.Handle, EmSetCueBanner, IntPtr.Zero, textBox.PlaceholderText);
}
