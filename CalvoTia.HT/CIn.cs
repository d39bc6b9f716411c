/*
 * Turns inline CSS declaration text into an hc.ClsHtsStyle record for the HTML converter.
 * GetStyleProps asks ExtractSpanStyleAttrib for one property name at a time and parses each value
 * into twips, colours or flag bits. Every field it fills is marked in PropUsed or Prop2Used, and
 * EmUsed and Em2Used mark sizes that are relative to the font. Border shorthands go through
 * GetStyBorder, which uses GetStyBorderWidth for widths; BorderSet decides whether a border-style
 * keyword draws a line, and GetListStyleType maps list-style-type keywords. Values pass through
 * the shared e.TempString, so each one is consumed before the next property is extracted.
 */
using System;

namespace CalvoTia.HT
{
	using hc = HTCEblocks.HTConvert;
	using tc = TE.TEConvert;
    using System.Drawing;

	internal partial class CIn : COp
    {
		/// <summary>
		/// Builds a fresh style from pProp alone and always returns true. Properties are tested in
		/// a fixed order, and later ones overwrite earlier ones: margin-left replaces the left side
		/// of margin, and background-color replaces background. border-style must run after border
		/// and border-* because it rewrites their width bits. FontStyles and ParaFlags bits are
		/// only ever ORed in, never cleared, so a bold from the font shorthand survives a later
		/// font-weight: normal. Lengths are in twips, 20 per point.
		/// </summary>
		internal bool GetStyleProps(hc.ClsHtml html, string pProp, int PropLen, out hc.ClsHtsStyle pStyle)
		{
            string s;
            int i, j, k;
			bool		SetHtsFont;

			int			el, em;
			float		relsize;
			bool		pp;
            double dval;
            string s1, s2, s3, s4;
            string[] arr;
            bool pc_b = false;
            bool b1,b2;
            Color cr;
            bool WidthUsed, ColorUsed;

            // A new style object is created on each call, so nothing carries over between calls.
            // Each property found writes its field and raises the matching bit in PropUsed or
            // Prop2Used.
            pStyle = new hc.ClsHtsStyle();

            // Only the first PropLen characters are parsed. A PropLen longer than pProp makes
            // Substring throw ArgumentOutOfRangeException.
            pProp = pProp.Substring(0, PropLen);

            // Font related
            if (ExtractSpanStyleAttrib(pProp, "font", out e.TempString))
            {
                // em is the medium size in twips, derived from hc.FontSize[3]. Each keyword step
                // away from medium multiplies or divides by 1.25. With an em of 240, small gives
                // 192, x-small 153, xx-small 122 after truncation, large 300 and x-large 375.
                el = 0;
                em = (hc.FontSize[3] - 1) * 20;
                relsize = 1.25f;
                SetHtsFont = false;

                // The shorthand is split on single spaces, so each token is classified on its own.
                // The order is style words, then size keywords, then sizes with a unit, and
                // finally the first leftover token, which becomes the typeface.
                arr = e.TempString.Split(' ');
                el = arr.Length;
                for (i = 0; i < el; i++)
                {
                    s = arr[i];

                    // bold and italic or oblique in the shorthand set the same bits as font-weight
                    // and font-style do further down.
                    if (strcmpi(s, "bold") == 0)
                    {
                        pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_BOLD;
                        pStyle.PropUsed |= (uint)ePropUsed.Bold;
                        continue;
                    }
                    else if (strcmpi(s, "italic") == 0 || strcmpi(s, "oblique") == 0)
                    {
                        pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_ITALIC;
                        pStyle.PropUsed |= (uint)ePropUsed.Italic;
                        continue;
                    }
                    else if (strcmpi(s, "initial") == 0 || strcmpi(s, "inherit") == 0)
                    {
                        // initial and inherit are skipped here so that the typeface fallback at
                        // the end of the loop does not take them as a font name.
                        continue;
                    }
                    else if (OurCmp(s, "xx-small"))
                    {
                        pStyle.TwipsSize = (int)(em / relsize / relsize / relsize);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else if (OurCmp(s, "x-small"))
                    {
                        pStyle.TwipsSize = (int)(em / relsize / relsize);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else if (OurCmp(s, "small"))
                    {
                        pStyle.TwipsSize = (int)(em / relsize);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else if (OurCmp(s, "medium"))
                    {
                        pStyle.TwipsSize = em;
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else if (OurCmp(s, "large"))
                    {
                        pStyle.TwipsSize = (int)(em * relsize);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else if (OurCmp(s, "x-large"))
                    {
                        pStyle.TwipsSize = (int)(em * relsize * relsize);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else if (OurCmp(s, "xx-large"))
                    {
                        pStyle.TwipsSize = (int)(em * relsize * relsize * relsize);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    // Unit suffixes are tested only after no keyword matched. The k - 2 >= 0
                    // guards keep Substring in range for one-character tokens.
                    k = s.Length;

                    if (k - 2 >= 0 && OurCmp(s.Substring(k - 2), "pt"))
                    {
                        s = s.Substring(0, k - 2);

                        // Points become twips at 20 each, so 12pt gives 240. ToInt parses the
                        // number left after the suffix is cut off.
                        pStyle.TwipsSize = ToInt(s) * 20;
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    if (k - 2 >= 0 && OurCmp(s.Substring(k - 2), "em"))
                    {
                        s = s.Substring(0, k - 2);

                        // An em size is scaled from a fixed 240 twips, not from em above, so 1.5em
                        // gives 360. EmUsed records that the size was relative.
                        pStyle.TwipsSize = (int)(240.0 * ToDouble(s));
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        pStyle.EmUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    if (k - 2 >= 0 && OurCmp(s.Substring(k - 2), "px"))
                    {
                        s = s.Substring(0, k - 2);
                        k = ToInt(s);

                        // Pixel sizes go through ScrToTwipsY, the vertical screen-to-twips
                        // conversion.
                        pStyle.TwipsSize = ScrToTwipsY(k);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    if (k - 1 >= 0 && OurCmp(s.Substring(k - 1), "%"))
                    {
                        s = s.Substring(0, k - 1);

                        // A percentage is stored as a negative TwipsSize, so 150% becomes -150.
                        // The sign is what tells it apart from an absolute size in twips.
                        pStyle.TwipsSize = -ToInt(s);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        continue;
                    }
                    else
                    {
                        // Only the first unrecognised token becomes the typeface. Once SetHtsFont
                        // is set, later tokens just continue.
                        if (!SetHtsFont)
                        {
                            // The name is cut at its first comma and then at 33 characters, so
                            // "Verdana,Arial" gives "Verdana".
                            k = s.Length;
                            for (j = 0; j < k; j++)
                                if (s[j] == ',')
                                    break;
                            if (j > 33)
                                j = 33;
                            s = s.Substring(0, j);

                            pStyle.TypeFace = s;
                            pStyle.PropUsed |= (uint)ePropUsed.FontTypeFace;
                            SetHtsFont = true;
                        }
                        continue;
                    }
                }
            }
            // font-family keeps only the first name of the list (after the generic mapping), also
            // capped at 33 characters. It runs after the font shorthand, so it replaces any typeface set there.
            if (ExtractSpanStyleAttrib(pProp, "font-family", out e.TempString))
            {
                // Generic family names in the whole list are mapped to concrete faces: arial/helvetica and
                // sans-serif become arial, and serif becomes Times New Roman. The sans-serif test
                // must come before serif, because "serif" is a substring of "sans-serif".
                if (e.TempString.IndexOf(",") >= 0)
                    if (e.TempString.IndexOf("arial") >= 0 || e.TempString.IndexOf("helvetic") >= 0)
                        e.TempString = "arial";
                    else if (e.TempString.IndexOf("sans-serif") >= 0)
                        e.TempString = "arial";
                    else if (e.TempString.IndexOf("serif") >= 0)
                        e.TempString = "Times New Roman";

                // The name is cut the same way as in the shorthand, at the first comma and to at
                // most 33 characters, so "Georgia, Palatino" gives "Georgia". A single name
                // without a comma never reaches the generic mapping above, so a lone serif stays
                // "serif".
                k = e.TempString.Length;
                for (i = 0; i < k; i++)
                    if (e.TempString[i] == ',')
                        break;
                if (i > 33)
                    i = 33;
                e.TempString = e.TempString.Substring(0, i);

                pStyle.TypeFace = e.TempString;
                pStyle.PropUsed |= (uint)ePropUsed.FontTypeFace;
            }
            if (ExtractSpanStyleAttrib(pProp, "font-style", out e.TempString))
            {
                // italic and oblique set the same bit. Other values set nothing, so an italic from
                // the font shorthand is kept.
                if (OurCmp(e.TempString, "italic") || OurCmp(e.TempString, "oblique"))
                {
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_ITALIC;
                    pStyle.PropUsed |= (uint)ePropUsed.Italic;
                }
            }
            if (ExtractSpanStyleAttrib(pProp, "font-weight", out e.TempString))
            {
                // bold, bolder, 600, 700, 800
                if (OurCmp(e.TempString, "bold") || OurCmp(e.TempString, "bolder") ||
                    OurCmp(e.TempString, "600") || OurCmp(e.TempString, "700") ||
                    OurCmp(e.TempString, "800"))
                {
                    // Only these five values raise bold. Any other weight leaves the bit as the
                    // shorthand left it.
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_BOLD;
                    pStyle.PropUsed |= (uint)ePropUsed.Bold;
                }
            }
            if (ExtractSpanStyleAttrib(pProp, "font-size", out e.TempString))
            {
                // Uses the same keyword scale as the font shorthand, with the factor held in a
                // double. The do/while(false) lets each case leave with break as soon as it has
                // set the size.
                el = 0;
                em = (hc.FontSize[3] - 1) * 20;
                dval = 1.25;

                do
                {
                    if (OurCmp(e.TempString, "xx-small"))
                    {
                        pStyle.TwipsSize = (int)(em / dval / dval / dval);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }
                    else if (OurCmp(e.TempString, "x-small"))
                    {
                        pStyle.TwipsSize = (int)(em / dval / dval);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    if (OurCmp(e.TempString, "small"))
                    {
                        pStyle.TwipsSize = (int)(em / dval);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    if (OurCmp(e.TempString, "medium"))
                    {
                        pStyle.TwipsSize = em;
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    if (OurCmp(e.TempString, "large"))
                    {
                        pStyle.TwipsSize = (int)(em * dval);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    if (OurCmp(e.TempString, "x-large"))
                    {
                        pStyle.TwipsSize = (int)(em * dval * dval);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    if (OurCmp(e.TempString, "xx-large"))
                    {
                        pStyle.TwipsSize = (int)(em * dval * dval * dval);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    // Units are checked only after no keyword matched. k - 2 >= 0 keeps Substring
                    // in range for a one-character value such as "5".
                    k = e.TempString.Length;
                    if (k - 2 >= 0 && OurCmp(e.TempString.Substring(k - 2), "pt"))
                    {
                        e.TempString = e.TempString.Substring(0, k - 2);
                        pStyle.TwipsSize = ToInt(e.TempString) * 20;

                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }
                    if (k - 2 >= 0 && OurCmp(e.TempString.Substring(k - 2), "em"))
                    {
                        e.TempString = e.TempString.Substring(0, k - 2);

                        // As in the shorthand, an em size is relative to 240 twips and is flagged
                        // in EmUsed.
                        pStyle.TwipsSize = (int)(240.0 * ToDouble(e.TempString));
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                        pStyle.EmUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }
                    if (k - 2 >= 0 && OurCmp(e.TempString.Substring(k - 2), "px"))
                    {
                        e.TempString = e.TempString.Substring(0, k - 2);
                        el = ToInt(e.TempString);

                        pStyle.TwipsSize = ScrToTwipsY(el);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    if (k - 1 >= 0 && OurCmp(e.TempString.Substring(k - 1), "%"))
                    {
                        e.TempString = e.TempString.Substring(0, k - 1);

                        // Percentages are again stored negated, so 80% gives -80.
                        pStyle.TwipsSize = -ToInt(e.TempString);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;

                        break;
                    }

                    // A bare number is taken as screen pixels when ToInt yields a positive value.
                    // Otherwise no size is set and no bit is raised.
                    el = ToInt(e.TempString);
                    if (el > 0)  // this should be scr
                    {
                        pStyle.TwipsSize = ScrToTwipsY(el);
                        pStyle.PropUsed |= (uint)ePropUsed.FontSize;
                    }
                    break;
                } while (false);
            }

            if (ExtractSpanStyleAttrib(pProp, "letter-spacing", out e.TempString))
            {
                // letter-spacing is parsed after font-size so that an em spacing can use the size
                // just set. The value is trimmed before its suffix is checked.
                e.TempString = e.TempString.Trim();
                k = e.TempString.Length;
                if (k - 2 >= 0 && OurCmp(e.TempString.Substring(k - 2), "pt"))
                {
                    e.TempString = e.TempString.Substring(0, k - 2);
                    // Point spacing becomes twips in expand, so 2pt gives 40.
                    pStyle.expand = ToInt(e.TempString) * 20;
                    pStyle.PropUsed |= (uint)ePropUsed.LetterSpacing;
                }
                else if (k - 2 >= 0 && OurCmp(e.TempString.Substring(k - 2), "px"))
                {
                    e.TempString = e.TempString.Substring(0, k - 2);
                    el = ToInt(e.TempString);
                    pStyle.expand = ScrToTwipsY(el);
                    pStyle.PropUsed |= (uint)ePropUsed.LetterSpacing;
                }
                else if (k - 2 >= 0 && OurCmp(e.TempString.Substring(k - 2), "em"))
                {
                    e.TempString = e.TempString.Substring(0, k - 2);
                    dval = ToDouble(e.TempString);
                    // The em base is this style's own font size if one was set, otherwise the
                    // point size of e.HtsFont[0] in twips. Math.Abs undoes the negative sign used
                    // for percentages. With a size of 240 twips, 0.1em gives 24.
                    if (True(pStyle.PropUsed & (uint)ePropUsed.FontSize))
                        el = Math.Abs(pStyle.TwipsSize);
                    else
                        el = e.HtsFont[0].PointSize * 20;
                    pStyle.expand = (int)(el * dval);
                    pStyle.PropUsed |= (uint)ePropUsed.LetterSpacing;
                }
                else
                {
                    // A unitless positive number is taken as points, so 3 gives 60 twips. Zero or
                    // a negative value leaves letter spacing unset.
                    el = ToInt(e.TempString);
                    if (el > 0)
                    {
                        pStyle.expand = el * 20;
                        pStyle.PropUsed |= (uint)ePropUsed.LetterSpacing;
                    }
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "font-variant", out e.TempString))
            {
                // Only small-caps is recognised. normal and other values set nothing.
                if (OurCmp(e.TempString, "small-caps"))
                {
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_SMCAPS;
                    pStyle.PropUsed |= (uint)ePropUsed.SmallCaps;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "text-decoration", out e.TempString))
            {
                if (e.TempString.StartsWith("underline"))  // IE will add "inherit" in style="text-decoration: underline inherit"
                {
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_UNDERLINE;
                    pStyle.PropUsed |= (uint)ePropUsed.Underline;
                }
                // Both tests use StartsWith on the same value, so at most one can match. A value
                // listing both keywords gets only the first one.
                if (e.TempString.StartsWith("line-through"))
                {
                    // we can't do "line-through" with current implementation,
                    // it will be translate as strike through.
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_STRIKEOUT;
                    pStyle.PropUsed |= (uint)ePropUsed.Strikeout;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "visibility", out e.TempString))
            {
                if (OurCmp(e.TempString, "hidden"))
                {
                    // hidden sets the hidden font bit. visible and other values leave the style
                    // untouched.
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_HIDDEN;
                    pStyle.PropUsed |= (uint)ePropUsed.Hidden;
                }
            }
            // direction writes flow for rtl or ltr. Any other value leaves flow as it is, and no
            // PropUsed bit is raised either way.
            if (ExtractSpanStyleAttrib(pProp, "direction", out e.TempString))
            {
                if (OurCmp(e.TempString, "rtl"))
                    pStyle.flow = (uint)WhichDir.GoRight_To_Left;
                else if (OurCmp(e.TempString, "ltr"))
                    pStyle.flow = (uint)WhichDir.GoLeft_To_Right;
            }

            // Paragraph related
            #region Paragraph related

            bool bPercent = false;
            // Only the margin shorthand writes a 1 for zero; the single-side margin properties
            // below keep 0 as it is.
            if (ExtractSpanStyleAttrib(pProp, "margin", out e.TempString))
            {
                // Tokens are read in CSS order: s1 is top (SpaceBefore), s4 is right
                // (RightIndent), s2 is bottom (SpaceAfter) and s3 is left (LeftIndent and
                // MarginLeft). Only a single value is copied to all sides. With two or three
                // values the missing sides stay unset, so "10pt 20pt" sets only top and right.
                s1 = s2 = s3 = s4 = "";
                arr = e.TempString.Split(' ');
                el = arr.Length;
                if (el > 0) s1 = arr[0];
                if (el > 1) s4 = arr[1];
                if (el > 2) s2 = arr[2];
                if (el > 3) s3 = arr[3];
                if (s1.Length > 0)
                {
                    // When bPercent comes back true, el is read as a percentage of html.WinWidth.
                    // It is negated, scaled and converted with ScrToTwipsX, so an el of -10 with a
                    // WinWidth of 800 gives 80 before conversion.
                    el = SizeToTwips(s1, true, true, ref bPercent);

                    if (bPercent)
                    {
                        el = html.WinWidth * -el / 100;
                        el = ScrToTwipsX(el);
                    }

                    // In the shorthand a zero result is stored as 1 twip, so margin:0 writes 1 to
                    // every side.
                    if (el == 0) el = 1;

                    pStyle.SpaceBefore = el;
                    pStyle.PropUsed |= (uint)ePropUsed.SpaceBefore;

                    // When there is one token, it is copied here to the other three sides, after
                    // the top has already been set from it.
                    if (s4.Length == 0 && s2.Length == 0 && s3.Length == 0)
                    {
                        s4 = s1;
                        s2 = s1;
                        s3 = s1;
                    }
                    if (s2.Length > 0)
                    {
                        el = SizeToTwips(s2, true, true, ref bPercent);

                        if (bPercent)
                        {
                            el = html.WinWidth * -el / 100;
                            el = ScrToTwipsX(el);
                        }

                        if (el == 0) el = 1;

                        pStyle.SpaceAfter = el;
                        pStyle.PropUsed |= (uint)ePropUsed.SpaceAfter;
                    }
                    if (s3.Length > 0)
                    { // left margin
                        el = SizeToTwips(s3, true, true, ref bPercent);

                        if (bPercent)
                        {
                            el = html.WinWidth * -el / 100;
                            el = ScrToTwipsX(el);
                        }

                        if (el == 0) el = 1;

                        pStyle.LeftIndent = el;
                        pStyle.PropUsed |= (uint)ePropUsed.LeftIndent;
                        // The left value is kept twice. LeftIndent may later have padding added to
                        // it, while MarginLeft keeps the margin alone.
                        pStyle.MarginLeft = el;
                        pStyle.Prop2Used |= (uint)ePropUsed2.MarginLeft;
                    }
                    if (s4.Length > 0)
                    {
                        el = SizeToTwips(s4, true, true, ref bPercent);

                        if (bPercent)
                        {
                            el = html.WinWidth * -el / 100;
                            el = ScrToTwipsX(el);
                        }

                        if (el == 0) el = 1;

                        pStyle.RightIndent = el;
                        pStyle.PropUsed |= (uint)ePropUsed.RightIndent;
                    }
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "min-height", out e.TempString))
            {// <length> | <percentage> | auto /* ignored */
                pp = false;
                // SizeToTwips2 also reports through pp whether the value was font-relative, and
                // that is recorded in Em2Used. Percentages are resolved against html.WinWidth as
                // for the margins.
                el = SizeToTwips2(e.TempString, true, true, ref bPercent, true, out pp);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                pStyle.MinHeight = el;
                pStyle.Prop2Used |= (uint)ePropUsed2.MinHeight;
                if (pp) pStyle.Em2Used |= (uint)ePropUsed2.MinHeight;
            }

            if (ExtractSpanStyleAttrib(pProp, "margin-left", out e.TempString))
            {// <length> | <percentage> | auto
                pp = false;
                el = SizeToTwips2(e.TempString, true, true, ref bPercent, true, out pp);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                // margin-left runs after the shorthand, so it replaces the left side set there,
                // including a zero that was stored as 1.
                pStyle.LeftIndent = el;
                pStyle.PropUsed |= (uint)ePropUsed.LeftIndent;
                if (pp) pStyle.EmUsed |= (uint)ePropUsed.LeftIndent;

                pStyle.MarginLeft = el;
                pStyle.Prop2Used |= (uint)ePropUsed2.MarginLeft;
                if (pp) pStyle.Em2Used |= (uint)ePropUsed2.MarginLeft;
            }

            if (ExtractSpanStyleAttrib(pProp, "padding-left", out e.TempString))
            {// <padding-left-value> = <padding-width>
                pp = false;
                el = SizeToTwips2(e.TempString, true, true, ref bPercent, true, out pp);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                // Padding is added to a left indent that a margin already set. For example, a
                // margin-left of 600 twips and a padding-left of 200 give a LeftIndent of 800.
                // Without a margin, the padding alone becomes the indent, and PaddingLeft keeps
                // the padding by itself.
                if (True(pStyle.PropUsed & (uint)ePropUsed.LeftIndent))
                    pStyle.LeftIndent += el;
                else
                    pStyle.LeftIndent = el;
                pStyle.PropUsed |= (uint)ePropUsed.LeftIndent;
                if (pp) pStyle.EmUsed |= (uint)ePropUsed.LeftIndent;

                pStyle.PaddingLeft = el;
                pStyle.Prop2Used |= (uint)ePropUsed2.PaddingLeft;
                if (pp) pStyle.Em2Used |= (uint)ePropUsed2.PaddingLeft;
            }

            if (ExtractSpanStyleAttrib(pProp, "margin-right", out e.TempString))
            {// <length> | <percentage> | auto
                // margin-right, margin-top and margin-bottom override the shorthand sides and
                // store zero as zero.
                el = SizeToTwips(e.TempString, true, true, ref bPercent);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                pStyle.RightIndent = el;
                pStyle.PropUsed |= (uint)ePropUsed.RightIndent;
            }


            if (ExtractSpanStyleAttrib(pProp, "margin-top", out e.TempString))
            {// <length> | <percentage> | auto
                el = SizeToTwips(e.TempString, true, true, ref bPercent);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                pStyle.SpaceBefore = el;
                pStyle.PropUsed |= (uint)ePropUsed.SpaceBefore;
            }

            if (ExtractSpanStyleAttrib(pProp, "margin-bottom", out e.TempString))
            {// <length> | <percentage> | auto
                el = SizeToTwips(e.TempString, true, true, ref bPercent);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                pStyle.SpaceAfter = el;
                pStyle.PropUsed |= (uint)ePropUsed.SpaceAfter;
            }

            if (ExtractSpanStyleAttrib(pProp, "color", out e.TempString))
            {
                // ExtractColor turns the text into a Color, and the Color bit is raised whatever
                // the text was.
                pStyle.color = ExtractColor(e.TempString);
                pStyle.PropUsed |= (uint)ePropUsed.Color;
            }

            if (ExtractSpanStyleAttrib(pProp, "background", out e.TempString))
            {
                // Note: there can be 'auto', 'inherit' etc.
                if (e.TempString.IndexOf("transparent") < 0 &&
                    strcmpi(e.TempString, "none") != 0 &&
                    e.TempString.IndexOf("url") < 0)
                {
                    // background is used only when it holds no transparent or url and is not
                    // exactly none; anything else is parsed as a colour. A white result is swapped
                    // for tc.CLR_WHITE_FORCE, so a white background is stored as that constant
                    // rather than CLR_WHITE.
                    pStyle.BkColor = ExtractColor(e.TempString);
                    if (IsSameColor(pStyle.BkColor, tc.CLR_WHITE))
                        pStyle.BkColor = tc.CLR_WHITE_FORCE;
                    pStyle.PropUsed |= (uint)ePropUsed.BackColor;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "background-color", out e.TempString))
            {
                // background-color skips only the exact word transparent. It runs after background
                // and overrides a colour taken from it.
                if (strcmpi(e.TempString, "transparent") != 0)
                {
                    pStyle.BkColor = ExtractColor(e.TempString);
                    if (IsSameColor(pStyle.BkColor, tc.CLR_WHITE))
                        pStyle.BkColor = tc.CLR_WHITE_FORCE;
                    pStyle.PropUsed |= (uint)ePropUsed.BackColor;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "vertical-align", out e.TempString))
            {
                // valign is set to SUPERSUB_VS_ALIGNTH for any vertical-align value, but the
                // VertAlign bit is raised only for baseline, top, bottom and middle. super and sub
                // set font bits instead and leave valign at that first value.
                pStyle.valign = (int)HTSPAN.SUPERSUB_VS_ALIGNTH;
                if (OurCmp(e.TempString, "baseline"))
                { // actually table cell region.
                    pStyle.valign = (int)HTSPAN.SUPERSUB_VS_ALIGNBL;
                    pStyle.PropUsed |= (uint)ePropUsed.VertAlign;
                }
                else if (OurCmp(e.TempString, "top"))
                {
                    pStyle.valign = (int)HTSPAN.SUPERSUB_VS_ALIGNTOP;
                    pStyle.PropUsed |= (uint)ePropUsed.VertAlign;
                }
                else if (OurCmp(e.TempString, "bottom"))
                {
                    pStyle.valign = (int)HTSPAN.SUPERSUB_VS_ALIGNBOT;
                    pStyle.PropUsed |= (uint)ePropUsed.VertAlign;
                }
                else if (OurCmp(e.TempString, "middle"))
                {
                    pStyle.valign = (int)HTSPAN.SUPERSUB_VS_ALIGNMID;
                    pStyle.PropUsed |= (uint)ePropUsed.VertAlign;
                }
                else if (OurCmp(e.TempString, "super"))
                {
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_SUPER;
                    pStyle.PropUsed |= (uint)ePropUsed.Super;
                }
                else if (OurCmp(e.TempString, "sub"))
                {
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_SUB;
                    pStyle.PropUsed |= (uint)ePropUsed.Sub;
                }
            }
            if (ExtractSpanStyleAttrib(pProp, "text-transform", out e.TempString))
            {
                // capitalize and uppercase map to the same caps bit. lowercase and none set
                // nothing.
                if (OurCmp(e.TempString, "capitalize") || OurCmp(e.TempString, "uppercase"))
                {
                    pStyle.FontStyles |= (uint)HTSFNT.HTSFNT_CAPITAL;
                    pStyle.PropUsed |= (uint)ePropUsed.FontCaps;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "text-align", out e.TempString))
            {
                // Anything other than right, center or justify, including left and unknown words,
                // gives left alignment, and the TextAlign bit is raised in every case.
                e.TempString = e.TempString.Trim();
                if (OurCmp(e.TempString, "right"))
                    pStyle.ParaFlags |= (uint)PARAFLAGS.HTS_PF_ALGN_RIGHT;
                else if (OurCmp(e.TempString, "center"))
                    pStyle.ParaFlags |= (uint)PARAFLAGS.HTS_PF_ALGN_HCENTER;
                else if (OurCmp(e.TempString, "justify"))
                    pStyle.ParaFlags |= (uint)PARAFLAGS.HTS_PF_ALGN_JUSTIFIED;
                else
                    pStyle.ParaFlags |= (uint)PARAFLAGS.HTS_PF_ALGN_LEFT;
                pStyle.PropUsed |= (uint)ePropUsed.TextAlign;
            }

            if (ExtractSpanStyleAttrib(pProp, "text-indent", out e.TempString))
            {
                el = SizeToTwips(e.TempString, true, true, ref bPercent);

                if (bPercent)
                {
                    el = html.WinWidth * -el / 100;
                    el = ScrToTwipsX(el);
                }

                // The indent is written both to InitIndent and to TextIndent, with a bit raised in
                // each flag word.
                pStyle.InitIndent = el;
                pStyle.PropUsed |= (uint)ePropUsed.TextIndent;
                pStyle.TextIndent = el;
                pStyle.Prop2Used |= (uint)ePropUsed2.TextIndent;
            }

            // Span / table related

            if (ExtractSpanStyleAttrib(pProp, "width", out e.TempString))
            {
                // width and height use the separate flag pc_b and get no WinWidth scaling, so the
                // SizeToTwips result is stored as it comes.
                pStyle.width = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.PropUsed |= (uint)ePropUsed.TableWidth;
            }
            if (ExtractSpanStyleAttrib(pProp, "height", out e.TempString))
            {
                pStyle.height = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.PropUsed |= (uint)ePropUsed.TableHeight;
            }
            if (ExtractSpanStyleAttrib(pProp, "padding", out e.TempString))
            {
                // The padding shorthand passes its whole text to SizeToTwips and writes the result
                // to all four sides. It runs after the first padding-left block, so PaddingLeft
                // from that block is replaced, while the LeftIndent sum stays.
                pStyle.PaddingRight = pStyle.PaddingBot =
                pStyle.PaddingLeft = pStyle.PaddingTop = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.Prop2Used |= (uint)(ePropUsed2.PaddingTop | ePropUsed2.PaddingBot |
                    ePropUsed2.PaddingLeft | ePropUsed2.PaddingRight);
            }
            // padding-left is read a second time. PaddingLeft gets the unscaled SizeToTwips result
            // and overrides the padding shorthand, while LeftIndent keeps the value added above.
            if (ExtractSpanStyleAttrib(pProp, "padding-left", out e.TempString))
            {
                pStyle.PaddingLeft = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.Prop2Used |= (uint)ePropUsed2.PaddingLeft;
            }
            if (ExtractSpanStyleAttrib(pProp, "padding-right", out e.TempString))
            {
                pStyle.PaddingRight = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.Prop2Used |= (uint)ePropUsed2.PaddingRight;
            }
            if (ExtractSpanStyleAttrib(pProp, "padding-top", out e.TempString))
            {
                pStyle.PaddingTop = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.Prop2Used |= (uint)ePropUsed2.PaddingTop;
            }
            if (ExtractSpanStyleAttrib(pProp, "padding-bottom", out e.TempString))
            {
                pStyle.PaddingBot = SizeToTwips(e.TempString, true, true, ref pc_b);
                pStyle.Prop2Used |= (uint)ePropUsed2.PaddingBot;
            }

            if (ExtractSpanStyleAttrib(pProp, "border", out e.TempString))
            {
                // GetStyBorder returns a twip width and a colour, each with a flag saying whether
                // the shorthand contained it. Only the flagged parts are stored.
                GetStyBorder(html, e.TempString, out WidthUsed, out el, out ColorUsed, out cr);

                if (WidthUsed && el > 0)
                {
                    pStyle.BorderWidth = el;
                    pStyle.PropUsed |= (uint)ePropUsed.BorderWidth;
                }
                else
                {
                    // avoid using 0 width border coz it will force border-style:double to be used.
                    pStyle.Prop2Used |= (uint)ePropUsed2.BorderWidthSave;
                }
                if (ColorUsed)
                {
                    pStyle.BorderColor = cr;
                    pStyle.PropUsed |= (uint)ePropUsed.BorderColor;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "border-top", out e.TempString))
            {
                // Unlike the border shorthand, a side stores any width that was given, so 0px is
                // stored and flagged.
                GetStyBorder(html, e.TempString, out WidthUsed, out el, out ColorUsed, out cr);

                if (WidthUsed)
                {
                    pStyle.BrdrTopWidth = el;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrTopWidth;
                }
                if (ColorUsed)
                {
                    pStyle.BrdrTopColor = cr;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrTopColor;
                }
            }
            if (ExtractSpanStyleAttrib(pProp, "border-bottom", out e.TempString))
            {
                GetStyBorder(html, e.TempString, out WidthUsed, out el, out ColorUsed, out cr);

                if (WidthUsed)
                {
                    pStyle.BrdrBotWidth = el;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrBotWidth;
                }
                if (ColorUsed)
                {
                    pStyle.BrdrBotColor = cr;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrBotColor;
                }
            }
            if (ExtractSpanStyleAttrib(pProp, "border-left", out e.TempString))
            {
                GetStyBorder(html, e.TempString, out WidthUsed, out el, out ColorUsed, out cr);
                if (WidthUsed)
                {
                    pStyle.BrdrLeftWidth = el;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrLeftWidth;
                }
                if (ColorUsed)
                {
                    pStyle.BrdrLeftColor = cr;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrLeftColor;
                }
            }
            if (ExtractSpanStyleAttrib(pProp, "border-right", out e.TempString))
            {
                GetStyBorder(html, e.TempString, out WidthUsed, out el, out ColorUsed, out cr);

                if (WidthUsed)
                {
                    pStyle.BrdrRightWidth = el;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrRightWidth;
                }
                if (ColorUsed)
                {
                    pStyle.BrdrRightColor = cr;
                    pStyle.Prop2Used |= (uint)ePropUsed2.BrdrRightColor;
                }
            }

            // border-style decides which width bits stay raised. b1 records a shorthand width and
            // b2 any per-side width. All of those bits are cleared, then raised again only for
            // sides whose style draws a line.
            if (ExtractSpanStyleAttrib(pProp, "border-style", out e.TempString))
            {
                k = 0;
                b1 = True(pStyle.PropUsed & (uint)ePropUsed.BorderWidth);
                b2 = True(pStyle.Prop2Used & (uint)(ePropUsed2.BrdrLeftWidth |
                    ePropUsed2.BrdrTopWidth |
                    ePropUsed2.BrdrRightWidth |
                    ePropUsed2.BrdrBotWidth));
                // reset all width or color
                hc.ResetUintFlag(ref pStyle.PropUsed, (uint)ePropUsed.BorderWidth);
                hc.ResetUintFlag(ref pStyle.Prop2Used, (uint)(ePropUsed2.BrdrLeftWidth |
                    ePropUsed2.BrdrTopWidth |
                    ePropUsed2.BrdrRightWidth |
                    ePropUsed2.BrdrBotWidth));

                // When only a shorthand width exists, its width and colour are first copied to all
                // four sides, so per-side bits raised below have values behind them. For example,
                // border: 2px solid red followed by border-style: none solid copies 2px and red to
                // every side, then leaves top and bottom off and turns left and right on.
                if (b1 && !b2)
                { // reinstate the default border.
                    pStyle.BrdrRightWidth = pStyle.BrdrLeftWidth =
                        pStyle.BrdrBotWidth = pStyle.BrdrTopWidth =
                        pStyle.BorderWidth;
                    pStyle.BrdrRightColor = pStyle.BrdrLeftColor =
                        pStyle.BrdrBotColor = pStyle.BrdrTopColor =
                        pStyle.BorderColor;
                    b2 = true;
                }

                arr = e.TempString.Split(' ');
                k = arr.Length;

                // A single keyword restores exactly the bits that were set before. If the keyword
                // is none, hidden or dotted, none of them are restored.
                if (k == 1)
                { // 1 value, ALL
                    if (BorderSet(html, arr[0]))
                    {
                        if (b1) pStyle.PropUsed |= (uint)ePropUsed.BorderWidth;
                        if (b2) pStyle.Prop2Used |= (uint)(
                        ePropUsed2.BrdrLeftWidth |
                        ePropUsed2.BrdrRightWidth |
                        ePropUsed2.BrdrBotWidth | ePropUsed2.BrdrTopWidth);
                    }
                }
                else if (k == 2)
                { // 2 values, 1st for top & bottom, 2nd for left & right
                    // With two to four keywords, only per-side bits are raised, never the
                    // shorthand BorderWidth bit, and a side can be raised even if no width was
                    // given for it. More than four keywords leaves every width bit cleared.
                    if (BorderSet(html, arr[0])) // top & bot
                        pStyle.Prop2Used |= (uint)(ePropUsed2.BrdrTopWidth | ePropUsed2.BrdrBotWidth);
                    if (BorderSet(html, arr[1])) // left & right
                        pStyle.Prop2Used |= (uint)(ePropUsed2.BrdrLeftWidth | ePropUsed2.BrdrRightWidth);
                }
                else if (k == 3)
                { // 3 values, 1st for top, 2nd for left & right, 3rd for bottom
                    if (BorderSet(html, arr[0])) // top
                        pStyle.Prop2Used |= (uint)ePropUsed2.BrdrTopWidth;
                    if (BorderSet(html, arr[1])) // left & right
                        pStyle.Prop2Used |= (uint)(ePropUsed2.BrdrLeftWidth | ePropUsed2.BrdrRightWidth);
                    if (BorderSet(html, arr[2])) // bottom
                        pStyle.Prop2Used |= (uint)ePropUsed2.BrdrBotWidth;
                }
                else if (k == 4)
                { // 4 values, 1 value each for top, right, bottom, left in that order. 
                    if (BorderSet(html, arr[0])) // top
                        pStyle.Prop2Used |= (uint)ePropUsed2.BrdrTopWidth;
                    if (BorderSet(html, arr[1])) // right
                        pStyle.Prop2Used |= (uint)ePropUsed2.BrdrRightWidth;
                    if (BorderSet(html, arr[2])) // bottom
                        pStyle.Prop2Used |= (uint)ePropUsed2.BrdrBotWidth;
                    if (BorderSet(html, arr[3])) // left
                        pStyle.Prop2Used |= (uint)ePropUsed2.BrdrLeftWidth;
                }
            }

            if (ExtractSpanStyleAttrib(pProp, "page-break-before", out e.TempString))
            {
                // Page breaks are recorded only for values that start with always; other values
                // raise nothing.
                if (e.TempString.StartsWith("always"))
                    pStyle.PropUsed |= (uint)ePropUsed.PageBreakBefore;
            }
            if (ExtractSpanStyleAttrib(pProp, "page-break-after", out e.TempString))
            {
                if (e.TempString.StartsWith("always"))
                    pStyle.PropUsed |= (uint)ePropUsed.PageBreakAfter;
            }

            #endregion

            if (ExtractSpanStyleAttrib(pProp, "list-style-type", out s))
            {
                // This property is read into s instead of e.TempString. GetListStyleType writes
                // BltChar and ListType directly into the style.
                GetListStyleType(html, s, out pStyle.BltChar, out pStyle.ListType);
                pStyle.Prop2Used |= (uint)ePropUsed2.ListStyleType;
            }

            return true;
        }
        /// <summary>
        /// Maps a trimmed list-style-type keyword to a bullet character and numbering type, and
        /// always returns true. The defaults are bullet 1 and list type 0, which is also the result
        /// for disk and for any word not matched. none sets both to 255. Bullet keywords change
        /// only pBltChar: circle gives 'o' and square gives 3. Numbering keywords change only
        /// pListType and keep the default bullet. lower-greek and lower-latin share the lower-alpha
        /// style, and upper-latin shares upper-alpha.
        /// </summary>
        internal bool GetListStyleType(hc.ClsHtml html, string str, out int pBltChar, out int pListType)
        {
            str = str.Trim();
            pListType = 0;
            pBltChar = 1;
            // disk, circle, square, decimal, decimal-leading-zero, lower-roman 
            // upper-roman, lower-greek, lower-alpha, lower-latin, upper-alpha, 
            // url character
            // http://www.htmlcodetutorial.com/cascadingstylesheets/_LIST_STYLE_TYPE.html
            if (strcmpi(str, "none") == 0)
                pBltChar = pListType = 255;
            else if (strcmpi(str, "circle") == 0)
                pBltChar = 'o';
            else if (strcmpi(str, "disk") == 0)
                pBltChar = 1; // same as the normal <UL>, ideally it should be converted to symbol font to show solid circle.
            else if (strcmpi(str, "square") == 0)
                pBltChar = 3; // ideally it is numerator-minus in symbol font 
            else if (strcmpi(str, "decimal") == 0)
                pListType = (int)HTListType.HTS_NUMST_NUM;
            else if (strcmpi(str, "decimal-leading-zero") == 0)
                pListType = (int)HTListType.HTS_NUMST_NUM0;
            else if (strcmpi(str, "lower-alpha") == 0)
                pListType = (int)HTListType.HTS_NUMST_ALPHA;
            else if (strcmpi(str, "lower-greek") == 0)
                pListType = (int)HTListType.HTS_NUMST_ALPHA;
            else if (strcmpi(str, "lower-latin") == 0)
                pListType = (int)HTListType.HTS_NUMST_ALPHA;
            else if (strcmpi(str, "lower-roman") == 0)
                pListType = (int)HTListType.HTS_NUMST_ROMAN;
            else if (strcmpi(str, "upper-alpha") == 0)
                pListType = (int)HTListType.HTS_NUMST_BIGALPHA;
            else if (strcmpi(str, "upper-latin") == 0)
                pListType = (int)HTListType.HTS_NUMST_BIGALPHA;
            else if (strcmpi(str, "upper-roman") == 0)
                pListType = (int)HTListType.HTS_NUMST_BIGROMAN;

            return true;
        }

        /// <summary>
        /// True for every border-style except none, hidden and dotted. dashed, double, groove and
        /// unknown words all count as drawing a line.
        /// </summary>
        internal bool BorderSet(hc.ClsHtml html, string str)
        {
            return strcmpi(str, "none") != 0 &&
                strcmpi(str, "hidden") != 0 &&
                strcmpi(str, "dotted") != 0;
        }

        /// <summary>
        /// Parses a border shorthand such as "10px groove #cccccc". Tokens starting with a digit or
        /// '.', and thin/medium/thick, are widths. "none" clears the width and blocks any later
        /// width tokens. "solid" is only noted. Any other token is tried as a colour. When neither
        /// a width, a colour, solid nor none is found, a 40-twip width is reported. The width is in twips
        /// and the colour defaults to black.
        /// </summary>
        internal bool GetStyBorder(hc.ClsHtml html, string StyleStr,
            out bool WidthUsed, out int pWidth, out bool ColorUsed, out Color pColor)
        {
            int i, j;
            bool IsWidth, IsColor;
            bool style_none = false, style_solid = false;
            Color cr;
            string[] arr;
            string s;
            bool b1;

            // The outputs start as no width, no colour and black, and only tokens that are
            // recognised change them.
            WidthUsed = ColorUsed = false;
            pWidth = 0;
            pColor = hc.CLR_BLACK;

            // Splitting on single spaces always yields at least one token, so j > 0 always holds.
            // Empty tokens from repeated spaces are skipped in the loop.
            arr = StyleStr.Split(' ');
            j = arr.Length;

            // format of border is
            // border:10px groove #cccccc/* or color name defined in html */; */
            if (j > 0)
            {
                for (i = 0; i < j; i++)
                {
                    if (arr[i] == null || arr[i].Length == 0)
                        continue;

                    // A token counts as a width when it starts with a digit or '.', or is thin,
                    // medium or thick. Any other token, such as one starting with '-', goes to the
                    // keyword and colour branch.
                    IsWidth = false;
                    // is it a pixel?
                    if (arr[i][0] >= '0' && arr[i][0] <= '9')
                        IsWidth = true;
                    else if (arr[i][0] == '.')
                        IsWidth = true;
                    else if (strcmpi(arr[i], "thin") == 0)
                        IsWidth = true;
                    else if (strcmpi(arr[i], "medium") == 0)
                        IsWidth = true;
                    else if (strcmpi(arr[i], "thick") == 0)
                        IsWidth = true;

                    if (IsWidth)
                    {
                        // Once none has been seen, later width tokens are ignored. A width that
                        // came before none is cleared by the none branch.
                        if (!style_none)
                        {
                            WidthUsed = true;
                            pWidth = GetStyBorderWidth(html, arr[i]);
                        }
                    }
                    else
                    {
                        if (strcmpi(arr[i], "none") == 0)
                        {
                            style_none = true;
                            WidthUsed = false;
                            pWidth = 0;
                        }
                        else if (strcmpi(arr[i], "solid") == 0)
                        {
                            style_solid = true;
                        }
                        else
                        {
                            s = arr[i];
                            // An rgb(...) written with spaces is split across tokens, for example
                            // "rgb(10," "20," "30)". When at least two tokens follow, they are
                            // joined on to give "rgb(10,20,30)".
                            b1 = arr[i].ToLower().IndexOf("rgb(") == 0 && i + 2 < j;
                            if (b1)
                            {
                                s = s + arr[i + 1] + arr[i + 2];
                            }
                            // ExtractColor2 reports through IsColor whether the text was a colour,
                            // so style words such as groove or dashed are passed over. The two
                            // borrowed tokens are skipped only when the joined rgb text parses.
                            cr = ExtractColor2(s, out IsColor);
                            if (IsColor)
                            {
                                ColorUsed = true;
                                pColor = cr;
                                if (b1)
                                {
                                    i += 2;
                                }
                            }
                        }
                    }
                }
                // A bare style such as "groove" still yields a visible border of 40 twips, the
                // same as medium. "solid" and "none" alone do not get this default.
                if (!WidthUsed && !ColorUsed && !style_solid && !style_none)
                {
                    WidthUsed = true;
                    pWidth = 40;
                }
            }
            return true;
        }

        /// <summary>
        /// Keyword widths are fixed twip values: thin 20, medium 40 and thick 60, which are 1, 2
        /// and 3 points. Anything else goes to SizeToTwips, and any percent flag it sets is
        /// dropped.
        /// </summary>
        internal int GetStyBorderWidth(hc.ClsHtml html, string width)
        {
            bool bPercent = false;
            if (strcmpi(width, "thin") == 0)
                return 20;
            else if (strcmpi(width, "medium") == 0)
                return 40;
            else if (strcmpi(width, "thick") == 0)
                return 60;
            else
                return SizeToTwips(width, true, true, ref bPercent);
        }

        /// <summary>
        /// Appends pStyText to e.pStyleBuf, starting from an empty string when the buffer is null.
        /// Null or empty text changes nothing, pieces are joined with no separator, and the result
        /// is always true.
        /// </summary>
        internal bool BuildStyleBuf(hc.ClsHtml html, string pStyText)
        {
            int el;

            if (pStyText == null || (el = pStyText.Length) == 0)
                return true;

            if (e.pStyleBuf == null)
                e.pStyleBuf = "";

            e.pStyleBuf += pStyText;

            return true;
        }
	}
}
