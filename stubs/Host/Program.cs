// Stand-in for the game program: `--save DIR`, `--script FILE` and `--with PARTNER,...`, then one line at a time (see README).
using System;
using System.IO;

namespace RunicHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string save = "save", script = null;
            string[] with = new string[0];
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--save") save = args[i + 1];
                else if (args[i] == "--script") script = args[i + 1];
                else if (args[i] == "--with") with = args[i + 1].Split(',');
                else { System.Console.Error.WriteLine("usage: Host [--save DIR] [--script FILE] [--with ninefall,hearthshare,wastes]"); return 2; }
            }
            HostWorld world = HostWorld.Boot(save, with);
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
