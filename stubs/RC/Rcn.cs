// Stand-in for the maker's report document (Rcn), which can't be had here: it holds the report as RTF.
namespace CalvoTia.RC
{
    public class Rcn
    {
        internal string Data = "";
        internal int Flags;

        public static void RcgSetLicenseKey(string key) { }     // the stand-in checks nothing

        public int RcgSetFlags(bool set, int flags) { return Flags = set ? Flags | flags : Flags & ~flags; }
        public string RcgGetData() { return Data; }
        public bool RcgSetData(string rtf) { Data = rtf ?? ""; return true; }
    }
}
