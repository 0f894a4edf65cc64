/*
 * Gives the setup window its colours and the few styled controls it is built from: the status
 * text, the flat buttons and the card that holds the screen's content.
 */
using System.Drawing;
using System.Windows.Forms;

namespace YYDesktopCaption.Setup
{
    internal static class SetupTheme
    {
        public static readonly Color Canvas = Color.FromArgb(243, 244, 246);
        public static readonly Color Surface = Color.White;
        public static readonly Color Ink = Color.FromArgb(31, 41, 55);
        public static readonly Color Muted = Color.FromArgb(107, 114, 128);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color Success = Color.FromArgb(22, 128, 61);
        public static readonly Color Warning = Color.FromArgb(180, 83, 9);
        public static readonly Color Error = Color.FromArgb(185, 28, 28);
    }

    /// <summary>
    /// The status text; the window makes it read-only and borderless.
    /// </summary>
    internal sealed class SetupText : TextBox { }

    /// <summary>
    /// Flat button; the primary one is filled with the accent colour, the other is outlined.
    /// </summary>
    internal sealed class SetupButton : Button
    {
        public SetupButton(bool primary)
        {
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            BackColor = primary ? SetupTheme.Accent : SetupTheme.Surface;
            ForeColor = primary ? Color.White : SetupTheme.Ink;
            FlatAppearance.BorderColor = primary ? SetupTheme.Accent : SetupTheme.Muted;
        }
    }

    internal sealed class SetupCard : Panel { public SetupCard() { BackColor = SetupTheme.Surface; } }
}
