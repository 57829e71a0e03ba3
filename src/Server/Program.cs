/*
 * Reads a source directory, an optional port (default 80) and an optional process id from the
 * command line, and starts the web server on its own thread. It then polls every 100 ms and, once
 * the watched process has exited, stops the server and exits with code 0.
 */
using System;
using System.Diagnostics;

using Unity.Automation.Players.WebGL;

public class Program
{
    private static Process monitorProcess = null;

    public static int Main(string[] args)
    {
        if (args.Length < 1 || args.Length > 4)
        {
            Console.WriteLine("usage: SimpleWebServer.exe source_directory [port] [pid]");
            return 1;
        }

        string sourceDir = args[0];

        int port = 80;
        if (args.Length >= 2)
            port = int.Parse(args[1]);

        if (args.Length >= 3)
        {
            int pid = int.Parse(args[2]);
            monitorProcess = Process.GetProcessById(pid);
        }

        SimpleWebServer.Start(sourceDir, port);

        // Ctrl+C stops the server first. The handler leaves the key press uncancelled, so the
        // process still terminates afterwards.
        Console.CancelKeyPress += (sender, e) => { SimpleWebServer.Stop(); };

        while (true)
        {
            if (monitorProcess != null && monitorProcess.HasExited)
            {
                Console.WriteLine("Associated process has died. Exiting server.");
                SimpleWebServer.Stop();
                System.Environment.Exit(0);
            }
            System.Threading.Thread.Sleep(100);
        }
    }
}
