/*
 * Maps a fixed table of design colours, each tagged with a role, onto light or dark variants and
 * publishes them as application resources. ApplyTheme walks the Tokens table, parses each AARRGGBB
 * hex string, passes the colour to ConvertColor, and stores both the colour and a SolidColorBrush
 * under keys built from role and hex. ConvertColor converts to HSL with ToHsl and chooses a result
 * per role, mostly fixed colours or a hue-banded accent from AccentColor. FromHsl is the reverse
 * conversion. The source alpha is carried into every result, so translucent surfaces stay
 * translucent in either mode.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using System.Windows;

namespace Launcher.Services;

public static class ThemeManager
{
    /// <summary>
    /// Pairs a role name with an eight-digit AARRGGBB hex string. Together they form the resource
    /// key, so the same hex may appear under several roles (FF000000 sits under AccentText,
    /// Foreground and Shadow) without the keys colliding.
    /// </summary>
    private sealed class Token
    {
        public string Role { get; private set; }
        public string Hex { get; private set; }

        public Token(string role, string hex)
        {
            Role = role;
            Hex = hex;
        }
    }

    /// <summary>
    /// Each entry yields one colour key and one brush key. Every role used here is one that
    /// ConvertColor checks by name; an entry with any other role would fall through to its generic
    /// saturation test at the end.
    /// </summary>
    private static readonly Token[] Tokens = new Token[]
    {
        new Token("Accent", "FFF35BAC"),
        new Token("AccentGradient", "FFA855F7"),
        new Token("AccentGradient", "FFF044A0"),
        new Token("AccentText", "FF000000"),
        new Token("AccentText", "FF130025"),
        new Token("AccentText", "FF542078"),
        new Token("AccentText", "FF5A00A9"),
        new Token("AccentText", "FF8800FF"),
        new Token("AccentText", "FFB700FF"),
        new Token("AccentText", "FFD12B83"),
        new Token("AccentText", "FFDA00FF"),
        new Token("AccentText", "FFEE00FF"),
        new Token("Border", "72453A62"),
        new Token("Border", "75443C60"),
        new Token("Border", "D65B47A0"),
        new Token("Border", "FFD695BD"),
        new Token("Border", "FFD9B5CD"),
        new Token("Border", "FFE4CADC"),
        new Token("Border", "FFE5CADA"),
        new Token("Border", "FFE6C6D9"),
        new Token("Border", "FFE6CDDC"),
        new Token("Border", "FFE8C5D9"),
        new Token("Border", "FFE8D2E2"),
        new Token("Border", "FFE8D5E2"),
        new Token("Border", "FFEAD9E4"),
        new Token("Fill", "FF2C9868"),
        new Token("Fill", "FF72D99A"),
        new Token("Fill", "FFC84960"),
        new Token("Fill", "FFEA3D92"),
        new Token("Fill", "FFF06E78"),
        new Token("Foreground", "FF000000"),
        new Token("Foreground", "FF16002D"),
        new Token("Foreground", "FF2C805C"),
        new Token("Foreground", "FF302333"),
        new Token("Foreground", "FF37FF00"),
        new Token("Foreground", "FF3A2B3D"),
        new Token("Foreground", "FF480028"),
        new Token("Foreground", "FF4A0029"),
        new Token("Foreground", "FF5A3655"),
        new Token("Foreground", "FF625668"),
        new Token("Foreground", "FF695B6C"),
        new Token("Foreground", "FF74345C"),
        new Token("Foreground", "FF786C7B"),
        new Token("Foreground", "FF898398"),
        new Token("Foreground", "FF8A326C"),
        new Token("Foreground", "FF8B2B69"),
        new Token("Foreground", "FF928C9E"),
        new Token("Foreground", "FF9B3D76"),
        new Token("Foreground", "FF9B718B"),
        new Token("Foreground", "FFAAA6B6"),
        new Token("Foreground", "FFB62B78"),
        new Token("Foreground", "FFD500FF"),
        new Token("Foreground", "FFD9D3E2"),
        new Token("Foreground", "FFECE6F2"),
        new Token("Foreground", "FFEDE8F4"),
        new Token("Foreground", "FFF2EDF7"),
        new Token("Foreground", "FFF35BAC"),
        new Token("Foreground", "FFF3EFF8"),
        new Token("Foreground", "FFF6F2FC"),
        new Token("Foreground", "FFF783B7"),
        new Token("Foreground", "FFFF0000"),
        new Token("Foreground", "FFFF7500"),
        new Token("Foreground", "FFFFFFFF"),
        new Token("Shadow", "FF000000"),
        new Token("Surface", "00000000"),
        new Token("Surface", "00A34FEA"),
        new Token("Surface", "14A34FEA"),
        new Token("Surface", "35DA75AD"),
        new Token("Surface", "5A3E3641"),
        new Token("Surface", "70FFFFFF"),
        new Token("Surface", "B8FFF7FB"),
        new Token("Surface", "B90E0B10"),
        new Token("Surface", "C1161420"),
        new Token("Surface", "D515141F"),
        new Token("Surface", "D6221A35"),
        new Token("Surface", "D811111B"),
        new Token("Surface", "DDF2DDE9"),
        new Token("Surface", "E02F1D46"),
        new Token("Surface", "E8F7EAF3"),
        new Token("Surface", "E8FFFCFE"),
        new Token("Surface", "F9FFFCFE"),
        new Token("Surface", "FFF2DDEB"),
        new Token("Surface", "FFF35BAC"),
        new Token("Surface", "FFF4E3EF"),
        new Token("Surface", "FFF5E3EF"),
        new Token("Surface", "FFF5E5EF"),
        new Token("Surface", "FFF8B7FF"),
        new Token("Surface", "FFF8E8F2"),
        new Token("Surface", "FFF8EAF4"),
        new Token("Surface", "FFF9E9F5"),
        new Token("Surface", "FFF9EDF4"),
        new Token("Surface", "FFFBACFF"),
        new Token("Surface", "FFFEFCFE"),
        new Token("Surface", "FFFFF0F7"),
        new Token("Surface", "FFFFF8FB"),
        new Token("Surface", "FFFFF8FC"),
        new Token("Surface", "FFFFF9FC"),
        new Token("Surface", "FFFFFAFC"),
        new Token("Surface", "FFFFFCFD"),
        new Token("Surface", "FFFFFCFE"),
        new Token("Surface", "FFFFFFFF")
    };

    /// <summary>
    /// Can be called again to switch modes: each call overwrites the same keys, and elements bound
    /// with SetResourceReference (as ThemedDialog and UpdateProgressWindow are) pick up the
    /// replacement brushes without being rebuilt. The key keeps the source hex, not the converted
    /// colour, so key names never change with the mode.
    /// </summary>
    public static void ApplyTheme(ResourceDictionary resources, bool isDark)
    {
        foreach (var token in Tokens)
        {
            // Slices the hex at fixed offsets 0, 2, 4 and 6 into alpha, red, green and blue, so
            // the string must be exactly eight hex digits: a shorter one makes Substring throw and
            // a non-hex pair makes byte.Parse throw. InvariantCulture keeps parsing independent of
            // the user's locale.
            byte alpha = byte.Parse(token.Hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte red = byte.Parse(token.Hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte green = byte.Parse(token.Hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte blue = byte.Parse(token.Hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            Color source = Color.FromArgb(alpha, red, green, blue);

            Color converted = ConvertColor(source, token.Role, isDark);
            // A new brush is created on every call, so a reapplied theme replaces earlier brushes
            // instead of changing them.
            resources["ThemeColor_" + token.Role + "_" + token.Hex] = converted;
            resources["ThemeBrush_" + token.Role + "_" + token.Hex] = new SolidColorBrush(converted);
        }
    }

    /// <summary>
    /// Dispatches on the exact, case-sensitive role string. Hue arrives in degrees in [0, 360),
    /// saturation and lightness in [0, 1], as ToHsl produces them.
    /// </summary>
    private static Color ConvertColor(Color source, string role, bool dark)
    {
        double hue;
        double saturation;
        double lightness;
        ToHsl(source, out hue, out saturation, out lightness);
        byte alpha = source.A;

        // Shadows keep their source colour in both modes.
        if (role == "Shadow")
        {
            return source;
        }

        if (role == "Border")
        {
            // Borders ignore the source hue: every border collapses to one colour per mode and
            // keeps only its alpha.
            return dark ? Color.FromArgb(alpha, 75, 58, 82) : Color.FromArgb(alpha, 232, 213, 226);
        }

        if (role == "Foreground")
        {
            // Near-grey text (saturation below 0.17) is remapped by lightness: both very dark
            // (below 0.30) and very light (above 0.76) sources become the strong text colour,
            // mid-range ones the muted colour. Example: 128,128,128 has saturation 0 and lightness
            // about 0.50, so in light mode it becomes 120,108,123.
            if (saturation < 0.17)
            {
                if (dark)
                {
                    return (lightness < 0.30 || lightness > 0.76)
                        ? Color.FromArgb(alpha, 248, 245, 252)
                        : Color.FromArgb(alpha, 174, 166, 184);
                }
                return (lightness < 0.30 || lightness > 0.76)
                    ? Color.FromArgb(alpha, 48, 35, 51)
                    : Color.FromArgb(alpha, 120, 108, 123);
            }
            // Coloured text keeps only its hue band; AccentColor's text variant supplies the
            // actual colour.
            return AccentColor(hue, dark, alpha, true);
        }

        if (role == "AccentText")
        {
            // Only dark mode special-cases greys. In light mode a grey gets hue 0 from ToHsl,
            // lands in AccentColor's below-15 band and becomes 200,73,96.
            if (dark && saturation < 0.15)
            {
                return Color.FromArgb(alpha, 248, 245, 252);
            }
            return AccentColor(hue, dark, alpha, true);
        }

        if (role == "AccentGradient")
        {
            // Violet and pink-magenta gradient stops get their own fixed pairs; the dark violet
            // here differs from AccentColor's violet, so gradients do not reuse the plain accent.
            if (hue >= 235.0 && hue < 285.0)
            {
                return dark ? Color.FromArgb(alpha, 168, 85, 247) : Color.FromArgb(alpha, 84, 32, 120);
            }
            if (hue >= 285.0)
            {
                return dark ? Color.FromArgb(alpha, 240, 68, 160) : Color.FromArgb(alpha, 209, 43, 131);
            }
            return AccentColor(hue, dark, alpha, false);
        }

        if (role == "Accent")
        {
            return AccentColor(hue, dark, alpha, false);
        }

        if (role == "Fill")
        {
            // Grey fills get a fixed pair, so they gain colour in light mode instead of staying
            // neutral.
            if (saturation < 0.17)
            {
                return dark ? Color.FromArgb(alpha, 242, 230, 247) : Color.FromArgb(alpha, 182, 43, 120);
            }
            return AccentColor(hue, dark, alpha, false);
        }

        if (role == "Surface")
        {
            if (dark)
            {
                // Fully transparent surfaces are returned unchanged so they stay invisible.
                if (alpha == 0) return source;
                // Chroma here comes from the raw byte channels, (max - min) / 255, not from HSL
                // saturation, which can be high even for very dark or very light colours. Example:
                // 255,255,255 has chroma 0 and lightness 1.0, so it passes every test below and
                // becomes 29,26,38.
                int channelMax = Math.Max(source.R, Math.Max(source.G, source.B));
                int channelMin = Math.Min(source.R, Math.Min(source.G, source.B));
                double chroma = (channelMax - channelMin) / 255.0;

                // Colored cards / rose panels -> accent-tinted surface.
                if (chroma >= 0.40 && lightness >= 0.35 && lightness < 0.85)
                {
                    return Color.FromArgb(alpha, 168, 60, 129);
                }

                // Remaining surfaces are bucketed by decreasing chroma, so more colourful sources
                // map to more tinted dark panels.
                if (chroma >= 0.17) return Color.FromArgb(alpha, 43, 31, 58);
                if (chroma >= 0.07) return Color.FromArgb(alpha, 36, 30, 48);
                return (lightness < 0.20)
                    ? Color.FromArgb(alpha, 23, 20, 30)
                    : Color.FromArgb(alpha, 29, 26, 38);
            }

            // In light mode, saturated light surfaces keep their original colour, saturated darker
            // ones become a pale tint, and every low-saturation surface becomes one near-white.
            if (saturation > 0.22)
            {
                return (lightness > 0.55)
                    ? source
                    : Color.FromArgb(alpha, 248, 235, 245);
            }

            return Color.FromArgb(alpha, 255, 251, 253);
        }

        // Roles not matched above: saturated colours get an accent, the rest a plain background
        // colour per mode.
        if (saturation > 0.22)
        {
            return AccentColor(hue, dark, alpha, false);
        }
        return dark ? Color.FromArgb(alpha, 18, 15, 24) : Color.FromArgb(alpha, 255, 251, 253);
    }

    /// <summary>
    /// Maps a hue to one of a few fixed accents per mode. Bands: 285 and up together with below 15
    /// is pink and red, 90 to 165 inclusive is green, 235 up to 285 is violet, and every other hue
    /// (15 to under 90, above 165 to under 235) falls to the default pink. The text flag only
    /// changes the pink and red band; other bands give the same result either way.
    /// </summary>
    private static Color AccentColor(double hue, bool dark, byte alpha, bool text)
    {
        if (hue >= 285.0 || hue < 15.0)
        {
            if (text)
            {
                if (hue >= 285.0)
                {
                    return dark ? Color.FromArgb(alpha, 247, 131, 183) : Color.FromArgb(alpha, 182, 43, 120);
                }
                return dark ? Color.FromArgb(alpha, 255, 125, 137) : Color.FromArgb(alpha, 200, 73, 96);
            }
            if (hue >= 285.0)
            {
                return dark ? Color.FromArgb(alpha, 240, 68, 160) : Color.FromArgb(alpha, 209, 43, 131);
            }
            return dark ? Color.FromArgb(alpha, 240, 110, 120) : Color.FromArgb(alpha, 200, 73, 96);
        }
        if (hue >= 90.0 && hue <= 165.0)
        {
            return dark ? Color.FromArgb(alpha, 114, 217, 154) : Color.FromArgb(alpha, 44, 152, 104);
        }
        if (hue >= 235.0 && hue < 285.0)
        {
            return dark ? Color.FromArgb(alpha, 192, 132, 252) : Color.FromArgb(alpha, 84, 32, 120);
        }
        return dark ? Color.FromArgb(alpha, 240, 110, 160) : Color.FromArgb(alpha, 157, 52, 118);
    }

    /// <summary>
    /// Builds a colour from the given hue and lightness with saturation clamped to [0.15, 0.75], so
    /// the result is never fully grey nor fully saturated.
    /// </summary>
    private static Color Tint(double hue, double lightness, byte alpha, double saturation)
    {
        if (saturation < 0.15) saturation = 0.15;
        if (saturation > 0.75) saturation = 0.75;
        return FromHsl(hue, saturation, lightness, alpha);
    }

    /// <summary>
    /// RGB-to-HSL conversion. Example: 255,0,128 gives max 1, min 0, lightness 0.5 and saturation
    /// 1; red is the max and green is below blue, so hue = (0 - 0.502) / 1 + 6 = 5.498, times 60 is
    /// about 329.9 degrees.
    /// </summary>
    private static void ToHsl(Color color, out double hue, out double saturation, out double lightness)
    {
        double red = color.R / 255.0;
        double green = color.G / 255.0;
        double blue = color.B / 255.0;
        double max = Math.Max(red, Math.Max(green, blue));
        double min = Math.Min(red, Math.Min(green, blue));
        hue = 0;
        saturation = 0;
        lightness = (max + min) / 2.0;
        // Greys (all channels equal) stop here with hue and saturation 0, which also avoids
        // dividing by a zero difference below.
        if (max == min)
        {
            return;
        }
        double difference = max - min;
        // The divisor depends on which half of the lightness range the colour is in, which keeps
        // saturation within [0, 1].
        saturation = lightness > 0.5 ? difference / (2.0 - max - min) : difference / (max + min);
        if (max == red)
        {
            // Adding 6 when green is below blue keeps the red-sector hue non-negative, so the
            // final hue lies in [0, 360).
            hue = (green - blue) / difference + (green < blue ? 6 : 0);
        }
        else if (max == green)
        {
            hue = (blue - red) / difference + 2.0;
        }
        else
        {
            hue = (red - green) / difference + 4.0;
        }
        hue = hue * 60.0;
    }

    /// <summary>
    /// Inverse of ToHsl: places chroma and the second component by the hue's 60-degree sector, then
    /// adds match to lift all channels to the requested lightness. A hue of 360 or more falls into
    /// the last sector.
    /// </summary>
    private static Color FromHsl(double hue, double saturation, double lightness, byte alpha)
    {
        double chroma = (1.0 - Math.Abs(2.0 * lightness - 1.0)) * saturation;
        double h = hue / 60.0;
        double x = chroma * (1.0 - Math.Abs(h % 2.0 - 1.0));
        double red;
        double green;
        double blue;
        if (hue < 60.0)
        {
            red = chroma;
            green = x;
            blue = 0;
        }
        else if (hue < 120.0)
        {
            red = x;
            green = chroma;
            blue = 0;
        }
        else if (hue < 180.0)
        {
            red = 0;
            green = chroma;
            blue = x;
        }
        else if (hue < 240.0)
        {
            red = 0;
            green = x;
            blue = chroma;
        }
        else if (hue < 300.0)
        {
            red = x;
            green = 0;
            blue = chroma;
        }
        else
        {
            red = chroma;
            green = 0;
            blue = x;
        }
        // For hue in [0, 360) and saturation and lightness in [0, 1], each channel plus match
        // stays within [0, 1], so the rounded byte stays within 0..255.
        double match = lightness - chroma / 2.0;
        return Color.FromArgb(
            alpha,
            (byte)Math.Round((red + match) * 255.0),
            (byte)Math.Round((green + match) * 255.0),
            (byte)Math.Round((blue + match) * 255.0));
    }
}
