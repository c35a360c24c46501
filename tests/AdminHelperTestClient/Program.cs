// Stands in for the Station Manager client (StationManager.exe) in the admin helper's tests: the
// helper starts the client after an update; this one writes the folder it was started in to
// started.txt there and exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        File.WriteAllText("started.txt", Environment.CurrentDirectory);
    }
}
