// Stand-in for the TE editor engine (Tern) of the maker, which can't be had here.
// It keeps the document as RTF and parses it into paragraphs and runs; it reads RTF and .docx,
// and HTML through the attached Htn; in output format 4 the attached Htn writes the HTML.
// It holds no tables, lists or fields: their text comes through as plain paragraphs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Xml;

namespace CalvoTia.TE
{
    public class TerPara
    {
        public int Align;               // 0 left, 1 center, 2 right, 3 justified
        public int LeftIndent, RightIndent, FirstIndent, SpaceBefore, SpaceAfter;   // twips
        public bool PageBreak;          // a new page starts before this paragraph
        public List<TerRun> Runs = new List<TerRun>();
    }

    public class TerRun
    {
        public string Text = "";        // '\t' tab, '\n' line break
        public bool Bold, Italic, Underline, Strike, Hidden;
        public string Face;
        public int TwipsSize;
        public Color Color = Color.Empty;
        public byte[] Pict;             // PNG or JPEG data of a picture run
        public bool PictIsJpeg;
        public int PictWidth, PictHeight;   // twips

        internal TerRun Clone() { TerRun r = (TerRun)MemberwiseClone(); r.Text = ""; r.Pict = null; return r; }
        internal bool SameFormat(TerRun r)
        {
            return Bold == r.Bold && Italic == r.Italic && Underline == r.Underline && Strike == r.Strike
                && Hidden == r.Hidden && Face == r.Face && TwipsSize == r.TwipsSize && Color == r.Color;
        }
    }

    public partial class Tern : IDisposable
    {
        public int Width;
        public bool UseWindow;
        public bool InServer;
        public List<TerPara> Paras = new List<TerPara>();
        public string HtmlTitle = "";
        public bool ShowHidden;
        public string DefFace = "Times New Roman";
        public int DefPointSize = 12;
        public Color DefColor = Color.Black;

        internal string Rtf = "";
        internal int OutputFormat;
        internal int[] Flags = new int[9];
        internal string WebFolder = "";
        internal int DefTabWidth = 720;
        internal Assembly HtnAssembly;
        internal object HtnObject;

        public static void TerSetLicenseKey(string key) { }     // the stand-in checks nothing

        int SetFlag(int i, bool set, int flags) { return Flags[i] = set ? Flags[i] | flags : Flags[i] & ~flags; }
        public int TerSetFlags(bool set, int flags) { return SetFlag(1, set, flags); }
        public int TerSetFlags2(bool set, int flags) { return SetFlag(2, set, flags); }
        public int TerSetFlags5(bool set, int flags) { return SetFlag(5, set, flags); }
        public int TerSetFlags6(bool set, int flags) { return SetFlag(6, set, flags); }
        public int TerSetFlags8(bool set, int flags) { return SetFlag(8, set, flags); }
        public bool TerSetWebFolder(string folder) { WebFolder = folder; return true; }
        public bool TerSetDefTabWidth(int width, bool repaint) { DefTabWidth = width; return true; }
        public bool TerSetHtnAssembly(Assembly asm) { HtnAssembly = asm; return true; }
        public bool TerSetHtnObject(object htn) { HtnObject = htn; return true; }
        public bool TerSetHtmlDocTitle(string title) { HtmlTitle = title; return true; }
        public bool TerSetOutputFormat(int format) { OutputFormat = format; return true; }
        public bool TerRepaginate(bool repaint) { return true; }
        public bool TerAdjustHtmlTable() { return true; }      // the stand-in holds no tables

        public bool SetTerDefaultFont(string face, int PointSize, int style, Color color, bool repaint)
        {
            DefFace = face;
            DefPointSize = PointSize;
            DefColor = color;
            return true;
        }

        // Page layout of the section, in twips (the PDG pages use it)
        internal int PageWidth = 12240, PageHeight = 15840, MargLeft = 1440, MargRight = 1440, MargTop = 1440, MargBot = 1440;
        internal bool Portrait = true;

        public bool TerSetMargin(int left, int right, int top, int bot, bool repaint)
        {
            MargLeft = left; MargRight = right; MargTop = top; MargBot = bot;
            return true;
        }

        public bool TerSetSectPageSize(int sect, System.Drawing.Printing.PaperKind kind, int width, int height, bool repaint)
        {
            if (kind == System.Drawing.Printing.PaperKind.A4) { width = 11906; height = 16838; }
            else if (kind == System.Drawing.Printing.PaperKind.Legal) { width = 12240; height = 20160; }
            else if (kind == System.Drawing.Printing.PaperKind.Letter) { width = 12240; height = 15840; }
            if (width <= 0 || height <= 0) return false;
            PageWidth = width; PageHeight = height;
            return true;
        }

        public bool TerSetSectOrient(bool portrait, bool repaint) { Portrait = portrait; return true; }

        public bool TerCommand(int cmd)
        {
            if (cmd == 686) ShowHidden = true;      // show hidden text
            return true;
        }

        object CallHtn(string method, object arg)
        {
            Type t = HtnAssembly != null ? HtnAssembly.GetType("CalvoTia.HT.Htn") : HtnObject.GetType();
            return t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(HtnObject, new object[] { arg });
        }

        public string GetTerBuffer()
        {
            if (OutputFormat == 4 && HtnObject != null)
                return (string)CallHtn("TerToHtml", this);
            return Rtf;
        }

        public bool SaveTerFile(string file)
        {
            try { File.WriteAllText(file, GetTerBuffer(), new UTF8Encoding(false)); }
            catch (Exception) { return false; }
            return true;
        }

        public bool ReadTerFile(string file)
        {
            byte[] data;
            try { data = File.ReadAllBytes(file); }
            catch (Exception) { return false; }
            return SetTerBuffer(data, file);
        }

        public bool SetTerBuffer(byte[] data, string title)
        {
            if (data.Length >= 2 && data[0] == 'P' && data[1] == 'K')
            {
                try { return SetTerBuffer(WriteRtf(ReadDocx(data)), title); }
                catch (Exception) { return false; }
            }
            return SetTerBuffer(new StreamReader(new MemoryStream(data), Encoding.UTF8, true).ReadToEnd(), title);
        }

        public bool SetTerBuffer(string text, string title)
        {
            if (text == null) return false;
            string t = text.TrimStart();
            if (t.StartsWith("<") && HtnObject != null)
                t = (string)CallHtn("HtmlToRtf", t);
            if (t == null || !t.StartsWith("{\\rtf")) return false;
            Rtf = t;
            Paras = ParseRtf(t);
            Pages = null;
            return true;
        }

        public void Dispose() { Paras = new List<TerPara>(); }

        //========================== RTF reader ==========================
        class RtfState
        {
            internal TerRun Fmt;
            internal int Font = -1, Size, Color, Skip;  // Skip: 0 text, 1 skipped group, 2 font table, 3 colour table, 4 picture
        }

        static readonly string[] SkipDest = { "stylesheet", "info", "header", "headerl", "headerr", "headerf", "footer", "footerl",
            "footerr", "footerf", "listtable", "listoverridetable", "nonshppict", "fldinst", "pntext", "pntxtb", "pntxta", "footnote", "object", "revtbl" };

        List<TerPara> ParseRtf(string rtf)
        {
            var paras = new List<TerPara>();
            var fonts = new Dictionary<int, string>();
            var colors = new List<Color>();
            var stack = new Stack<RtfState>();
            var st = new RtfState { Fmt = new TerRun() };
            TerPara para = new TerPara(), pfmt = new TerPara();
            int CurFont = 0, r = 0, g = 0, b = 0, uc = 1, skipChars = 0;
            StringBuilder dest = new StringBuilder(), pict = new StringBuilder();
            TerRun PictRun = null;
            bool star = false;
            Encoding ansi = Encoding.GetEncoding(1252);

            Action<string> AddText = s =>
            {
                if (st.Skip == 2 || st.Skip == 3) { dest.Append(s); return; }
                if (st.Skip != 0) return;
                TerRun fmt = st.Fmt.Clone();
                fmt.Face = st.Font >= 0 && fonts.ContainsKey(st.Font) ? fonts[st.Font] : DefFace;
                fmt.TwipsSize = st.Size > 0 ? st.Size * 10 : DefPointSize * 20;
                fmt.Color = st.Color > 0 && st.Color < colors.Count ? colors[st.Color] : Color.Empty;
                TerRun last = para.Runs.Count > 0 ? para.Runs[para.Runs.Count - 1] : null;
                if (last != null && last.Pict == null && last.SameFormat(fmt)) last.Text += s;
                else { fmt.Text = s; para.Runs.Add(fmt); }
            };
            Action EndPara = () =>
            {
                paras.Add(para);
                para = new TerPara { Align = pfmt.Align, LeftIndent = pfmt.LeftIndent, RightIndent = pfmt.RightIndent,
                    FirstIndent = pfmt.FirstIndent, SpaceBefore = pfmt.SpaceBefore, SpaceAfter = pfmt.SpaceAfter };
            };

            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    stack.Push(st);
                    st = new RtfState { Fmt = st.Fmt.Clone(), Font = st.Font, Size = st.Size, Color = st.Color, Skip = st.Skip == 4 ? 1 : st.Skip };
                    star = false;
                }
                else if (c == '}')
                {
                    if (st.Skip == 4 && PictRun != null && stack.Count > 0 && stack.Peek().Skip == 0)
                    {
                        string hex = pict.ToString();
                        PictRun.Pict = new byte[hex.Length / 2];
                        for (int k = 0; k + 1 < hex.Length; k += 2)
                            PictRun.Pict[k / 2] = Convert.ToByte(hex.Substring(k, 2), 16);
                        para.Runs.Add(PictRun);
                        PictRun = null;
                    }
                    if (stack.Count == 0) break;
                    st = stack.Pop();
                }
                else if (c == '\\' && i + 1 < rtf.Length && !char.IsLetter(rtf[i + 1]))
                {
                    char n = rtf[++i];
                    if (n == '*') star = true;
                    else if (n == '\'' && i + 2 < rtf.Length)
                    {
                        byte v = Convert.ToByte(rtf.Substring(i + 1, 2), 16);
                        i += 2;
                        if (skipChars > 0) skipChars--;
                        else if (st.Skip == 4) pict.Append(v.ToString("x2"));
                        else AddText(ansi.GetString(new[] { v }));
                    }
                    else if (n == '~') AddText("\u00a0");
                    else if (n == '\\' || n == '{' || n == '}') AddText(n.ToString());
                    else if (n == '\r' || n == '\n') EndPara();
                }
                else if (c == '\\')
                {
                    int j = i + 1;
                    while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
                    string word = rtf.Substring(i + 1, j - i - 1);
                    int k = j;
                    if (k < rtf.Length && rtf[k] == '-') k++;
                    while (k < rtf.Length && char.IsDigit(rtf[k])) k++;
                    bool HasParam = k > j && rtf[k - 1] != '-';
                    int param = HasParam ? int.Parse(rtf.Substring(j, k - j)) : 0;
                    i = k < rtf.Length && rtf[k] == ' ' ? k : k - 1;
                    bool on = !HasParam || param != 0;

                    if ((star && word != "shppict") || Array.IndexOf(SkipDest, word) >= 0) { st.Skip = 1; star = false; continue; }
                    if (st.Skip == 1) continue;
                    switch (word)
                    {
                        case "fonttbl": st.Skip = 2; break;
                        case "colortbl": st.Skip = 3; break;
                        case "pict": st.Skip = 4; PictRun = null; pict.Clear(); break;
                        case "pngblip": case "jpegblip":
                            if (st.Skip == 4) PictRun = new TerRun { PictIsJpeg = word == "jpegblip" };
                            break;
                        case "picwgoal": if (PictRun != null) PictRun.PictWidth = param; break;
                        case "pichgoal": if (PictRun != null) PictRun.PictHeight = param; break;
                        case "red": r = param; break;
                        case "green": g = param; break;
                        case "blue": b = param; break;
                        case "f":
                            if (st.Skip == 2) { CurFont = param; dest.Clear(); }
                            else st.Font = param;
                            break;
                        case "fs": st.Size = param; break;
                        case "cf": st.Color = param; break;
                        case "b": st.Fmt.Bold = on; break;
                        case "i": st.Fmt.Italic = on; break;
                        case "ul": st.Fmt.Underline = on; break;
                        case "ulnone": st.Fmt.Underline = false; break;
                        case "strike": st.Fmt.Strike = on; break;
                        case "v": st.Fmt.Hidden = on; break;
                        case "plain": st.Fmt = new TerRun(); st.Font = -1; st.Size = st.Color = 0; break;
                        case "pard":
                            if (para.Runs.Count > 0) EndPara();     // wvRTF starts each paragraph with \pard alone
                            pfmt = new TerPara();
                            para.Align = para.LeftIndent = para.RightIndent = para.FirstIndent = para.SpaceBefore = para.SpaceAfter = 0;
                            break;
                        case "ql": case "qc": case "qr": case "qj":
                            pfmt.Align = para.Align = "lcrj".IndexOf(word[1]);
                            break;
                        case "li": pfmt.LeftIndent = para.LeftIndent = param; break;
                        case "ri": pfmt.RightIndent = para.RightIndent = param; break;
                        case "fi": pfmt.FirstIndent = para.FirstIndent = param; break;
                        case "sb": pfmt.SpaceBefore = para.SpaceBefore = param; break;
                        case "sa": pfmt.SpaceAfter = para.SpaceAfter = param; break;
                        case "par": EndPara(); break;
                        case "page":
                            if (para.Runs.Count > 0) EndPara();
                            para.PageBreak = true;
                            break;
                        case "line": AddText("\n"); break;
                        case "tab": AddText("\t"); break;
                        case "uc": uc = param; break;
                        case "u":
                            AddText(((char)(param < 0 ? param + 65536 : param)).ToString());
                            skipChars = uc;
                            break;
                        case "emdash": AddText("\u2014"); break;
                        case "endash": AddText("\u2013"); break;
                        case "lquote": AddText("\u2018"); break;
                        case "rquote": AddText("\u2019"); break;
                        case "ldblquote": AddText("\u201c"); break;
                        case "rdblquote": AddText("\u201d"); break;
                        case "bullet": AddText("\u2022"); break;
                    }
                }
                else if (c == '\r' || c == '\n') { }
                else if (skipChars > 0) skipChars--;
                else if (st.Skip == 4) { if (Uri.IsHexDigit(c)) pict.Append(c); }
                else if (c == ';' && st.Skip == 2)
                {
                    fonts[CurFont] = dest.ToString().Trim();
                    dest.Clear();
                }
                else if (c == ';' && st.Skip == 3)
                {
                    colors.Add(dest.Length == 0 && colors.Count == 0 && r + g + b == 0 ? Color.Empty : Color.FromArgb(r, g, b));
                    r = g = b = 0;
                }
                else AddText(c.ToString());
            }
            if (para.Runs.Count > 0) paras.Add(para);
            return paras;
        }

        //========================== RTF writer ==========================
        static string RtfText(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\t') sb.Append("\\tab ");
                else if (c == '\n') sb.Append("\\line ");
                else if (c > 127) sb.Append("\\u").Append((int)(short)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        internal static string WriteRtf(List<TerPara> paras)
        {
            var fonts = new List<string>();
            var colors = new List<Color>();
            var body = new StringBuilder();
            foreach (TerPara p in paras)
            {
                if (p.PageBreak) body.Append("\\page ");
                body.Append("\\pard\\q").Append("lcrj"[p.Align]).Append("\\li").Append(p.LeftIndent).Append("\\ri").Append(p.RightIndent)
                    .Append("\\fi").Append(p.FirstIndent).Append("\\sb").Append(p.SpaceBefore).Append("\\sa").Append(p.SpaceAfter).Append(' ');
                foreach (TerRun r in p.Runs)
                {
                    if (r.Pict != null)
                    {
                        body.Append("{\\pict").Append(r.PictIsJpeg ? "\\jpegblip" : "\\pngblip").Append("\\picwgoal").Append(r.PictWidth)
                            .Append("\\pichgoal").Append(r.PictHeight).Append(' ').Append(BitConverter.ToString(r.Pict).Replace("-", "")).Append('}');
                        continue;
                    }
                    body.Append("{\\plain");
                    if (r.Face != null)
                    {
                        if (!fonts.Contains(r.Face)) fonts.Add(r.Face);
                        body.Append("\\f").Append(fonts.IndexOf(r.Face));
                    }
                    if (r.TwipsSize > 0) body.Append("\\fs").Append(r.TwipsSize / 10);
                    if (!r.Color.IsEmpty)
                    {
                        if (!colors.Contains(r.Color)) colors.Add(r.Color);
                        body.Append("\\cf").Append(colors.IndexOf(r.Color) + 1);
                    }
                    if (r.Bold) body.Append("\\b");
                    if (r.Italic) body.Append("\\i");
                    if (r.Underline) body.Append("\\ul");
                    if (r.Strike) body.Append("\\strike");
                    if (r.Hidden) body.Append("\\v");
                    body.Append(' ').Append(RtfText(r.Text)).Append('}');
                }
                body.Append("\\par\r\n");
            }
            var sb = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl");
            for (int i = 0; i < fonts.Count; i++) sb.Append("{\\f").Append(i).Append(' ').Append(fonts[i]).Append(";}");
            sb.Append("}{\\colortbl;");
            foreach (Color c in colors) sb.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
            return sb.Append("}\r\n").Append(body).Append('}').ToString();
        }

        //========================== DOCX reader ==========================
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        static string Val(XmlNode n, string name, string attr = "val")
        {
            XmlElement el = n == null ? null : (XmlElement)n.SelectSingleNode("w:" + name, Ns(n));
            return el == null ? null : el.HasAttribute(attr, W) ? el.GetAttribute(attr, W) : attr == "val" ? "" : null;
        }

        static bool Toggle(XmlNode n, string name)
        {
            string v = Val(n, name);
            return v != null && v != "0" && v != "false" && v != "off" && v != "none";
        }

        static XmlNamespaceManager Ns(XmlNode n)
        {
            var ns = new XmlNamespaceManager((n.OwnerDocument ?? (XmlDocument)n).NameTable);
            ns.AddNamespace("w", W);
            ns.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            ns.AddNamespace("wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
            return ns;
        }

        static int Num(string s) { int v; return int.TryParse(s, out v) ? v : 0; }

        List<TerPara> ReadDocx(byte[] data)
        {
            var paras = new List<TerPara>();
            using (var zip = new ZipArchive(new MemoryStream(data)))
            {
                var doc = new XmlDocument();
                doc.Load(zip.GetEntry("word/document.xml").Open());
                var rels = new Dictionary<string, string>();
                ZipArchiveEntry re = zip.GetEntry("word/_rels/document.xml.rels");
                if (re != null)
                {
                    var rd = new XmlDocument();
                    rd.Load(re.Open());
                    foreach (XmlElement rel in rd.DocumentElement.ChildNodes.OfType<XmlElement>())
                        rels[rel.GetAttribute("Id")] = rel.GetAttribute("Target");
                }
                XmlNamespaceManager ns = Ns(doc);
                foreach (XmlNode p in doc.SelectNodes("//w:body//w:p", ns))
                {
                    TerPara para = new TerPara();
                    XmlNode pPr = p.SelectSingleNode("w:pPr", ns);
                    string jc = Val(pPr, "jc") ?? "";
                    para.Align = jc == "center" ? 1 : jc == "right" || jc == "end" ? 2 : jc == "both" ? 3 : 0;
                    para.LeftIndent = Num(Val(pPr, "ind", "left") ?? Val(pPr, "ind", "start"));
                    para.RightIndent = Num(Val(pPr, "ind", "right") ?? Val(pPr, "ind", "end"));
                    para.FirstIndent = Num(Val(pPr, "ind", "firstLine")) - Num(Val(pPr, "ind", "hanging"));
                    para.SpaceBefore = Num(Val(pPr, "spacing", "before"));
                    para.SpaceAfter = Num(Val(pPr, "spacing", "after"));
                    para.PageBreak = Toggle(pPr, "pageBreakBefore");
                    foreach (XmlNode r in p.SelectNodes(".//w:r", ns))
                    {
                        XmlNode rPr = r.SelectSingleNode("w:rPr", ns);
                        string color = Val(rPr, "color");
                        TerRun fmt = new TerRun
                        {
                            Bold = Toggle(rPr, "b"), Italic = Toggle(rPr, "i"), Underline = Toggle(rPr, "u"),
                            Strike = Toggle(rPr, "strike"), Hidden = Toggle(rPr, "vanish"),
                            Face = Val(rPr, "rFonts", "ascii"), TwipsSize = Num(Val(rPr, "sz")) * 10,
                            Color = color != null && color.Length == 6 ? ColorTranslator.FromHtml("#" + color) : Color.Empty
                        };
                        if (fmt.Face == "") fmt.Face = null;
                        foreach (XmlNode c in r.ChildNodes)
                        {
                            if (c.NamespaceURI == W && c.LocalName == "br" && ((XmlElement)c).GetAttribute("type", W) == "page")
                            {
                                if (para.Runs.Count > 0) { paras.Add(para); para = new TerPara { Align = para.Align }; }
                                para.PageBreak = true;
                                continue;
                            }
                            TerRun run = fmt.Clone();
                            if (c.LocalName == "t") run.Text = c.InnerText;
                            else if (c.LocalName == "tab") run.Text = "\t";
                            else if (c.LocalName == "br" || c.LocalName == "cr") run.Text = "\n";
                            else if (c.LocalName == "drawing")
                            {
                                XmlElement blip = (XmlElement)c.SelectSingleNode(".//a:blip", ns);
                                XmlElement ext = (XmlElement)c.SelectSingleNode(".//wp:extent", ns);
                                string id = blip == null ? "" : blip.GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                                if (!rels.ContainsKey(id)) continue;
                                ZipArchiveEntry img = zip.GetEntry("word/" + rels[id].TrimStart('/'));
                                string name = rels[id].ToLowerInvariant();
                                if (img == null || !(name.EndsWith(".png") || name.EndsWith(".jpg") || name.EndsWith(".jpeg"))) continue;
                                var ms = new MemoryStream();
                                img.Open().CopyTo(ms);
                                run.Pict = ms.ToArray();
                                run.PictIsJpeg = !name.EndsWith(".png");
                                if (ext != null)
                                {
                                    run.PictWidth = (int)(long.Parse(ext.GetAttribute("cx")) / 635);
                                    run.PictHeight = (int)(long.Parse(ext.GetAttribute("cy")) / 635);
                                }
                            }
                            else continue;
                            para.Runs.Add(run);
                        }
                    }
                    paras.Add(para);
                }
            }
            return paras;
        }
    }
}
