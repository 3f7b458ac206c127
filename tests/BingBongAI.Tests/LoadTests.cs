// The load job: the host starts the plug-in as BepInEx does; its settings file is written, read back and clamped.
using System.IO;
using Xunit;

namespace BingBongAI.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsPatchesTheGameAndKeepsItsSettingsInRange()
        {
            var first = Stand.Host("", "wait 1");
            Assert.Matches(@"Game hooks: (\d+) of \1 in place\.", first.Output);
            Assert.Contains("Plugin Bing Bong AI 0.9.1 is loaded! AI: not configured yet.", first.Output);
            string cfg = File.ReadAllText(Path.Combine(first.Folder, "BepInEx", "config", Plugin.Id + ".cfg"));
            Assert.Contains("Temperature = 0.9", cfg);

            var second = Stand.Host(cfg.Replace("Model = deepseek-flash", "Model = my-model").Replace("Temperature = 0.9", "Temperature = 7"), "wait 1");
            Assert.Contains("AI.Model = my-model", second.Output);
            Assert.Contains("AI.Temperature = 1.5 (the file said 7)", second.Output);
        }
    }
}
