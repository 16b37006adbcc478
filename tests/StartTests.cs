/*
 * Checks what loading the plugin leaves behind: the config file with its four sections and 19
 * settings, a load message on the console, and the Container patch.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LinkedLightsCraft.Tests;

public class StartTests
{
    [Fact]
    public void LoadingThePluginWritesItsConfigAppliesThePatchesAndLogs()
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // The plugin logs while World is being built, so the console is captured only for that
        // span and restored in finally even if construction throws.
        Console.SetOut(log);
        World world;
        try { world = new World(); } finally { Console.SetOut(console); }

        using (world)
        {
            string[] lines = File.ReadAllLines(world.ConfigFile);
            Assert.Equal(Path.Combine(world.ConfigDir, "com.pelvifen.linkedlightscraft.cfg"), world.ConfigFile);
            Assert.Equal(new[] { "[1 - General]", "[2 - Perimeter]", "[3 - Perimeter Storage]", "[4 - Visuals]" },
                lines.Where(l => l.StartsWith("[")));
            // A setting is counted as a line holding " = " that is not a comment line.
            Assert.Equal(19, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("LightBuildRadius = 12", lines);
            Assert.Contains("LinkedLightsCraft v1.2.6 loaded.", log.ToString());

            // Container.Awake is patched: a spawned chest is tracked as a pull source.
            Assert.Contains(world.Chest(0f, 0f), LinkedLightsPlugin.ActiveContainers);
        }
    }
}
