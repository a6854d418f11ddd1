/*
 * Drives the plugin's console test commands on a dedicated server with one client and checks the
 * text each command prints. StartClient builds the pair and runs one second of frames before any
 * command is typed. Type runs one command in a chosen world and returns only the lines that
 * command added, which the tests match against expected report phrases.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class ConsoleCommandTests : PluginTest
    {
        private World m_server, m_client;

        private void StartClient()
        {
            m_server = World.StartDedicated();
            m_client = World.StartClient(m_server);
            World.Run(1f);
        }

        // Types the line into the world's console, runs the frames, returns what the console printed.
        private static string Type(World w, string line, float seconds = 0.1f)
        {
            w.Activate();
            Console con = Console.instance;
            // Remembering the line count first means the result holds only this command's output,
            // not earlier lines.
            int from = con.m_lines.Count;
            con.TryRunCommand(line);
            World.Run(seconds);
            // Activated again so the lines are read from w's console, whichever world the frames
            // left active.
            w.Activate();
            return string.Join("\n", con.m_lines.Skip(from));
        }

        [Fact]
        public void TameCheckFindsMissingAndBuriedTames()
        {
            StartClient();
            // The dedicated server has no local player, so the check reports that instead of a
            // count.
            Assert.Contains("[TameCheck] no local player", Type(m_server, "obberio_tamecheck check"));
            Type(m_client, "spawn Beast 3");
            Type(m_client, "tame");
            Assert.Contains("start: 3 tamed within 40 m, 0 under the terrain", Type(m_client, "obberio_tamecheck start"));
            Character[] beasts = Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray();
            ZNetScene.instance.Destroy(beasts[0].gameObject);
            // Lowered 3 m so it counts as under the terrain: with one destroyed this gives 1
            // missing and 2 here.
            beasts[1].transform.position += Vector3.down * 3f;
            Assert.Contains("FAIL: 3 at start, 1 missing, 2 here, 1 under the terrain", Type(m_client, "obberio_tamecheck check"));
        }

        [Fact]
        public void CartSnapTestReportsEachCase()
        {
            StartClient();
            // Three seconds of frames let all six cases finish before the output is read.
            string said = Type(m_client, "obberio_cartsnap_test", 3f);
            Assert.Equal(6, said.Split('\n').Count(l => l.Contains("PASS - ")));
            Assert.Contains("END PASS: 6 pass, 0 fail, 0 skip", said);
            Assert.Empty(Object.FindObjectsOfType<Vagon>());
        }

        [Fact]
        public void FeastEatTestEatsFromAFeastAnotherPeerOwns()
        {
            StartClient();
            Assert.Contains("setup FAIL - no player or no feast within 6 m", Type(m_client, "obberio_feast_eat_test 3"));
            // The server owns the feast, so each eat RPC reaches the client before the new stack.
            m_server.Activate();
            // Placed at ground height 2 m from the origin, inside the 6 m the command searches.
            Object.Instantiate(ZNetScene.instance.GetPrefab("Feast"), new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 2f), Quaternion.identity);
            World.Run(2f);
            string said = Type(m_client, "obberio_feast_eat_test 3", 10f);
            Assert.Contains("another peer", said);
            Assert.Contains("3/3 bite PASS - interact True, stack 3 -> 2, drawn parts match the stack", said);
            Assert.Contains("END PASS: 3 pass, 0 fail, 0 skip", said);
            // A second run on the same feast: the last bite finds nothing left, so it is skipped,
            // not failed.
            said = Type(m_client, "obberio_feast_eat_test 3", 10f);
            Assert.Contains("3/3 bite SKIP - the feast is empty", said);
            Assert.Contains("END PASS: 2 pass, 0 fail, 1 skip", said);
        }
    }
}
