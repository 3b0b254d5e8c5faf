/*
 * Starts the test host and checks that the plugin logs its load line with no missing-target or
 * failed-patch messages, and that the session log opens with its header and version.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace LethalGuardPlus.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAndEveryPatchApplies()
        {
            // Only lines written after this count belong to this start, so lines left by earlier
            // tests in the same run are ignored.
            int mark = ManualLogSource.Lines.Count;
            TestHost.Start();
            var log = ManualLogSource.Lines.Skip(mark).ToList();

            Assert.Contains(log, l => l.Contains("LethalGuard+ Beta 0.1.4 loaded."));
            Assert.DoesNotContain(log, l => l.Contains("not found") || l.Contains("patch failed")
                || l.Contains("rule disabled") || l.Contains("is OFF"));
            var session = File.ReadAllLines(Path.Combine(TestHost.Root, "LethalGuardPlus.log"));
            Assert.StartsWith("===== Session started", session[0]);
            Assert.Equal("LethalGuard+ Beta 0.1.4", session[1]);
        }
    }
}
