using System;
using System.IO;
using System.Text;
using RunicHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Runic.Tests
{
    /// <summary>One host per test run: the plugin loads once per process, as under BepInEx.</summary>
    public sealed class HostFixture
    {
        private readonly StringBuilder _out = new StringBuilder();
        public readonly string SaveDir = Path.Combine(Path.GetTempPath(), "runic-tests-" + Guid.NewGuid().ToString("N"));
        public HostWorld World;

        public HostFixture()
        {
            System.Console.SetOut(new StringWriter(_out));
            // The partner mods load before Runic, as the loader would; their tests get the "without" from the Ninefall Link
            // setting, the loader's table or a player-built chest.
            World = HostWorld.Boot(SaveDir, "ninefall", "hearthshare", "wastes");
        }

        /// <summary>Everything printed since the host started.</summary>
        public string Output => _out.ToString();

        /// <summary>Runs the lines as typed at the host's prompt and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int from = _out.Length;
            foreach (string line in lines) World.Do(line);
            return _out.ToString(from, _out.Length - from);
        }

        /// <summary>Ends the world (saved) and starts it again from the same save folder.</summary>
        public void Restart()
        {
            World.Quit();
            World = HostWorld.Boot(SaveDir);
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
