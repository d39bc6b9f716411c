/*
 * Shared helpers for the HT parsers: case-insensitive name comparison, lookup of one declaration
 * in a style string, lenient number parsing, conversion of CSS lengths and screen pixels to twips,
 * and colour parsing. Screen resolution is read once and cached in static fields shared by all
 * instances. The pixel conversions and the pixel fallback of SizeToTwips2 depend on that cache.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace CalvoTia.HT
{
    using hc = HTCEblocks.HTConvert;

    // The helpers that the HT parsers share.
    internal class COp
    {
        /// <summary>
        /// The environment of one conversion: the font list, which grows while reading, and the
        /// collected CSS text.
        /// </summary>
        internal ClsHtsEnv e = new ClsHtsEnv();

        static float ScrResX, ScrResY;

        /// <summary>
        /// Turns a masked flag word into a bool; any nonzero bit counts.
        /// </summary>
        internal bool True(uint val) { return val != 0; }

        internal bool OurCmp(string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        internal int strcmpi(string s1, string s2)
        {
            return string.Compare(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        // Finds the declaration "name: value" in a style string; the last one wins.
        internal bool ExtractSpanStyleAttrib(string style, string name, out string value)
        {
            value = null;
            // Only the first ':' separates name and value, so values may contain colons. Looking
            // up color in "color:red; COLOR: blue" gives blue.
            foreach (string decl in style.Split(';'))
            {
                int i = decl.IndexOf(':');
                if (i > 0 && OurCmp(decl.Substring(0, i).Trim(), name))
                    value = decl.Substring(i + 1).Trim();
            }
            return value != null;
        }

        // The leading number of the text, 0 when there is none.
        internal double ToDouble(string str)
        {
            // Only an optional sign followed by digits and dots is parsed, with the invariant
            // culture: "12.5px" gives 12.5, "-3em" gives -3 and "px" gives 0.
            int i = 0;
            double val;
            str = str.Trim();
            if (i < str.Length && (str[i] == '-' || str[i] == '+')) i++;
            while (i < str.Length && (char.IsDigit(str[i]) || str[i] == '.')) i++;
            return double.TryParse(str.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out val) ? val : 0;
        }

        internal int ToInt(string str)
        {
            // Truncates toward zero: "2.9" gives 2 and "-2.9" gives -2.
            return (int)ToDouble(str);
        }

        static void GetScrRes()
        {
            // The resolution is cached after the first call. If no screen Graphics can be created,
            // 96 DPI is assumed.
            if (ScrResX > 0) return;
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { ScrResX = g.DpiX; ScrResY = g.DpiY; }
            }
            catch (Exception) { ScrResX = ScrResY = 96; }
        }

        /// <summary>
        /// Converts with 1440 twips per inch divided by dots per inch: 10 pixels at 96 DPI is 150
        /// twips.
        /// </summary>
        internal int ScrToTwipsX(int x) { GetScrRes(); return (int)(x * 1440 / ScrResX); }
        internal int ScrToTwipsY(int y) { GetScrRes(); return (int)(y * 1440 / ScrResY); }

        // A CSS length to twips. A percentage sets IsPercent and comes back negated.
        internal int SizeToTwips(string str, bool horz, bool AllowPercent, ref bool IsPercent)
        {
            bool IsEm;
            return SizeToTwips2(str, horz, AllowPercent, ref IsPercent, true, out IsEm);
        }

        internal int SizeToTwips2(string str, bool horz, bool AllowPercent, ref bool IsPercent, bool AllowEm, out bool IsEm)
        {
            double val = ToDouble(str);
            string unit = str.Trim().ToLowerInvariant();
            // The unit is the last two characters, so "12pt" gives pt. A bare number or px falls
            // through to pixels.
            unit = unit.Length >= 2 ? unit.Substring(unit.Length - 2) : unit;

            IsPercent = IsEm = false;
            // Percent is checked on the full text before any unit. Without AllowPercent, "50%" is
            // treated as 50 pixels.
            if (AllowPercent && str.Trim().EndsWith("%"))
            {
                IsPercent = true;
                return -(int)val;
            }
            if (unit == "pt") return (int)(val * 20);
            if (unit == "in") return (int)(val * 1440);
            // 2.54 cm make 1440 twips, and 10 mm gives Math.Round(566.9) = 567.
            if (unit == "cm") return (int)Math.Round(val * 1440 / 2.54);
            if (unit == "mm") return (int)Math.Round(val * 144 / 2.54);
            if (unit == "pc") return (int)(val * 240);
            if (AllowEm && unit == "em")
            {
                IsEm = true;
                // An em always counts as 240 twips, and IsEm reports that the unit was em.
                return (int)(val * 240);
            }
            // The value is truncated to whole pixels first: "16.7px" at 96 DPI gives 16 * 15 = 240
            // twips.
            return horz ? ScrToTwipsX((int)val) : ScrToTwipsY((int)val);
        }

        internal Color ExtractColor(string str)
        {
            bool IsColor;
            return ExtractColor2(str, out IsColor);
        }

        // #rgb, #rrggbb, rgb(r, g, b) or a colour name; IsColor says whether it was one.
        internal Color ExtractColor2(string str, out bool IsColor)
        {
            int r, g, b, v;
            str = str.Trim();
            IsColor = false;
            if (str.StartsWith("#"))
            {
                str = str.Substring(1);
                // Three hex digits are doubled: #abc becomes aabbcc.
                if (str.Length == 3) str = "" + str[0] + str[0] + str[1] + str[1] + str[2] + str[2];
                // Malformed input returns black with IsColor false, so a caller can tell it from a
                // real black.
                if (str.Length != 6 || !int.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                    return hc.CLR_BLACK;
                IsColor = true;
                return Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
            }
            if (str.ToLowerInvariant().StartsWith("rgb("))
            {
                string[] arr = str.Substring(4).TrimEnd(')').Split(',');
                if (arr.Length != 3) return hc.CLR_BLACK;
                r = ToInt(arr[0]); g = ToInt(arr[1]); b = ToInt(arr[2]);
                IsColor = true;
                // Components are clamped: rgb(300, -5, 10) gives 255, 0, 10.
                return Color.FromArgb(Math.Min(255, Math.Max(0, r)), Math.Min(255, Math.Max(0, g)), Math.Min(255, Math.Max(0, b)));
            }
            Color cr = Color.FromName(str);
            // Only known colour names that are not system colours are accepted. The result is
            // rebuilt from its RGB, so it carries no name.
            if (!cr.IsKnownColor || cr.IsSystemColor) return hc.CLR_BLACK;
            IsColor = true;
            return Color.FromArgb(cr.R, cr.G, cr.B);
        }

        internal bool IsSameColor(Color c1, Color c2)
        {
            // Alpha is ignored.
            return c1.R == c2.R && c1.G == c2.G && c1.B == c2.B;
        }
    }
}
