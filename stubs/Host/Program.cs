// Stand-in for the game's executable: `Host <world name> [--port N | --join N] [--dedicated]`, then input lines on stdin until :quit or end of input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

internal static class Program
{
    private static int Main(string[] args)
    {
        List<string> words = new List<string>();
        int port = 0;
        int join = 0;
        bool dedicated = false;
        for (int i = 0; i < args.Length; i++)
        {
            if ((args[i] == "--port" || args[i] == "--join") && i + 1 < args.Length && int.TryParse(args[i + 1], out int n) && n > 0)
            {
                port = args[i] == "--port" ? n : port;
                join = args[i] == "--join" ? n : join;
                i++;
            }
            else if (args[i] == "--dedicated")
            {
                dedicated = true;
            }
            else
            {
                words.Add(args[i]);
            }
        }
        if (words.Count == 0 || (join > 0 && (port > 0 || dedicated)))
        {
            System.Console.WriteLine("usage: Host <world name> [--port N | --join N] [--dedicated]");
            return 1;
        }
        try
        {
            HostProgram.Start(string.Join(" ", words), port, join, dedicated);
        }
        catch (Exception e) when (e is System.IO.IOException || e is System.Net.Sockets.SocketException)
        {
            System.Console.WriteLine("host: " + e.Message);
            return 1;
        }
        // Input is read aside, so that a game running in real time keeps running frames between lines.
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string read;
            while ((read = System.Console.ReadLine()) != null)
            {
                lines.Add(read);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (true)
        {
            if (!lines.TryTake(out string line, HostProgram.RealTime ? 0 : Timeout.Infinite))
            {
                if (lines.IsCompleted)
                {
                    break;
                }
                if (!HostProgram.Idle())
                {
                    return 0;
                }
                continue;
            }
            try
            {
                if (!HostProgram.Run(line))
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("host: " + e);
            }
        }
        HostProgram.Quit();
        return 0;
    }
}
