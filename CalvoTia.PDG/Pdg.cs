/*
 * Turns a document held in an Rcn object into PDF output, written either to a file or returned as
 * a string. A generation call first passes the licensing gate in DrawEval, then InitConversion
 * builds a windowless Tern editor and a Pdn writer, the document's RTF data is loaded into Tern,
 * and DoPdf copies this object's header and security settings onto Pdn and draws every Tern page
 * into it as a metafile. Errors go through PrintError, which either stores the message for
 * PdgGetLastMessage or shows a dialog, depending on PdgFlags and InServer. License and evaluation
 * state lives in static fields, so all instances share it. CheckEval, CheckLicenseCount and
 * CheckLicenseCount2 fill that state, using a key file, the registry, web downloads and an FTP
 * upload.
 */
using System;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows.Forms;
using CalvoTia.TE;
using CalvoTia.PD;
using CalvoTia.RC;

namespace CalvoTia.PDG
{
	/// <summary>
	/// Settings set on an instance are copied onto the Pdn writer only inside DoPdf, so a change
	/// takes effect at the next generation call.
	/// </summary>
	public class Pdg
	{
		/// <summary>
		/// Bit flags combined in PdgFlags through PdgSetFlags; PrintError and DrawEval test
		/// RPFLAG_RETURN_MSG_ID to store messages instead of showing dialogs.
		/// </summary>
		public const int RPFLAG_RETURN_MSG_ID = 0x00000001;
		public const int RPFLAG_FIRST_MSG_ONLY = 0x00000002;
		/// <summary>
		/// Bit values for PermFlags, which DoPdf hands unchanged to the Pdn writer.
		/// </summary>
		public const int PERM_PRINT = 0x00000004;
		public const int PERM_MOD = 0x00000028;
		public const int PERM_COPY = 0x00000010;

		public const int BRDRTYPE_SINGLE = 0;
		public const int BRDRTYPE_DBL = 1;
		public const int BRDRTYPE_TRIPLE = 2;
		public const int BRDRTYPE_SHADOW = 3;
		public const int BRDRTYPE_THICK_THIN = 4;
		public const int BRDRTYPE_THICK_THIN_THICK = 5;
		public const int BRDRTYPE_THIN_THICK = 6;
		public const int BRDRTYPE_THIN_THICK_THIN = 7;	
		public const int BRDRTYPE_NONE = 8;
		/// <summary>
		/// BRDRTYPE_LAST equals the highest border code, BRDRTYPE_NONE.
		/// </summary>
		public const int BRDRTYPE_LAST = 8;

		/// <summary>
		/// Ids stored in PdgLastMsg and returned by PdgGetLastMessage; 0 means no message since the
		/// last reset.
		/// </summary>
		public const int MSG_FILE_NOT_FOUND = 1;
		public const int MSG_NO_EDITOR_INSTANCE = 2;
		public const int MSG_READ_ERROR = 3;
		public const int MSG_WRITE_ERROR = 4;
		public const int MSG_MEMORY_LOCK = 5;
		public const int MSG_NO_FILE_SIGNATURE = 6;
		public const int MSG_BAD_RTF_FILE = 7;
		public const int MSG_BAD_HTML_FILE = 8;
		public const int MSG_EXPIRED = 9;
		public const int MSG_CONVERSION = 10;
		public const int MSG_LICENSE_EXCEEDED = 12;
		public const int MSG_BAD_LICENSE_NUMBER = 13;
		public const int MSG_BAD_LICENSE_KEY = 14;
		public const int MSG_INVALID_SERVER_LICENSE = 15;
		public const int MSG_OTHER = 99;

		/// <summary>
		/// Passed to Tern.TerSetWebFolder each time InitConversion runs.
		/// </summary>
		internal string WebDir = "";
		/// <summary>
		/// Backing fields for the public properties; DoPdf copies them to Pdn as they are, so unset
		/// header strings stay null.
		/// </summary>
		internal string PropAuthor;
		internal string PropTitle;
		internal string PropProducer;
		internal string PropSubject;
		internal string PropKeywords;
		internal string PropCreDate;
		internal string PropModDate;
		internal bool PropCompressText;
		internal bool PropEmbedFonts;
		internal bool PropExactTextPlacement;
		internal bool PropBookmark;
		internal bool PropPdfA = false;
		internal bool PropPdfA1b = false;
		internal bool PropHyperlink;
		internal bool PropMacCompatible;
		internal int PropPermFlags;
		internal string PropUserPassword;
		internal string PropOwnerPassword;
		/// <summary>
		/// When true, errors are stored rather than shown, new Rcn objects get
		/// RPFLAG_RETURN_MSG_ID, and DrawEval refuses a license whose key is not a server key.
		/// </summary>
		internal bool InServer;

		internal int PdgFlags = 0;
		internal int PdgLastMsg = 0;
		internal string PdgLastMsgText = "";
		internal string PdgLastDebugMsg = "";
		internal Rcn rcn;

		/// <summary>
		/// Defaults turn bookmarks and hyperlinks on, leave fonts unembedded, and set empty
		/// passwords and no permission bits.
		/// </summary>
		public Pdg ()
		{
			PropProducer = "Example Software, Inc.";
			PropMacCompatible = false;
			PropOwnerPassword = "";
			PropUserPassword = "";
			PropPermFlags = 0;
			PropBookmark = true;
			PropHyperlink = true;
			PropEmbedFonts = false;
			PropExactTextPlacement = false;
			PropPdfA = false;
			PropPdfA1b = false;
			InServer = false;
			WebDir = "";
		}
		
		[Description("Author"),Category("Document Header")]
		public string Author { get {return PropAuthor ;} set {PropAuthor = value ;} }
		[Description ("Title"),Category("Document Header")]
		public string Title	{	get {return PropTitle ;}	set {PropTitle = value ;}	}
		[Description ("Producer"),Category("Document Header")]
		public string Producer { get {return PropProducer ;} set {PropProducer = value ;} }
		[Description ("Subject"),Category("Document Header")]
		public string Subject { get { return PropSubject ; } set {PropSubject = value ; } }
		[Description ("Keywords"),Category("Document Header")]
		public string Keywords { get {return PropKeywords ;} set {PropKeywords = value ;} }
		[Description ("Creation Date"),Category("Document Header")]
		public string CreDate { get {return PropCreDate ;} set {PropCreDate = value ;} }
		[Description ("Modification Date"),Category("Document Header")]
		public string ModDate { get {return PropModDate ;} set {PropModDate = value ;} }
		[Description ("Permission flags"), Category("Security")]
        public int PermFlags { get { return PropPermFlags; } set { PropPermFlags = value; } }
		/// <summary>
		/// Both passwords are copied to Pdn unchanged in DoPdf.
		/// </summary>
		[Description ("Permission flags"),Category("Security")]
		public string UserPassword { get {return PropUserPassword ;} set {PropUserPassword = value ;} }
		[Description ("Permission flags"),Category("Security")]
		public string OwnerPassword { get {return PropOwnerPassword ;} set {PropOwnerPassword = value ;} }
		[Description ("Compress text in PDF file"), Category("Operating Mode")]
		public bool CompressText { get { return PropCompressText ; } set { PropCompressText = value ; } }
		[Description ("Embed Fonts"), Category("Operating Mode")]
		public bool EmbedFonts { get { return PropEmbedFonts ; } set { PropEmbedFonts = value ; } }
		[Description ("Exact text placement"), Category("Operating Mode")]
		public bool ExactTextPlacement { get { return PropExactTextPlacement ; } set { PropExactTextPlacement = value ; } }
		[Description ("Create bookmarks"), Category("Operating Mode")]
		public bool Bookmark { get { return PropBookmark ;} set { PropBookmark = value ; } }
		[Description ("Create hyperlinks"), Category("Operating Mode")]
		public bool Hyperlink { get { return PropHyperlink ; } set { PropHyperlink = value ; } }

		[Description ("Produce PDF-A compliant pdf"), Category("Operating Mode")]
		public bool PdfA { get { return PropPdfA ;} set { PropPdfA = value ; } }
		[Description ("Produce PDF-A1b compliant pdf"), Category("Operating Mode")]
		public bool PdfA1b { get { return PropPdfA1b ;} set { PropPdfA1b = value ; } }
		[Description ("Produce Mac compatible PDF File."), Category("Operating Mode")]
		public bool MacCompatible { get { return PropMacCompatible ;} set { PropMacCompatible = value ; } }
		/// <summary>
		/// InWebPage writes the static InIE, so it affects every instance; CheckEval skips the
		/// key-file lookup and the registry trial record while it is true.
		/// </summary>
		[Description ("Control to be hosted inside IE"), Category("Operating Mode")]
		public bool InWebPage { set { InIE = value ; } get { return InIE ; } }
		[Description ("Control to be hosted in a server app"), Category("Operating Mode")]
		public bool InWebServer { get {return InServer ;} set { InServer = value ; } }
		[Description ("Web folder where the html pictures should be saved"), Category("Operating Mode")]
		public string WebFolder { get {return WebDir ;} set { WebDir = value ; } }

		/// <summary>
		/// The Rcn license key is set statically before construction. In server mode,
		/// RPFLAG_RETURN_MSG_ID is also set on the new document.
		/// </summary>
		public Rcn PdgNewDocObject()
		{
			Rcn.RcgSetLicenseKey(RcnKey);
			Rcn doc = new Rcn( );
			if (InServer) 
                doc.RcgSetFlags(true, RPFLAG_RETURN_MSG_ID);
			return doc;
		}

		/// <summary>
		/// The steps run in this order: license gate, null check, engine setup, RTF load, then PDF
		/// output. Each failure returns false, and PrintError always returns false so its result
		/// can be returned directly. Tern is disposed on every path after it has been created.
		/// </summary>
		public bool PdgGenerateReportFile(Rcn doc, string OutFile)
		{
			bool rc = false;
			string OutPdf;
			Tern tern;
			Pdn pdn;
			string RtfData;
			bool status;

			status = DrawEval();
			if (!status) return (false);

			if (doc == null) return (false);
			status = InitConversion(out tern, out pdn);
			if (!status) return (false);

			RtfData = doc.RcgGetData();
			status = tern.SetTerBuffer(RtfData, "");
			if (!status)
			{
				tern.Dispose();
				return (PrintError(MSG_READ_ERROR, "Error reading rtf data", null));
			}

			rc = true;

			// OutFile selects file output inside DoPdf; the string output parameter is not used by
			// this method.
			status = DoPdf(tern, pdn, OutFile, out OutPdf);
			if (!status)
			{
				tern.Dispose();
				return (PrintError(MSG_CONVERSION, "File conversion error", null));
			}

			tern.Dispose();
			return (rc);
		}


		/// <summary>
		/// Same pipeline as the file variant, but DoPdf gets an empty OutFile so the PDF comes back
		/// as a string; null means failure. doc must not be null here.
		/// </summary>
		public string PdgGenerateReportString(Rcn doc)
		{
			string OutBuf = null;
			Tern tern;
			Pdn pdn;
			string RtfData;
			bool status;

			status = DrawEval();
			if (!status) return (null);

			status = InitConversion(out tern, out pdn);
			if (!status) return (null);

			RtfData = doc.RcgGetData();
			status = tern.SetTerBuffer(RtfData, "");
			if (!status)
			{
				tern.Dispose();
				PrintError(MSG_READ_ERROR, "Error reading rtf data", null);
				return (null);
			}

			status = DoPdf(tern, pdn, "", out OutBuf);
			if (!status)
			{
				tern.Dispose();
				PrintError(MSG_CONVERSION, "File conversion error", null);
				return (null);
			}

			tern.Dispose();
			return (OutBuf);
		}

		public byte[] PdgStrToBytes(string str)
		{
			byte[] pdf;
			int i, l;

			if (str == null) return (null);
			l = str.Length;
			pdf = new byte[l];
			for (i = 0 ; i < l ; i++)
					pdf[i] = (byte) str[i];
			return (pdf);
		}

		/// <summary>
		/// Uses the same low-8-bit conversion as PdgStrToBytes and overwrites an existing file
		/// (FileMode.Create). PdfString must not be null, because its length is read before the try
		/// block. Any I/O exception closes the stream and returns false.
		/// </summary>
		public bool PdgWriteToFile(string file, string PdfString)
		{
			bool rc = false;
			FileStream    fs = null;
			BinaryWriter  w;
			byte[] pdf;
			int i, l;

			l = PdfString.Length;
			pdf = new byte[l];
			for (i = 0 ; i < l ; i++)
					pdf[i] = (byte) PdfString[i];

			w = null;
			try
			{
				fs = new FileStream(file,FileMode.Create,FileAccess.Write);
                w = new BinaryWriter(fs);		// create the output writer
				if (w != null)
				{
					w.Write(pdf);
					w.Close();
					rc = true;
				}
			}
			catch (Exception)
			{
				if (fs != null) fs.Close();
			}

			return (rc);
		}

		/// <summary>
		/// Header, mode and security settings are copied first because PdcStartDoc begins the
		/// document with them. Each page is started with the size reported by TerGetPageOrientEx
		/// and filled with that page's metafile, and the loop bound comes from TerGetParam(5).
		/// OutFile must not be null: a non-empty path ends the document into the file, and an empty
		/// one returns it in OutPdf.
		/// </summary>
		internal bool DoPdf(Tern tern, Pdn pdn, string OutFile, out string OutPdf)
		{
			int i, cxPage = 0, cyPage = 0;
			Metafile mf;
			bool rc = false;

			OutPdf = "";

			pdn.Author = PropAuthor;
			pdn.Title = PropTitle;
			pdn.Producer = PropProducer;
			pdn.Subject = PropSubject;
			pdn.Keywords = PropKeywords;
			pdn.CreDate = PropCreDate;
			pdn.ModDate = PropModDate;
			pdn.CompressText = PropCompressText;
			pdn.EmbedFonts = PropEmbedFonts;
			pdn.ExactTextPlacement = PropExactTextPlacement;
			pdn.Bookmark = PropBookmark;
			pdn.PdfACompliant = PropPdfA;
			pdn.PdfA1bCompliant = PropPdfA1b;
			pdn.Hyperlink = PropHyperlink ;
			pdn.MacCompatible = PropMacCompatible;
			pdn.PermFlags = PropPermFlags;
			pdn.UserPassword = PropUserPassword;
			pdn.OwnerPassword = PropOwnerPassword;
			pdn.InWebServer = InServer;

			pdn.PdcStartDoc(OutFile);
			tern.TerSetPrintPreview(true);
			for (i = 0; i < tern.TerGetParam(5); ++i)
			{
				tern.TerGetPageOrientEx(i, ref cxPage, ref cyPage);
				pdn.PdcStartPage(cxPage, cyPage);

				mf = tern.TerPageMetafilePdf(i);	// get the page as a Metafile object
				pdn.PdcDrawMetafile(mf, 300, 300);
				// Each page's metafile is released before the next one is fetched.
				mf.Dispose();
			
				pdn.PdcEndPage();
			}
			tern.TerSetPrintPreview(false);

			// Chooses the PdcEndDoc overload: a non-empty path writes to disk, otherwise the PDF
			// text is returned through OutPdf.
			if (OutFile.Length > 0)
				rc = pdn.PdcEndDoc();
			else
				rc = pdn.PdcEndDoc(ref OutPdf);

			tern.TerSetModify(false);
			return (rc);
		}

		/// <summary>
		/// DrawEval sets only the id and text, so DebugMsg keeps its earlier value after license
		/// errors.
		/// </summary>
		public int PdgGetLastMessage(out string message, out string DebugMsg)
		{
			message = PdgLastMsgText;
			DebugMsg = PdgLastDebugMsg;
			return (PdgLastMsg);
		}

								
		public bool PdgResetLastMessage()
		{
			PdgLastMsg = 0;
			PdgLastDebugMsg = "";
			PdgLastMsgText = "";
            return true;
		}

		/// <summary>
		/// Setting ORs the bits in and clearing masks them out, and the new value is returned.
		/// Example: with flags at 3, clearing 1 leaves 2.
		/// </summary>
		public int PdgSetFlags(bool set, int flags)
		{
			if (set)
				PdgFlags |= flags;
			else
				ResetUintFlag(ref PdgFlags, flags);
			return (PdgFlags);
		}

		/// <summary>
		/// An empty path or a missing file yields "". A null path throws, and the whole file is
		/// read with StreamReader's default encoding detection.
		/// </summary>
		public string PdgFileToStr(string file)
		{
			StreamReader r = null;
			string str;

			if (file.Length == 0) return ("");
			if (!File.Exists(file)) return ("");
			if ((r = new StreamReader(file)) == null) return ("");
			str = r.ReadToEnd();
			r.Close();
			return (str);
		}

		//
		//		Internal Functions
		//
		internal static string LicenseKey = "XXXXX-XXXXX-XXXXX";
		/// <summary>
		/// Keys passed to the Tern, Pdn and Rcn license setters before those objects are created.
		/// </summary>
		internal static string TernKey = "XXXXX-XXXXX-XXXXX";
		internal static string PdnKey = "XXXXX-XXXXX-XXXXX";
		internal static string RcnKey = "XXXXX-XXXXX-XXXXX";
		/// <summary>
		/// eval stays true until CheckEval accepts a key; expired is recomputed from the registry
		/// date on each trial check.
		/// </summary>
		internal static bool eval = true;
		internal static bool expired = false;
		internal static int EvalDaysRemaining = 15;
		internal static int EvalDaysUsed = 0;
		/// <summary>
		/// Starting at 5 makes the first trial DrawEval show the notice, since the count becomes 6,
		/// which is not below 3.
		/// </summary>
		internal static int EvalCount = 5;
		internal static bool InIE = false;
		internal static string LicenseFile = "";
		internal static string LicenseWord = "";
		internal static string LicenseHost = "";
		internal static string MacAddr = "";
		/// <summary>
		/// -1 means no seat counting. Otherwise it holds the number of seats allowed, set by
		/// CheckLicenseCount.
		/// </summary>
		internal static int LicenseCount = -1;
		/// <summary>
		/// Day of the last seat check; DrawEval runs CheckLicenseCount2 again once today is later.
		/// </summary>
		internal static DateTime LicensePulseDate = DateTime.Today;
		internal static bool IsServerLicense = true;
		internal static bool exceeded = false;
		internal static bool BadLicNbr = false;
		internal static string LicenseCompany = "";

		/// <summary>
		/// Tern's static key is set before construction. The editor is windowless, width 576, with
		/// fixed flag bits and the current web folder. Always returns true, so the callers' failure
		/// branch is never taken here.
		/// </summary>
		internal bool InitConversion(out Tern tern, out Pdn pdn)
		{
			Tern.TerSetLicenseKey(TernKey);
			tern = new Tern();
			tern.Width = 576;
			tern.UseWindow = false;
			tern.TerSetFlags(true, 0x100004);
			tern.TerSetFlags2(true, 0x800);
			tern.TerSetFlags5(true, 0x48000000);
			tern.InServer = true;
			tern.TerSetWebFolder(WebDir);
			
			pdn = new Pdn();
			pdn.LicenseKey = PdnKey;
			return (true);
		}

		/// <summary>
		/// The id is always stored. In message-return or server mode the text and debug text are
		/// stored too; otherwise a dialog shows msg with DebugMsg as its caption.
		/// </summary>
		internal bool PrintError(int MsgId, string msg, string DebugMsg)
		{
			bool rcw = false;

			if ( (PdgFlags & RPFLAG_RETURN_MSG_ID) != 0 || InServer) 
                rcw = true;
			PdgLastMsg = MsgId;
			if (rcw)
			{
				PdgLastDebugMsg = DebugMsg;
				PdgLastMsgText = msg;
			}
			else
				MessageBox.Show(msg, DebugMsg, MessageBoxButtons.OK);
			return (false);
		}

		/// <summary>
		/// Joins the arguments with single spaces, writing "null object" for nulls: ("a", null, 3)
		/// gives "a null object 3". The text goes to the debug window or a dialog.
		/// </summary>
		public bool OurPrintf(params object[] msg)
		{
			string str = "";

			foreach (object arg in msg)
			{
				if (str.Length > 0) str += " ";
				if (arg != null)										
					str += arg.ToString();
				else
					str += "null object";
			}

			return (OurPrintf(str, false));
		}

		/// <summary>
		/// Same joining as OurPrintf, but appends the text to the log file instead.
		/// </summary>
		public bool LogPrintf(params object[] msg)
		{
			string str = "";

			foreach (object arg in msg)
			{
				if (str.Length > 0) str += " ";
				if (arg != null)
					str += arg.ToString();
				else
					str += "null object";
			}

			return (OurPrintf(str, true));
		}

		/// <summary>
		/// Static form of the same joining, for callers without an instance.
		/// </summary>
		public static bool StcPrintf(params object[] msg)
		{
			string str = "";

			foreach (object arg in msg)
			{
				if (str.Length > 0) str += " ";
				if (arg != null)
					str += arg.ToString();
				else
					str += "null object";
			}

			return (OurPrintf(str, false));
		}

		/// <summary>
		/// With LogIt, appends "timestamp --&gt; text" in ASCII to a fixed log path, returning
		/// false if the file cannot be opened. Otherwise it looks for a top-level window of class
		/// "DBWin"; if found, it appends to that window's first child, and if not, it shows a
		/// dialog. pMe is still zero at the comparison, so that test only checks whether FindWindow
		/// found a window.
		/// </summary>
		static private bool OurPrintf(object msg, bool LogIt)
		{
			const string pdgLogPath = @"c:\temp\pdg.log";
			string str;
			IntPtr pMe = IntPtr.Zero;
			IntPtr hWnd = IntPtr.Zero;

			str = msg.ToString();

			if (LogIt)
			{
				StreamWriter sw = null;
				try	{ sw = new StreamWriter(pdgLogPath, true, Encoding.ASCII); }
				catch (Exception) { return (false); }
				DateTime dt;
				string str2;

				dt = DateTime.Now;
				str2 = dt.ToString();
				sw.Write(str2);
				sw.Write(" --> ");
				sw.WriteLine(str);
				sw.Close();
				return(true);
			}

			hWnd = Win32.FindWindow("DBWin", null);
			if (pMe != hWnd)
			{
				pMe = Win32.GetWindow(hWnd, Win32.GW_CHILD);
				if (pMe != IntPtr.Zero)
				{
					bool isCrLf = false;
					int  i, l;
					l = str.Length;
					// Scans to the first char below 0x20. Text without control chars gets "\r\n"
					// appended to it; text with one, such as "abc\n", is sent as it is and
					// followed by a separate "\r\n".
					for (i = 0 ; i < l && str[i] >= 0x20  ; ++i)
					{
					}
						
					if (i < l)
						isCrLf = true;
					if (!isCrLf)
						str = str + "\r\n";

					// Set the selection to the last char
					Win32.SendMessage(pMe, Win32.EM_SETSEL, (IntPtr)32767, (IntPtr)32767 );
					// Replacing the empty selection at the end appends str, and the caret is
					// scrolled into view.
					Win32.SendMessage(pMe, Win32.EM_REPLACESEL, IntPtr.Zero, str);
					Win32.SendMessage(pMe, Win32.EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);

					if (isCrLf)
					{
						str = "\r\n";
						Win32.SendMessage(pMe, Win32.EM_SETSEL, (IntPtr)32767, (IntPtr)32767 );
						Win32.SendMessage(pMe, Win32.EM_REPLACESEL, IntPtr.Zero, str);
						Win32.SendMessage(pMe, Win32.EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);
					}

				}
			}
			else
			{
				MessageBox.Show(str, "", MessageBoxButtons.OK);
			}
			return(true);
		}

		/// <summary>
		/// Clears the given bits in place and returns the result: 0x7 with flag 0x2 gives 0x5.
		/// </summary>
		internal int ResetUintFlag(ref int flags, int flag)
		{
			return (flags &= ~flag);
		}

		/// <summary>
		/// Returns true at once when already licensed. Without a key and outside IE, reads a key
		/// from the first of two key files found, trimmed to LicenseKey's length. Only the second
		/// file sets foundkey, which marks the license as a server license. The key must match
		/// LicenseKey at chars 0-3, 5-9 and 11-15; chars 4 and 10 are read elsewhere as the server
		/// marker and the seat code. A mismatch falls through to the registry trial record.
		/// </summary>
		internal static bool CheckEval(bool KeyProvided, string nbr, string key)
		{
			bool foundkey = false;
			if (eval==false) return(true);

			if (!KeyProvided && !InIE)
			{
				string file = "k:\\pdgn\\key.txt";
				bool fnd = false;
				if (File.Exists(file)) fnd = true;
				else
				{
					file = "key_pdgn5.txt";
					if (File.Exists(file))
					{
						fnd = true;
						foundkey = true;
					}
				}
				if (fnd)
				{
					StreamReader r = null;
					if ((r = new StreamReader(file)) != null)
					{
						key = r.ReadToEnd();
						r.Close();
						if (key.Length > LicenseKey.Length)
							key = key.Substring(0, LicenseKey.Length);
					}
				}
			}

			IsServerLicense = true;

			// The empty branches mean "no match", so control reaches the trial logic below.
			if (key.Length < LicenseKey.Length) {}
			else if (key.Substring(0,4)!=LicenseKey.Substring(0,4)){}
			else if (key.Substring(5,5)!=LicenseKey.Substring(5,5)){}
			else if (key.Substring(11,5)!=LicenseKey.Substring(11,5)){}
			else
			{
				if (!foundkey && key.Substring(4,1) != "S") IsServerLicense = false; 

				eval = false;
				expired = false;
				LicenseCount = -1;
				exceeded = false;
				BadLicNbr = false;
				// Seat counting runs only for server licenses and when a license number was
				// supplied.
				if (nbr!="donthave" && IsServerLicense)
					CheckLicenseCount("Pdgn5", nbr, key);
				return (true);
			}

			if (InIE)
				return (false);

			string rvar = "Software\\CalvoTia\\Pdgn5\\Eval";

			RegistryKey loc = Registry.CurrentUser;
			RegistryKey key1 = null;
			Object o1 = null;
			DateTime pdate = DateTime.Now;
			
			// The catch covers a missing subkey (key1 null) and a missing or unparsable value;
			// both lead to a fresh record dated today.
			try
			{
				key1 = loc.OpenSubKey(rvar, true);
				o1 = key1.GetValue("Date");
				pdate = new DateTime(Convert.ToInt64(o1.ToString()));
			} catch (Exception ex) {}
		
			if (key1 == null || o1 == null)
			{
				key1 = loc.CreateSubKey(rvar);
				pdate = DateTime.Today;
				key1.SetValue("Date", pdate.Ticks);
			}
			key1.Close();

			// Example: a stored date 4 days back gives 4 days used and 11 remaining. At 15 days
			// used, none remain and expired becomes true.
			EvalDaysUsed = (DateTime.Today - pdate).Days;
			EvalDaysRemaining = MSG_INVALID_SERVER_LICENSE - EvalDaysUsed;
			expired = (EvalDaysRemaining <= 0);
			// Returns false for every trial path; callers read eval and expired instead of this
			// result.
			return (false);
		}

		/// <summary>
		/// Resets the seat state, then sets LicenseCount from the key's char 10: '1' gives 1, 'A'
		/// 5, 'B' 10, 'C' 20, 'D' 50, 'E' 100, and anything else 1, plus two extra. For example,
		/// 'A' gives 7. 'U', 'Z' or a non-server key leave LicenseCount at -1, so there is no
		/// counting.
		/// </summary>
		internal static bool CheckLicenseCount(string product, string nbr, string key)
		{
			int i;
			string nbr2 = "";
			exceeded = false;
			BadLicNbr = false;

			LicenseCount = -1;
			LicenseFile = "";
			LicenseWord = "";
			LicenseHost = "";
			MacAddr = "";
			if (key.Substring(4,1) != "S") return (true);
			string nglic = key.Substring(10,1);
			if (nglic == "U" || nglic == "Z") return(true);
			if (nglic == "1") LicenseCount = 1;
			else if (nglic == "A") LicenseCount = 5;
			else if (nglic == "B") LicenseCount = 10;
			else if (nglic == "C") LicenseCount = 20;
			else if (nglic == "D") LicenseCount = 50;
			else if (nglic == "E") LicenseCount = 100;
			else LicenseCount = 1;
			LicenseCount += 2;
			// The company name is cut to 10 chars, and every non-alphanumeric char is replaced by
			// '-' throughout: "Acme Co." becomes "Acme-Co-".
			if (LicenseCompany.Length > 10) LicenseCompany = LicenseCompany.Substring(0, 10);
			for (i = 0 ; i < LicenseCompany.Length ; ++i)
			{
				char c = LicenseCompany[i];
				if (c >= 'a' && c <= 'z')
				{}
				else if (c >= 'A' && c <= 'Z') continue;
				else if (c >= '0' && c <= '9') continue;
				else LicenseCompany = LicenseCompany.Replace(c, '-');
			}
			// The number must start with "srab" or "smo" and contain '-'. For "srab", chars 4-8
			// must parse to 30000..75000, as in "srab41234-...". Failures set BadLicNbr and return
			// false.
			if (!(nbr.StartsWith("srab") || nbr.StartsWith("smo"))) { BadLicNbr = true; return (false); }
			if (nbr.IndexOf("-") < 0) { BadLicNbr = true; return (false); }
			if (nbr.StartsWith("srab"))
			{
				int ii = 0;

				try
				{
					string str;
					str = nbr.Substring(4, 5);
					ii = Convert.ToInt32(str);
				}
				catch { BadLicNbr = true; return (false); }
				if (ii < 30000 || ii > 75000) { BadLicNbr = true; return (false); }
			}
			// Walks back over the last dash segment. Digits after a trailing 'd' are added to the
			// count, so "smo-12d3" adds 3; a non-digit before any 'd' stops the scan.
			int len = nbr.Length;
			for (i = len-1 ; i >= 0 ; --i)
			{
				if (nbr[i]=='-') break;
				if (nbr[i]=='d')
				{
					if (i + 1 < len)
					{
						string nstr;
						nstr = nbr.Substring(i + 1);
						LicenseCount += Convert.ToInt32(nstr);
					}
					break;
				}
				if (nbr[i] < '0' || nbr[i] > '9') break;
			}
			// Example: number "smo-1", company "Acme" and product "Pdgn5" give
			// "smo-1_Acme_Pdgn5.htm".
			LicenseFile = nbr + '_' + LicenseCompany + '_' + product + ".htm";
			MacAddr = "";
			try
			{
				if (!(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()))
				{
					LicenseCount = -1;
					return (true);
				}
				System.Net.NetworkInformation.NetworkInterface[] iFaces;
				if ((iFaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) == null || iFaces.Length == 0)
				{
					LicenseCount = -1;
					return (true);
				}
				// Takes the first interface's address and moves its first 5 chars to the end:
				// "0123456789AB" becomes "56789AB01234". No network or any error sets LicenseCount
				// to -1 and returns true, which disables counting.
				MacAddr = iFaces[0].GetPhysicalAddress().ToString();
                if (MacAddr.Length > 5) MacAddr = MacAddr.Substring(5) + MacAddr.Substring(0, 5);
			}
			catch (Exception ex) { LicenseCount = -1; return (true); }

			System.Net.WebClient webclient = new System.Net.WebClient();
			byte[] result;
			try
			{
                // Each download keeps only the text before its first CR. A failure disables
                // counting rather than failing the license.
                result = webclient.DownloadData("http://licensing.example/word.htm");
            }
			catch (Exception ex) { LicenseCount = -1; return (true); }
			webclient.Dispose();
			System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
			LicenseWord = utf.GetString(result);
			i = LicenseWord.IndexOf('\r');
			if (i > 0) LicenseWord = LicenseWord.Substring(0, i);

			webclient = new System.Net.WebClient();
			try
			{
                result = webclient.DownloadData("http://licensing.example/host.htm");
            }
			catch (Exception ex) { LicenseCount = -1; return (true); }
			webclient.Dispose();
			utf = new System.Text.UTF8Encoding();
			LicenseHost = utf.GetString(result);
			i = LicenseHost.IndexOf('\r');
			if (i > 0) LicenseHost = LicenseHost.Substring(0, i);

			return (CheckLicenseCount2());
		}

		/// <summary>
		/// Downloads the seat record file and turns each byte into a char, removing div tags and
		/// splitting it into lines of the form "mac,yyyyMMdd". A line counts only if it belongs to
		/// another machine, has exactly two fields, and is dated today or later; yyyyMMdd strings
		/// compare in date order. Other lines, including this machine's own, are dropped. If
		/// LicenseCount or more lines remain, exceeded is set; otherwise the file is rewritten with
		/// this machine stamped today.
		/// </summary>
		internal static bool CheckLicenseCount2()
		{
			int i;
			string str = "";
			string date;
			char delim = ',';
			int fcnt = 2;

			exceeded = false;

			if (LicenseCount < 0) return (true);

			date = DateTime.Today.ToString("yyyyMMdd");
			str = "http://licensing.example/license/" + LicenseFile;
			string[] licstr = null;
			bool succ = true;
			byte[] rec = null;
			string licstr2 = "";
			System.Net.WebClient webclient = new System.Net.WebClient();
			try
			{
                rec = webclient.DownloadData(str);
			} catch (Exception ex) { succ = false; }
			webclient.Dispose();


			if (succ && rec != null && rec.Length > 0) 
			{
				char[] lstr = new char[rec.Length];
				for (i = 0 ; i < rec.Length ; ++i)
					lstr[i] = (char)rec[i];
				licstr2 = new string(lstr);
				licstr2 = licstr2.Replace("<div>", "");
				licstr2 = licstr2.Replace("</div>", "");
				char[] delim2 = { '\r', '\n' };
				licstr = licstr2.Split(delim2, StringSplitOptions.RemoveEmptyEntries);
			}
			int ents = 0;
			if (licstr != null && licstr.Length > 0)
			{
				ents = licstr.Length;
				char[] delim2 = { delim };
				for (i = 0 ; i < licstr.Length ; ++i)
				{
					string[] alic = licstr[i].Split(delim2);
					if (alic != null && alic.Length > 0)
					{
						string alic2 = alic[0];
						if (alic2 != MacAddr && alic.Length == fcnt && string.Compare(alic[1], date) >= 0) continue;
						licstr[i] = "";
						--ents;
					}
				}
			}
			// Example: with LicenseCount 7, seven other machines stamped today give 7 >= 7, so the
			// limit is exceeded. A line with yesterday's stamp would not count.
			if (ents >= LicenseCount)
			{
				exceeded = true;
				return (false);
			}

			string cre;
			cre = '\r'.ToString() + '\n'.ToString();
			licstr2 = "";
			if (licstr != null)
				for (i = 0 ; i < licstr.Length ; ++i)
				{
					if (licstr[i] != "")
					{
						if (licstr2.Length > 0) licstr2 += cre;
						licstr2 += "<div>" + licstr[i] + "</div>";
					}
				}
			if (licstr2.Length > 0) licstr2 += cre;
			licstr2 = licstr2 + "<div>" + MacAddr + delim + date + "</div>";
			// Chars are written as single bytes, keeping their low 8 bits.
			rec = new byte[licstr2.Length];
			for (i = 0 ; i < licstr2.Length ; ++i)
				rec[i] = (byte)licstr2[i];

			// Uploads the rebuilt file over FTP STOR. Upload errors are ignored, and the pulse
			// date is updated anyway.
			try
			{
				System.Net.FtpWebRequest ftp = (System.Net.FtpWebRequest) WebRequest.Create("ftp://" + LicenseHost + "/license/" + LicenseFile);
				ftp.Method = "STOR";
				ftp.Credentials = new NetworkCredential("<FTP_USER>", LicenseWord + LicenseWord + 'b');
				ftp.UsePassive = true;
				ftp.UseBinary = true;
				ftp.KeepAlive = false;
				Stream os = ftp.GetRequestStream();
				os.Write(rec, 0, rec.Length);
				os.Close();
			}
			catch (Exception ex) {}
			LicensePulseDate = DateTime.Today;
			return (true);
		}


		/// <summary>
		/// Sets the company first because CheckLicenseCount reads it. Returns 0 when licensed, 1
		/// when the key was not accepted, 2 for a bad license number, and 3 when seats are
		/// exhausted. A dialog appears only when the rejected key's fifth char is not 'S'.
		/// </summary>
		public static int PdgSetLicenseInfo(string LicKey, string LicNbr, string CompanyName)
		{
			LicenseCompany = CompanyName;
			CheckEval(true, LicNbr, LicKey);
			if (eval)
			{
				if (LicKey != null && LicKey.Length >= 5 && LicKey[4] != 'S')
					MessageBox.Show("Invalid Product License Key!");
				return (1);
			}
			if (BadLicNbr) 
                return (2);
			if (exceeded) 
                return (3);
			return (0);
		}


		/// <summary>
		/// Runs before every conversion. In trial mode it first retries the key files. Licensed
		/// server keys recheck seats once a day, and non-server keys are refused when InServer is
		/// set. Exceeded seats or a bad number block conversion and set only the message id and
		/// text.
		/// </summary>
		internal bool DrawEval()
		{
			string str;
			string top = "";
	
			if (eval) CheckEval(false, "donthave", "");
			if (!eval)
			{
				if (IsServerLicense && LicenseCount >= 0 && DateTime.Today > LicensePulseDate)
				{
					CheckLicenseCount2();
					LicensePulseDate = DateTime.Today;
				}
				if (!IsServerLicense && InServer)
				{
					PdgLastMsg = MSG_INVALID_SERVER_LICENSE;
					PdgLastMsgText = "Your license is not valid for Server use!";
					return (false);
				}
				if (IsServerLicense && LicenseCount >= 0)
				{
					if (exceeded)
					{
						PdgLastMsg = MSG_LICENSE_EXCEEDED;
						PdgLastMsgText = "No more licenses available! Please consider purchasing addional licenses.";
						return (false);
					}
					if (BadLicNbr)
					{
						PdgLastMsg = MSG_BAD_LICENSE_NUMBER;
						PdgLastMsgText = "Invalid License Number.  Please refer to your product delivery email for your valid Licnese# starting with a 'srab' or 'smo' prefix.";
						return (false);
					}
				}
				return (true);
			}

			// After a notice, EvalCount resets to 0, so calls one and two pass silently and the
			// third shows the notice again. Once expired, every call shows it and fails.
			++EvalCount;
			if (EvalCount < 3 && !expired) return (true);
			EvalCount = 0;
			str  = "";
			str += "Please visit our web site: www.vendor.example to purchase the product.\n";
			str += "\n";
			str += "If you have already purchased a license for PDF Report Generator for .NET, v5, please set the license \n";
			str += "using the PdgSetLicenseKey method.  Your license key is available in a \n";
			str += "distribution file called key.txt.";
			str += "\n";
			str += "\n";
			str += "\n";
			str += "Thank you.";
			if (EvalDaysRemaining == 1) top = "EVALUATION EXPIRING TODAY!";
			else	top = "EVALUATION DAYS REMAINING: " + EvalDaysRemaining.ToString();
			// In message-return or server mode nothing is shown; only expiry records a message.
			if ((PdgFlags & RPFLAG_RETURN_MSG_ID) != 0 || InServer)
			{
				if (expired)
				{
					PdgLastMsg = MSG_EXPIRED;
					PdgLastMsgText = "EVALUATION EXPIRED!";
				}
			}
			else
				MessageBox.Show(str, expired ? "EVALUATION EXPIRED!" : top, MessageBoxButtons.OK);
			return (!expired);
		}

		internal bool True(int val) {	return (val != 0);	}
		internal bool False(int val) {	return (val == 0);	}
		/// <summary>
		/// Multiplies in 64 bits, then rounds half up by comparing the remainder with z/2. 21/4 has
		/// remainder 1, below 2, giving 5; 15/2 has remainder 1, which reaches 1, giving 8. A z of
		/// 0 throws DivideByZeroException.
		/// </summary>
		internal int MulDiv(int x, int y, int z) 
		{
		    long quotient;
			long product = (long)x * y;
			quotient = product / z;
			product %= z;
			if (product >= (z >> 1))
				quotient++;
			return ((int) quotient);
		}

		/// <summary>
		/// user32 imports used by OurPrintf. GW_CHILD fetches the first child window, EM_SETSEL
		/// sets the edit selection, EM_REPLACESEL replaces it, and EM_SCROLLCARET scrolls the caret
		/// into view.
		/// </summary>
		internal class Win32
		{
			internal const int GW_CHILD = 5;
			internal const int EM_SETSEL = 0xB1;
			internal const int EM_SCROLLCARET = 0xB7;
			internal const int EM_REPLACESEL = 0xC2;

			[DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto)]
			internal static extern IntPtr FindWindow(string ClsName, string WinName);

			[DllImport("user32.dll", EntryPoint = "GetWindow", CharSet = CharSet.Unicode)]
			internal static extern IntPtr GetWindow(IntPtr hWnd, int cmd);

			[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
			internal static extern bool SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);

			[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
			internal static extern bool SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, string lParam);
		}

	}
}
