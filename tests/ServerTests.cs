using System.IO;
using System.Linq;
using Xunit;
using static Portaler.Tests.Host;

namespace Portaler.Tests
{
    public class ServerTests
    {
        // J2: the server registers its RPCs, scans the portals and sends the list, which the client
        // holds (a pin per portal); its data file lies beside the world's save file.
        [Fact]
        public void ServerKeepsRegistryAndClientHoldsList()
        {
            string data = Host.NewData();
            string output = Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; wait 3; state");
            Assert.Contains("pin \"Oak\" Icon4", output);
            Assert.Contains("pin \"Birch\" Icon4", output);
            string[] lines = File.ReadAllLines(DataFile(data));
            Assert.Contains("counter ME 2", lines);
            Assert.Equal(2, lines.Count(l => l.StartsWith("built ")));
        }

        // J3: unnamed portals get the biome's code and the next number; the counter survives a
        // restart and is raised by existing names.
        [Fact]
        public void AutoNamingCountsPerBiomeAcrossRestarts()
        {
            string data = Host.NewData();
            string first = Host.Run(data, "portal 10 0; portal 30 0; portal 1500 0; wait 3; state");
            Assert.Contains("portal \"ME-001\"", first);
            Assert.Contains("portal \"ME-002\"", first);
            Assert.Contains("portal \"BF-001\"", first);
            Assert.Contains("Named new portal 15000_0_0 as BF-001", first);
            string second = Host.Run(data, "portal 50 0; portal 70 0 ME-007; wait 3; portal 90 0; wait 3; state");
            Assert.Contains("portal \"ME-003\"", second);
            Assert.Contains("portal \"ME-008\"", second);
        }

        // A removed portal's data is forgotten; an older data file in the config folder is taken
        // over into the world folder.
        [Fact]
        public void RemovedPortalsAreForgottenAndOldFileTakenOver()
        {
            string data = Host.NewData();
            Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config", "Portaler"));
            File.WriteAllText(Path.Combine(data, "BepInEx", "config", "Portaler", "World.txt"), "counter ME 4\n");
            string output = Host.Run(data, "portal 10 0; portal 30 0; wait 3; remove ME-006; wait 3");
            Assert.Contains("as ME-005", output);
            string[] lines = File.ReadAllLines(DataFile(data));
            Assert.Contains("built 100_0_0", string.Join("\n", lines));
            Assert.DoesNotContain("built 300_0_0", string.Join("\n", lines));
        }

        // Each kind of line in the data file is read back and written again.
        [Fact]
        public void EveryLineKindIsReadBack()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; wait 3");
            string player = File.ReadAllLines(Path.Combine(data, "player.txt"))[0];
            string[] kinds =
            {
                "counter ME 2", "built 0_0_100 1", "built 2000_0_100 2", "fav " + player + " 0_0_100", "shared 2000_0_100",
                "cat 0_0_100 3", "order " + player + " 0_0_100,2000_0_100", "link 0_0_100 2000_0_100", "color 2000_0_100 4",
                "trip " + player + " 2000_0_100 5 Player",
            };
            File.WriteAllLines(DataFile(data), kinds);
            Host.Run(data, "portal 600 10 Cliff; wait 3");
            string[] lines = File.ReadAllLines(DataFile(data));
            foreach (string kind in kinds.Skip(1)) Assert.Contains(kind, lines);
            Assert.Contains("counter ME 3", lines);
        }
    }
}
