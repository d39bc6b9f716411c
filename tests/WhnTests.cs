/*
 * Converts RTF, DOCX and DOC input to HTML through Whn and checks the markup produced, the picture
 * files written, the effect of the WHFLAG options and the error codes. TempDir gives each call a
 * fresh random folder under the system temp path, and the other test classes use it too. NewWhn
 * points Whn's web folder at such a folder and turns on the given flags. Convert writes out.htm in
 * that folder and uses Whn's last message as the assertion text when conversion fails.
 */
using System.IO;
using System.Text;
using CalvoTia.WH;
using Xunit;

public class WhnTests
{
    /// <summary>
    /// Shared sample: a centred bold title with 120-twip spacing, and an indented paragraph with
    /// italic, red, Arial 14pt, hidden and non-ASCII text. A PNG picture 600 twips square follows.
    /// </summary>
    internal const string Rtf = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}{\f1 Arial;}}{\colortbl;\red255\green0\blue0;}
{\*\generator x;}\pard\qc\sb120\sa120 {\b Bold title}\par
\pard\li720 Plain {\i italic} {\cf1 red} {\f1\fs28 arial14} {\v secret} \'e9\u8217?\par
\pard {\pict\pngblip\picwgoal600\pichgoal600 89504e470d0a1a0a0000000d4948445200000004000000040802000000269309290000001249444154789c63f8cfc0004225304a02003fee3fc19c1ba4790000000049454e44ae426082}\par
}";

    internal static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    static Whn NewWhn(string dir, int flags = 0)
    {
        Whn whn = new Whn { InWebServer = true, WebFolder = dir };
        whn.WhsSetFlags(true, flags);
        return whn;
    }

    static string Convert(string file, Whn whn)
    {
        string output = Path.Combine(whn.WebFolder, "out.htm");
        string msg, debug;
        bool ok = whn.WhsConvertFile(file, output);
        whn.WhsGetLastMessage(out msg, out debug);
        Assert.True(ok, msg);
        return File.ReadAllText(output);
    }

    [Fact]
    public void RtfFileToHtmlWithTitleAndPicture()
    {
        string dir = TempDir(), input = Path.Combine(dir, "in.rtf");
        File.WriteAllText(input, Rtf);
        Whn whn = NewWhn(dir);
        whn.SrcTagFolder = "images";
        whn.WhsSetHtmlDocTitle("T & C");
        string html = Convert(input, whn);

        Assert.Contains("<title>T &amp; C</title>", html);
        // \sb120 and \sa120 are 120 / 20 = 6pt, and the title, which has no \fs, is shown at 10pt.
        Assert.Contains("text-align:center;margin-top:6pt;margin-bottom:6pt\"><span style=\"font-family:'Times New Roman';font-size:10pt;\"><b>Bold title</b>", html);
        // \li720 is 720 / 20 = 36pt.
        Assert.Contains("margin-left:36pt", html);
        Assert.Contains("<i>italic</i>", html);
        Assert.Contains("color:#ff0000;\">red<", html);
        // \fs28 counts half points, so it gives 14pt.
        Assert.Contains("font-family:'Arial';font-size:14pt;\">arial14<", html);
        Assert.Contains("&#233;&#8217;", html);
        Assert.DoesNotContain("secret", html);
        // The \* generator group is skipped.
        Assert.DoesNotContain("generator", html);
        // SrcTagFolder only prefixes the src path. 600 twips at 15 twips per pixel is 40 pixels.
        Assert.Contains("<img src=\"images/HTS_1.png\" width=\"40\" height=\"40\">", html);
        Assert.Equal(1, whn.WhsGetPictCount());
        Assert.Equal("HTS_1.png", whn.WhsGetPictName(0));
        // The picture file itself is written directly in the web folder, not under images.
        Assert.True(File.Exists(Path.Combine(dir, "HTS_1.png")));
    }

    [Fact]
    public void DocxFileToHtml()
    {
        string dir = TempDir();
        // The sample is found by a path relative to the working folder. With these flags the
        // picture is saved as BMP and referenced without a folder.
        string html = Convert("data/sample.docx", NewWhn(dir, Whn.WHFLAG_SAVE_PICT_AS_BMP | Whn.WHFLAG_NO_PICT_PATH));
        Assert.Contains("text-align:center;margin-top:6pt;margin-bottom:6pt\"><span style=\"font-family:'Times New Roman';font-size:10pt;\"><b>Bold title</b>", html);
        Assert.Contains("margin-left:36pt", html);
        Assert.Contains("color:#ff0000;\">red<", html);
        Assert.Contains("font-family:'Arial';font-size:14pt;\">arial14<", html);
        Assert.DoesNotContain("secret", html);
        Assert.Contains("<img src=\"HTS_1.bmp\"", html);
        Assert.True(File.Exists(Path.Combine(dir, "HTS_1.bmp")));
    }

    [Fact]
    public void DocFileToHtmlThroughWvRtf()
    {
        string html = Convert("data/sample.doc", NewWhn(TempDir()));
        Assert.Contains("text-align:center;", html);
        Assert.Contains("<b>Bold title</b></span></p>", html);
        Assert.Contains("<i>italic</i>", html);
        Assert.Contains("color:#ff0000;\">red<", html);
    }

    [Fact]
    public void BufferWithFlags()
    {
        byte[] data = Encoding.ASCII.GetBytes(Rtf);
        string plain = NewWhn(TempDir()).WhsConvertBuffer(data);
        Assert.StartsWith("<html>", plain);
        Assert.DoesNotContain("secret", plain);

        // With these flags, hidden text is kept and the html and title wrapper is dropped. Font
        // names are left out while colours stay, and the right single quote is written as an
        // apostrophe.
        string html = NewWhn(TempDir(), Whn.WHFLAG_SHOW_HIDDEN_TEXT | Whn.WHFLAG_SEGMENT_ONLY | Whn.WHFLAG_NO_FONT | Whn.WHFLAG_XLATE_SINGLE_QUOTE).WhsConvertBuffer(data);
        Assert.Contains("secret", html);
        Assert.DoesNotContain("<html>", html);
        Assert.DoesNotContain("<title>", html);
        Assert.DoesNotContain("font-family", html);
        Assert.Contains("color:#ff0000;", html);
        Assert.Contains("&#233;'", html);

        html = NewWhn(TempDir(), Whn.WHFLAG_NO_SPAN_TAG).WhsConvertBuffer(data);
        // Without span tags the font tag is used, with 14pt given as size 4.
        Assert.Contains("<font face=\"Arial\" size=\"4\">arial14</font>", html);
    }

    [Fact]
    public void ErrorsAreReportedInServerMode()
    {
        string dir = TempDir(), msg, debug;
        Whn whn = NewWhn(dir);
        Assert.False(whn.WhsConvertFile(Path.Combine(dir, "none.rtf"), Path.Combine(dir, "o.htm")));
        Assert.Equal(Whn.MSG_FILE_NOT_FOUND, whn.WhsGetLastMessage(out msg, out debug));
        Assert.Equal("Input File Not Found!", msg);

        // Too short to hold the file signature.
        File.WriteAllText(Path.Combine(dir, "short.rtf"), "{\\r");
        Assert.False(whn.WhsConvertFile(Path.Combine(dir, "short.rtf"), Path.Combine(dir, "o.htm")));
        Assert.Equal(Whn.MSG_NO_FILE_SIGNATURE, whn.WhsGetLastMessage(out msg, out debug));

        // Bytes that hold no document give null and MSG_DOC_TO_RTF.
        Assert.Null(whn.WhsConvertBuffer(Encoding.ASCII.GetBytes("no document here")));
        Assert.Equal(Whn.MSG_DOC_TO_RTF, whn.WhsGetLastMessage(out msg, out debug));

        whn.WhsResetLastMessage();
        Assert.Equal(0, whn.WhsGetLastMessage(out msg, out debug));
        Assert.Equal(1, Whn.WhsGetLicenseStatus());

        File.Delete("c:\\temp\\whn.log");
        Assert.True(whn.LogPrintf("logged", null, 3));
        // A null argument is logged as the text null object.
        Assert.EndsWith(" --> logged null object 3", File.ReadAllText("c:\\temp\\whn.log").TrimEnd());
    }
}
