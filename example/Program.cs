/*
 * Command-line driver that picks one of three jobs from its first argument and the argument count.
 * html converts a file with Whn and prints the picture names it reports; pdf loads an RTF file
 * into an Rcn document and has Pdg write it to a file; import reads a file into a Tern engine that
 * has an Htn attached and prints the engine's buffer.
 */
using System;
using CalvoTia.HT;
using CalvoTia.PDG;
using CalvoTia.RC;
using CalvoTia.TE;
using CalvoTia.WH;

// Example: dotnet run --project example -- html IN OUT | pdf IN.rtf OUT.pdf | import FILE.htm
class Program
{
    /// <summary>
    /// Exit code 0 means success, 1 means the chosen job or file read failed (the message goes to
    /// standard error), and 2 means the arguments matched no mode.
    /// </summary>
    static int Main(string[] args)
    {
        string msg, debug;
        if (args.Length == 3 && args[0] == "html")
        {
            Whn whn = new Whn();
            whn.InWebServer = true;
            if (!whn.WhsConvertFile(args[1], args[2]))
            {
                whn.WhsGetLastMessage(out msg, out debug);
                Console.Error.WriteLine(msg);
                return 1;
            }
            // Picture names are printed only after a successful conversion, one per line on
            // standard output.
            for (int i = 0; i < whn.WhsGetPictCount(); i++)
                Console.WriteLine(whn.WhsGetPictName(i));
            return 0;
        }
        if (args.Length == 3 && args[0] == "pdf")
        {
            Pdg pdg = new Pdg();
            pdg.InWebServer = true;
            pdg.Title = System.IO.Path.GetFileNameWithoutExtension(args[1]);
            pdg.Author = "CalvoTia example";
            Rcn doc = pdg.PdgNewDocObject();
            doc.RcgSetData(pdg.PdgFileToStr(args[1]));
            if (pdg.PdgGenerateReportFile(doc, args[2]))
                return 0;
            pdg.PdgGetLastMessage(out msg, out debug);
            Console.Error.WriteLine(msg);
            return 1;
        }
        if (args.Length == 2 && args[0] == "import")
        {
            Tern tern = Htn.HtnTern();
            Htn htn = new Htn(tern);
            // Both setters run before ReadTerFile, so the engine already holds the Htn assembly
            // and object when it reads the file.
            tern.TerSetHtnAssembly(System.Reflection.Assembly.GetAssembly(htn.GetType()));
            tern.TerSetHtnObject(htn);
            if (!tern.ReadTerFile(args[1]))
            {
                Console.Error.WriteLine("Error reading " + args[1]);
                return 1;
            }
            Console.WriteLine(tern.GetTerBuffer());
            return 0;
        }
        Console.Error.WriteLine("usage: html IN OUT | pdf IN.rtf OUT.pdf | import FILE.htm");
        return 2;
    }
}
