/*
 * Converts RTF to PDF through Pdg and inspects the result with PdfSharp: page count, document
 * info, the string form and its round trip through a file, encryption when a user password is set,
 * error messages, logging and licence status. Each document object is created by a Pdg and loaded
 * with RcgSetData before it is rendered.
 */
using System.IO;
using System.Text;
using CalvoTia.PDG;
using CalvoTia.RC;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

public class PdgTests
{
    /// <summary>
    /// The \page control word forces a second page, which RtfToPdfFile expects.
    /// </summary>
    const string Rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\colortbl;\red255\green0\blue0;}\pard\qc{\b\fs32 Title}\par
\pard\qj The first paragraph has enough words to wrap onto a second line at the right margin of the page. {\cf1\ul red}\par
\page\pard\qr{\f0 After the break}\par}";

    static Pdg NewPdg() { return new Pdg { InWebServer = true, Title = "My report", Author = "Me" }; }

    static Rcn Doc(Pdg pdg, string rtf)
    {
        Rcn doc = pdg.PdgNewDocObject();
        doc.RcgSetData(rtf);
        return doc;
    }

    [Fact]
    public void RtfToPdfFile()
    {
        string file = Path.Combine(WhnTests.TempDir(), "r.pdf");
        Pdg pdg = NewPdg();
        Assert.True(pdg.PdgGenerateReportFile(Doc(pdg, Rtf), file));
        PdfDocument pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
        Assert.Equal("My report", pdf.Info.Title);
        Assert.Equal("Me", pdf.Info.Author);
        // 612 points is 8.5 inches.
        Assert.Equal(612, (int)pdf.Pages[0].Width.Point);
    }

    [Fact]
    public void StringFormStoredWithWriteToFile()
    {
        string file = Path.Combine(WhnTests.TempDir(), "s.pdf");
        Pdg pdg = NewPdg();
        string pdf = pdg.PdgGenerateReportString(Doc(pdg, @"{\rtf1 One page}"));
        Assert.StartsWith("%PDF", pdf);
        Assert.True(pdg.PdgWriteToFile(file, pdf));
        // The written file must match PdgStrToBytes of the string byte for byte.
        Assert.Equal(pdg.PdgStrToBytes(pdf), File.ReadAllBytes(file));
        Assert.Equal(1, PdfReader.Open(file, PdfDocumentOpenMode.Import).PageCount);
        // Reading a file that does not exist yields an empty string.
        Assert.Equal("", pdg.PdgFileToStr(file + ".none"));
    }

    [Fact]
    public void UserPasswordEncrypts()
    {
        Pdg pdg = NewPdg();
        pdg.UserPassword = "secret";
        pdg.PermFlags = Pdg.PERM_PRINT;
        string pdf = pdg.PdgGenerateReportString(Doc(pdg, @"{\rtf1 Locked}"));
        // The /Encrypt entry is expected only when a user password is set.
        Assert.Contains("/Encrypt", pdf);
        Assert.DoesNotContain("/Encrypt", NewPdg().PdgGenerateReportString(Doc(pdg, @"{\rtf1 Open}")));
    }

    [Fact]
    public void ErrorsAndLastMessage()
    {
        string msg, debug;
        Pdg pdg = new Pdg();
        pdg.PdgSetFlags(true, Pdg.RPFLAG_RETURN_MSG_ID);
        Assert.False(pdg.PdgGenerateReportFile(null, "x.pdf"));
        Assert.False(pdg.PdgGenerateReportFile(Doc(pdg, "no rtf"), "x.pdf"));
        // Data that is not RTF fails with MSG_READ_ERROR and that message text;
        // PdgResetLastMessage brings the code back to 0.
        Assert.Equal(Pdg.MSG_READ_ERROR, pdg.PdgGetLastMessage(out msg, out debug));
        Assert.Equal("Error reading rtf data", msg);
        pdg.PdgResetLastMessage();
        Assert.Equal(0, pdg.PdgGetLastMessage(out msg, out debug));

        File.Delete("c:\\temp\\pdg.log");
        Assert.True(pdg.LogPrintf("pdf", 1));
        // The log line ends with an arrow followed by the arguments, separated by blanks.
        Assert.EndsWith(" --> pdf 1", File.ReadAllText("c:\\temp\\pdg.log").TrimEnd());
    }

    [Fact]
    public void KeyThatIsNotTheProductsStaysInEvaluation()
    {
        Assert.Equal(1, Pdg.PdgSetLicenseInfo("ABCDS-12345-67890", "donthave", "Company"));
    }
}
