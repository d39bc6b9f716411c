/*
 * Converts Word input to HTML. A zip-based (.docx) file or buffer is loaded straight into a Tern
 * editor instance; any other input is first turned into an RTF string by a native converter
 * library, and the 32-bit or 64-bit library is picked by process pointer size. Each public
 * conversion first passes DrawEval, which checks evaluation and license-count state held in static
 * fields shared by every Whn instance. It then builds a fresh Tern/Htn pair in InitConversion,
 * which maps WhsFlags onto engine flags and routes Htn picture events into the PictName list.
 * SetPaper applies any paper, orientation or margin settings stored earlier by the WhsSet* calls
 * before the document is saved as HTML. Failures go through PrintError, which either stores the
 * message for WhsGetLastMessage or shows a message box.
 */
using System;
using System.Text;
using System.IO;
using CalvoTia.HT;
using CalvoTia.TE;
using System.Drawing;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;


namespace CalvoTia.WH
{
    /// <summary>
    /// Instance fields hold conversion settings and the picture list of the most recent conversion,
    /// while the static fields further down hold license and evaluation state shared by all
    /// instances in the process.
    /// </summary>
    public class Whn
    {
        // Flags
        public const int WHFLAG_RETURN_MSG_ID = 0x00000001;
        /// <summary>
        /// Bits that callers combine into WhsFlags through WhsSetFlags. InitConversion translates
        /// most of them into Htn or Tern flags. PrintError and DrawEval read RETURN_MSG_ID, and
        /// both convert methods read SHOW_HIDDEN_TEXT.
        /// </summary>
        public const int WHFLAG_SEGMENT_ONLY = 0x00000002;
        public const int WHFLAG_NO_PICT_PATH = 0x00000008;
        public const int WHFLAG_LIST_TO_TEXT = 0x00000020;
        public const int WHFLAG_NO_SPAN_TAG = 0x00000080;
        public const int WHFLAG_NO_FONT = 0x00000100;
        public const int WHFLAG_FLASH_SUPPORT = 0x00000200;
        public const int WHFLAG_XLATE_SINGLE_QUOTE = 0x00000400;
        public const int WHFLAG_SAVE_PICT_AS_BMP = 0x00000800;
        public const int WHFLAG_FIX_NEG_INDENT = 0x00001000;
        public const int WHFLAG_NO_COMBOBOX = 0x00002000;
        public const int WHFLAG_INPUT_FIELD_TO_TEXT_BOX = 0x00008000;
        public const int WHFLAG_SHOW_HIDDEN_TEXT = 0x00010000;
        public const int WHFLAG_IGNORE_LINK_FILE = 0x00020000;

        // Message Ids
        public const int MSG_FILE_NOT_FOUND = 1;
        /// <summary>
        /// Ids stored in WhsLastMsg by PrintError or directly by DrawEval, and handed back by
        /// WhsGetLastMessage; 0 means nothing has been reported since the last reset.
        /// </summary>
        public const int MSG_NO_EDITOR_INSTANCE = 2;
        public const int MSG_READ_ERROR = 3;
        public const int MSG_WRITE_ERROR = 4;
        public const int MSG_MEMORY_LOCK = 5;
        public const int MSG_NO_FILE_SIGNATURE = 6;
        public const int MSG_BAD_RTF_FILE = 7;
        public const int MSG_BAD_HTML_FILE = 8;
        public const int MSG_EXPIRED = 9;
        public const int MSG_DOC_TO_RTF = 11;
        public const int MSG_LICENSE_EXCEEDED = 12;
        public const int MSG_BAD_LICENSE_NUMBER = 13;
        public const int MSG_BAD_LICENSE_KEY = 14;
        public const int MSG_INVALID_SERVER_LICENSE = 15;
        public const int MSG_OTHER = 99;


        // Instance variables
        internal bool InServer;
        /// <summary>
        /// Must hold a non-null string when a conversion starts, because InitConversion reads
        /// WebDir.Length without a null test; the constructor sets it to an empty string.
        /// </summary>
        internal string WebDir;
        internal string SrcTagDir;
        internal string ProjectDir;
        /// <summary>
        /// Passed to Htn as PictureNamePrefix on every conversion, so changing it affects only
        /// later conversions.
        /// </summary>
        internal string DefBasePictFile = "HTS_";
        /// <summary>
        /// Changed only through WhsSetFlags and read again at the start of each conversion.
        /// </summary>
        internal int WhsFlags = 0;		// Flags
        internal int WhsLastMsg = 0;		// Last message reported
        internal string WhsLastMsgText = "";	// Text of message
        internal string WhsLastDebugMsg = "";	// DebugMsg text
        /// <summary>
        /// Growable list filled by SavePictName. TotalPicts is the used count and MaxPicts the
        /// capacity, while the array itself is one cell longer than MaxPicts. FreePict empties it
        /// at the start of every InitConversion, so it describes only the latest conversion.
        /// </summary>
        internal string[] PictName;				// Picture file Names
        internal int TotalPicts;				// Current Picture count
        internal int MaxPicts;				// Picture array alloc size
        /// <summary>
        /// Each *Set flag becomes true on the first matching WhsSet* call and nothing here clears
        /// it again, so the stored value is applied by SetPaper to every later conversion.
        /// </summary>
        internal bool PaperSet;				// Paper Size set
        internal System.Drawing.Printing.PaperKind PprKind;		// Paper Kind
        internal int PaperWidth;				// Paper width
        internal int PaperHeight;				// Paper height
        internal bool OrientSet;				// Orientation set
        internal bool PaperIsPortrait;			// Orientation
        internal bool MarginSet;				// Margin set
        internal int MargLeft;				// Left margin
        internal int MargRight;				// Right margin
        internal int MargTop;				// Top margin
        internal int MargBot;				// Bot margin
        /// <summary>
        /// Stays null until WhsSetHtmlDocTitle is called; both converters skip the title call when
        /// it is null or empty.
        /// </summary>
        internal string HtmlDocTitle;            // Title for output html file.

        /// <summary>
        /// Starts with empty folder strings so the Length tests in InitConversion work before any
        /// property is set; the picture list keeps its default null array and zero counts until the
        /// first picture arrives.
        /// </summary>
        public Whn()
        {
            InServer = false;
            WebFolder = "";
            SrcTagFolder = "";
            ProjectDir = "";
            MarginSet = OrientSet = PaperSet = false;
        }
        /// <summary>
        /// Used as the Tern web folder only when WebFolder is empty, and always copied to
        /// Htn.ProjectFolder.
        /// </summary>
        [Category("Operating Environment")]
        [Description("Project folder, example: c:\\inetpub\\wwwroot\\MyProject")]
        public string ProjectFolder
        {
            get { return ProjectDir; }
            set { ProjectDir = value; }
        }

        /// <summary>
        /// When true, PrintError and DrawEval store messages instead of showing dialogs, and
        /// DrawEval refuses to convert if the accepted key is not a server key.
        /// </summary>
        [Category("Operating Mode")]
        [Description("Control to be hosted in a server app")]
        public bool InWebServer
        {
            get { return InServer; }
            set { InServer = value; }
        }

        /// <summary>
        /// The setter accepts null, but a null value makes the next InitConversion throw when it
        /// reads WebDir.Length.
        /// </summary>
        [Category("Operating Mode")]
        [Description("Web folder where the html pictures should be saved")]
        public string WebFolder
        {
            get { return (WebDir); }
            set { WebDir = value; }
        }

        /// <summary>
        /// Copied to htn.SrcTagFolder on each conversion.
        /// </summary>
        [Category("Operating Mode")]
        [Description("Folder name to add to the 'src' tag file name")]
        public string SrcTagFolder
        {
            get { return (SrcTagDir); }
            set { SrcTagDir = value; }
        }

        /// <summary>
        /// The default prefix "HTS_" comes from the field initializer.
        /// </summary>
        [Category("Operating Mode")]
        [Description("Prefix string to add to the SRC tag file name.")]
        public string PictureNamePrefix
        {
            get { return (DefBasePictFile); }
            set { DefBasePictFile = value; }
        }
        //================================== WHS API ===================================

        public bool WhsConvertFile(string InFile, string OutFile)
        {
            // Returns true only after the output file is written. Every failure returns false with
            // the message already recorded, either by PrintError here or by the helper that
            // failed. Once InitConversion succeeds, each exit calls htn.TernDispose.
            bool bOk = false;
            Tern tern;
            Htn htn;
            string Signature;
            string rtf = "";
            bool IsDocx = false;

            // Runs the license gate before any file access; when it fails, the reason is already
            // in WhsLastMsg or has been shown to the user.
            if (!DrawEval())
                return false;

            // PrintError always returns false, so returning its result both reports the error and
            // fails the call.
            if (!File.Exists(InFile))
                return PrintError(MSG_FILE_NOT_FOUND, "Input File Not Found!", "WhsConvertFile");

            // Find the input file type - want to determine if we have a .docx
            if (!ReadFileSignature(InFile, out Signature))
                return PrintError(MSG_NO_FILE_SIGNATURE, "Error reading file signature", null);

            // Check for .docx (a zip container)
            IsDocx = (Signature.Length >= 2) && (Signature[0] == 'P') && (Signature[1] == 'K');

            // .docx not supported - convert if a .doc
            if (!IsDocx)
            {
                // Anything that does not start with "PK" goes through the native converter,
                // including RTF and other non-zip files; a null result means ConvertDocFile
                // already reported the error.
                rtf = ConvertDocFile(InFile, null);
                if (rtf == null)
                    return false;
            }

            // Setup tern and htn instances
            if (!InitConversion(out tern,out htn))
                return false;

            // A zip file is read by Tern from disk, while converted input is loaded from the
            // in-memory RTF string.
            if (IsDocx)
            {
                // read .docx file into tern 
                if (!tern.ReadTerFile(InFile))
                {
                    htn.TernDispose();
                    return PrintError(MSG_READ_ERROR, "Error reading docx input file", null);
                }
            }
            else
            {
                // put the rtf file into tern
                if (!tern.SetTerBuffer(rtf, ""))
                {
                    htn.TernDispose();
                    return PrintError(MSG_READ_ERROR, "Error reading rtf data", null);
                }
            }
            // Runs after the document is loaded, so stored paper settings override what the
            // document and the InitConversion defaults set.
            SetPaper(tern);
            
            // set the HTML TITLE 
            if ((HtmlDocTitle != null) && (HtmlDocTitle.Length > 0))
                tern.TerSetHtmlDocTitle(HtmlDocTitle);

            // Option to show hidden text
            if (True(WhsFlags & WHFLAG_SHOW_HIDDEN_TEXT))
            {
                // Sent only when the caller set WHFLAG_SHOW_HIDDEN_TEXT, and the document is
                // repaginated before the output format is chosen.
                tern.TerCommand(686);
                tern.TerRepaginate(true);
            }

            // save tern as .htm
            tern.TerSetOutputFormat(4);
            // Writes the file in the output format selected just above. Picture names reported
            // through the Htn events can be read afterwards with WhsGetPictCount and
            // WhsGetPictName.
            if (!tern.SaveTerFile(OutFile))
            {
                htn.TernDispose();
                return PrintError(MSG_WRITE_ERROR, "Error writing output file", null);
            }

            bOk = true;
            htn.TernDispose();

            return bOk;
        }

        /// <summary>
        /// Buffer version of WhsConvertFile that returns the HTML as a string, or null on any
        /// failure. InData must not be null, since its Length is read before any test. Detection
        /// uses the first two bytes: 0x50 0x4B ('P','K') marks zip input, and anything else is sent
        /// to the native converter as a buffer.
        /// </summary>
        public string WhsConvertBuffer(byte[] InData)
        {
            string OutString = null;
            Tern tern;
            Htn htn;
            string rtf = "";
            bool IsDocx;

            if (!DrawEval())
                return null;

            // Find the input file type - want to determine if we have a .docx
            IsDocx= (InData.Length >= 2) && (InData[0] == 'P') && (InData[1] == 'K');

            // .docx not supported - convert if a .doc
            if (!IsDocx)
            {
                // Passing a null file name makes ConvertDocFile use the byte-buffer entry point of
                // the native library.
                rtf = ConvertDocFile(null, InData);
                if (rtf == null)
                    return null;
            }

            // Setup tern and htn instances
            if (!InitConversion(out tern, out htn))
                return null;

            // Zip bytes go to the byte-array overload of SetTerBuffer, while converted RTF goes to
            // the string overload below.
            if (IsDocx)
            {
                // put the docx file into tern
                if (!tern.SetTerBuffer(InData, ""))
                {
                    htn.TernDispose();
                    PrintError(MSG_READ_ERROR, "Error reading input file", null);
                    return null;
                }
            }
            else
            {
                // put the rtf file into tern
                if (!tern.SetTerBuffer(rtf, ""))
                {
                    htn.TernDispose();
                    PrintError(MSG_READ_ERROR, "Error reading input file", null);
                    return null;
                }
            }
            // Same ordering as the file path: paper settings are applied after loading and before
            // output.
            SetPaper(tern);

            // set the HTML TITLE
            if ((HtmlDocTitle != null) && (HtmlDocTitle.Length > 0))
                tern.TerSetHtmlDocTitle(HtmlDocTitle);

            // Option to show hidden text
            if (True(WhsFlags & WHFLAG_SHOW_HIDDEN_TEXT))
            {
                tern.TerCommand(686);
                tern.TerRepaginate(true);
            }

            // save tern as Html string
            tern.TerSetOutputFormat(4);
            // Returns the whole document in the format chosen on the previous line; a null or
            // empty string counts as a failed conversion.
            OutString = tern.GetTerBuffer();
            if ((OutString == null) || (OutString == ""))
            {
                htn.TernDispose();
                PrintError(MSG_WRITE_ERROR, "Error retrieving output string", null);
                return null;
            }

            htn.TernDispose();
            return OutString;
        }


        //=============================== Special parameters =================================
        public bool WhsSetPaperSize(System.Drawing.Printing.PaperKind kind, int width, int height)
        {
            // Only stores the values. They take effect in SetPaper during the next conversion, and
            // width and height are passed to Tern unchanged.
            this.PaperSet = true;
            this.PprKind = kind;
            this.PaperWidth = width;
            this.PaperHeight = height;
            return true;
        }

        public bool WhsSetPaperOrient(bool IsPortrait)
        {
            // Stored until SetPaper applies it with TerSetSectOrient on later conversions.
            this.OrientSet = true;
            this.PaperIsPortrait = IsPortrait;
            return true;
        }
        public bool WhsSetPageMargin(int left, int right, int top, int bot)
        {
            // These margins replace the 1080 defaults set in InitConversion, because SetPaper runs
            // after InitConversion and after the document is loaded.
            MarginSet = true;
            this.MargLeft = left;
            this.MargRight = right;
            this.MargTop = top;
            this.MargBot = bot;

            return true;
        }
        public bool WhsSetHtmlDocTitle(string title)
        {
            // Null is stored as an empty string, which the converters treat as no title.
            if (title == null)
                title = "";
            this.HtmlDocTitle = title;
            return true;
        }


        //========================== Path and flags =========================
        public int WhsGetPictCount()
        {
            // Reports the pictures from the most recent conversion, because InitConversion clears
            // the list first; it is 0 before any conversion.
            return TotalPicts;
        }
        public string WhsGetPictName(int idx)
        {
            // An out-of-range index returns an empty string instead of throwing; for example, with
            // 3 pictures, indexes 0 to 2 are valid and index 3 gives "".
            if ((idx < 0) || (idx >= TotalPicts))
                return "";
            return PictName[idx];
        }
        public int WhsGetLastMessage(out string message, out string DebugMsg)
        {
            // The id is always current, but the texts are filled by PrintError only in message-id
            // or server mode; in dialog mode they keep their previous values.
            message = WhsLastMsgText;
            DebugMsg = WhsLastDebugMsg;
            return WhsLastMsg;
        }
        public bool WhsResetLastMessage()
        {
            WhsLastMsg = 0;
            WhsLastDebugMsg = "";
            WhsLastMsgText = "";
            return true;
        }
        public int WhsSetFlags(bool set, int flags)
        {
            // Sets or clears the given bits and returns the resulting word; for example, 0x21 with
            // WhsSetFlags(false, 0x20) gives 0x01.
            if (set)
                WhsFlags |= flags;
            else
                ResetUintFlag(ref WhsFlags, flags);
            return WhsFlags;
        }
        public byte[] WhsStrToBytes(string str)
        {
            byte[] Bytes;
            int i, Len;

            // A null string returns null. Each character keeps only its low 8 bits, so 'é' (0xE9)
            // stays 0xE9, while a character such as 0x20AC becomes 0xAC.
            if (str == null)
                return null;
            Len = str.Length;
            Bytes = new byte[Len];
            for (i = 0; i < Len; i++)
                Bytes[i] = (byte)str[i];

            return Bytes;
        }
        public byte[] WhsFileToBytes(string file)
        {
            // Reads the whole file into memory, with the length cast to int. Any exception while
            // opening or reading returns null, so callers cannot tell a missing file from a read
            // error.
            byte[] Bytes = null;
            int Len;
            BinaryReader reader = null;

            try
            {
                FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                Len = (int)fs.Length;
                Bytes = new byte[Len];
                if ((reader = new BinaryReader(fs)) != null)
                {
                    Bytes = reader.ReadBytes(Len);
                    reader.Close();
                }
            }
            catch (Exception)
            {
                Bytes = null;
            }

            return Bytes;
        }

        //============================ internal methods ============================
        internal bool InitConversion(out Tern tern,out Htn htn)
        {
            // Empties the picture list first so that events from this conversion are not mixed
            // with earlier ones.
            FreePict();
            // Both engine keys are set again on every conversion, not once per process.
            Tern.TerSetLicenseKey(TernKey);
            Htn.HtsSetLicenseKey(HtnKey);

            // setup tern
            tern = Htn.HtnTern();
            // 576 is 8 × 72, matching the existing 8-inch note, so this width works at 72 units
            // per inch.
            tern.Width = 576;		// 8" wide
            tern.UseWindow = false;
            // These Tern flag words are the same for every conversion; only the FIX_NEG_INDENT and
            // LIST_TO_TEXT lines below depend on WhsFlags.
            tern.TerSetFlags(true, 0x00100004);
            tern.TerSetFlags2(true, 0x00000800);
            tern.TerSetFlags5(true, 0x48000000);
            // The WhsFlags test is passed as the set/reset argument, so this bit is explicitly set
            // or cleared each time, whereas LIST_TO_TEXT below is only ever set.
            tern.TerSetFlags8(True(WhsFlags & WHFLAG_FIX_NEG_INDENT), 0x00000020);
            if (True(WhsFlags & WHFLAG_LIST_TO_TEXT))
                tern.TerSetFlags6(true, 0x00008000);
            // The Tern instance is always put in server mode, whatever InWebServer holds.
            tern.InServer = true;
            // WebFolder wins when it is non-empty, and ProjectFolder is the fallback; for example,
            // an empty WebFolder with a ProjectFolder of "c:\\site" sets "c:\\site".
            if (WebDir.Length > 0)
                tern.TerSetWebFolder(WebDir);
            else if ((ProjectDir != null) && (ProjectDir.Length > 0))
                tern.TerSetWebFolder(ProjectDir);

            // create htn
            htn = new Htn(tern);
            // Each WHFLAG bit that is present turns on its Htn counterpart. Bits are only set,
            // never cleared, which is enough because a new Htn is created for every conversion.
            if ((WhsFlags & Whn.WHFLAG_SEGMENT_ONLY) != 0)
            {
                htn.HtsSetFlags(true, Htn.HFLAG_SEGMENT_ONLY);
            }

            if ((WhsFlags & Whn.WHFLAG_NO_PICT_PATH) != 0)
            {
                htn.HtsSetFlags(true, Htn.HFLAG_NO_PICT_PATH);
            }

            if ((WhsFlags & Whn.WHFLAG_NO_SPAN_TAG) != 0)
            {
                htn.HtsSetFlags(true, Htn.HFLAG_NO_SPAN_TAG);
            }

            if ((WhsFlags & Whn.WHFLAG_NO_FONT) != 0)
            {
                htn.HtsSetFlags(true, Htn.HFLAG_NO_FONT);
            }

            if ((WhsFlags & Whn.WHFLAG_FLASH_SUPPORT) != 0)
            {
                htn.HtsSetFlags2(true, 0x00000040);
            }

            if ((WhsFlags & Whn.WHFLAG_XLATE_SINGLE_QUOTE) != 0)
            {
                htn.HtsSetFlags2(true, Htn.HFLAG2_XLATE_SINGLE_QUOTE);
            }

            if ((WhsFlags & Whn.WHFLAG_SAVE_PICT_AS_BMP) != 0)
            {
                htn.HtsSetFlags2(true, Htn.HFLAG2_PICT_AS_BMP);
            }
            if ((WhsFlags & Whn.WHFLAG_NO_COMBOBOX) != 0)
            {
                htn.HtsSetFlags2(true, 0x00020000);
            }

            if ((WhsFlags & Whn.WHFLAG_INPUT_FIELD_TO_TEXT_BOX) != 0)
            {
                htn.HtsSetFlags2(true, 0x01000000);
            }

            if ((WhsFlags & Whn.WHFLAG_IGNORE_LINK_FILE) != 0)
            {
                htn.HtsSetFlags2(true, 0x20000000);
            }

            // This Htn flag word is set on every conversion regardless of WhsFlags.
            htn.HtsSetFlags(true, 0x00000021);

            htn.SrcTagFolder = SrcTagDir;
            htn.ProjectFolder = ProjectDir;
            htn.PictureNamePrefix = DefBasePictFile;

            // The download directory gets WebDir even when it is empty, unlike the Tern web
            // folder, which falls back to ProjectDir.
            htn.HtsSetDownloadDir(WebDir);

            // connect html back to tern
            System.Reflection.Assembly htnAssembly = System.Reflection.Assembly.GetAssembly(htn.GetType());
            // Tern receives both the Htn assembly and the live Htn object, so the HTML writer it
            // uses is the instance configured above.
            tern.TerSetHtnAssembly(htnAssembly);
            tern.TerSetHtnObject(htn);


            // Defaults are set before the document is loaded, so loaded content and the later
            // SetPaper call can still override them.
            tern.TerSetDefTabWidth(720, false);
            tern.SetTerDefaultFont("Times New Roman", 10, 0, Color.Black, false);

            // This 1080 margin on all four sides stays in effect unless WhsSetPageMargin was
            // called or the loaded document sets its own.
            tern.TerSetMargin(1080, 1080, 1080, 1080, false);


            // set event handlers for the Htn object.
            htn.SavePicture += new Htn.EventSavePicture(this.EvSavePicture);
            // Both picture events end in SavePictName. Because the handlers are attached to a new
            // Htn each time, they do not pile up on one object across conversions.
            htn.Picture += new Htn.EventPicture(this.EvPicture);

            return true;
        }

        internal bool SetPaper(Tern tern)
        {
            // Only settings that were explicitly stored are applied; the others keep whatever the
            // loaded document specifies.
            if (PaperSet)
                tern.TerSetSectPageSize(-1, PprKind, PaperWidth, PaperHeight, false);

            if (OrientSet)
                tern.TerSetSectOrient(PaperIsPortrait, false);

            if (MarginSet)
                tern.TerSetMargin(MargLeft, MargRight, MargTop, MargBot, false);

            // Table adjustment runs only when at least one page setting changed.
            if (PaperSet || OrientSet || MarginSet)
                tern.TerAdjustHtmlTable();

            return true;
        }
		
        //================================ event handling ===============================
        internal void EvSavePicture(object Sender, ref string PictName)
        {
            // Records the name without changing the ref parameter, so Htn keeps the name it
            // proposed.
            SavePictName(PictName);
        }

        internal int EvPicture(object Sender, ref string PictName)
        {
            // Records the name and returns 0 to the Htn event.
            SavePictName(PictName);
            return 0;
        }

        /// <summary>
        /// Appends one picture name and grows the array in steps of 10. On the first call, 0 + 1
        /// &gt; 0 gives a capacity of 10 and an 11-cell array. On the 11th call, 11 &gt; 10 raises
        /// the capacity to 20 and copies the first 10 names across.
        /// </summary>
        internal bool SavePictName(string pict)
        {
            int newsize;
            string[] NewPictName;
            int i;

            if (TotalPicts + 1 > MaxPicts)
            { // allocate new cells
                newsize = TotalPicts + 10;
                if (PictName == null)
                    PictName = new string[newsize + 1];
                else
                {
                    NewPictName = new string[newsize + 1];
                    for (i = 0; i < TotalPicts; i++)
                        NewPictName[i] = PictName[i];
                    PictName = NewPictName;
                }
                MaxPicts = newsize;
            }

            PictName[TotalPicts] = pict;
            TotalPicts++;
            return true;
        }

        internal bool FreePict()
        {
            PictName = null;
            TotalPicts = MaxPicts = 0;
            return true;
        }

        /// <summary>
        /// Reads the first five characters through a text reader. ASCII bytes such as 'P' and 'K'
        /// come through as the same characters, and only the first two are compared by the caller.
        /// Returns false if the file is missing or holds fewer than five characters; a 3-byte file,
        /// for example, reads 3 and fails.
        /// </summary>
        internal bool ReadFileSignature(string InpFile, out string pSign)
        {
            int TMP_SIZE = 5;
            char[] tempBuff = new char[TMP_SIZE];
            StreamReader reader;

            pSign = "";

            if (!File.Exists(InpFile))
                return false;
            reader = null;
            if ((reader = new StreamReader(InpFile)) != null)
            {
                if (TMP_SIZE != reader.Read(tempBuff, 0, TMP_SIZE))
                {
                    reader.Close();
                    return false;
                }
                pSign = new string(tempBuff, 0, TMP_SIZE);
                reader.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always sets WhsLastMsg and always returns false, so callers can write return
        /// PrintError(...). In message-id or server mode, the texts are stored for
        /// WhsGetLastMessage; otherwise a dialog appears with DebugMsg as its caption, and that
        /// caption is null for most callers.
        /// </summary>
        internal bool PrintError(int MsgId, string msg, string DebugMsg)
        {
            bool LogMsg = false;

            if ((WhsFlags & Whn.WHFLAG_RETURN_MSG_ID) != 0 || InServer == true)
                LogMsg = true;

            WhsLastMsg = MsgId;

            if (LogMsg)
            {
                WhsLastDebugMsg = DebugMsg;
                WhsLastMsgText = msg;
            }
            else
                System.Windows.Forms.MessageBox.Show(msg, DebugMsg, System.Windows.Forms.MessageBoxButtons.OK);

            return false;
        }

        //====================================== utilities ==========================
        public bool OurPrintf(params object[] msg)
        {
            // Joins the arguments with single spaces and writes "null object" for null entries;
            // for example, ("a", null, 3) gives "a null object 3". The call below resolves to the
            // private two-argument overload, because C# prefers a method applicable in normal form
            // over this expanded params form.
            string str = "";
            foreach (object obj in msg)
            {
                if (str.Length > 0)
                    str += " ";
                if (obj != null)
                    str += obj.ToString();
                else
                    str += "null object";
            };
            return OurPrintf(str, false);
        }
        /// <summary>
        /// Same joining as OurPrintf, but LogIt is true, so the text goes to the log file instead
        /// of the debug window.
        /// </summary>
        public bool LogPrintf(params object[] msg)
        {
            string str = "";
            foreach (object obj in msg)
            {
                if (str.Length > 0)
                    str += " ";
                if (obj != null)
                    str += obj.ToString();
                else
                    str += "null object";
            };
            return OurPrintf(str, true);
        }
        /// <summary>
        /// Static variant for callers without a Whn instance; it sends output to the debug window
        /// or a dialog.
        /// </summary>
        public static bool StcPrintf(params object[] msg)
        {
            string str = "";
            foreach (object obj in msg)
            {
                if (str.Length > 0)
                    str += " ";
                if (obj != null)
                    str += obj.ToString();
                else
                    str += "null object";
            };
            return OurPrintf(str, false);
        }

        /// <summary>
        /// Writes one message. In log mode it appends a timestamped line to a fixed file, and
        /// returns false only if that file cannot be opened. Otherwise it looks for a top-level
        /// window of class "DBWin" and sends the text to that window's first child. With no such
        /// window it shows a dialog, and if the window exists but has no child, nothing is shown.
        /// </summary>
        private static bool OurPrintf(object msg, bool LogIt)
        {
            string LogFile = "c:\\temp\\whn.log";
            string ss = msg.ToString();
            IntPtr hWnd;

            if (LogIt)
            {
                // Write into log file
                StreamWriter wtr = null;
                try
                {
                    wtr = new StreamWriter(LogFile, true, System.Text.Encoding.ASCII);
                }
                catch (Exception)
                {
                    return false;
                }
                wtr.Write(DateTime.Now.ToString());
                wtr.Write(" --> ");
                wtr.WriteLine(ss);
                wtr.Close();
                return true;
            }

            // Write into the debug window when available
            hWnd = Win32.FindWindow("DBWin", null);
            if (hWnd != IntPtr.Zero)
            {
                hWnd = Win32.GetWindow(hWnd, Win32.GW_CHILD);
                if (hWnd != IntPtr.Zero)
                {
                    bool NewLineAfter = false;
                    // The loop leaves i at the first control character, or at len if there is
                    // none.
                    int i, len = ss.Length;

                    for (i = 0; i < len; i++)
                        if (ss[i] < ' ')
                            break;
                    // A control character or a string shorter than 32 characters leads to a
                    // separate CRLF send afterwards, while longer plain text gets CRLF appended to
                    // it. For example, "abc" gives i = 3, so two sends; 40 plain characters give i
                    // = 40, so one send.
                    if (i < 32)
                        NewLineAfter = true;
                    if (!NewLineAfter)
                        ss = ss + "\r\n";

                    // Putting both selection ends at 32767 leaves an empty selection at the end of
                    // the text while it is shorter than that, so REPLACESEL appends and
                    // SCROLLCARET brings the new text into view.
                    Win32.SendMessage(hWnd, Win32.EM_SETSEL, (IntPtr)32767, (IntPtr)32767);
                    Win32.SendMessage(hWnd, Win32.EM_REPLACESEL, IntPtr.Zero, ss);
                    Win32.SendMessage(hWnd, Win32.EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);

                    if (NewLineAfter)
                    {
                        ss = "\r\n";
                        Win32.SendMessage(hWnd, Win32.EM_SETSEL, (IntPtr)32767, (IntPtr)32767);
                        Win32.SendMessage(hWnd, Win32.EM_REPLACESEL, IntPtr.Zero, ss);
                        Win32.SendMessage(hWnd, Win32.EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            else
                System.Windows.Forms.MessageBox.Show(ss, "", System.Windows.Forms.MessageBoxButtons.OK);

            return true;
        }

        /// <summary>
        /// Clears the given bits in place and returns the result; for example, 0x21 with flag 0x01
        /// leaves 0x20.
        /// </summary>
        internal int ResetUintFlag(ref int flags, int flag)
        {
            return flags &= (~flag);
        }


        //====================================== license management ==================

        internal static string LicenseKey = "XXXXX-XXXXX-XXXXX";		// V8 product key
        /// <summary>
        /// TernKey and HtnKey are handed to the engines in InitConversion, and WrcKey to the native
        /// converter the first time it is loaded; LicenseKey serves as the template that CheckEval
        /// compares keys against.
        /// </summary>
        internal static string TernKey = "XXXXX-XXXXX-XXXXX";
        internal static string HtnKey = "XXXXX-XXXXX-XXXXX";
        internal static string WrcKey = "XXXXX-XXXXX-XXXXX";	// wrc key

        /// <summary>
        /// These fields are static, so every Whn instance in the process shares one evaluation
        /// state. eval stays true until CheckEval accepts a key.
        /// </summary>
        internal static bool eval = true;
        internal static bool expired = false;
        /// <summary>
        /// Keeps this starting value until CheckEval reads the stored evaluation start date.
        /// </summary>
        internal static int EvalDaysRemaining = 15;
        internal static int EvalDaysUsed = 0;
        /// <summary>
        /// Starting at 5 makes the first DrawEval in evaluation mode show the notice, since it
        /// increments to 6, which is not below 3.
        /// </summary>
        internal static int EvalCount = 5;
        /// <summary>
        /// When true, CheckEval skips both the key-file lookup and the stored evaluation date.
        /// </summary>
        internal static bool InIE = false;				// in IE mode
        /// <summary>
        /// Set after the first successful call to the native WrsSetLicenseKey, so later conversions
        /// reuse the loaded library without sending the key again.
        /// </summary>
        internal static bool WrsFound = false;		// Word converter detected

        // License Count Management
        internal static string LicenseFile = "";		// Name of license count file
        internal static string LicenseWord = "";		// Word used for license file access
        internal static string MacAddr = "";			// Corresponding mac address
        /// <summary>
        /// -1 turns off seat counting; otherwise it is the number of active machines allowed,
        /// including the margin of 2 added in CheckLicenseCount.
        /// </summary>
        internal static int LicenseCount = -1;		// Count of licensed computers
        /// <summary>
        /// DrawEval runs the seat check again only on a day later than this date.
        /// </summary>
        internal static DateTime LicensePulseDate = DateTime.Today;	// Date of last pulse
        /// <summary>
        /// Reset to true on each CheckEval call and cleared only for a provided key whose fifth
        /// character is not 'S'.
        /// </summary>
        internal static bool IsServerLicense = true;	// False if the key is not a server key
        internal static bool exceeded = false;			// TRUE if lic count exceeded
        internal static bool BadLicNbr = false;		// TRUE if incorrect lic# for a web srv
        /// <summary>
        /// Set by WhsSetLicenseInfo; CheckLicenseCount then shortens and rewrites this shared value
        /// in place.
        /// </summary>
        internal static string LicenseCompany = "";

        /// <summary>
        /// Returns true when a key is accepted (or was accepted earlier) and false while still in
        /// evaluation. A key matches when it is at least as long as LicenseKey and equals it at
        /// characters 0–3, 5–9 and 11–15. Character 4 ('S' = server) and character 10 (the seat
        /// code) are left free for CheckLicenseCount.
        /// </summary>
        internal static bool CheckEval(bool KeyProvided, string nbr, string key)
        {
            bool KeyFromFile = false;
            string KeyFile;
            bool found;
            StreamReader reader;
            string RegKey;
            Microsoft.Win32.RegistryKey root, sub;
            object val;
            DateTime date;

            // Once a key has been accepted, eval stays false for the rest of the process and this
            // returns immediately.
            if (!eval)
                return true;

            // read the key from the key file when not provided
            if (!KeyProvided && !InIE)
            {
                // Without a provided key, two key-file locations are tried in order: a fixed path
                // first, then a file in the working directory.
                KeyFile = "k:\\whn\\key.txt";
                found = false;
                if (File.Exists(KeyFile))
                    found = true;
                else
                {
                    KeyFile = "key_whn8.txt";
                    if (File.Exists(KeyFile))
                        found = true;
                }

                if (found)
                {
                    reader = null;
                    if ((reader = new StreamReader(KeyFile)) != null)
                    {
                        key = reader.ReadToEnd();
                        reader.Close();
                        // File contents longer than a key are cut to key length, which drops
                        // trailing text such as a line break after the key.
                        if (key.Length > LicenseKey.Length)
                            key = key.Substring(0, LicenseKey.Length);
                        KeyFromFile = true;
                    }
                }
            }

            // validate the key
            IsServerLicense = true;
            if (key.Length >= LicenseKey.Length
                && key.Substring(0, 4) == LicenseKey.Substring(0, 4)
                && key.Substring(5, 5) == LicenseKey.Substring(5, 5)
                && key.Substring(11, 5) == LicenseKey.Substring(11, 5))
            {
                // A key read from a file counts as a server key whatever its fifth character is;
                // only a provided key can be marked non-server.
                if (!KeyFromFile && key.Substring(4, 1) != "S")
                    IsServerLicense = false;
                eval = false;
                expired = false;
                LicenseCount = -1;
                exceeded = false;
                BadLicNbr = false;
                // The nbr value "donthave", passed by WhsSetLicenseKey and DrawEval, skips the
                // seat check.
                if (nbr != "donthave" && IsServerLicense)
                    CheckLicenseCount("Whn8", nbr, key);
                return true;
            }

            // In IE mode a failed key ends here, so no evaluation date is read or written.
            if (InIE)
                return false;

            // evaluation period
            RegKey = "Software\\CalvoTia\\Whn8\\Eval";
            // The evaluation start date is kept under the current user's registry hive as DateTime
            // ticks.
            root = Microsoft.Win32.Registry.CurrentUser;
            sub = null;
            val = null;
            date = DateTime.Now;
            // If the key is missing, OpenSubKey returns null and GetValue throws; that exception
            // is swallowed, and the null test below creates the key. If the stored value exists
            // but does not parse, date stays DateTime.Now, so the days used come out as 0.
            try
            {
                sub = root.OpenSubKey(RegKey, true);
                val = sub.GetValue("Date");
                date = new DateTime(Convert.ToInt64(val.ToString()));
            }
            catch (Exception)
            {
            }

            // The first run writes today's ticks, which starts a 15-day evaluation.
            if (sub == null || val == null)
            {
                sub = root.CreateSubKey(RegKey);
                date = DateTime.Today;
                sub.SetValue("Date", date.Ticks);
            }
            sub.Close();

            // If the start date was 10 days ago, this gives 10 used, 5 remaining, and not expired;
            // at 15 days, 0 remain and the evaluation is expired. Either way, the method returns
            // false.
            EvalDaysUsed = (DateTime.Today - date).Days;
            EvalDaysRemaining = 15 - EvalDaysUsed;
            expired = EvalDaysRemaining <= 0;
            return false;
        }

        /// <summary>
        /// Sets up seat counting for a server key. It decodes the seat code, makes the company name
        /// safe for a file name, validates the license number, computes a machine id from the first
        /// network interface, and downloads an access word before calling CheckLicenseCount2.
        /// Counting is turned off, with LicenseCount set to -1 and true returned, whenever the
        /// network, the interfaces or the download fail.
        /// </summary>
        internal static bool CheckLicenseCount(string product, string nbr, string key)
        {
            int i;
            string CountChar = "";
            char c;
            int num;
            NetworkInterface[] nics;
            byte[] data;
            WebClient client;
            UTF8Encoding encoding;

            // All count state is reset first, so a non-server key or an unlimited code leaves
            // counting off.
            exceeded = false;
            BadLicNbr = false;
            LicenseCount = -1;
            LicenseFile = "";
            LicenseWord = "";
            MacAddr = "";

            if (key.Substring(4, 1) != "S")
                return true;

            // Character 10 of the key is the seat code, and 'U' or 'Z' mean no counting.
            CountChar = key.Substring(10, 1);
            if (CountChar == "U" || CountChar == "Z")
                return true;

            // For example, code 'B' means 10 seats, and adding 2 below allows 12 active machines;
            // an unknown code counts as 1 and so allows 3.
            if (CountChar == "1")
                LicenseCount = 1;
            else if (CountChar == "A")
                LicenseCount = 5;
            else if (CountChar == "B")
                LicenseCount = 10;
            else if (CountChar == "C")
                LicenseCount = 20;
            else if (CountChar == "D")
                LicenseCount = 50;
            else if (CountChar == "E")
                LicenseCount = 100;
            else
                LicenseCount = 1;
            LicenseCount += 2;

            // build a file-safe company name
            if (LicenseCompany.Length > 10)
                LicenseCompany = LicenseCompany.Substring(0, 10);
            // Replace swaps every occurrence of the offending character at once, and the length
            // does not change; for example, "A.B Co" becomes "A-B-Co".
            for (i = 0; i < LicenseCompany.Length; i++)
            {
                c = LicenseCompany[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    continue;
                LicenseCompany = LicenseCompany.Replace(c, '-');
            }

            // validate the license number
            if (!nbr.StartsWith("srab") && !nbr.StartsWith("smo"))
            {
                BadLicNbr = true;
                return false;
            }
            // Bad license numbers set BadLicNbr after LicenseCount has been assigned, which is why
            // DrawEval's LicenseCount >= 0 test still catches them.
            if (nbr.IndexOf("-") < 0)
            {
                BadLicNbr = true;
                return false;
            }
            // For "srab" numbers, characters 4–8 must parse as an integer from 30000 to 75000.
            // "srab41234-x" passes. "srab1234-5" fails, because "1234-" does not parse, and a
            // number too short to hold those characters fails through the same catch.
            if (nbr.StartsWith("srab"))
            {
                num = 0;
                try
                {
                    num = Convert.ToInt32(nbr.Substring(4, 5));
                }
                catch
                {
                    BadLicNbr = true;
                    return false;
                }
                if (num < 30000 || num > 75000)
                {
                    BadLicNbr = true;
                    return false;
                }
            }

            // For example, number "smo7-1", company "Co" and product "Whn8" give
            // "smo7-1_Co_Whn8.htm".
            LicenseFile = nbr + "_" + LicenseCompany + "_" + product + ".htm";

            // get the mac address
            MacAddr = "";
            // Only the first interface is used. The hex address is rotated so that its first five
            // characters move to the end; "001122334455" becomes "233445500112".
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    LicenseCount = -1;
                    return true;
                }
                nics = NetworkInterface.GetAllNetworkInterfaces();
                if (nics == null || nics.Length == 0)
                {
                    LicenseCount = -1;
                    return true;
                }
                MacAddr = nics[0].GetPhysicalAddress().ToString();
                if (MacAddr.Length > 5)
                    MacAddr = MacAddr.Substring(5) + MacAddr.Substring(0, 5);
            }
            catch (Exception)
            {
                LicenseCount = -1;
                return true;
            }

            // get the access word
            client = new WebClient();
            // The access word comes from a fixed web address, and any download failure turns
            // counting off instead of blocking conversion.
            try
            {
                data = client.DownloadData("http://www.licensectl.example/word.htm");
            }
            catch (Exception)
            {
                LicenseCount = -1;
                return true;
            }
            client.Dispose();

            // The word is decoded as UTF-8 and cut at the first carriage return, unless that
            // return is the very first character.
            encoding = new UTF8Encoding();
            LicenseWord = encoding.GetString(data);
            i = LicenseWord.IndexOf('\r');
            if (i > 0)
                LicenseWord = LicenseWord.Substring(0, i);

            return CheckLicenseCount2();
        }

        /// <summary>
        /// Reads the shared seat file for this license. Each line holds "machine,yyyyMMdd" inside
        /// div tags. Other machines active today are counted; if the total reaches LicenseCount,
        /// the method refuses. Otherwise the file is rewritten without stale lines and with this
        /// machine stamped today. It returns false only when the limit is exceeded.
        /// </summary>
        internal static bool CheckLicenseCount2()
        {
            int i;
            string url = "";
            string today = "";
            char sep = ',';
            int FieldCount = 2;
            string[] lines;
            bool ok;
            byte[] data;
            string text;
            WebClient client;
            char[] chars, delims;
            int count;
            string[] fields;
            string NewLine;
            FtpWebRequest request;
            Stream stream;

            // exceeded is recomputed on every pulse, so a seat freed since the last check lets
            // conversions resume.
            exceeded = false;

            // With counting off (-1), there is nothing to check.
            if (LicenseCount < 0)
                return true;

            // The yyyyMMdd form makes plain string comparison follow date order, which the
            // stale-line test below relies on.
            today = DateTime.Today.ToString("yyyyMMdd");
            url = "http://www.licensectl.example/license/" + LicenseFile;

            // read the current license file
            lines = null;
            // A failed or empty download leaves lines null, which counts as zero other machines
            // and starts a new file.
            ok = true;
            data = null;
            text = "";
            client = new WebClient();
            try
            {
                data = client.DownloadData(url);
            }
            catch (Exception)
            {
                ok = false;
            }
            client.Dispose();

            // Each byte becomes one char directly, and the div tags are removed before splitting
            // on CR and LF, with empty entries dropped.
            if (ok && data != null && data.Length > 0)
            {
                chars = new char[data.Length];
                for (i = 0; i < data.Length; i++)
                    chars[i] = (char)data[i];
                text = new string(chars);
                text = text.Replace("<div>", "");
                text = text.Replace("</div>", "");
                delims = new char[] { '\r', '\n' };
                lines = text.Split(delims, StringSplitOptions.RemoveEmptyEntries);
            }

            // count the other active computers
            count = 0;
            if (lines != null && lines.Length > 0)
            {
                // Counting starts from all lines, and one is subtracted for each line that does
                // not count.
                count = lines.Length;
                delims = new char[] { sep };
                for (i = 0; i < lines.Length; i++)
                {
                    fields = lines[i].Split(delims);
                    if (fields != null && fields.Length > 0)
                    {
                        // This machine's own line, a line without exactly two fields, and a line
                        // dated before today all count as inactive and are blanked. The
                        // field-count test comes before fields[1] is read, so a line without a
                        // comma is dropped instead of throwing.
                        if (fields[0] == MacAddr || fields.Length != FieldCount || string.Compare(fields[1], today) < 0)
                        {
                            lines[i] = "";
                            count--;
                        }
                    }
                }
            }

            // For example, with LicenseCount 12 and 12 other machines stamped today, count is 12,
            // so this machine is refused.
            if (count >= LicenseCount)
            {
                exceeded = true;
                return false;
            }

            // rebuild the license file with this computer
            NewLine = "\r\n";
            // Only non-blank lines are kept, each wrapped in a div and separated by CRLF.
            text = "";
            if (lines != null)
            {
                for (i = 0; i < lines.Length; i++)
                {
                    if (lines[i] != "")
                    {
                        if (text.Length > 0)
                            text += NewLine;
                        text = text + "<div>" + lines[i] + "</div>";
                    }
                }
            }
            if (text.Length > 0)
                text += NewLine;
            // This machine's line is added with today's date, so its entry drops out after a day
            // without use.
            text = text + "<div>" + MacAddr + sep + today + "</div>";

            // Characters are narrowed back to single bytes, mirroring how the file was read.
            data = new byte[text.Length];
            for (i = 0; i < text.Length; i++)
                data[i] = (byte)text[i];

            // Upload errors are ignored, and the check still counts as done for today through
            // LicensePulseDate below.
            try
            {
                request = (FtpWebRequest)WebRequest.Create("ftp://www.licensectl.example/license/" + LicenseFile);
                request.Method = "STOR";
                request.Credentials = new NetworkCredential("FTP_USER_PLACEHOLDER", LicenseWord + LicenseWord + "b");
                request.UsePassive = true;
                request.UseBinary = true;
                request.KeepAlive = false;
                stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
            }
            catch (Exception)
            {
            }

            // Records today so that DrawEval does not run the check again until a later day.
            LicensePulseDate = DateTime.Today;
            return true;
        }

        /// <summary>
        /// Returns 1 for an active evaluation, 4 for an expired one, 2 for a bad license number, 3
        /// when seats are exceeded, and 0 when licensed; the evaluation states take precedence over
        /// the others.
        /// </summary>
        public static int WhsGetLicenseStatus()
        {
            if (eval)
            {
                if (expired)
                    return 4;
                return 1;
            }
            if (BadLicNbr)
                return 2;
            if (exceeded)
                return 3;
            return 0;
        }

        /// <summary>
        /// Runs the full check with a number and company and returns the same codes as
        /// WhsGetLicenseStatus, except that an expired evaluation also returns 1.
        /// </summary>
        public static int WhsSetLicenseInfo(string LicKey, string LicNbr, string CompanyName)
        {
            // The company is stored first because CheckLicenseCount builds the seat-file name from
            // it.
            LicenseCompany = CompanyName;
            CheckEval(true, LicNbr, LicKey);
            if (eval)
            {
                // The dialog appears only when the key was rejected and its fifth character is not
                // 'S'.
                if ((LicKey != null) && (LicKey.Length >= 5) && (LicKey[4] != 'S'))
                    System.Windows.Forms.MessageBox.Show("Invalid Product License Key!");
                return 1;
            }
            if (BadLicNbr)
                return 2;
            if (exceeded)
                return 3;
            return 0;
        }

        /// <summary>
        /// Accepts a key without seat counting and returns true when it was accepted.
        /// </summary>
        internal static bool WhsSetLicenseKey(string key)
        {
            CheckEval(true, "donthave", key);
            if (eval)
                System.Windows.Forms.MessageBox.Show("Invalid Product License Key!");
            return !eval;
        }

        /// <summary>
        /// Gate run before every conversion; returns false when conversion must not proceed. In
        /// licensed mode, failures only set WhsLastMsg and its text, without PrintError or any
        /// dialog. In evaluation mode, it shows the notice or records the expiry and allows
        /// conversion until the evaluation expires.
        /// </summary>
        internal bool DrawEval()
        {
            string xmsg;
            string topmsg = "";

            // Each call made while still in evaluation looks for a key file again, so a key file
            // added later takes effect without a restart.
            if (eval)
            {
                CheckEval(false, "donthave", "");
            }

            if (!eval)
            {
                // First check the license count
                if (IsServerLicense && LicenseCount >= 0 &&
                                       DateTime.Today > LicensePulseDate)
                {
                    // For example, if the last pulse was on an earlier day, the seat file is
                    // checked once now, and later calls today skip it.
                    CheckLicenseCount2();
                    LicensePulseDate = DateTime.Today;
                }

                // A provided key without the server marker is refused when InWebServer is true.
                if (IsServerLicense == false && InServer)
                {
                    WhsLastMsg = MSG_INVALID_SERVER_LICENSE;
                    WhsLastMsgText = "Your license is not valid for Server use!";
                    return false;
                }

                // Unlimited keys leave LicenseCount at -1, so neither the seat test nor the number
                // test applies to them.
                if (IsServerLicense && LicenseCount >= 0)
                {
                    if (exceeded)
                    {
                        WhsLastMsg = MSG_LICENSE_EXCEEDED;
                        WhsLastMsgText = "No more licenses available! Please consider purchasing addional licenses.";
                        return false;
                    }

                    if (BadLicNbr)
                    {
                        WhsLastMsg = MSG_BAD_LICENSE_NUMBER;
                        WhsLastMsgText = "Invalid License Number.  Please refer to your product delivery email for your valid Licnese# starting with a 'srab' or 'smo' prefix.";
                        return false;
                    }
                }

                return true;
            }

            // The notice appears on the first call, then on every third call (counter values 1 and
            // 2 pass silently, 3 shows it), and on every call once the evaluation has expired.
            EvalCount++;
            if (EvalCount < 3 && expired == false)
                return true;
            EvalCount = 0;

            xmsg = "";
            xmsg += "Please visit our web site: www.calvotia.example to purchase the product.\n";
            xmsg += "\n";
            xmsg += "If you have already purchased a license for DOC to HTML Converter, v8, please set the license \n";
            xmsg += "using the WhsSetLicenseKey method.  Your license key is available in a \n";
            xmsg += "distribution file called key.txt.";
            xmsg += "\n";
            xmsg += "\n";
            xmsg += "\n";

            xmsg += "Thank you.";

            // show evaluation dialog
            if (EvalDaysRemaining == 1)
                topmsg = "EVALUATION EXPIRING TODAY!";
            else
                topmsg = "EVALUATION DAYS REMAINING: " + EvalDaysRemaining;

            // In message-id or server mode no dialog is shown, and a message is stored only when
            // the evaluation has expired. In dialog mode, a title of "EVALUATION EXPIRING TODAY!"
            // appears when exactly one day remains.
            if ((True(WhsFlags & WHFLAG_RETURN_MSG_ID)) || InServer)
            {
                if (expired)
                {
                    WhsLastMsg = MSG_EXPIRED;
                    WhsLastMsgText = "EVALUATION EXPIRED!";
                }
            }
            else
                System.Windows.Forms.MessageBox.Show(xmsg, expired ? "EVALUATION EXPIRED!" : topmsg, System.Windows.Forms.MessageBoxButtons.OK);

            // An active evaluation still converts; only expiry blocks it.
            return !expired;
        }

        // Doc/Docx Conversions
        internal string ConvertDocFile(string InputFile, byte[] InBytes)
        {
            // Returns the input converted to an RTF string, or null after PrintError. The steps
            // run in order: the key is sent once per process, a session is opened, a flag is set,
            // the file or buffer is converted, the returned global memory is read and freed, and
            // the session is closed.
            int WRF_HTTP_IMAGES_ALLOWED = 0x00000001;
            IntPtr hMem = IntPtr.Zero;
            int sessionId;
            int OutMemSize = 0;
            int len;
            string RtfString;

            // A 64-bit process cannot load a 32-bit DLL, so that case goes to the 64-bit library
            // instead.
            if (IntPtr.Size == 8)
                return ConvertDocFile64(InputFile, InBytes);

            // A failure to load the library surfaces as an exception on this first call and is
            // reported as the DLL not being found.
            if (!WrsFound)
            {
                try
                {
                    Win32.WrsSetLicenseKey(WrcKey);
                    WrsFound = true;
                }
                catch (Exception)
                {
                    PrintError(MSG_DOC_TO_RTF, "WRS7.DLL not found!", "ConvertDocFile");
                    return null;
                }
            }

            // A session id of 0 means the library could not start a session.
            sessionId = Win32.WrsNewSession();
            if (sessionId == 0)
            {
                PrintError(MSG_DOC_TO_RTF, "WRS session creation failed!", "ConvertDocFile");
                return null;
            }
            // The session flag bit named WRF_HTTP_IMAGES_ALLOWED is set before converting.
            Win32.WrsSetFlags(sessionId, true, WRF_HTTP_IMAGES_ALLOWED);

            // Always use the conversion engine (even if the input file is in .rtf format - see WhsConvertFile)
            if (InBytes != null)
            {
                // When InBytes is non-null, the buffer is used and InputFile is ignored.
                len = InBytes.Length;
                hMem = Win32.WrsConvertBuffer(sessionId, InBytes, len, out OutMemSize);
            }
            else
                hMem = Win32.WrsConvertFileToBuffer(sessionId, InputFile, out OutMemSize);

            // The session is closed before the error is reported, since no memory handle came
            // back.
            if (hMem == IntPtr.Zero)
            {
                Win32.WrsEndSession(sessionId);
                PrintError(MSG_DOC_TO_RTF, "WRS conversion failed!", "ConvertDocFile");
                return null;
            }

            // convert memory object to string
            RtfString = GMemToString(hMem, OutMemSize);
            if (RtfString == null)
            {
                PrintError(MSG_DOC_TO_RTF, "WRS retrieval failed!", "ConvertDocFile");
                return null;
            }

            // The session ends only after GMemToString has copied and freed the returned memory.
            Win32.WrsEndSession(sessionId);

            return RtfString;
        }
        internal string ConvertDocFile64(string InputFile, byte[] InBytes)
        {
            // Same sequence as ConvertDocFile, but through the 64-bit library.
            int WRF_HTTP_IMAGES_ALLOWED = 0x00000001;
            IntPtr hMem = IntPtr.Zero;
            int sessionId;
            int OutMemSize = 0;
            string RtfString;
            int len;
            string key;

            if (!WrsFound)
            {
                try
                {
                    key = WrcKey;
                    // Unless the key is "eval", a key of at least 17 characters has its character
                    // at index 15 replaced with 'W', and the rest is kept as it is.
                    if ((key != "eval") && (key.Length >= 17))
                    {
                        key = key.Substring(0, 15) + "W" + key.Substring(16, 1);
                    }
                    Win64.WrsSetLicenseKey(key);	// WRW7.DLL
                    WrsFound = true;
                }
                catch (Exception e)
                {
                    // This path reports the full exception text, with the DLL name in the caption.
                    PrintError(MSG_DOC_TO_RTF, e.ToString(), "WRS7.DLL not found - ConvertDocFile");
                    return null;
                }
            }

            sessionId = Win64.WrsNewSession();
            if (sessionId == 0)
            {
                PrintError(MSG_DOC_TO_RTF, "WRS session creation failed!", "ConvertDocFile");
                return null;
            }
            Win64.WrsSetFlags(sessionId, true, WRF_HTTP_IMAGES_ALLOWED);

            // Always use the conversion engine (even if the input file is in .rtf format - see WhsConvertFile)
            if (InBytes != null)
            {
                len = InBytes.Length;
                hMem = Win64.WrsConvertBuffer(sessionId, InBytes, len, out OutMemSize);
            }
            else
                hMem = Win64.WrsConvertFileToBuffer(sessionId, InputFile, out OutMemSize);

            if (hMem == IntPtr.Zero)
            {
                Win64.WrsEndSession(sessionId);
                PrintError(MSG_DOC_TO_RTF, "WRS conversion failed!", "ConvertDocFile");
                return null;
            }

            // convert memory object to string
            RtfString = GMemToString(hMem, OutMemSize);
            if (RtfString == null)
            {
                PrintError(MSG_DOC_TO_RTF, "WRS retrieval failed!", "ConvertDocFile");
                return null;
            }

            Win64.WrsEndSession(sessionId);

            return RtfString;
        }
        internal string GMemToString(IntPtr hMem, int MemBytes)
        {
            int i;
            IntPtr mem;
            byte[] Buff;
            char[] cBuff;

            // Takes ownership of the native handle: it is locked, MemBytes bytes are copied out,
            // then it is unlocked and freed, so the handle must not be used after this call.
            mem = Win32.GlobalLock(hMem);
            Buff = new byte[MemBytes];
            System.Runtime.InteropServices.Marshal.Copy(mem, Buff, 0, MemBytes);
            Win32.GlobalUnlock(hMem);
            Win32.GlobalFree(hMem);

            cBuff = new char[MemBytes];
            for (i = 0; i < MemBytes; i++)
                cBuff[i] = (char)Buff[i];

            return new string(cBuff);
        }


        //====================================== service procedures ==================
        internal bool True(int val)
        {
            // Turns a masked flag word into a bool, as in True(WhsFlags & WHFLAG_NO_FONT).
            return (val != 0);
        }
        internal bool False(int val)
        {
            return (val == 0);
        }

        internal int MulDiv(int x, int y, int z)
        {
            // Computes x*y/z rounded half up. The product is formed in 64 bits, so x*y itself
            // cannot overflow int. A z of 0 throws DivideByZeroException.
            long Acml, Residue;
            Acml = (long)x * y;

            // MulDiv(10,3,4) gives 30/4 = 7 with remainder 2; since 2 >= 4>>1, the result is 8.
            Residue = Acml / z;
            Acml = Acml % z;
            // With a negative product the remainder is negative and never reaches the half, so
            // MulDiv(-10,3,4) stays at -7.
            if (Acml >= (z >> 1))
                Residue++;

            return (int)Residue;
        }


        //=================== Win32 API ===============
        internal class Win32
        {
            // FindWindow
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]

            internal static extern IntPtr FindWindow(string ClsName, string WinName);

            // GetWindow
            internal const int GW_CHILD = 5;
            /// <summary>
            /// With GW_CHILD this returns the first child of the debug window, which OurPrintf
            /// treats as its edit control.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]

            internal static extern IntPtr GetWindow(IntPtr hWnd, int cmd);


            // Edit box messages
            internal const int EM_SETSEL = 0x00B1;
            /// <summary>
            /// OurPrintf sends these edit messages in order: set the selection, replace it with the
            /// text, then scroll the caret into view.
            /// </summary>
            internal const int EM_SCROLLCARET = 0x00b7;
            internal const int EM_REPLACESEL = 0x00C2;

            // SendMessage
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto)]

            internal static extern Boolean SendMessage(IntPtr hWnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);
            /// <summary>
            /// String overload used for EM_REPLACESEL, where lParam must point to the text to
            /// insert.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]

            internal static extern bool SendMessage(IntPtr hWnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int Msg, IntPtr wParam, string lParam);

            // GlobalLock
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]

            internal static extern IntPtr GlobalLock(IntPtr hMem);

            // GlobalUnlock
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]

            internal static extern bool GlobalUnlock(IntPtr hMem);

            // GlobalFree
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]

            internal static extern IntPtr GlobalFree(IntPtr hMem);




            /// <summary>
            /// Imports from the 32-bit converter library. The key goes as ANSI, and file paths use
            /// the Unicode entry points ending in U. WrsConvertBuffer and WrsConvertFileToBuffer
            /// return a global memory handle that GMemToString later frees.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsSetLicenseKey", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]

            internal static extern bool WrsSetLicenseKey(string key);
            // int    WrsNewSession();
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsNewSession", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]

            internal static extern int WrsNewSession();
            // bool    WrsEndSession(int id);
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsEndSession", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]

            internal static extern bool WrsEndSession(int id);
            //bool   WrsConvertFile(int id, char *InFile, char *OutFile);
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsConvertFileU", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]

            internal static extern bool WrsConvertFile(int id, string InFile, string OutFile);
            //HGLOBAL WrsConvertBuffer(int id,  void *InData,     int InSize,  int *OutSize);	
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsConvertBuffer", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]

            internal static extern IntPtr WrsConvertBuffer(int id, byte[] InData, int InSize, out int OutSize);
            // HGLOBAL WrsConvertFileToBuffer(int id,  char *InFile, int *OutSize);
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsConvertFileToBufferU", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]

            internal static extern IntPtr WrsConvertFileToBuffer(int id, string InFile, out int OutSize);
            // int WrsSetFlags(int id, bool SetReset,	int flags);
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsSetFlags", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]

            internal static extern int WrsSetFlags(int id, bool SetReset, int flags);
            // int WrsGetLastMessage(int id,char *msg, char *DebugMsg);
            [System.Runtime.InteropServices.DllImport("WRS7.DLL", EntryPoint = "WrsGetLastMessage", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern int WrsGetLastMessage(int id, byte[] msg, byte[] DebugMsg);
        }
        /// <summary>
        /// Same entry points as Win32 but from the 64-bit library, used by ConvertDocFile64 when
        /// IntPtr.Size is 8.
        /// </summary>
        internal class Win64
        {
            //bool   WrsSetLicenseKey(char *key);
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsSetLicenseKey", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            internal static extern bool WrsSetLicenseKey(string key);
            // int    WrsNewSession();
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsNewSession", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            internal static extern int WrsNewSession();
            // bool    WrsEndSession(int id);
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsEndSession", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            internal static extern bool WrsEndSession(int id);
            //bool   WrsConvertFile(int id, char *InFile, char *OutFile);
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsConvertFileU", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern bool WrsConvertFile(int id, string InFile, string OutFile);
            //HGLOBAL WrsConvertBuffer(int id,  void *InData,     int InSize,  int *OutSize);	
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsConvertBuffer", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern IntPtr WrsConvertBuffer(int id, byte[] InData, int InSize, out int OutSize);
            // HGLOBAL WrsConvertFileToBuffer(int id,  char *InFile, int *OutSize);
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsConvertFileToBufferU", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern IntPtr WrsConvertFileToBuffer(int id, string InFile, out int OutSize);
            // int WrsSetFlags(int id, bool SetReset,	int flags);
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsSetFlags", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern int WrsSetFlags(int id, bool SetReset, int flags);
            // int WrsGetLastMessage(int id,char *msg, char *DebugMsg);
            [System.Runtime.InteropServices.DllImport("WRW7.DLL", EntryPoint = "WrsGetLastMessage", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern int WrsGetLastMessage(int id, byte[] msg, byte[] DebugMsg);
        }
    }
}
