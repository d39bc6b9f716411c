/*
 * Public entry point that binds the HTML conversion to one Tern. Reading hands the HTML and the
 * Tern's width to a new CIn for each call, and Picture is raised for every image. Writing walks
 * the Tern's paragraphs and runs into HTML text, saves each picture as a numbered file and raises
 * SavePicture. Flags, folder settings and the picture counter live on the instance and persist
 * across conversions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using CalvoTia.TE;

namespace CalvoTia.HT
{
    using hc = HTCEblocks.HTConvert;

    // The HTML converter attached to a Tern: writes its document as HTML and reads HTML into it.
    public class Htn
    {
        public const int HFLAG_NO_PICT_PATH = 0x00000004;
        public const int HFLAG_NO_SPAN_TAG = 0x00001000;
        public const int HFLAG_NO_FONT = 0x00020000;
        /// <summary>
        /// This value has several bits, and TerToHtml writes a segment only when all of them are
        /// set.
        /// </summary>
        public const int HFLAG_SEGMENT_ONLY = 0x00818000;
        public const int HFLAG2_XLATE_SINGLE_QUOTE = 0x00000100;
        public const int HFLAG2_PICT_AS_BMP = 0x00000800;

        public delegate void EventSavePicture(object sender, ref string PictName);
        /// <summary>
        /// A nonzero return skips the picture, and the handler may change the path to read.
        /// </summary>
        public delegate int EventPicture(object sender, ref string PictName);
        public event EventSavePicture SavePicture;
        public event EventPicture Picture;

        internal static string LicenseKey = "";
        internal Tern tern;
        /// <summary>
        /// HtsFlags holds the HFLAG_ values and HtsFlags2 the HFLAG2_ values.
        /// </summary>
        internal int HtsFlags, HtsFlags2;
        internal string SrcTagDir = "", ProjectDir = "", DownloadDir = "", PictPrefix = "HTS_";
        /// <summary>
        /// The picture counter is never reset, so file names stay unique for the life of this
        /// instance.
        /// </summary>
        internal int PictCount;

        public Htn(Tern tern) { this.tern = tern; }

        public static void HtsSetLicenseKey(string key) { LicenseKey = key; }
        public static Tern HtnTern() { return new Tern(); }

        /// <summary>
        /// Null is stored as empty, so the length checks in PictToHtml need no null test.
        /// </summary>
        public string SrcTagFolder { get { return SrcTagDir; } set { SrcTagDir = value ?? ""; } }
        public string ProjectFolder { get { return ProjectDir; } set { ProjectDir = value ?? ""; } }
        public string PictureNamePrefix { get { return PictPrefix; } set { PictPrefix = value ?? ""; } }

        /// <summary>
        /// Sets or clears the given bits and returns the whole new flag word.
        /// </summary>
        public int HtsSetFlags(bool set, int flags) { return HtsFlags = set ? HtsFlags | flags : HtsFlags & ~flags; }
        public int HtsSetFlags2(bool set, int flags) { return HtsFlags2 = set ? HtsFlags2 | flags : HtsFlags2 & ~flags; }
        public bool HtsSetDownloadDir(string dir) { DownloadDir = dir ?? ""; return true; }
        public void TernDispose() { tern.Dispose(); }

        /// <summary>
        /// With no handler, every picture is accepted (0).
        /// </summary>
        internal int RaisePicture(ref string name) { return Picture != null ? Picture(this, ref name) : 0; }

        // The HTML reader, which Tern calls for HTML input: the document as RTF.
        internal string HtmlToRtf(string html) { return new CIn().HtmlToRtf(this, html, tern.Width); }

        //=========================== HTML writer (Tern output format 4) ===========================
        string Esc(string s)
        {
            // Escapes text for HTML. The four markup characters become entities, a newline becomes
            // <br>, a tab becomes four non-breaking spaces, and any non-ASCII character becomes a
            // decimal reference, é giving &#233;.
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                char ch = c;
                // With HFLAG2_XLATE_SINGLE_QUOTE, curly single quotes become a plain apostrophe
                // before escaping, and that apostrophe is written unchanged.
                if ((HtsFlags2 & HFLAG2_XLATE_SINGLE_QUOTE) != 0 && (c == '\u2018' || c == '\u2019')) ch = '\'';
                if (ch == '&') sb.Append("&amp;");
                else if (ch == '<') sb.Append("&lt;");
                else if (ch == '>') sb.Append("&gt;");
                else if (ch == '"') sb.Append("&quot;");
                else if (ch == '\n') sb.Append("<br>");
                else if (ch == '\t') sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                else if (ch == '\u00a0') sb.Append("&nbsp;");
                else if (ch > 127) sb.Append("&#").Append((int)ch).Append(';');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts twips to points with an invariant decimal point: 30 gives "1.5pt".
        /// </summary>
        static string Pt(int twips) { return (twips / 20.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt"; }

        internal string TerToHtml(Tern t)
        {
            bool segment = (HtsFlags & HFLAG_SEGMENT_ONLY) == HFLAG_SEGMENT_ONLY;
            var sb = new StringBuilder();
            if (!segment)
                sb.Append("<html>\r\n<head>\r\n<title>").Append(Esc(t.HtmlTitle ?? "")).Append("</title>\r\n</head>\r\n<body>\r\n");
            foreach (TerPara p in t.Paras)
            {
                var body = new StringBuilder();
                // A paragraph whose runs are all hidden is skipped. A paragraph with no runs is
                // still written, as &nbsp;.
                bool AllHidden = p.Runs.Count > 0;
                foreach (TerRun r in p.Runs)
                {
                    if (r.Hidden && !t.ShowHidden) continue;
                    AllHidden = false;
                    body.Append(r.Pict != null ? PictToHtml(r) : RunToHtml(r));
                }
                if (AllHidden) continue;
                sb.Append("<p style=\"");
                // Align 0 writes nothing, and 1 to 3 give center, right and justify.
                if (p.Align != 0) sb.Append("text-align:").Append(new[] { "left", "center", "right", "justify" }[p.Align]).Append(';');
                if (p.PageBreak) sb.Append("page-break-before:always;");
                // Top and bottom margins are always written, even when 0.
                sb.Append("margin-top:").Append(Pt(p.SpaceBefore)).Append(";margin-bottom:").Append(Pt(p.SpaceAfter));
                if (p.LeftIndent != 0) sb.Append(";margin-left:").Append(Pt(p.LeftIndent));
                if (p.RightIndent != 0) sb.Append(";margin-right:").Append(Pt(p.RightIndent));
                if (p.FirstIndent != 0) sb.Append(";text-indent:").Append(Pt(p.FirstIndent));
                sb.Append("\">").Append(body.Length > 0 ? body.ToString() : "&nbsp;").Append("</p>\r\n");
            }
            if (!segment) sb.Append("</body>\r\n</html>\r\n");
            return sb.ToString();
        }

        string RunToHtml(TerRun r)
        {
            // HFLAG_NO_FONT drops face and size but keeps colour.
            bool NoFont = (HtsFlags & HFLAG_NO_FONT) != 0;
            // Colour is written as lower-case #rrggbb, for example #ff0000.
            string color = r.Color.IsEmpty ? null : string.Format("#{0:x2}{1:x2}{2:x2}", r.Color.R, r.Color.G, r.Color.B);
            string text = Esc(r.Text), open = "", close = "";
            if ((HtsFlags & HFLAG_NO_SPAN_TAG) != 0)
            {
                // Picks the HTML size 1..7 whose twips are nearest: 240 gives 3 and 280 gives 4,
                // and a tie such as 260 keeps the smaller size.
                int size = 1;
                for (int i = 2; i < hc.FontSize.Length; i++)
                    if (Math.Abs((hc.FontSize[i] - 1) * 20 - r.TwipsSize) < Math.Abs((hc.FontSize[size] - 1) * 20 - r.TwipsSize)) size = i;
                if (!NoFont && r.Face != null) open += " face=\"" + Esc(r.Face) + "\"";
                if (!NoFont && r.TwipsSize > 0) open += " size=\"" + size + "\"";
                if (color != null) open += " color=\"" + color + "\"";
                if (open.Length > 0) { open = "<font" + open + ">"; close = "</font>"; }
            }
            else
            {
                if (!NoFont && r.Face != null) open += "font-family:'" + Esc(r.Face) + "';";
                if (!NoFont && r.TwipsSize > 0) open += "font-size:" + Pt(r.TwipsSize) + ";";
                if (color != null) open += "color:" + color + ";";
                if (open.Length > 0) { open = "<span style=\"" + open + "\">"; close = "</span>"; }
            }
            // close is built in reverse so tags nest properly: <span><b><i>text</i></b></span>.
            if (r.Bold) { open += "<b>"; close = "</b>" + close; }
            if (r.Italic) { open += "<i>"; close = "</i>" + close; }
            if (r.Underline) { open += "<u>"; close = "</u>" + close; }
            if (r.Strike) { open += "<s>"; close = "</s>" + close; }
            return open + text + close;
        }

        string PictToHtml(TerRun r)
        {
            bool bmp = (HtsFlags2 & HFLAG2_PICT_AS_BMP) != 0;
            // Names count up after the prefix, as HTS_1.png then HTS_2.png, with .bmp when
            // HFLAG2_PICT_AS_BMP is set.
            string name = PictPrefix + (++PictCount) + (bmp ? ".bmp" : ".png");
            // Files go to DownloadDir, else ProjectDir, else the current directory.
            string dir = DownloadDir.Length > 0 ? DownloadDir : ProjectDir.Length > 0 ? ProjectDir : Directory.GetCurrentDirectory();
            string path = Path.Combine(dir, name);
            // For PNG output, non-JPEG data is written as is. JPEG data, or any data when BMP is
            // asked for, is decoded and re-encoded.
            if (!bmp && !r.PictIsJpeg)
                File.WriteAllBytes(path, r.Pict);
            else
                using (Image img = Image.FromStream(new MemoryStream(r.Pict)))
                    img.Save(path, bmp ? ImageFormat.Bmp : ImageFormat.Png);
            // The src is the bare name with HFLAG_NO_PICT_PATH or without SrcTagDir. Otherwise it
            // is SrcTagDir with trailing slashes trimmed, then '/' and the name.
            string src = (HtsFlags & HFLAG_NO_PICT_PATH) != 0 || SrcTagDir.Length == 0 ? name : SrcTagDir.TrimEnd('/', '\\') + "/" + name;
            // SavePicture is raised after the file is written and src is fixed.
            if (SavePicture != null) SavePicture(this, ref name);
            string html = "<img src=\"" + Esc(src) + "\"";
            // Width and height are written only when both are positive, each divided by 15: 1500
            // gives 100.
            if (r.PictWidth > 0 && r.PictHeight > 0) html += " width=\"" + r.PictWidth / 15 + "\" height=\"" + r.PictHeight / 15 + "\"";
            return html + ">";
        }
    }
}
