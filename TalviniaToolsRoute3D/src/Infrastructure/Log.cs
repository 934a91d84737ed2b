/*
 * Appends timestamped lines to a per-user log file under local application data; if writing fails,
 * the error goes to trace output instead of being thrown.
 */
using System.Diagnostics;
using System.IO;

namespace Talvinia.Tools.Route3D.Infrastructure;

internal static class Log
{
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talvinia Tools", "Logs", "3DRoute.log");

    public static void Write(string message)
    {
        try
        {
            // Creates the folder on every write, so a removed folder comes back.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception ex) { Trace.WriteLine($"3D Route logging: {ex}"); }
    }
}
