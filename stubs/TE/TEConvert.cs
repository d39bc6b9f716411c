// Stand-in for the TE editor engine's constants (the maker's product, not to be had here).
using System.Drawing;

namespace CalvoTia.TE
{
    public class TEConvert
    {
        public static readonly Color CLR_WHITE = Color.FromArgb(255, 255, 255);
        // Reads as white, but is not equal to CLR_WHITE: an explicit white background.
        public static readonly Color CLR_WHITE_FORCE = Color.White;
    }
}
