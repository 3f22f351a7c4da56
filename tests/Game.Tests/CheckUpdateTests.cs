/*
 * Drives the update-check screen through the test harness and checks three outcomes. A normal
 * start shows the running version and, after a wait, moves on to login. A server that is down
 * leaves the screen on a notice until retry. A newer server version holds the player on the screen
 * with an update prompt.
 */
using System.Collections.Generic;
using System.Linq;
using ConnectSv;
using Xunit;

namespace Game.Tests
{
    public class CheckUpdateTests
    {
        [Fact]
        public void ShowsVersionAndMovesOnToLogin()
        {
            Run.Player();
            Assert.Contains("text ScrCheckUpdate/txtVersion: \"" + Lang.T("Current version:") + " V26.11.04\"", Run.Do("show"));
            Run.Do("wait");
            Assert.Equal("SceneLogin", Run.Scene);
            // The exact list pins the request order: health probe, then version, then the
            // image-override manifest and its image.
            Assert.Equal(new[] { "/health", "/api/version", "/img-override/manifest.json", "/img-override/blank.png" }, Run.Paths);
        }

        [Fact]
        public void NoServerShowsNoticeAndRetryTriesAgain()
        {
            Run.ServerDown();
            try
            {
                Run.Player(server: false);
                Run.Do("wait");
                Assert.Equal("SceneCheckUpdate", Run.Scene);
                Assert.Contains("object ScrCheckUpdate/panelNotice", Run.Do("show"));
            }
            finally { Run.ServerUp(); }
            // Retry runs after the finally block has brought the server back, so this second check
            // succeeds and reaches login.
            Run.Do("call ScrCheckUpdate.retry");
            Assert.Equal("SceneLogin", Run.Scene);
        }

        [Fact]
        public void NewerServerVersionAsksForUpdateAndStays()
        {
            using (Run.ServerPath("/api/version", "{\"version\":\"26.12.01\"}"))
            {
                Run.Player();
                Run.Do("wait 1");
            }
            string screen = Run.Do("show");
            Assert.Equal("SceneCheckUpdate", Run.Scene);
            Assert.Contains("text ScrCheckUpdate/txtStatus: \"" + Lang.T("Please update to the latest version!") + "\"", screen);
            Assert.DoesNotContain("panelNotice", screen);
            // The manifest was never requested, so the version mismatch ends the check before any
            // image overrides are fetched.
            Assert.DoesNotContain("/img-override/manifest.json", Run.Paths);
        }
    }
}
