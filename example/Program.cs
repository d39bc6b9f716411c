using System;
using CalvoTia.WH;

// Example: dotnet run --project example -- html IN OUT
class Program
{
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
            for (int i = 0; i < whn.WhsGetPictCount(); i++)
                Console.WriteLine(whn.WhsGetPictName(i));
            return 0;
        }
        Console.Error.WriteLine("usage: html IN OUT");
        return 2;
    }
}
