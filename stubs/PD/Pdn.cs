// Stand-in for the maker's PDF writer (Pdn), which can't be had here. It hands the PDF on to
// PDFsharp: each page is the page metafile played into a bitmap at the given resolution. So the
// mode properties EmbedFonts, ExactTextPlacement, Bookmark, Hyperlink, PdfACompliant,
// PdfA1bCompliant and MacCompatible mean nothing here: they are kept, nothing more.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CalvoTia.PD
{
    public class Pdn
    {
        public string Author, Title, Producer, Subject, Keywords, CreDate, ModDate;
        public string UserPassword, OwnerPassword, LicenseKey;
        public bool CompressText, EmbedFonts, ExactTextPlacement, Bookmark, Hyperlink;
        public bool PdfACompliant, PdfA1bCompliant, MacCompatible, InWebServer;
        public int PermFlags;

        PdfDocument doc;
        PdfPage page;
        string OutFile;

        public bool PdcStartDoc(string file)
        {
            OutFile = file;
            doc = new PdfDocument();
            return true;
        }

        public bool PdcStartPage(int width, int height)
        {
            page = doc.AddPage();
            page.Width = XUnit.FromPoint(width / 20.0);
            page.Height = XUnit.FromPoint(height / 20.0);
            return true;
        }

        public bool PdcDrawMetafile(Metafile mf, int xres, int yres)
        {
            int cx = (int)(page.Width.Point * xres / 72), cy = (int)(page.Height.Point * yres / 72);
            var png = new MemoryStream();
            using (Bitmap bmp = new Bitmap(cx, cy))
            {
                bmp.SetResolution(xres, yres);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawImage(mf, new Rectangle(0, 0, cx, cy));
                }
                bmp.Save(png, ImageFormat.Png);
            }
            png.Position = 0;
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            using (XImage img = XImage.FromStream(png))
                gfx.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
            return true;
        }

        public bool PdcEndPage() { page = null; return true; }

        void SetInfo()
        {
            DateTime date;
            doc.Info.Author = Author ?? "";
            doc.Info.Title = Title ?? "";
            doc.Info.Elements.SetString("/Producer", Producer ?? "");
            doc.Info.Subject = Subject ?? "";
            doc.Info.Keywords = Keywords ?? "";
            if (DateTime.TryParse(CreDate, out date)) doc.Info.CreationDate = date;
            if (DateTime.TryParse(ModDate, out date)) doc.Info.ModificationDate = date;
            doc.Options.CompressContentStreams = CompressText;
            if (!string.IsNullOrEmpty(UserPassword) || !string.IsNullOrEmpty(OwnerPassword))
            {
                doc.SecuritySettings.UserPassword = UserPassword ?? "";
                doc.SecuritySettings.OwnerPassword = OwnerPassword ?? "";
                doc.SecuritySettings.PermitPrint = (PermFlags & 0x04) != 0;
                doc.SecuritySettings.PermitModifyDocument = (PermFlags & 0x08) != 0;
                doc.SecuritySettings.PermitAnnotations = (PermFlags & 0x20) != 0;
                doc.SecuritySettings.PermitExtractContent = (PermFlags & 0x10) != 0;
            }
        }

        public bool PdcEndDoc()
        {
            SetInfo();
            try { doc.Save(OutFile); }
            catch (Exception) { return false; }
            return true;
        }

        // The PDF as a string of one character a byte.
        public bool PdcEndDoc(ref string pdf)
        {
            var ms = new MemoryStream();
            SetInfo();
            doc.Save(ms);
            var sb = new StringBuilder();
            foreach (byte b in ms.ToArray()) sb.Append((char)b);
            pdf = sb.ToString();
            return true;
        }
    }
}
