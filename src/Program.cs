/*
 * Starts a WPF application whose window opens the first command-line argument, if one is given.
 */
using System.Windows;

namespace Altenor;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application();
        app.Run(new BoardWindow(args.FirstOrDefault()));
    }
}
