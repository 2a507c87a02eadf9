/*
 * Styles a TextBlock like a desktop icon label. The icon-title LOGFONT is read once through
 * SystemParametersInfo when the class initialises. Apply starts from WPF's SystemFonts values and
 * overrides them with that native font when it has a face name. It then picks colour and shadow
 * from the Explorer ListviewShadow value and the desktop colour, and fixes wrapping and spacing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace FileNyamNyam;

/// <summary>
/// Applies the computer's desktop icon-label style and legibility settings to a desktop caption.
/// </summary>
internal static class DesktopCaption
{
    /// <summary>
    /// Sequential Unicode layout, with FaceName as a 32-character inline buffer, mirrors the Win32
    /// LOGFONTW struct so the call can fill it directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct LogFont
    {
        public int Height;
        public int Width;
        public int Escapement;
        public int Orientation;
        public int Weight;
        public byte Italic;
        public byte Underline;
        public byte StrikeOut;
        public byte CharSet;
        public byte OutPrecision;
        public byte ClipPrecision;
        public byte Quality;
        public byte PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(
        uint action, uint parameter, ref LogFont font, uint flags);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    private static extern bool SystemParametersInfo(
        uint action, uint parameter, out int value, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
    private static extern uint GetDpiForSystem();

    /// <summary>
    /// Returns null when the call fails; the struct size is passed as the parameter argument.
    /// </summary>
    private static LogFont? ReadFont()
    {
        var font = default(LogFont);
        return SystemParametersInfo(0x001F /* SPI_GETICONTITLELOGFONT */,
            (uint)Marshal.SizeOf<LogFont>(), ref font, 0)
            ? font : null;
    }

    /// <summary>
    /// Read once per process, so later changes to the system setting are not seen by this field.
    /// </summary>
    private static readonly LogFont? iconFont = ReadFont();

    /// <summary>Uses Explorer's current icon label font, antialiasing, white/black color, and shadow.</summary>
    public static void Apply(TextBlock label)
    {
        label.FontFamily = SystemFonts.IconFontFamily;
        label.FontSize = SystemFonts.IconFontSize;
        label.FontWeight = SystemFonts.IconFontWeight;
        label.FontStyle = SystemFonts.IconFontStyle;
        if (iconFont is { } native && !string.IsNullOrWhiteSpace(native.FaceName)) {
            label.FontFamily = new FontFamily(native.FaceName);
            // LOGFONT height is in device pixels and may be negative. It is converted to 96-DPI
            // units with a DPI floor of 96 and a result of at least 8. Example: -15 at 144 DPI
            // gives 15*96/144 = 10.
            label.FontSize = Math.Max(8, Math.Abs(native.Height) * 96d / Math.Max(96, GetDpiForSystem()));
            // Clamped into the 1–999 range that FontWeight.FromOpenTypeWeight accepts.
            label.FontWeight = FontWeight.FromOpenTypeWeight(Math.Clamp(native.Weight, 1, 999));
            label.FontStyle = native.Italic != 0 ? FontStyles.Italic : FontStyles.Normal;
        }
        using var advanced = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
        // Counts as on when the key or value is missing or isn't an int; only a stored 0 turns it
        // off.
        bool antialiased = advanced?.GetValue("ListviewShadow") is not int value || value != 0;
        var bg = SystemColors.DesktopColor;
        // White whenever shadows are on. Otherwise the choice follows weighted luminance, so a
        // desktop colour of (200,200,200) scores 200 and gets black.
        label.Foreground = antialiased || bg.R * .299 + bg.G * .587 + bg.B * .114 < 128
            ? Brushes.White : Brushes.Black;
        // A one-pixel shadow offset down and to the right, with minimal blur.
        label.Effect = antialiased ? new DropShadowEffect {
            Color = Colors.Black,
            BlurRadius = 1,
            ShadowDepth = 1,
            Direction = 315,
            Opacity = 1,
            RenderingBias = RenderingBias.Performance,
        } : null;
        label.Opacity = 1;
        label.TextAlignment = TextAlignment.Center;
        label.TextWrapping = TextWrapping.Wrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Top;
        label.Margin = new(0, 72, 0, 0);
        label.Padding = new(0);
        // Height is capped at 2.5 lines, with a line height of size plus 1. At size 12 that is 30
        // against 13 per line, so two lines fit and the rest is ellipsised.
        label.MaxHeight = label.FontSize * 2.5;
        label.LineHeight = label.FontSize + 1;
        label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        label.SnapsToDevicePixels = true;
        // Display mode snaps glyphs to pixels, which is closer to native label text.
        TextOptions.SetTextFormattingMode(label, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(label, TextRenderingMode.Auto);
    }
}
