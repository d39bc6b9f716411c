/*
 * Converts an HTML string into a complete RTF document in one forward pass. Text runs and tags are
 * read straight from the string, and a stack of Frame objects, one per open element, carries the
 * character and paragraph formatting in force. Tag-implied formatting is set first, and then the
 * CSS gathered by ElementStyle is layered on through ApplyStyle. Text, line breaks and pictures
 * are appended to body; OpenPara opens paragraphs lazily, and EndPara closes them when a block
 * starts or ends. Fonts and colours are collected while the body is written, so the font and
 * colour tables are emitted only after the whole input is consumed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace CalvoTia.HT
{
    using hc = HTCEblocks.HTConvert;

    // The HTML reader: HTML text to RTF, every style through GetStyleProps.
    internal partial class CIn
    {
        /// <summary>
        /// Character formatting of one element. Size is in twips (240 is 12 points), Font indexes
        /// e.HtsFont, and Expand goes out as \expndtw in twips. An empty Color or Bk writes no
        /// colour word.
        /// </summary>
        class CharFmt
        {
            internal uint Styles;       // HTSFNT bits
            internal int Size = 240, Font, Expand;
            internal Color Color = Color.Empty, Bk = Color.Empty;
            /// <summary>
            /// Every field is a value type, so the member-wise clone is fully independent, and a
            /// child can change it without touching its parent's format.
            /// </summary>
            internal CharFmt Copy() { return (CharFmt)MemberwiseClone(); }
        }

        /// <summary>
        /// Paragraph formatting of a block element. Indents and spacing are in twips and go
        /// straight into \li, \ri, \fi, \sb and \sa.
        /// </summary>
        class ParaFmt
        {
            internal uint Align;
            /// <summary>
            /// ListType 0 means bullets and 255 means no list marker. BltChar picks the bullet
            /// glyph in ParaRtf.
            /// </summary>
            internal int Left, Right, First, Before, After, BltChar = 1, ListType;
            internal bool BreakBefore, BreakAfter;
            /// <summary>
            /// The index order matches the side letters "tblr" that ParaRtf writes.
            /// </summary>
            internal int[] BrdrWidth = new int[4];          // top, bottom, left, right
            internal Color[] BrdrColor = new Color[4];
            /// <summary>
            /// A new block keeps only alignment, side indents and list settings from its parent.
            /// First-line indent, spacing, page breaks and borders start from zero in each block.
            /// </summary>
            internal ParaFmt Inherit()
            {
                return new ParaFmt { Align = Align, Left = Left, Right = Right, BltChar = BltChar, ListType = ListType };
            }
        }

        /// <summary>
        /// One open element on the stack. Para is null for inline elements, so every search for
        /// paragraph formatting walks down to the nearest block frame.
        /// </summary>
        class Frame
        {
            internal string Tag;
            internal CharFmt Char;
            internal ParaFmt Para;
        }

        /// <summary>
        /// Opening or closing any of these tags ends the current paragraph, and opening one gives
        /// the frame its own ParaFmt.
        /// </summary>
        static readonly string[] BlockTags = { "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol" };
        /// <summary>
        /// These elements are never pushed on the stack. br and img are handled before this list is
        /// checked, and the rest are dropped.
        /// </summary>
        static readonly string[] VoidTags = { "br", "img", "hr", "meta", "link", "input", "base", "col", "area", "param" };

        /// <summary>
        /// Colours used in the RTF body. Entry k is written as colour table index k + 1, because
        /// slot 0 of the table is left empty.
        /// </summary>
        List<Color> Colors = new List<Color>();
        StringBuilder body = new StringBuilder();
        /// <summary>
        /// ParaOpen is true between a paragraph's \pard and its \par. BreakAfter holds the
        /// page-break-after flag of the frame that opened the current paragraph.
        /// </summary>
        bool ParaOpen, BreakAfter;

        int ColorIndex(Color c)
        {
            // Only RGB is compared, so the same colour with a different alpha or name reuses one
            // entry.
            int i = Colors.FindIndex(x => IsSameColor(x, c));
            if (i < 0) { Colors.Add(c); i = Colors.Count - 1; }
            // The plus one skips the empty first slot of \colortbl, so the first colour added
            // returns 1.
            return i + 1;
        }

        int FontIndex(string face, int size)
        {
            // Faces are matched case-insensitively. A new face is appended with its point size
            // derived from twips (240 becomes 12), and the returned index becomes the RTF \f
            // number.
            int i = e.HtsFont.FindIndex(f => OurCmp(f.TypeFace, face));
            if (i < 0) { e.HtsFont.Add(new ClsHtsFont(face, size / 20)); i = e.HtsFont.Count - 1; }
            return i;
        }

        // The style rules of pStyleBuf for the tag and its classes, then the element's own style.
        string ElementStyle(string tag, Dictionary<string, string> attr)
        {
            string rules = "", classes = "", css = e.pStyleBuf ?? "";
            // Class names come from the whitespace-separated class attribute. An element without
            // one matches only bare tag selectors.
            string[] names = attr.ContainsKey("class") ? attr["class"].Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            int i;
            // Comments are stripped first so that braces or commas inside them cannot split rules.
            // An unclosed comment removes everything to the end.
            while ((i = css.IndexOf("/*")) >= 0)
            {
                int j = css.IndexOf("*/", i + 2);
                css = css.Remove(i, (j < 0 ? css.Length : j + 2) - i);
            }
            // Each piece before a '}' is one rule. A piece without '{', such as the text after the
            // last rule, is skipped.
            foreach (string rule in css.Split('}'))
            {
                if ((i = rule.IndexOf('{')) < 0) continue;
                // A ';' is appended so that declarations of consecutive rules stay separated once
                // concatenated.
                string decls = rule.Substring(i + 1) + ";";
                foreach (string sel in rule.Substring(0, i).Split(','))
                {
                    string s = sel.Trim();
                    // Only selectors of the form tag, tag.class or .class can match. Tags compare
                    // case-insensitively, and class names compare exactly against each name in the
                    // class attribute.
                    int dot = s.IndexOf('.');
                    string stag = dot < 0 ? s : s.Substring(0, dot), scls = dot < 0 ? null : s.Substring(dot + 1);
                    if (scls == null && OurCmp(stag, tag)) rules += decls;
                    else if (scls != null && (stag.Length == 0 || OurCmp(stag, tag)) && Array.Exists(names, n => n == scls)) classes += decls;
                }
            }
            // Tag rules come first, then class rules, then the inline style attribute. For
            // example, p{color:red} with style="color:blue" gives "color:red;color:blue".
            return rules + classes + (attr.ContainsKey("style") ? attr["style"] : "");
        }

        /// <summary>
        /// Overlays a style string on the given formats. Only properties whose PropUsed or
        /// Prop2Used bit is set by GetStyleProps change; anything the style does not mention keeps
        /// the value inherited from the parent frame.
        /// </summary>
        void ApplyStyle(hc.ClsHtml html, string style, CharFmt cf, ParaFmt pf, ParaFmt parent)
        {
            hc.ClsHtsStyle st;
            // A blank style returns at once and leaves both formats untouched.
            if (style.Trim().Length == 0) return;
            GetStyleProps(html, style, style.Length, out st);
            uint used = st.PropUsed, used2 = st.Prop2Used;

            // bits collects the font-style flags the style spoke about, whether it turned them on
            // or off.
            uint bits = 0;
            if (True(used & (uint)ePropUsed.Bold)) bits |= (uint)HTSFNT.HTSFNT_BOLD;
            if (True(used & (uint)ePropUsed.Italic)) bits |= (uint)HTSFNT.HTSFNT_ITALIC;
            if (True(used & (uint)ePropUsed.Underline)) bits |= (uint)HTSFNT.HTSFNT_UNDERLINE;
            if (True(used & (uint)ePropUsed.Strikeout)) bits |= (uint)HTSFNT.HTSFNT_STRIKEOUT;
            if (True(used & (uint)ePropUsed.Hidden)) bits |= (uint)HTSFNT.HTSFNT_HIDDEN;
            if (True(used & (uint)ePropUsed.SmallCaps)) bits |= (uint)HTSFNT.HTSFNT_SMCAPS;
            if (True(used & (uint)ePropUsed.FontCaps)) bits |= (uint)HTSFNT.HTSFNT_CAPITAL;
            if (True(used & (uint)ePropUsed.Super)) bits |= (uint)HTSFNT.HTSFNT_SUPER;
            if (True(used & (uint)ePropUsed.Sub)) bits |= (uint)HTSFNT.HTSFNT_SUB;
            // Only those bits are replaced from FontStyles. With Styles bold|italic and a style
            // that marks Bold used but leaves it clear in FontStyles, bold is removed and italic
            // is kept.
            cf.Styles = (cf.Styles & ~bits) | (st.FontStyles & bits);
            if (True(used & (uint)ePropUsed.FontSize))
                cf.Size = st.TwipsSize < 0 ? cf.Size * -st.TwipsSize / 100 : st.TwipsSize;
            // This runs after the size change, so a newly added font entry records the new size.
            if (True(used & (uint)ePropUsed.FontTypeFace)) cf.Font = FontIndex(st.TypeFace, cf.Size);
            if (True(used & (uint)ePropUsed.Color)) cf.Color = st.color;
            if (True(used & (uint)ePropUsed.BackColor)) cf.Bk = st.BkColor;
            if (True(used & (uint)ePropUsed.LetterSpacing)) cf.Expand = st.expand;
            // Everything below is paragraph formatting, which inline elements (pf null) do not
            // get.
            if (pf == null) return;

            if (True(used & (uint)ePropUsed.TextAlign)) pf.Align = st.ParaFlags;
            // Side indents are relative to the parent block: a parent Left of 360 with LeftIndent
            // 200 gives 560. First-line indent and spacing are taken as given.
            if (True(used & (uint)ePropUsed.LeftIndent)) pf.Left = parent.Left + st.LeftIndent;
            if (True(used & (uint)ePropUsed.RightIndent)) pf.Right = parent.Right + st.RightIndent;
            if (True(used & (uint)ePropUsed.TextIndent)) pf.First = st.InitIndent;
            if (True(used & (uint)ePropUsed.SpaceBefore)) pf.Before = st.SpaceBefore;
            if (True(used & (uint)ePropUsed.SpaceAfter)) pf.After = st.SpaceAfter;
            // Page-break flags are only turned on here; a later style never clears them.
            pf.BreakBefore |= True(used & (uint)ePropUsed.PageBreakBefore);
            pf.BreakAfter |= True(used & (uint)ePropUsed.PageBreakAfter);
            // The all-sides width and colour are applied before the per-side values, so a side
            // given on its own wins over the shorthand.
            if (True(used & (uint)ePropUsed.BorderWidth))
                for (int i = 0; i < 4; i++) pf.BrdrWidth[i] = st.BorderWidth;
            if (True(used & (uint)ePropUsed.BorderColor))
                for (int i = 0; i < 4; i++) pf.BrdrColor[i] = st.BorderColor;
            int[] widths = { st.BrdrTopWidth, st.BrdrBotWidth, st.BrdrLeftWidth, st.BrdrRightWidth };
            Color[] colors = { st.BrdrTopColor, st.BrdrBotColor, st.BrdrLeftColor, st.BrdrRightColor };
            ePropUsed2[] wbits = { ePropUsed2.BrdrTopWidth, ePropUsed2.BrdrBotWidth, ePropUsed2.BrdrLeftWidth, ePropUsed2.BrdrRightWidth };
            ePropUsed2[] cbits = { ePropUsed2.BrdrTopColor, ePropUsed2.BrdrBotColor, ePropUsed2.BrdrLeftColor, ePropUsed2.BrdrRightColor };
            // The four parallel arrays share the top, bottom, left, right order of BrdrWidth and
            // BrdrColor.
            for (int i = 0; i < 4; i++)
            {
                if (True(used2 & (uint)wbits[i])) pf.BrdrWidth[i] = widths[i];
                if (True(used2 & (uint)cbits[i])) pf.BrdrColor[i] = colors[i];
            }
            if (True(used2 & (uint)ePropUsed2.ListStyleType)) { pf.BltChar = st.BltChar; pf.ListType = st.ListType; }
        }

        /// <summary>
        /// Builds the control words that open a paragraph. \pard resets all paragraph properties
        /// first, so each paragraph states its format from scratch.
        /// </summary>
        string ParaRtf(ParaFmt pf, bool li)
        {
            var sb = new StringBuilder("\\pard");
            // Alignment is compared for equality with single flags. Any other value, including 0,
            // falls through to \ql.
            sb.Append(pf.Align == (uint)PARAFLAGS.HTS_PF_ALGN_HCENTER ? "\\qc" : pf.Align == (uint)PARAFLAGS.HTS_PF_ALGN_RIGHT ? "\\qr"
                : pf.Align == (uint)PARAFLAGS.HTS_PF_ALGN_JUSTIFIED ? "\\qj" : "\\ql");
            sb.Append("\\li").Append(pf.Left).Append("\\ri").Append(pf.Right).Append("\\fi").Append(pf.First)
                .Append("\\sb").Append(pf.Before).Append("\\sa").Append(pf.After);
            if (pf.BreakBefore) sb.Append("\\pagebb");
            for (int i = 0; i < 4; i++)
                if (pf.BrdrWidth[i] > 0)
                {
                    // The index picks the side letter, giving \brdrt, \brdrb, \brdrl or \brdrr,
                    // written as a single line of the stored width. A side of width 0 gets no
                    // border.
                    sb.Append("\\brdr").Append("tblr"[i]).Append("\\brdrs\\brdrw").Append(pf.BrdrWidth[i]);
                    if (!pf.BrdrColor[i].IsEmpty) sb.Append("\\brdrcf").Append(ColorIndex(pf.BrdrColor[i]));
                }
            // Only an li frame gets a numbering group, and ListType 255 suppresses it.
            if (li && pf.ListType != 255)
            {
                // Indexed by ListType as defined by HTListType: 0 is a bullet level, 1 and 2 are
                // decimal, 3 and 4 lower and upper letters, and 5 and 6 lower and upper roman
                // numerals.
                string[] types = { "\\pnlvlblt", "\\pnlvlbody\\pndec", "\\pnlvlbody\\pndec", "\\pnlvlbody\\pnlcltr", "\\pnlvlbody\\pnucltr", "\\pnlvlbody\\pnlcrm", "\\pnlvlbody\\pnucrm" };
                sb.Append("{\\*\\pn").Append(types[pf.ListType]).Append("\\pnindent360");
                // Bullets put their glyph before the item (\pntxtb): BltChar 'o' gives a letter o,
                // 3 a small square, and anything else a round bullet. Numbered lists put a period
                // after the number (\pntxta).
                sb.Append(pf.ListType == 0 ? "{\\pntxtb " + RtfText(pf.BltChar == 'o' ? "o" : pf.BltChar == 3 ? "\u25aa" : "\u2022") + "}}" : "{\\pntxta .}}");
            }
            // The trailing space ends the last control word, so the text that follows is not read
            // as part of it.
            return sb.Append(' ').ToString();
        }

        static string RtfText(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\u00a0') sb.Append("\\~");
                else if (c > 127) sb.Append("\\u").Append((int)(short)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        string CharRtf(CharFmt cf)
        {
            // \plain clears formatting left over from earlier text, and \fs takes half-points, so
            // a Size of 240 twips becomes \fs24.
            var sb = new StringBuilder("\\plain\\f").Append(cf.Font).Append("\\fs").Append(cf.Size / 10);
            // Word i is written when bit i of Styles is set, so this order must match the bit
            // order of HTSFNT.
            string[] words = { "\\b", "\\i", "\\ul", "\\strike", "\\v", "\\scaps", "\\caps", "\\super", "\\sub" };
            for (int i = 0; i < words.Length; i++)
                if ((cf.Styles & (1u << i)) != 0) sb.Append(words[i]);
            if (!cf.Color.IsEmpty) sb.Append("\\cf").Append(ColorIndex(cf.Color));
            if (!cf.Bk.IsEmpty) sb.Append("\\chcbpat").Append(ColorIndex(cf.Bk));
            if (cf.Expand != 0) sb.Append("\\expndtw").Append(cf.Expand);
            return sb.Append(' ').ToString();
        }

        /// <summary>
        /// Closes the open paragraph, if any, and adds a page break after it when the frame that
        /// opened it asked for one. With no open paragraph it writes nothing.
        /// </summary>
        void EndPara()
        {
            if (ParaOpen) body.Append("\\par\r\n");
            if (ParaOpen && BreakAfter) body.Append("\\page\r\n");
            ParaOpen = false;
        }

        void OpenPara(Stack<Frame> stack)
        {
            // Only the first text, break or picture of a paragraph writes the \pard header.
            if (ParaOpen) return;
            // Stack enumeration runs from the top down, so the nearest enclosing frame with a
            // ParaFmt supplies the format; the root frame has one.
            foreach (Frame f in stack)
                if (f.Para != null)
                {
                    body.Append(ParaRtf(f.Para, f.Tag == "li"));
                    BreakAfter = f.Para.BreakAfter;
                    break;
                }
            ParaOpen = true;
        }

        void AddPicture(Htn htn, Stack<Frame> stack, Dictionary<string, string> attr)
        {
            string name = attr.ContainsKey("src") ? attr["src"] : "";
            // The Picture event may replace the src path. A nonzero return or a nonexistent file
            // drops the image without output.
            if (htn.RaisePicture(ref name) != 0 || !File.Exists(name)) return;
            byte[] data = File.ReadAllBytes(name);
            // Only PNG and JPEG data, recognised by their leading signature bytes, are embedded;
            // anything else is skipped.
            bool png = data.Length > 4 && data[0] == 0x89 && data[1] == 'P', jpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return;
            int cx, cy;
            // The image is decoded only to learn its pixel size for \picw and \pich.
            using (Image img = Image.FromStream(new MemoryStream(data))) { cx = img.Width; cy = img.Height; }
            int gx = attr.ContainsKey("width") ? ToInt(attr["width"]) : cx;
            // Without a height attribute the aspect ratio is kept: 200×100 pixels with width="100"
            // gives 100 * 100 / 200 = 50.
            int gy = attr.ContainsKey("height") ? ToInt(attr["height"]) : cy * gx / cx;
            OpenPara(stack);
            // The display size is converted to twips at screen resolution (100 pixels at 96 DPI is
            // 1500), and the file bytes follow as hex digits with BitConverter's dashes removed.
            body.Append("{\\pict").Append(png ? "\\pngblip" : "\\jpegblip").Append("\\picw").Append(cx).Append("\\pich").Append(cy)
                .Append("\\picwgoal").Append(ScrToTwipsX(gx)).Append("\\pichgoal").Append(ScrToTwipsY(gy)).Append(' ')
                .Append(BitConverter.ToString(data).Replace("-", "")).Append("}");
        }

        /// <summary>
        /// Splits the text after a tag name into lower-cased names and HTML-decoded values.
        /// Unquoted values run to the next whitespace, and a quoted value with no closing quote
        /// runs to the end. A name without '=' gets an empty value, and a repeated name keeps its
        /// last value: ` class="a b" checked/` gives class = "a b" and checked = "".
        /// </summary>
        static Dictionary<string, string> ParseAttribs(string s)
        {
            var attr = new Dictionary<string, string>();
            int i = 0;
            while (i < s.Length)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '/')) i++;
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '=' && s[i] != '/') i++;
                string name = s.Substring(start, i - start).ToLowerInvariant(), value = "";
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i < s.Length && s[i] == '=')
                {
                    i++;
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    char q = i < s.Length ? s[i] : ' ';
                    if (q == '"' || q == '\'')
                    {
                        int end = s.IndexOf(q, i + 1);
                        if (end < 0) end = s.Length;
                        value = s.Substring(i + 1, end - i - 1);
                        i = end + 1;
                    }
                    else
                    {
                        start = i;
                        while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
                        value = s.Substring(start, i - start);
                    }
                }
                if (name.Length > 0) attr[name] = WebUtility.HtmlDecode(value);
            }
            return attr;
        }

        /// <summary>
        /// Runs the single pass over text. WinWidth goes into the ClsHtml context that is handed to
        /// GetStyleProps and BuildStyleBuf.
        /// </summary>
        internal string HtmlToRtf(Htn htn, string text, int WinWidth)
        {
            hc.ClsHtml html = new hc.ClsHtml { WinWidth = WinWidth };
            var stack = new Stack<Frame>();
            // The root frame has an empty tag, the default size from e.HtsFont[0] in points (12
            // gives 240 twips) and a ParaFmt, so searches for paragraph formatting end here.
            stack.Push(new Frame { Tag = "", Char = new CharFmt { Size = e.HtsFont[0].PointSize * 20 }, Para = new ParaFmt() });
            // head is nonzero inside <head> and suppresses text there. space remembers whether the
            // last character seen was a blank, even across tags.
            int i = 0, head = 0;
            bool space = false;

            while (i < text.Length)
            {
                if (text[i] != '<')
                {
                    int end = text.IndexOf('<', i);
                    if (end < 0) end = text.Length;
                    // Entities are decoded before collapsing, so &nbsp; becomes U+00A0. That
                    // character is not treated as a blank and survives as \~.
                    string s = WebUtility.HtmlDecode(text.Substring(i, end - i));
                    i = end;
                    if (head > 0) continue;
                    var sb = new StringBuilder();
                    foreach (char c in s)
                    {
                        bool blank = c == ' ' || c == '\t' || c == '\r' || c == '\n';
                        // Runs of spaces, tabs and line breaks collapse to one space, and blanks
                        // at the start of a paragraph are dropped: "  Hello \n world" becomes
                        // "Hello world" when no paragraph is open.
                        if (blank && !space && (ParaOpen || sb.Length > 0)) sb.Append(' ');
                        else if (!blank) sb.Append(c);
                        space = blank;
                    }
                    // Text that collapses to nothing opens no paragraph.
                    if (sb.Length == 0) continue;
                    OpenPara(stack);
                    // Each run is its own RTF group carrying the full character format of the
                    // innermost element.
                    body.Append('{').Append(CharRtf(stack.Peek().Char)).Append(RtfText(sb.ToString())).Append('}');
                    continue;
                }
                // A comment is skipped up to its closing -->, or to the end of the input if it has
                // none.
                if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0)
                {
                    int end = text.IndexOf("-->", i + 4);
                    i = end < 0 ? text.Length : end + 3;
                    continue;
                }
                int close = text.IndexOf('>', i);
                // A '<' without a later '>' ends parsing, and the remaining text is discarded.
                if (close < 0) break;
                string tagText = text.Substring(i + 1, close - i - 1);
                i = close + 1;
                // Doctype and other <! declarations, and processing instructions, are ignored.
                if (tagText.StartsWith("!") || tagText.StartsWith("?")) continue;
                bool EndTag = tagText.StartsWith("/");
                if (EndTag) tagText = tagText.Substring(1);
                int n = 0;
                while (n < tagText.Length && !char.IsWhiteSpace(tagText[n]) && tagText[n] != '/') n++;
                // The tag name stops at whitespace or '/', so <br/> and <br /> both give br.
                string tag = tagText.Substring(0, n).ToLowerInvariant();
                bool block = Array.IndexOf(BlockTags, tag) >= 0;

                if (EndTag)
                {
                    if (tag == "head") head = 0;
                    // An end tag with no matching open element is ignored. Otherwise every frame
                    // above the match is popped too, so </div> also closes a <b> left open inside
                    // it.
                    if (!Array.Exists(stack.ToArray(), f => f.Tag == tag)) continue;
                    Frame top;
                    do top = stack.Pop(); while (top.Tag != tag);
                    // Resetting space starts blank tracking fresh for the next paragraph.
                    if (block) { EndPara(); space = false; }
                    continue;
                }

                Dictionary<string, string> attr = ParseAttribs(tagText.Substring(n));
                // Script, style and title content is never shown. It is skipped up to the matching
                // close tag, found case-insensitively, and style content goes to BuildStyleBuf
                // first.
                if (tag == "script" || tag == "style" || tag == "title")
                {
                    int end = text.IndexOf("</" + tag, i, StringComparison.OrdinalIgnoreCase);
                    if (end < 0) end = text.Length;
                    if (tag == "style") BuildStyleBuf(html, text.Substring(i, end - i));
                    // i then moves past the '>' of that close tag.
                    int gt = text.IndexOf('>', end);
                    i = gt < 0 ? text.Length : gt + 1;
                    continue;
                }
                // A head start tag is never pushed; only </head> clears the flag.
                if (tag == "head") { head = 1; continue; }
                // A line break opens a paragraph if needed, so the break lands inside one.
                if (tag == "br") { OpenPara(stack); body.Append("\\line "); space = false; continue; }
                if (tag == "img") { AddPicture(htn, stack, attr); continue; }
                if (Array.IndexOf(VoidTags, tag) >= 0) continue;

                bool heading = tag.Length == 2 && tag[0] == 'h' && char.IsDigit(tag[1]);
                // These are implied closes: a new li closes an li on top, and a new p or heading
                // closes a p on top. Only the top frame is checked.
                if ((tag == "li" || tag == "p" || heading) && stack.Peek().Tag == (tag == "li" ? "li" : "p")) stack.Pop();
                ParaFmt ParentPara = null;
                // ParentPara is the nearest block format. It is used both to inherit from and as
                // the base for relative indents.
                foreach (Frame f in stack) if (f.Para != null) { ParentPara = f.Para; break; }
                // Every element starts from a copy of the top frame's character format.
                Frame frame = new Frame { Tag = tag, Char = stack.Peek().Char.Copy() };
                CharFmt cf = frame.Char;
                if (block)
                {
                    // A block start closes the running paragraph; the new one opens lazily with
                    // its first content.
                    EndPara();
                    space = false;
                    frame.Para = ParentPara.Inherit();
                    if (tag == "ul" || tag == "ol")
                    {
                        // Each list level indents 360 twips more. ol numbers with decimals, and ul
                        // uses bullets (ListType 0).
                        frame.Para.Left += 360;
                        frame.Para.ListType = tag == "ol" ? (int)HTListType.HTS_NUMST_NUM : 0;
                        frame.Para.BltChar = 1;
                    }
                    if (heading)
                    {
                        cf.Styles |= (uint)HTSFNT.HTSFNT_BOLD;
                        // Headings map h1 to HTML size 6 and h6 to size 1, so h1 is (25 - 1) * 20
                        // = 480 twips and h2 is (19 - 1) * 20 = 360. Numbers above 6 clamp to size
                        // 1.
                        cf.Size = (hc.FontSize[Math.Max(1, 7 - (tag[1] - '0'))] - 1) * 20;
                    }
                }
                if (tag == "b" || tag == "strong") cf.Styles |= (uint)HTSFNT.HTSFNT_BOLD;
                else if (tag == "i" || tag == "em") cf.Styles |= (uint)HTSFNT.HTSFNT_ITALIC;
                else if (tag == "u") cf.Styles |= (uint)HTSFNT.HTSFNT_UNDERLINE;
                else if (tag == "s" || tag == "strike") cf.Styles |= (uint)HTSFNT.HTSFNT_STRIKEOUT;
                else if (tag == "sub") cf.Styles |= (uint)HTSFNT.HTSFNT_SUB;
                else if (tag == "sup") cf.Styles |= (uint)HTSFNT.HTSFNT_SUPER;
                else if (tag == "font")
                {
                    if (attr.ContainsKey("size"))
                    {
                        string v = attr["size"].Trim();
                        // A signed size is relative to 3: "+1" gives 4, which is (15 - 1) * 20 =
                        // 280 twips, and "-2" gives 1. The result is clamped to 1..7.
                        int size = ToInt(v) + (v.StartsWith("+") || v.StartsWith("-") ? 3 : 0);
                        cf.Size = (hc.FontSize[Math.Min(7, Math.Max(1, size))] - 1) * 20;
                    }
                    // Only the first face of a comma-separated list is used.
                    if (attr.ContainsKey("face")) cf.Font = FontIndex(attr["face"].Split(',')[0].Trim(), cf.Size);
                    if (attr.ContainsKey("color")) cf.Color = ExtractColor(attr["color"]);
                }
                // CSS is applied after the tag-implied formatting, so a style can override, for
                // instance, the bold of a heading.
                ApplyStyle(html, ElementStyle(tag, attr), cf, frame.Para, ParentPara);
                // A self-closing start tag keeps no frame, so its formatting affects nothing after
                // it.
                if (!tagText.EndsWith("/")) stack.Push(frame);
            }
            // Closes a paragraph still open at the end of input.
            EndPara();

            // The tables are written only now because FontIndex and ColorIndex may add entries
            // while the body is built.
            var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl");
            for (int k = 0; k < e.HtsFont.Count; k++) rtf.Append("{\\f").Append(k).Append(' ').Append(e.HtsFont[k].TypeFace).Append(";}");
            // The ';' right after \colortbl is the empty slot 0, which matches ColorIndex's plus
            // one.
            rtf.Append("}{\\colortbl;");
            foreach (Color c in Colors) rtf.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
            return rtf.Append("}\r\n").Append(body).Append('}').ToString();
        }
    }
}
