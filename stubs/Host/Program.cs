// Stand-in for the game's executable: `Host <world name>`, then input lines on stdin until :quit or end of input.
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            System.Console.WriteLine("usage: Host <world name>");
            return 1;
        }
        HostProgram.Start(string.Join(" ", args));
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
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
