// Stand-in for the TE editor engine's pages (see Tern.cs): lays the document's text out on pages
// and gives each page as an EMF metafile whose text is glyph outlines, since only path records
// play under Mono. Pictures are not drawn: no bitmap record plays here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace CalvoTia.TE
{
    public partial class Tern
    {
        class PageItem
        {
            internal TerRun Run;
            internal string Text;
            internal float X, Y, Width;     // Y: top of the text's cell, twips
        }

        List<List<PageItem>> Pages;
        internal bool PrintPreview, Modified;

        public bool TerSetPrintPreview(bool preview) { PrintPreview = preview; return true; }
        public bool TerSetModify(bool modified) { Modified = modified; return true; }

        public int TerGetParam(int param)
        {
            if (param != 5) return 0;      // 5: page count
            if (Pages == null) Paginate();
            return Pages.Count;
        }

        public bool TerGetPageOrientEx(int page, ref int width, ref int height)
        {
            width = Portrait ? PageWidth : PageHeight;
            height = Portrait ? PageHeight : PageWidth;
            return Portrait;
        }

        static FontFamily Family(string face)
        {
            try { return new FontFamily(face); }
            catch (ArgumentException) { return FontFamily.GenericSerif; }
        }

        static FontStyle Style(TerRun r) { return (r.Bold ? FontStyle.Bold : 0) | (r.Italic ? FontStyle.Italic : 0); }

        // ascent and line height of a run's font, twips
        static void Metrics(FontFamily f, FontStyle s, int size, out float ascent, out float height)
        {
            float em = f.GetEmHeight(s);
            ascent = f.GetCellAscent(s) * size / em;
            height = f.GetLineSpacing(s) * size / em;
        }

        void Paginate()
        {
            int cx = 0, cy = 0;
            TerGetPageOrientEx(0, ref cx, ref cy);
            Pages = new List<List<PageItem>> { new List<PageItem>() };
            float y = MargTop, ascent, height;
            StringFormat fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
            fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                foreach (TerPara p in Paras)
                {
                    if (p.PageBreak && Pages[Pages.Count - 1].Count > 0) { Pages.Add(new List<PageItem>()); y = MargTop; }
                    y += p.SpaceBefore;
                    float left = MargLeft + p.LeftIndent, right = cx - MargRight - p.RightIndent;

                    // words (with their trailing blanks) and line breaks
                    var words = new List<PageItem>();
                    foreach (TerRun r in p.Runs)
                    {
                        if (r.Pict != null || (r.Hidden && !ShowHidden)) continue;
                        int start = 0;
                        string text = r.Text.Replace('\t', ' ');
                        for (int i = 1; i <= text.Length; i++)
                            if (i == text.Length || text[i - 1] == '\n' || (text[i - 1] == ' ' && text[i] != ' '))
                            {
                                words.Add(new PageItem { Run = r, Text = text.Substring(start, i - start) });
                                start = i;
                            }
                    }
                    foreach (PageItem w in words)
                        using (Font f = new Font(Family(w.Run.Face ?? DefFace), Math.Max(1, w.Run.TwipsSize), Style(w.Run), GraphicsUnit.Pixel))
                            w.Width = g.MeasureString(w.Text.TrimEnd('\n'), f, PointF.Empty, fmt).Width;

                    int n = 0;
                    bool first = true;
                    do
                    {
                        // one line: as many words as fit
                        float x = left + (first ? p.FirstIndent : 0), width = 0, LineAscent = 0, LineHeight = 0;
                        int k = n;
                        while (k < words.Count && (k == n || x + width + words[k].Width <= right))
                        {
                            width += words[k].Width;
                            if (words[k++].Text.EndsWith("\n")) break;
                        }
                        if (k == n) Metrics(Family(DefFace), 0, DefPointSize * 20, out LineAscent, out LineHeight);
                        for (int i = n; i < k; i++)
                        {
                            Metrics(Family(words[i].Run.Face ?? DefFace), Style(words[i].Run), words[i].Run.TwipsSize, out ascent, out height);
                            LineAscent = Math.Max(LineAscent, ascent);
                            LineHeight = Math.Max(LineHeight, height);
                        }
                        if (y + LineHeight > cy - MargBot && Pages[Pages.Count - 1].Count > 0) { Pages.Add(new List<PageItem>()); y = MargTop; }

                        float extra = right - x - width, gap = 0;
                        if (p.Align == 1) x += extra / 2;
                        else if (p.Align == 2) x += extra;
                        else if (p.Align == 3 && k < words.Count && k - n > 1) gap = extra / (k - n - 1);
                        for (int i = n; i < k; i++)
                        {
                            PageItem w = words[i];
                            Metrics(Family(w.Run.Face ?? DefFace), Style(w.Run), w.Run.TwipsSize, out ascent, out height);
                            w.X = x;
                            w.Y = y + LineAscent - ascent;
                            Pages[Pages.Count - 1].Add(w);
                            x += w.Width + gap;
                        }
                        y += LineHeight;
                        n = k;
                        first = false;
                    } while (n < words.Count);
                    y += p.SpaceAfter;
                }
            }
        }

        //========================== page metafile ==========================
        public Metafile TerPageMetafilePdf(int page)
        {
            int cx = 0, cy = 0;
            if (Pages == null) Paginate();
            TerGetPageOrientEx(page, ref cx, ref cy);
            var recs = new MemoryStream();
            var w = new BinaryWriter(recs);
            int count = 0;
            Action<int, int[]> Rec = (type, data) =>
            {
                w.Write(type);
                w.Write(8 + 4 * data.Length);
                foreach (int d in data) w.Write(d);
                count++;
            };
            Rec(19, new[] { 1 });       // EMR_SETPOLYFILLMODE, ALTERNATE

            foreach (PageItem item in page < Pages.Count ? Pages[page] : new List<PageItem>())
                using (GraphicsPath path = new GraphicsPath())
                {
                    TerRun r = item.Run;
                    string text = item.Text.TrimEnd('\n');
                    float ascent, height, size = r.TwipsSize;
                    FontFamily family = Family(r.Face ?? DefFace);
                    Metrics(family, Style(r), r.TwipsSize, out ascent, out height);
                    path.AddString(text, family, (int)Style(r), size, new PointF(item.X, item.Y), StringFormat.GenericTypographic);
                    float bar = Math.Max(10, size / 20), len = item.Width;
                    if (r.Underline) path.AddRectangle(new RectangleF(item.X, item.Y + ascent + size / 10, len, bar));
                    if (r.Strike) path.AddRectangle(new RectangleF(item.X, item.Y + ascent - size * 0.3f, len, bar));
                    if (path.PointCount == 0) continue;

                    Color c = r.Color.IsEmpty ? DefColor : r.Color;
                    Rec(39, new[] { 1, 0, c.R | (c.G << 8) | (c.B << 16), 0 });     // EMR_CREATEBRUSHINDIRECT, solid
                    Rec(37, new[] { 1 });                                            // EMR_SELECTOBJECT
                    Rec(59, new int[0]);                                             // EMR_BEGINPATH
                    PointF[] pts = path.PathPoints;
                    byte[] types = path.PathTypes;
                    for (int i = 0; i < pts.Length; )
                    {
                        int t = types[i] & 7, j = i;
                        if (t == 3)
                        {
                            var data = new List<int> { 0, 0, cx, cy, 0 };
                            do data.Add(((int)Math.Round(pts[j].X) & 0xFFFF) | ((int)Math.Round(pts[j].Y) << 16));
                            while ((types[j++] & 0x80) == 0 && j < pts.Length && (types[j] & 7) == 3);
                            data[4] = j - i;
                            Rec(88, data.ToArray());                                 // EMR_POLYBEZIERTO16
                        }
                        else
                            Rec(t == 0 ? 27 : 54, new[] { (int)Math.Round(pts[j].X), (int)Math.Round(pts[j++].Y) });   // EMR_MOVETOEX, EMR_LINETO
                        if ((types[j - 1] & 0x80) != 0) Rec(61, new int[0]);        // EMR_CLOSEFIGURE
                        i = j;
                    }
                    Rec(60, new int[0]);                                             // EMR_ENDPATH
                    Rec(62, new[] { 0, 0, cx, cy });                                 // EMR_FILLPATH
                    Rec(40, new[] { 1 });                                            // EMR_DELETEOBJECT
                }
            Rec(14, new[] { 0, 16, 20 });   // EMR_EOF

            // EMR_HEADER: device units are twips (14400 pixels on 254 mm is 1440 dpi)
            var ms = new MemoryStream();
            var h = new BinaryWriter(ms);
            foreach (int v in new[] { 1, 88, 0, 0, cx - 1, cy - 1, 0, 0, cx * 2540 / 1440, cy * 2540 / 1440, 0x464D4520, 0x10000,
                     88 + (int)recs.Length, count + 1, 2, 0, 0, 0, 14400, 14400, 254, 254 })
                h.Write(v);
            recs.WriteTo(ms);
            ms.Position = 0;
            return new Metafile(ms);
        }
    }
}
