// Stand-in for the installed program that the updater starts once the update is done (not in this repo):
// it only says that it started, and from which folder.
using System;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("Loader stand-in started in " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
