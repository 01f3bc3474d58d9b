// Stand-in for the game program: `--save DIR` and `--script FILE`, then one line at a time (see README).
using System;
using System.IO;

namespace RunicHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string save = "save", script = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--save") save = args[i + 1];
                else if (args[i] == "--script") script = args[i + 1];
                else { System.Console.Error.WriteLine("usage: Host [--save DIR] [--script FILE]"); return 2; }
            }
            HostWorld world = HostWorld.Boot(save);
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            string line;
            while (world.Running && (line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                world.Do(line.Trim());
            }
            if (world.Running) world.Quit();
            return 0;
        }
    }
}
