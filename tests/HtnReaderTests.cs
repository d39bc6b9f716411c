/*
 * Runs HTML through a Tern editor wired to an Htn reader and checks the RTF that Tern ends up
 * holding: colour table, paragraph and character formatting, pictures, and how text and markup are
 * cleaned. NewTern links the two objects both ways, by assembly and by object, before any read.
 * Import loads an HTML string through SetTerBuffer and returns GetTerBuffer's RTF. An optional
 * Picture handler sees each img source and may replace the name or skip the picture.
 */
using System.IO;
using CalvoTia.HT;
using CalvoTia.TE;
using Xunit;

public class HtnReaderTests
{
    /// <summary>
    /// PNG bytes, written to disk so that img tags have a real file to load.
    /// </summary>
    static readonly byte[] Png = System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGP4z8AARwzEcQCukw/x0F8jngAAAABJRU5ErkJggg==");

    static Tern NewTern(out Htn htn)
    {
        Tern tern = Htn.HtnTern();
        htn = new Htn(tern);
        tern.TerSetHtnAssembly(System.Reflection.Assembly.GetAssembly(htn.GetType()));
        tern.TerSetHtnObject(htn);
        return tern;
    }

    static string Import(string html, Htn.EventPicture onPicture = null)
    {
        Htn htn;
        Tern tern = NewTern(out htn);
        if (onPicture != null) htn.Picture += onPicture;
        Assert.True(tern.SetTerBuffer(html, ""));
        return tern.GetTerBuffer();
    }

    [Fact]
    public void HtmlThroughTernAndHtnBecomesRtf()
    {
        string dir = WhnTests.TempDir(), file = Path.Combine(dir, "page.htm");
        File.WriteAllBytes(Path.Combine(dir, "pic.png"), Png);
        // The file starts with a byte order mark. The h1 colour comes from the style block, so
        // blue is colour 1 and the paragraph's red border is colour 2.
        File.WriteAllText(file, "\ufeff<html><head><title>No</title><style>h1 { color: #0000ff }</style></head><body>" +
            "<h1 style=\"text-align: center\">Head</h1><p style=\"margin-left: 1in; border: 1pt solid red\">Text<img src=\"" +
            Path.Combine(dir, "pic.png") + "\"></p></body></html>");
        Htn htn;
        Tern tern = NewTern(out htn);
        string seen = null;
        htn.Picture += (object sender, ref string name) => { seen = name; return 0; };
        Assert.True(tern.ReadTerFile(file));
        string rtf = tern.GetTerBuffer();

        Assert.StartsWith("{\\rtf1", rtf);
        Assert.Contains("{\\colortbl;\\red0\\green0\\blue255;\\red255\\green0\\blue0;}", rtf);
        Assert.Contains("\\pard\\qc\\li0\\ri0\\fi0\\sb0\\sa0 {\\plain\\f0\\fs48\\b\\cf1 Head}\\par", rtf);
        Assert.Contains("\\li1440", rtf);
        Assert.Contains("\\brdrt\\brdrs\\brdrw20\\brdrcf2", rtf);
        Assert.Contains("{\\pict\\pngblip\\picw4\\pich4", rtf);
        // The title text must not reach the body.
        Assert.DoesNotContain("No", rtf);
        Assert.Equal(Path.Combine(dir, "pic.png"), seen);
        Assert.Equal(2, tern.Paras.Count);
        // The picture is the second run of the second paragraph, after Text.
        Assert.NotNull(tern.Paras[1].Runs[1].Pict);

        // Output format 4 makes GetTerBuffer give HTML instead of RTF.
        tern.TerSetOutputFormat(4);
        Assert.Contains("<b>Head</b>", tern.GetTerBuffer());
    }

    [Fact]
    public void PictureHandlerCanSkipOrRenameThePicture()
    {
        string dir = WhnTests.TempDir(), png = Path.Combine(dir, "b.png");
        File.WriteAllBytes(png, Png);
        // The handler renames the missing source to a real file; returning 1 drops the picture and
        // returning 0 keeps it.
        Assert.DoesNotContain("\\pict", Import("<p>x<img src=\"missing.png\"></p>", (object s, ref string n) => { n = png; return 1; }));
        Assert.Contains("\\pict", Import("<p>x<img src=\"missing.png\"></p>", (object s, ref string n) => { n = png; return 0; }));
    }

    [Fact]
    public void CharacterFormatsNestAndClose()
    {
        string rtf = Import("<p>a<b>b<i>c<u>d</u></i>e</b>f<sup>g</sup><s>h</s><font size=\"+1\" color=\"red\">i</font>j</p>");
        // Each format stays on until its end tag. Font size +1 moves 12pt (fs24) to 14pt (fs28),
        // and red becomes colour 1.
        Assert.Contains("{\\plain\\f0\\fs24 a}{\\plain\\f0\\fs24\\b b}{\\plain\\f0\\fs24\\b\\i c}{\\plain\\f0\\fs24\\b\\i\\ul d}{\\plain\\f0\\fs24\\b e}" +
            "{\\plain\\f0\\fs24 f}{\\plain\\f0\\fs24\\super g}{\\plain\\f0\\fs24\\strike h}{\\plain\\f0\\fs28\\cf1 i}{\\plain\\f0\\fs24 j}", rtf);
        // an end tag closes what was opened inside it
        Assert.Contains("{\\plain\\f0\\fs24\\b x}\\par\r\n\\pard\\ql\\li0\\ri0\\fi0\\sb0\\sa0 {\\plain\\f0\\fs24 y}\\par", Import("<p><b>x</p><p> y</b></p>"));
    }

    [Fact]
    public void PercentageTakesTheInheritedSize()
    {
        string rtf = Import("<p style=\"font-size: 20pt\">a<span style=\"font-size: 50%\">b<span style=\"font-size: 150%\">c</span></span></p>");
        // Percentages apply to the inherited size: 50% of 20pt is 10pt (fs20), and 150% of that
        // 10pt is 15pt (fs30), not 150% of the outer 20pt.
        Assert.Contains("{\\plain\\f0\\fs40 a}{\\plain\\f0\\fs20 b}{\\plain\\f0\\fs30 c}", rtf);
    }

    [Fact]
    public void TagAndClassRulesComeBeforeInlineStyle()
    {
        // The tag rule gives bold, the class rule green and italic, and the inline style overrides
        // the colour to blue. The span.y rule sets Arial as font 1, and the comment in the style
        // block is skipped.
        string rtf = Import("<style>/* c */ p { color: red; font-weight: bold } .x { color: green; font-style: italic } span.y { font-family: Arial }</style>" +
            "<p class=\"x\">a</p><p class=\"x\" style=\"color: blue\">b<span class=\"y\">c</span></p>");
        Assert.Contains("\\red0\\green128\\blue0;\\red0\\green0\\blue255;}", rtf);
        Assert.Contains("{\\plain\\f0\\fs24\\b\\i\\cf1 a}", rtf);
        Assert.Contains("{\\plain\\f0\\fs24\\b\\i\\cf2 b}{\\plain\\f1\\fs24\\b\\i\\cf2 c}", rtf);
    }

    [Fact]
    public void EntitiesCommentsAndScriptsAndBlanks()
    {
        string rtf = Import("<head><script>x()</script></head><p>  a &amp; b&nbsp;&lt;&#65;&#x42;&copy;<!-- no --> \r\n c<br>d</p>");
        Assert.Contains("{\\plain\\f0\\fs24 a & b\\~<AB\\u169?}{\\plain\\f0\\fs24  c}\\line {\\plain\\f0\\fs24 d}", rtf);
        Assert.DoesNotContain("x()", rtf);
    }
}
