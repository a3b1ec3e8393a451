using System;
using System.IO;
using System.Text;
using Lorrono.API.Filter;

/// <summary>
/// Filters the file named on the command line and prints its detected format and its text.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: FilterExample FILE");
            return 2;
        }
        using (Filter filter = new Filter())
        {
            DocFormatInfo info = filter.GetDocFormatInfo(args[0]);
            Console.WriteLine("Format: " + info.DocumentFormatEN + " (" + info.DocumentClassEN + ")");
            MemoryStream text = new MemoryStream();
            filter.FilterTo(text);
            Console.WriteLine(Encoding.UTF8.GetString(text.ToArray()));
        }
        return 0;
    }
}
