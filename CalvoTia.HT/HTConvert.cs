/*
 * Shared flag enums and data classes of the HTML conversion. They cover which style properties
 * were given, font-style bits, alignment flags and list types, plus the per-conversion font list
 * and the style result that ApplyStyle reads. CharRtf relies on the bit positions of HTSFNT, and
 * the HTListType values index ParaRtf's list table.
 */
using System;
using System.Drawing;

namespace CalvoTia.HT
{
    // Bits of ClsHtsStyle.PropUsed: one bit a property that a style gave.
    [Flags]
    internal enum ePropUsed : uint
    {
        /// <summary>
        /// ApplyStyle reads a field of ClsHtsStyle only when its bit here is set.
        /// </summary>
        Bold = 1 << 0, Italic = 1 << 1, Underline = 1 << 2, Strikeout = 1 << 3, Hidden = 1 << 4,
        SmallCaps = 1 << 5, FontCaps = 1 << 6, Super = 1 << 7, Sub = 1 << 8, FontSize = 1 << 9,
        FontTypeFace = 1 << 10, LetterSpacing = 1 << 11, Color = 1 << 12, BackColor = 1 << 13,
        SpaceBefore = 1 << 14, SpaceAfter = 1 << 15, LeftIndent = 1 << 16, RightIndent = 1 << 17,
        TextIndent = 1 << 18, TextAlign = 1 << 19, VertAlign = 1 << 20, TableWidth = 1 << 21,
        TableHeight = 1 << 22, BorderWidth = 1 << 23, BorderColor = 1 << 24,
        PageBreakBefore = 1 << 25, PageBreakAfter = 1 << 26
    }

    // Bits of ClsHtsStyle.Prop2Used.
    [Flags]
    internal enum ePropUsed2 : uint
    {
        MarginLeft = 1 << 0, MinHeight = 1 << 1, TextIndent = 1 << 2, PaddingLeft = 1 << 3,
        PaddingRight = 1 << 4, PaddingTop = 1 << 5, PaddingBot = 1 << 6, BorderWidthSave = 1 << 7,
        /// <summary>
        /// Per-side border bits. ApplyStyle applies them after the all-sides BorderWidth and
        /// BorderColor bits.
        /// </summary>
        BrdrTopWidth = 1 << 8, BrdrBotWidth = 1 << 9, BrdrLeftWidth = 1 << 10, BrdrRightWidth = 1 << 11,
        BrdrTopColor = 1 << 12, BrdrBotColor = 1 << 13, BrdrLeftColor = 1 << 14, BrdrRightColor = 1 << 15,
        ListStyleType = 1 << 16
    }

    [Flags]
    internal enum HTSFNT : uint
    {
        HTSFNT_BOLD = 1 << 0, HTSFNT_ITALIC = 1 << 1, HTSFNT_UNDERLINE = 1 << 2, HTSFNT_STRIKEOUT = 1 << 3,
        HTSFNT_HIDDEN = 1 << 4, HTSFNT_SMCAPS = 1 << 5, HTSFNT_CAPITAL = 1 << 6, HTSFNT_SUPER = 1 << 7,
        HTSFNT_SUB = 1 << 8
    }

    internal enum WhichDir : uint { GoLeft_To_Right = 0, GoRight_To_Left = 1 }

    internal enum HTSPAN
    {
        SUPERSUB_VS_ALIGNTH = 0, SUPERSUB_VS_ALIGNBL, SUPERSUB_VS_ALIGNTOP, SUPERSUB_VS_ALIGNBOT, SUPERSUB_VS_ALIGNMID
    }

    [Flags]
    internal enum PARAFLAGS : uint
    {
        /// <summary>
        /// ParaRtf matches one flag at a time, so any combination of these writes left alignment.
        /// </summary>
        HTS_PF_ALGN_LEFT = 1 << 0, HTS_PF_ALGN_RIGHT = 1 << 1, HTS_PF_ALGN_HCENTER = 1 << 2, HTS_PF_ALGN_JUSTIFIED = 1 << 3
    }

    // 0 is the default (bullet) and 255 "none".
    internal enum HTListType
    {
        /// <summary>
        /// These values index ParaRtf's list table, whose last entry is index 6.
        /// </summary>
        HTS_NUMST_NUM = 1, HTS_NUMST_NUM0, HTS_NUMST_ALPHA, HTS_NUMST_BIGALPHA, HTS_NUMST_ROMAN, HTS_NUMST_BIGROMAN
    }

    // A font of the conversion: HtsFont[0] is the default font.
    internal class ClsHtsFont
    {
        internal string TypeFace;
        /// <summary>
        /// In points; the reader multiplies by 20 for twips.
        /// </summary>
        internal int PointSize;
        internal ClsHtsFont(string face, int size) { TypeFace = face; PointSize = size; }
    }

    // What the parts of one conversion share.
    internal class ClsHtsEnv
    {
        internal string TempString;
        /// <summary>
        /// Starts with one default font, which sets the document's base size; FontIndex appends
        /// more faces.
        /// </summary>
        internal System.Collections.Generic.List<ClsHtsFont> HtsFont = new System.Collections.Generic.List<ClsHtsFont> { new ClsHtsFont("Times New Roman", 12) };
        /// <summary>
        /// CSS text that ElementStyle matches against each element; null is treated as empty.
        /// </summary>
        internal string pStyleBuf;
    }
}

namespace CalvoTia.HT.HTCEblocks
{
    /// <summary>
    /// Holds the HTML font-size table: size 3 is (13 - 1) * 20 = 240 twips, size 1 is 160 and size
    /// 7 is 720. Index 0 is unused.
    /// </summary>
    internal class HTConvert
    {
        /// <summary>
        /// ExtractColor2 returns this for anything it cannot parse.
        /// </summary>
        internal static readonly Color CLR_BLACK = Color.FromArgb(0, 0, 0);

        // Twips size of the HTML font sizes 1 to 7 is (FontSize[n] - 1) * 20.
        internal static readonly int[] FontSize = { 0, 9, 11, 13, 15, 19, 25, 37 };

        internal static uint ResetUintFlag(ref uint flags, uint flag)
        {
            // Clears the bits and returns the new value: flags 0b1011 with flag 0b0010 leave
            // 0b1001.
            return flags &= ~flag;
        }

        internal class ClsHtml
        {
            internal int WinWidth;        // window width in screen pixels
        }

        internal class ClsHtsStyle
        {
            /// <summary>
            /// PropUsed and Prop2Used mark which fields below were set. The other fields mean
            /// something only when their bit is set.
            /// </summary>
            internal uint PropUsed, Prop2Used, EmUsed, Em2Used;
            internal uint FontStyles;
            /// <summary>
            /// A negative value is a percentage of the inherited size, as ApplyStyle interprets it.
            /// </summary>
            internal int TwipsSize;
            internal string TypeFace;
            internal int expand;
            internal uint flow;
            internal Color color, BkColor;
            internal int valign;
            internal uint ParaFlags;
            internal int SpaceBefore, SpaceAfter, LeftIndent, RightIndent, MarginLeft, InitIndent, TextIndent, MinHeight;
            internal int width, height;
            internal int PaddingLeft, PaddingRight, PaddingTop, PaddingBot;
            internal int BorderWidth, BrdrTopWidth, BrdrBotWidth, BrdrLeftWidth, BrdrRightWidth;
            internal Color BorderColor, BrdrTopColor, BrdrBotColor, BrdrLeftColor, BrdrRightColor;
            internal int BltChar, ListType;
        }
    }
}
