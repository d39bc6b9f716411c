/*
 * Checks how CIn's GetStyleProps turns CSS declaration text into a ClsHtsStyle. Each test parses a
 * snippet through the Style helper, then reads the resulting fields and the PropUsed and Prop2Used
 * bits that mark which properties were set. Sizes are in twips, at 20 per point and 1440 per inch,
 * and percentages come back negated. Pixel and percent lengths are checked against the parser's
 * own ScrToTwipsX and ScrToTwipsY rather than against fixed numbers. One CIn instance is shared by
 * every test.
 */
using System.Drawing;
using CalvoTia.HT;
using CalvoTia.TE;
using Xunit;
using hc = CalvoTia.HT.HTCEblocks.HTConvert;

public class CInTests
{
    static readonly CIn cin = new CIn();

    /// <summary>
    /// Parses with a window width of 800 pixels, which percent margins are measured against, and
    /// fails the test if the parser reports failure.
    /// </summary>
    static hc.ClsHtsStyle Style(string css)
    {
        hc.ClsHtsStyle st;
        Assert.True(cin.GetStyleProps(new hc.ClsHtml { WinWidth = 800 }, css, css.Length, out st));
        return st;
    }

    /// <summary>
    /// A property counts as given only when its bit is set; the fields of properties whose bit is
    /// clear are not checked.
    /// </summary>
    static bool Has(hc.ClsHtsStyle st, ePropUsed bit) { return (st.PropUsed & (uint)bit) != 0; }
    static bool Has2(hc.ClsHtsStyle st, ePropUsed2 bit) { return (st.Prop2Used & (uint)bit) != 0; }

    [Fact]
    public void FontShorthandTakesStyleWordsSizeAndFirstTypeface()
    {
        var st = Style("font: bold italic 12pt Georgia,serif Other");
        Assert.Equal((uint)(HTSFNT.HTSFNT_BOLD | HTSFNT.HTSFNT_ITALIC), st.FontStyles);
        // 12pt is 12 × 20 = 240 twips. The shorthand keeps Georgia as written, whereas font-family
        // with the same list gives Times New Roman.
        Assert.Equal(240, st.TwipsSize);
        Assert.Equal("Georgia", st.TypeFace);
        Assert.Equal(300, Style("font: large Arial").TwipsSize);
        // A percentage is stored as its negated value, so 120% gives -120.
        Assert.Equal(-120, Style("font: 120% Arial").TwipsSize);
        var px = Style("font: bold 30px Georgia");
        Assert.Equal(cin.ScrToTwipsY(30), px.TwipsSize);
        Assert.Equal("Georgia", px.TypeFace);
        // Style words are still picked up when they follow the family name.
        Assert.Equal((uint)HTSFNT.HTSFNT_ITALIC, Style("font: Georgia italic").FontStyles);
    }

    [Fact]
    public void FontSizeKeywordsAndUnits()
    {
        Assert.Equal(122, Style("font-size: xx-small").TwipsSize);
        Assert.Equal(192, Style("font-size: small").TwipsSize);
        Assert.Equal(375, Style("font-size: x-large").TwipsSize);
        Assert.Equal(200, Style("font-size: 10pt").TwipsSize);
        Assert.Equal(-150, Style("font-size: 150%").TwipsSize);
        Assert.Equal(cin.ScrToTwipsY(16), Style("font-size: 16px").TwipsSize);
        // A bare number is read as pixels.
        Assert.Equal(cin.ScrToTwipsY(16), Style("font-size: 16").TwipsSize);
        var em = Style("font-size: 1.5em");
        // 1.5em gives 360, which is 1.5 times a 240-twip (12pt) base, and EmUsed records that the
        // font size was given in em.
        Assert.Equal(360, em.TwipsSize);
        Assert.Equal((uint)ePropUsed.FontSize, em.EmUsed);
        // A zero size leaves the FontSize bit clear.
        Assert.False(Has(Style("font-size: 0"), ePropUsed.FontSize));
    }

    [Fact]
    public void FontFamilyMapsGenericFamiliesOfTheWholeList()
    {
        // When any entry of the list is a generic family, its mapped face replaces the first name,
        // so Helvetica gives arial. With no generic entry, as in Verdana, Tahoma, the first name
        // is kept.
        Assert.Equal("arial", Style("font-family: Helvetica, sans-serif").TypeFace);
        Assert.Equal("Times New Roman", Style("font-family: Georgia, serif").TypeFace);
        Assert.Equal("Verdana", Style("font-family: Verdana, Tahoma").TypeFace);
    }

    [Fact]
    public void PropertyNamesMatchExactlyAndAbsentOnesStayClear()
    {
        // Each of these names shares only part of its text with a checked property, so none of
        // them may set the bits tested below.
        var st = Style("font-size: 10pt; background-color: red; border-top: 1pt solid; margin-left: 1pt");
        Assert.False(Has(st, ePropUsed.FontTypeFace));
        Assert.False(Has(st, ePropUsed.Color));
        Assert.False(Has(st, ePropUsed.BorderWidth));
        Assert.False(Has(st, ePropUsed.SpaceBefore));
        // Upper case, a blank before the colon and a trailing semicolon still match, and Color is
        // then the only bit set.
        Assert.Equal((uint)ePropUsed.Color, Style("COLOR : red ;").PropUsed);
    }

    [Fact]
    public void MarginsPercentagesAndPadding()
    {
        var all = Style("margin: 10pt");
        Assert.Equal(new[] { 200, 200, 200, 200 }, new[] { all.SpaceBefore, all.SpaceAfter, all.LeftIndent, all.RightIndent });
        var four = Style("margin: 0 1pt 2pt 3pt");
        // Four values run top, right, bottom, left. Top 0 gives 1, right 1pt gives 20, bottom 2pt
        // gives 40 and left 3pt gives 60; they are listed here in the order before, after, left,
        // right.
        Assert.Equal(new[] { 1, 40, 60, 20 }, new[] { four.SpaceBefore, four.SpaceAfter, four.LeftIndent, four.RightIndent });
        // Percent margins are taken of the 800-pixel window width: 10% is 80 pixels and 50% is
        // 400.
        Assert.Equal(cin.ScrToTwipsX(80), Style("margin: 10%").SpaceBefore);
        Assert.Equal(cin.ScrToTwipsX(400), Style("margin-left: 50%").LeftIndent);
        // The later margin-top overrides the top set by the shorthand: 20pt is 400 twips.
        Assert.Equal(400, Style("margin: 10%; margin-top: 20pt").SpaceBefore);

        var pad = Style("margin-left: 1in; padding-left: 10pt");
        // LeftIndent sums margin and padding, 1in (1440) plus 10pt (200) giving 1640, while
        // MarginLeft and PaddingLeft keep the two parts.
        Assert.Equal(1640, pad.LeftIndent);
        Assert.Equal(1440, pad.MarginLeft);
        Assert.Equal(200, pad.PaddingLeft);
        // 1cm is 1440 / 2.54 = 566.9, rounded to 567 twips.
        Assert.Equal(567, Style("padding-left: 1cm").LeftIndent);
        Assert.Equal(720, Style("text-indent: 0.5in").InitIndent);
    }

    [Fact]
    public void ColoursAndTheWhiteBackground()
    {
        Assert.Equal(Color.FromArgb(255, 0, 0), Style("color: #f00").color);
        Assert.Equal(Color.FromArgb(0, 128, 255), Style("color: rgb(0, 128, 255)").color);
        Assert.Equal(Color.FromArgb(0, 128, 0), Style("color: green").color);
        // The keyword white gives the forcing white value, whereas #ffffff must not give plain
        // CLR_WHITE.
        Assert.Equal(TEConvert.CLR_WHITE_FORCE, Style("background: white").BkColor);
        Assert.NotEqual(TEConvert.CLR_WHITE, Style("background-color: #ffffff").BkColor);
        Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56), Style("background-color: #123456").BkColor);
        // An image background or transparent leaves BackColor unset.
        Assert.False(Has(Style("background: url(a.png)"), ePropUsed.BackColor));
        Assert.False(Has(Style("background-color: transparent"), ePropUsed.BackColor));
    }

    [Fact]
    public void TextAlignAndVerticalAlign()
    {
        Assert.Equal((uint)PARAFLAGS.HTS_PF_ALGN_RIGHT, Style("text-align: right").ParaFlags);
        Assert.Equal((uint)PARAFLAGS.HTS_PF_ALGN_HCENTER, Style("text-align: center").ParaFlags);
        Assert.Equal((uint)PARAFLAGS.HTS_PF_ALGN_JUSTIFIED, Style("text-align:justify").ParaFlags);
        // start is treated as left.
        Assert.Equal((uint)PARAFLAGS.HTS_PF_ALGN_LEFT, Style("text-align: start").ParaFlags);

        var sup = Style("vertical-align: super");
        Assert.Equal((uint)HTSFNT.HTSFNT_SUPER, sup.FontStyles);
        // super becomes a font style rather than a vertical alignment, so the VertAlign bit stays
        // clear; top sets both valign and the bit.
        Assert.False(Has(sup, ePropUsed.VertAlign));
        var top = Style("vertical-align: top");
        Assert.Equal((int)HTSPAN.SUPERSUB_VS_ALIGNTOP, top.valign);
        Assert.True(Has(top, ePropUsed.VertAlign));
    }

    [Fact]
    public void BorderShorthandAndStyleSideCounts()
    {
        var b = Style("border: 2pt solid red");
        Assert.Equal(40, b.BorderWidth);
        Assert.Equal(Color.FromArgb(255, 0, 0), b.BorderColor);
        Assert.Equal(Color.FromArgb(1, 2, 3), Style("border: thick rgb(1, 2, 3)").BorderColor);
        // thick alone gives 60 twips (3pt) and a style keyword alone gives 40 (2pt). The rgb()
        // colour is read whole despite the blanks inside it.
        Assert.Equal(60, Style("border: thick rgb(1, 2, 3)").BorderWidth);
        Assert.Equal(40, Style("border: groove").BorderWidth);
        var none = Style("border: 0 solid");
        // A zero width clears BorderWidth but sets BorderWidthSave.
        Assert.False(Has(none, ePropUsed.BorderWidth));
        Assert.True(Has2(none, ePropUsed2.BorderWidthSave));
        Assert.False(Has(Style("border: none"), ePropUsed.BorderWidth));
        Assert.False(Has2(Style("border-top: none"), ePropUsed2.BrdrTopWidth));

        // Two border-style values give top and bottom, then left and right. solid none keeps the
        // shorthand's 1pt (20 twips) on top and bottom and drops the left and right widths. The
        // left colour is still recorded, and the all-sides BorderWidth bit is cleared.
        var two = Style("border: 1pt solid blue; border-style: solid none");
        Assert.Equal(20, two.BrdrTopWidth);
        Assert.Equal(Color.FromArgb(0, 0, 255), two.BrdrLeftColor);
        Assert.True(Has2(two, ePropUsed2.BrdrTopWidth) && Has2(two, ePropUsed2.BrdrBotWidth));
        Assert.False(Has2(two, ePropUsed2.BrdrLeftWidth) || Has2(two, ePropUsed2.BrdrRightWidth));
        Assert.False(Has(two, ePropUsed.BorderWidth));
        // A single border-style value applies to all four sides, so BorderWidth stays set.
        Assert.True(Has(Style("border: 1pt solid; border-style: double"), ePropUsed.BorderWidth));
        var four = Style("border-left: 3pt solid; border-style: none none none solid");
        // Of four values only the fourth, the left side, is solid, so of top and left only the
        // left bit remains.
        Assert.Equal((uint)ePropUsed2.BrdrLeftWidth, four.Prop2Used & (uint)(ePropUsed2.BrdrLeftWidth | ePropUsed2.BrdrTopWidth));
    }

    [Fact]
    public void ListStyleType()
    {
        var none = Style("list-style-type: none");
        // none stores 255 in both BltChar and ListType, and an unknown name falls back to 1 and 0.
        Assert.Equal(255, none.BltChar);
        Assert.Equal(255, none.ListType);
        Assert.Equal('o', Style("list-style-type: circle").BltChar);
        Assert.Equal((int)HTListType.HTS_NUMST_BIGROMAN, Style("list-style-type: upper-roman").ListType);
        var unknown = Style("list-style-type: fancy");
        Assert.Equal(1, unknown.BltChar);
        Assert.Equal(0, unknown.ListType);
    }
}
