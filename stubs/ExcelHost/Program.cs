// Stand-in for Excel, written for this project: starts the add-in in the Excel stand-in, then reads one command
// a line from standard input or from the file named as the argument.
using System.Reflection;

namespace ExcelHost;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var host = new Host(Assembly.Load("MelvaNia.ExcelAddIn"));
        Console.Write(host.StartupText);
        using var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        host.Run(input, Console.Out, prompt: args.Length == 0 && !Console.IsInputRedirected);
    }
}
