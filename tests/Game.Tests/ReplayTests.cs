/*
 * Drives the game's replay screens end to end through a scripted engine and an in-process test
 * server, then asserts on what the screen shows. Three screens are covered: the 9vs9 replay, the
 * two old-format replays (SceneReplay and the World War one) and the demo. The animation table and
 * two frame animators are also tested. Most tests follow the same order: reach SceneMain with no
 * guide open, change a server answer for the length of a using block, load the replay scene
 * additively with a battle id and an optional close callback, skip or play to the end, then read
 * the "show" dump. Shared state such as BattleContext, Time.timeScale, PlayerPrefs and the
 * animation table is reset by the tests that change it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using GameServer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ReplayTests
    {
        /// <summary>
        /// Root paths of the scenes' objects as "show" and "click" name them; Stage and Demo point
        /// at the stage children, where the units and the back and speed buttons sit.
        /// </summary>
        const string Nine = "ScrReplay_9vs9/", Stage = "ScrReplay_9vs9/stage/", Demo = "ScrDemo/stage/";
        /// <summary>
        /// Server paths the 9vs9 replay and the demo request their battle logs from; asked and
        /// Run.Body check them.
        /// </summary>
        const string LogPath = "/api/battle/9vs9/log", DemoPath = "/api/battle/9vs9/demo";

        /// <summary>
        /// Builds the exact line that the "show" dump prints for a text object, so a test can
        /// assert on a path and its text together.
        /// </summary>
        static string line(string path, string text) { return "text " + path + ": \"" + text + "\""; }
        /// <summary>
        /// True only when the object exists and is active in the hierarchy, so a hidden parent
        /// counts as hidden.
        /// </summary>
        static bool up(string path) { GameObject go = EngineHost.Find(path); return go != null && go.activeInHierarchy; }
        /// <summary>
        /// Counts how many requests this run has made to a path; tests compare the count before and
        /// after a click to prove a request was or was not made.
        /// </summary>
        static int asked(string path) { return Run.Paths.Count(p => p == path); }

        /// <summary>SceneMain with no guide chapter open over it.</summary>
        static void toMainWithoutGuide()
        {
            // ScrNewbie.Instance is non-null only while a guide chapter is open; closing it keeps
            // its panels out of the dump and its clicks away from the replay.
            Run.ToMain();
            if (ScrNewbie.Instance != null) Run.Do("call ScrNewbie.Close");
        }

        /// <summary>Opens a replay over the main screen the way a caller does: the battle's id, the close callback, then the scene on top.</summary>
        static void open(string scene, int id, Action onClose = null)
        {
            // The replay reads the id and the callback from BattleContext while it loads, so both
            // must be set before LoadScene.
            BattleContext.IdGame = id;
            BattleContext.OnClose = onClose;
            // Additive, so SceneMain stays loaded underneath; tests check that SceneMain's menu is
            // missing from the dump while the replay is up and comes back once it closes.
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
            // A single wait lets the scene's start-up run and send its log request before the
            // caller asserts on it.
            Run.Do("wait");
        }

        /// <summary>Runs frames until done, with the clock moving too: the 9vs9 hit-stops wait real seconds.</summary>
        static void until(Func<bool> done, double seconds = 30)
        {
            // The timeout is in wall-clock seconds, not frames, because hit-stops wait on real
            // time.
            var clock = Stopwatch.StartNew();
            // Each pass sleeps 10 ms so real time moves, then steps half a second of game time.
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { Thread.Sleep(10); Run.Do("wait 0.5"); }
            // Checked again after the loop, so a 30-second timeout fails the test here rather than
            // in a later assertion.
            Assert.True(done());
        }

        /// <summary>A path's shipped answer, changed for the length of a test.</summary>
        static IDisposable answer(string path, Action<JsonObject> edit)
        {
            // The server must be running before Server.Data holds the shipped answers.
            Run.ServerUp();
            JsonObject o;
            // Reads under the same lock as the other Server.Data readers here and deep-clones, so
            // the edit changes only this copy and the shipped answer stays as it was for later
            // tests.
            lock (Server.Data) o = (JsonObject)Server.Data["paths"][path].DeepClone();
            edit(o);
            // The override applies until the caller disposes the returned handle, which every
            // caller does with a using block.
            return Run.ServerPath(path, o.ToJsonString());
        }

        /// <summary>A procedure's answer of one table holding row.</summary>
        static string oneRow(JsonObject row) { return "[[" + row.ToJsonString() + "]]"; }

        static JsonObject shippedRow(string procedureName)
        {
            Run.ServerUp();
            // Takes the first row of the first result table of the shipped answer, and clones it
            // so callers can edit it freely.
            lock (Server.Data) return (JsonObject)Server.Data["procedures"][procedureName][0][0].DeepClone();
        }

        /// <summary>
        /// The shipped 9vs9 log text, for tests that need to send the same battle through another
        /// path.
        /// </summary>
        static string shippedNineLog() { lock (Server.Data) return (string)Server.Data["paths"][LogPath]["BattleLog"]; }

        // ========== 9vs9 replay ==========

        [Fact]
        public void NineReplayPlaysTheBattleToItsEndThenClosesBackToTheCaller()
        {
            // The close callback counts its calls so the test can prove it runs exactly once.
            toMainWithoutGuide();
            int closed = 0;
            open("SceneReplay_9vs9", 9101, () => closed++);
            // The log request carries only the battle id that open put into BattleContext.IdGame.
            Assert.Equal("{\"id\":9101}", Run.Body(LogPath));
            string screen = Run.Do("show");
            // With the shipped answer the viewer is on team B: PlayerB is labelled LeafGenin Lv.20
            // and PlayerA is the rival.
            Assert.Contains(line(Stage + "PlayerB", "LeafGenin " + Lang.T("Lv.") + "20"), screen);
            Assert.Contains(line(Stage + "PlayerA", "SandRival " + Lang.T("Lv.") + "22"), screen);
            Assert.Contains(line(Stage + "Ninja2_2/Hp", "30000/30000"), screen);
            // The replay covers the main screen, so its menu must not appear in the dump.
            Assert.DoesNotContain("object ScrMain/PanelMenu", screen);
            until(() => up(Nine + "panelEnd"));
            screen = Run.Do("show");
            Assert.Contains(line(Stage + "Ninja1_1/Hp", "46500/50000"), screen);
            // A unit knocked out during the battle is removed from the stage, so its HP line is
            // gone by the end.
            Assert.DoesNotContain(Stage + "Ninja2_2/Hp", screen);
            Assert.Contains(line(Nine + "panelEnd/textIdGame", Lang.T("ID: ") + "9101"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtSumMe", Lang.T("Total HP") + " 92,000"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtSumEnemy", Lang.T("Total HP") + " 78,000"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtLeftMe", Lang.T("Left: ") + "2/2"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtLeftEnemy", Lang.T("Left: ") + "1/2"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtTurns", Lang.T("Turns: ") + "2"), screen);
            Assert.True(up(Nine + "panelEnd/imgBannerWin"));
            // The stronger button stays hidden on a win.
            Assert.False(up(Nine + "panelEnd/btnStronger"));

            // Closing must both call the callback and unload the additive scene, leaving SceneMain
            // as the active scene with its menu back.
            Run.Do("click " + Nine + "panelEnd/buttonClose");
            Assert.Equal(1, closed);
            Assert.False(SceneManager.GetSceneByName("SceneReplay_9vs9").isLoaded);
            Assert.Equal("SceneMain", Run.Scene);
            Assert.Contains("object ScrMain/PanelMenu", Run.Do("show"));
        }

        [Fact]
        public void NineReplayLossOffersTheTeamAndTheSummonHouseToACallerThatWaits()
        {
            // Setting MeTeam to 2 puts the viewer on the other side of the same log, so the result
            // turns into a loss and SandRival becomes my name.
            using (answer(LogPath, o => o["MeTeam"] = 2))
            {
                toMainWithoutGuide();
                open("SceneReplay_9vs9", 9101);
                // ButtonBack acts as the skip while a battle plays; one second is enough for the
                // end panel to appear.
                Run.Do("click " + Stage + "ButtonBack");
                Run.Do("wait 1");
                Assert.True(up(Nine + "panelEnd/imgBannerLose"));
                Assert.Contains(line(Nine + "panelEnd/txtNameMe", "SandRival"), Run.Do("show"));
                Assert.False(up(Nine + "panelEnd/btnStronger"));   // the mail's replay: no caller waits
                Run.Do("click " + Nine + "panelEnd/buttonClose");

                // A non-null close callback marks a caller that waits, and only then does the loss
                // panel offer btnStronger.
                open("SceneReplay_9vs9", 9101, () => { });
                Run.Do("click " + Stage + "ButtonBack");
                Run.Do("wait 1");
                Assert.True(up(Nine + "panelEnd/btnStronger"));
                // The summon button leaves the replay for SceneHouse1.
                Run.Do("click " + Nine + "panelEnd/btnSummon");
                Assert.Equal("SceneHouse1", Run.Scene);

                // SceneHouse1 replaced the main screen, so the test goes back to SceneMain before
                // opening the replay again for the team button.
                toMainWithoutGuide();
                open("SceneReplay_9vs9", 9101, () => { });
                Run.Do("click " + Stage + "ButtonBack");
                Run.Do("wait 1");
                Run.Do("click " + Nine + "panelEnd/btnStronger");
                Assert.Equal("SceneTeam", Run.Scene);
            }
        }

        [Fact]
        public void NineSkipSnapsEveryUnitToTheHpTheLogEndsWith()
        {
            toMainWithoutGuide();
            open("SceneReplay_9vs9", 9101);
            // Lets a second of the battle play first, so the skip is tested mid-battle rather than
            // from the starting state.
            Run.Do("wait 1");
            Run.Do("click " + Stage + "ButtonBack");
            Run.Do("wait 1");
            string screen = Run.Do("show");
            // N: the defender's delta, and the attacker's own (12 loses 100); S: the caster's self value (+500); G: each
            // caster's targets; E: R revives (22 back to 12000), H heals (+1000); V: the beasts' hit and heal.
            Assert.Contains(line(Stage + "Ninja1_1/Hp", "46500/50000"), screen);
            // Every unit must end on the HP the log's final lines leave it with, the same values
            // as playing the battle to its end, as the first test's Ninja1_1 value shows.
            Assert.Contains(line(Stage + "Ninja1_2/Hp", "41400/42000"), screen);
            Assert.Contains(line(Stage + "Ninja2_1/Hp", "39000/48000"), screen);
            // Ninja2_2 was knocked out, so the skip removes it from the stage entirely.
            Assert.DoesNotContain(Stage + "Ninja2_2", screen);
            // At the end the stage's back and speed buttons are hidden, leaving only the end
            // panel's controls.
            Assert.False(up(Stage + "ButtonBack"));
            Assert.False(up(Stage + "ButtonSpeed"));
            Assert.True(up(Nine + "panelEnd/imgBannerWin"));
        }

        [Fact]
        public void NineSpeedTogglesBetweenX1AndX2()
        {
            toMainWithoutGuide();
            open("SceneReplay_9vs9", 9101);
            Run.Do("click " + Stage + "ButtonSpeed");
            Assert.Contains(line(Stage + "ButtonSpeed/Text", "x2"), Run.Do("show"));
            // The speed button drives the engine-wide Time.timeScale directly, toggling between 2
            // and 1.
            Assert.Equal(2f, Time.timeScale);
            Run.Do("click " + Stage + "ButtonSpeed");
            Assert.Contains(line(Stage + "ButtonSpeed/Text", "x1"), Run.Do("show"));
            Assert.Equal(1f, Time.timeScale);
            // Leaves the speed at x2 before closing, so the last assertion shows that closing the
            // replay resets timeScale to 1 rather than leaving it fast for the main screen.
            Run.Do("click " + Stage + "ButtonSpeed");
            Run.Do("click " + Stage + "ButtonBack");
            Run.Do("wait 1");
            Run.Do("click " + Nine + "panelEnd/buttonClose");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void NineWatchAgainReplaysTheSameLogWithItsTitleWithoutTheServer()
        {
            toMainWithoutGuide();
            // A title set in BattleContext.EndTitle replaces the win or lose text on the end
            // panel, and it must survive the replay.
            BattleContext.EndTitle = "Tower 5";
            open("SceneReplay_9vs9", 9101);
            Run.Do("click " + Stage + "ButtonBack");
            Run.Do("wait 1");
            Assert.Contains(line(Nine + "panelEnd/textWinLose", "Tower 5"), Run.Do("show"));
            int n = asked(LogPath);
            // Watch-again reuses the log already loaded: the request count to LogPath stays the
            // same, and no second replay component is created.
            Run.Do("click " + Nine + "panelEnd/buttonReplay");
            Assert.Equal(n, asked(LogPath));
            Assert.Single(UnityEngine.Object.FindObjectsByType<ScrReplay_9vs9>(FindObjectsInactive.Include));
            string screen = Run.Do("show");
            // The stage goes back to the starting HP and the end panel hides until the battle ends
            // again.
            Assert.Contains(line(Stage + "Ninja2_2/Hp", "30000/30000"), screen);
            Assert.False(up(Nine + "panelEnd"));
            until(() => up(Nine + "panelEnd"));
            screen = Run.Do("show");
            Assert.Contains(line(Nine + "panelEnd/textWinLose", "Tower 5"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtLeftEnemy", Lang.T("Left: ") + "1/2"), screen);
        }

        [Fact]
        public void NineResultTabsShowTheStatsTheMvpAndTheBeasts()
        {
            toMainWithoutGuide();
            open("SceneReplay_9vs9", 9101);
            Run.Do("click " + Stage + "ButtonBack");
            Run.Do("wait 1");
            const string rows = Nine + "panelEnd/panelTabSummary/contentStats/Row(Clone)/";
            string screen = Run.Do("show");
            // Damage counts only enemies' drops (clamped, V beasts left out); a kill only a drop to exactly 0.
            Assert.Contains(line(rows + "Me/TextName", "Naruto") + "\n" + line(rows + "Me/TextDmg", "39k") + "\n" + line(rows + "Me/TextKills", "1"), screen);
            Assert.Contains(line(rows + "Me/TextName", "Sasuke") + "\n" + line(rows + "Me/TextDmg", "3,500"), screen);
            Assert.Contains(line(rows + "Enemy/TextName", "Gaara") + "\n" + line(rows + "Enemy/TextDmg", "4,000"), screen);
            Assert.Contains(line(rows + "Enemy/TextName", "Kakashi") + "\n" + line(rows + "Enemy/TextDmg", "1,500"), screen);

            // The tabs are exclusive: opening one hides the summary or the other tab.
            Run.Do("click " + Nine + "panelEnd/btnTabNinja");
            screen = Run.Do("show");
            Assert.False(up(Nine + "panelEnd/panelTabSummary"));
            Assert.Contains(line(Nine + "panelEnd/panelTabNinja/txtResultTitle", Lang.T("A well-earned victory!")), screen);
            Assert.Contains(line(Nine + "panelEnd/panelTabNinja/goMvp/txtMvpName", "Naruto"), screen);
            Assert.Contains(line(Nine + "panelEnd/panelTabNinja/goMvp/txtMvpDmg", "38,500"), screen);
            Assert.Contains(line(Nine + "panelEnd/panelTabNinja/goMvp/txtMvpKills", Lang.T("Knockouts") + " x1"), screen);

            Run.Do("click " + Nine + "panelEnd/btnTabBeast");
            Assert.True(up(Nine + "panelEnd/panelTabBeast"));
            Assert.False(up(Nine + "panelEnd/panelTabNinja"));
            // One beast image on my side and an enemy beast whose sprite is fight_head_1; the
            // second slot on my side stays hidden.
            Assert.True(up(Nine + "imgTabBeastMe[0]"));
            Assert.False(up(Nine + "imgTabBeastMe[1]"));
            Assert.Equal("fight_head_1", EngineHost.Find(Nine + "imgTabBeastEnemy[0]").GetComponent<Image>().sprite.name);
        }

        [Fact]
        public void WorldWarMailPlaysItsPresetLogOnTheOtherSide()
        {
            toMainWithoutGuide();
            // The World War mail opens from SceneMail, and the log arrives in the mail row, not
            // from LogPath.
            Run.Do("call ToScene.LoadScene SceneMail");
            // MeAtk false places the viewer on the defending side, so the same battle reads as a
            // loss with SandRival as my name; Round 2 is prefixed to the id on the end panel.
            var row = new JsonObject { ["Id"] = 7001, ["Log"] = shippedNineLog(), ["MeAtk"] = false, ["Round"] = 2 };
            using (Run.Procedure("P2BattleWorldWarLog", oneRow(row)))
            {
                int n = asked(LogPath);
                Run.Do("call ScrMail.OpenWorldWar 7001");
                Assert.True(SceneManager.GetSceneByName("SceneReplay_9vs9").isLoaded);
                // The log came from the procedure's row, so LogPath is never asked.
                Assert.Equal(n, asked(LogPath));
                Run.Do("click " + Stage + "ButtonBack");
                Run.Do("wait 1");
                string screen = Run.Do("show");
                Assert.True(up(Nine + "panelEnd/imgBannerLose"));
                Assert.Contains(line(Nine + "panelEnd/textIdGame", Lang.T("Round ") + "2 - " + Lang.T("ID: ") + "7001"), screen);
                Assert.Contains(line(Nine + "panelEnd/txtNameMe", "SandRival"), screen);
                Run.Do("click " + Nine + "panelEnd/buttonClose");
            }
            // A log in the old format opens nothing.
            using (Run.Procedure("P2BattleWorldWarLog", oneRow(shippedRow("P4BattleLog"))))
            {
                Run.Do("call ScrMail.OpenWorldWar 7001");
                Assert.False(SceneManager.GetSceneByName("SceneReplay_9vs9").isLoaded);
            }
        }

        [Fact]
        public void NineReplayClosesAtOnceOnALogItCannotRead()
        {
            toMainWithoutGuide();
            int closed = 0;
            // Five answers that must each close the replay at once and call the callback: an error
            // status, an answer without BattleLog, a version line other than V9, a unit line one
            // field short, and a log with no units.
            foreach (string bad in new[] { "{\"$status\":404}", "{\"MeTeam\":1}", "{\"BattleLog\":\"V8|1\\nU|11|1001|1|0|500|A|B\\nW|1\"}",
                "{\"BattleLog\":\"V9|1\\nU|11|1001|1|0|500|A\\nW|1\"}", "{\"BattleLog\":\"V9|1\\nW|1\"}" })
                using (Run.ServerPath(LogPath, bad))
                {
                    open("SceneReplay_9vs9", 9101, () => closed++);
                    // Each failure unloads the scene before open's wait returns, and the five
                    // callback calls are counted below.
                    Assert.False(SceneManager.GetSceneByName("SceneReplay_9vs9").isLoaded);
                }
            Assert.Equal(5, closed);
            // A number that doesn't read stops the load: an empty stage with no way out but the caller's.
            using (Run.ServerPath(LogPath, "{\"BattleLog\":\"V9|1\\nU|11|x|1|0|500|A|B\\nW|1\"}"))
            {
                open("SceneReplay_9vs9", 9101, () => closed++);
                Run.Do("wait 1");
                Assert.True(SceneManager.GetSceneByName("SceneReplay_9vs9").isLoaded);
                Assert.False(up(Stage + "ButtonBack"));
                Assert.Contains(EngineHost.Exceptions, e => e is FormatException);
            }
        }

        [Fact]
        public void NineParserCountsOnlyEnemyDropsAndKillsToExactlyZero()
        {
            // Worked trace: Gaara has 1000 HP, so Naruto's -4000 counts 1000 and is a kill.
            // Sasuke's -500 hits a target already at 0 and counts nothing, and his hit on Naruto
            // is his own team's. The revive sets Gaara to 800, and Sasuke's -800 brings him to
            // exactly 0 for a second kill. Naruto's G hit on a dead target counts nothing, while
            // Gaara's -100 on Sasuke counts although Gaara is down.
            string log = string.Join("\n", "V9|1",
                "U|11|1001|1|0|5000|Cut~A~0~~Images/animation/50006_b|Mend~H~0~~|1|1|Naruto",
                "U|12|1002|1|0|5000|Cut~A~0~~Images/animation/50006_b|Cut~A~0~~Images/animation/50006_b|1|1|Sasuke",
                "U|21|2001|1|0|1000|Cut~A~0~~Images/animation/50006_b|Cut~A~0~~Images/animation/50006_b|1|1|Gaara",
                "Q|ignored", "P|1", "P|2", "P|3",
                "N|11>21:-4000:-300;12>21:-500:0;12>11:-1000:0",   // overkill counts 1000; a dead target counts nothing; own team nothing
                "E|21|R800", "S|12|2|21:-800|-200",                 // revived, then knocked out again: a second kill
                "G|11|1|21:-50|0;21|0|12:-100|0");                  // no W line: team 1 wins
            // MeTeam is set to 7, and the test still expects the win banner and team 1 as the Me
            // rows.
            using (answer(LogPath, o => { o["BattleLog"] = log; o["MeTeam"] = 7; }))
            {
                toMainWithoutGuide();
                open("SceneReplay_9vs9", 9101);
                Run.Do("click " + Stage + "ButtonBack");
                Run.Do("wait 1");
            }
            const string rows = Nine + "panelEnd/panelTabSummary/contentStats/Row(Clone)/";
            string screen = Run.Do("show");
            Assert.True(up(Nine + "panelEnd/imgBannerWin"));
            Assert.Contains(line(rows + "Me/TextName", "Naruto") + "\n" + line(rows + "Me/TextDmg", "1,000") + "\n" + line(rows + "Me/TextKills", "1"), screen);
            Assert.Contains(line(rows + "Me/TextName", "Sasuke") + "\n" + line(rows + "Me/TextDmg", "800") + "\n" + line(rows + "Me/TextKills", "1"), screen);
            Assert.Contains(line(rows + "Enemy/TextName", "Gaara") + "\n" + line(rows + "Enemy/TextDmg", "100"), screen);   // a dead caster still counts
            // Naruto: 5000, -300 as the attacker's own value, then -1000 from Sasuke, leaves 3700.
            // Sasuke: 5000, -200 self, then -100 from Gaara, leaves 4700.
            Assert.Contains(line(Stage + "Ninja1_1/Hp", "3700/5000"), screen);
            Assert.Contains(line(Stage + "Ninja1_2/Hp", "4700/5000"), screen);
            Assert.Contains(line(Nine + "panelEnd/txtLeftEnemy", Lang.T("Left: ") + "0/1"), screen);
            // Three P lines give three turns, and the Q line is skipped without error.
            Assert.Contains(line(Nine + "panelEnd/txtTurns", Lang.T("Turns: ") + "3"), screen);
            // Total HP sums my units' starting HP, 5000 + 5000.
            Assert.Contains(line(Nine + "panelEnd/txtSumMe", Lang.T("Total HP") + " 10,000"), screen);
        }

        // ========== old-format replays (SceneReplay and the World War one) ==========

        static string root(string scene) { return scene == "SceneReplay" ? "ScrReplay/" : "ScrReplayWorldWar/"; }
        /// <summary>
        /// Matches on request bodies, so a test can check the exact SQL text a screen sent.
        /// </summary>
        static bool sent(string text) { return Server.Requests.Any(r => r.Body.Contains(text)); }

        /// <summary>The shipped old-format battle (P4BattleLog's row) as the viewer's own, for either screen.</summary>
        static JsonObject oldRow(Action<JsonObject> edit = null)
        {
            JsonObject row = shippedRow("P4BattleLog");
            // IsMine = 1 makes the viewer the owner of the battle, which gives the You/Enemy
            // labels and the win banner.
            row["IsMine"] = 1;
            if (edit != null) edit(row);
            return row;
        }

        static void oldOpen(string scene, Action onClose = null)
        {
            toMainWithoutGuide();
            // Both old screens are opened with battle id 7101, which the end panel and the SQL
            // text must echo.
            open(scene, 7101, onClose);
        }

        static void oldSkip(string scene)
        {
            // One second lets the row arrive and the battle start before the skip button is
            // pressed.
            Run.Do("wait 1");
            Run.Do("click " + root(scene) + "panelBattle/buttonSkip");
            Run.Do("wait 1");
            // The skip must lead straight to the end panel.
            Assert.True(up(root(scene) + "panelEnd"));
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplayPlaysTheLogToItsEndThenCloses(string scene, string proc)
        {
            string r = root(scene);
            int closed = 0;
            using (Run.Procedure(proc, oneRow(oldRow())))
            {
                oldOpen(scene, () => closed++);
                // The screen fetches its row through the procedure named in the theory data,
                // passing the id set by open.
                Assert.True(sent("EXECUTE dbo." + proc + " @Id = 7101"));
                string screen = Run.Do("show");
                Assert.Contains(line(r + "panelBattle/viewBottom/txtRole", Lang.T("You") + " - LeafGenin"), screen);
                Assert.Contains(line(r + "panelBattle/viewTop/txtRole", Lang.T("Enemy") + " - SandRival"), screen);
                Assert.False(up(r + "panelEnd"));
                until(() => up(r + "panelEnd"));
                screen = Run.Do("show");
                Assert.Contains(line(r + "panelEnd/textIdGame", Lang.T("ID: ") + "7101"), screen);
                // The old screens label the totals as attack for my side and defence for the
                // enemy, instead of HP.
                Assert.Contains(line(r + "panelEnd/txtSumMe", Lang.T("Total ATK") + " 93,000"), screen);
                Assert.Contains(line(r + "panelEnd/txtSumEnemy", Lang.T("Total DEF") + " 78,000"), screen);
                Assert.Contains(line(r + "panelEnd/txtLeftMe", Lang.T("Left: ") + "2/2"), screen);
                Assert.Contains(line(r + "panelEnd/txtLeftEnemy", Lang.T("Left: ") + "1/2"), screen);
                Assert.Contains(line(r + "panelEnd/txtTurns", Lang.T("Turns: ") + "2"), screen);
                Assert.Contains(line(r + "panelEnd/txtLvEnemy", "Lv 22"), screen);
                Assert.True(up(r + "panelEnd/imgBannerWin"));
                Run.Do("click " + r + "panelEnd/buttonClose");
            }
            Assert.Equal(1, closed);
            Assert.False(SceneManager.GetSceneByName(scene).isLoaded);
            Assert.Equal("SceneMain", Run.Scene);
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplaySkipJumpsToTheEnd(string scene, string proc)
        {
            using (Run.Procedure(proc, oneRow(oldRow())))
            {
                oldOpen(scene);
                Assert.True(up(root(scene) + "panelBattle/buttonSkip"));
                oldSkip(scene);
                // The skip button hides once the end is reached.
                Assert.False(up(root(scene) + "panelBattle/buttonSkip"));
                Assert.Contains(line(root(scene) + "panelEnd/txtLeftEnemy", Lang.T("Left: ") + "1/2"), Run.Do("show"));
            }
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplaySpeedCyclesX1ToX3AndIsKept(string scene, string proc)
        {
            string speed = root(scene) + "panelBattle/buttonSpeed";
            using (Run.Procedure(proc, oneRow(oldRow())))
            {
                oldOpen(scene);
                Assert.Contains(line(speed + "/txtSpeed", "x1"), Run.Do("show"));
                Run.Do("click " + speed);
                Run.Do("click " + speed);
                Assert.Contains(line(speed + "/txtSpeed", "x3"), Run.Do("show"));
                // The choice is stored in PlayerPrefs under replaySpeed, so it carries over to the
                // next replay.
                Assert.Equal(3, PlayerPrefs.GetInt("replaySpeed"));
                Run.Do("click " + root(scene) + "panelBattle/buttonSkip");
                Run.Do("wait 1");
                Run.Do("click " + root(scene) + "panelEnd/buttonClose");
                // Reopening without going back to main must read x3 from PlayerPrefs; one more
                // click wraps from x3 to x1 and stores 1.
                open(scene, 7101);
                Assert.Contains(line(speed + "/txtSpeed", "x3"), Run.Do("show"));
                Run.Do("click " + speed);
                Assert.Contains(line(speed + "/txtSpeed", "x1"), Run.Do("show"));
                Assert.Equal(1, PlayerPrefs.GetInt("replaySpeed"));
            }
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplayWatchAgainFetchesTheBattleAgainAndReplaysIt(string scene, string proc)
        {
            using (Run.Procedure(proc, oneRow(oldRow())))
            {
                oldOpen(scene);
                oldSkip(scene);
                // Unlike the 9vs9 replay, watch-again on the old screens fetches the row again:
                // exactly one more /api/sql/row request.
                int n = asked("/api/sql/row");
                Run.Do("click " + root(scene) + "panelEnd/buttonReplay");
                Assert.Equal(n + 1, asked("/api/sql/row"));
                Assert.False(up(root(scene) + "panelEnd"));
                Assert.True(up(root(scene) + "panelBattle/buttonSkip"));
                until(() => up(root(scene) + "panelEnd"));
            }
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplayResultTabsShowTheStatsTheMvpAndTheBeasts(string scene, string proc)
        {
            string end = root(scene) + "panelEnd/", rows = end + "panelTabSummary/contentStats/Row(Clone)/";
            using (Run.Procedure(proc, oneRow(oldRow())))
            {
                oldOpen(scene);
                oldSkip(scene);
            }
            string screen = Run.Do("show");
            // Each drop since the last F, K, S, C or B is credited, but only on F, K and S lines.
            Assert.Contains(line(rows + "Me/TextName", "Naruto") + "\n" + line(rows + "Me/TextDmg", "74k") + "\n" + line(rows + "Me/TextKills", "2"), screen);
            Assert.Contains(line(rows + "Me/TextName", "Sasuke") + "\n" + line(rows + "Me/TextDmg", "0"), screen);
            Assert.Contains(line(rows + "Enemy/TextName", "Gaara") + "\n" + line(rows + "Enemy/TextDmg", "25k"), screen);
            Assert.Contains(line(rows + "Enemy/TextName", "Kakashi") + "\n" + line(rows + "Enemy/TextDmg", "13k"), screen);
            Run.Do("click " + end + "btnTabNinja");
            screen = Run.Do("show");
            Assert.Contains(line(end + "panelTabNinja/goMvp/txtMvpName", "Naruto"), screen);
            Assert.Contains(line(end + "panelTabNinja/goMvp/txtMvpDmg", "74,000"), screen);
            Assert.Contains(line(end + "panelTabNinja/goMvp/txtMvpKills", Lang.T("Knockouts") + " x2"), screen);
            Run.Do("click " + end + "btnTabBeast");
            Assert.False(up(end + "panelTabNinja"));
            Assert.True(up(end + "panelTabBeast"));
            // My beast is fight_head_9 and the enemy's fight_head_1 on both old screens.
            Assert.Equal("fight_head_9", EngineHost.Find(root(scene) + "imgTabBeastMe[0]").GetComponent<Image>().sprite.name);
            Assert.Equal("fight_head_1", EngineHost.Find(root(scene) + "imgTabBeastEnemy[0]").GetComponent<Image>().sprite.name);
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplayLossOffersTheTeamAndTheSummonHouse(string scene, string proc)
        {
            // Win false turns the same log into a loss, which shows btnStronger for a caller that
            // waits.
            using (Run.Procedure(proc, oneRow(oldRow(o => o["Win"] = false))))
            {
                oldOpen(scene, () => { });
                oldSkip(scene);
                Assert.True(up(root(scene) + "panelEnd/imgBannerLose"));
                // Both exits leave the replay: stronger goes to SceneTeam, summon to SceneHouse1,
                // so the second check reopens from main.
                Run.Do("click " + root(scene) + "panelEnd/btnStronger");
                Assert.Equal("SceneTeam", Run.Scene);
                oldOpen(scene, () => { });
                oldSkip(scene);
                Run.Do("click " + root(scene) + "panelEnd/btnSummon");
                Assert.Equal("SceneHouse1", Run.Scene);
            }
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldReplayShowsLoadFailedWithoutARowAndTheEndAtOnceWithoutALog(string scene, string proc)
        {
            string r = root(scene);
            // An empty result table means no row: the end panel shows Load failed! with only a
            // close button and no battle view.
            using (Run.Procedure(proc, "[[]]"))
            {
                oldOpen(scene);
                Assert.Contains(line(r + "panelEnd/textWinLose", Lang.T("Load failed!")), Run.Do("show"));
                Assert.False(up(r + "panelBattle"));
                Assert.False(up(r + "panelEnd/buttonReplay"));
                Assert.True(up(r + "panelEnd/buttonClose"));
            }
            // A row with a null Log skips the battle and goes straight to the end with the row's
            // result.
            using (Run.Procedure(proc, oneRow(oldRow(o => o["Log"] = null))))
            {
                oldOpen(scene);
                Assert.True(up(r + "panelEnd"));
                Assert.True(up(r + "panelEnd/imgBannerWin"));
                Assert.False(up(r + "panelEnd/txtSumMe"));   // no roster: no totals
            }
            // A row without Id throws ArgumentException while loading, and the end panel never
            // appears.
            using (Run.Procedure(proc, oneRow(oldRow(o => o.Remove("Id")))))
            {
                oldOpen(scene);
                Assert.False(up(r + "panelEnd"));
                Assert.Contains(EngineHost.Exceptions, e => e is ArgumentException);
            }
        }

        [Theory]
        [InlineData("SceneReplay", "P4BattleLog")]
        [InlineData("SceneReplayWorldWar", "P2BattleWorldWarLog")]
        public void OldLogTagsMoveTheCountersAndCreditOnlyFightsAndSkills(string scene, string proc)
        {
            // Worked trace: the roster gives my side 1000 + 800 = 1800 attack and the enemy 900.
            // The C and B lines drop Kisame from 900 to 600 but credit no one. The first K takes
            // Kisame from 600 to 0, crediting Lee 600, and Lee from 1000 to 0, crediting Kisame
            // 1000. After the revive, the last K takes Kisame from 900 to 0 for Neji's 900 and
            // Neji from 800 to 500 for Kisame's further 300, 1300 in all.
            string log = "R:0:0:1|1000|10|3|1|Lee,2|800|10|3|2|Neji,x|1:9|900|12|4|3|Kisame;V:1,10:;L:AK;F:1:9:1000:900:0:0:0:0:0:0;F:1:9;ZZ:1:2;"
                + "C2:50:50:1000:700:0:0:0:0:0:0:--:B7:B6;B1:10:0:1000:600:0:0:0:0:0:0;H2:5:0;"
                + "K:1:9:0:0:0:0:0:0:0:0;"                                     // both fall: a kill each
                + "S2:4:0:0:0:0:0:0:0:0;F:2:9:800:900:0:0:0:0:0:0;K:2:9:500:0:0:0:0:0:0:0";   // "4": a revive
            string end = root(scene) + "panelEnd/", rows = end + "panelTabSummary/contentStats/Row(Clone)/";
            using (Run.Procedure(proc, oneRow(oldRow(o => o["Log"] = log))))
            {
                oldOpen(scene);
                oldSkip(scene);
            }
            string screen = Run.Do("show");
            Assert.Contains(line(end + "txtSumMe", Lang.T("Total ATK") + " 1,800"), screen);
            Assert.Contains(line(end + "txtSumEnemy", Lang.T("Total DEF") + " 900"), screen);
            // Lee ended at 0 and Neji at 500, so one of my two is left and the enemy's only unit
            // is down.
            Assert.Contains(line(end + "txtLeftMe", Lang.T("Left: ") + "1/2"), screen);
            Assert.Contains(line(end + "txtLeftEnemy", Lang.T("Left: ") + "0/1"), screen);
            Assert.Contains(line(end + "txtTurns", Lang.T("Turns: ") + "2"), screen);
            Assert.Contains(line(rows + "Me/TextName", "Lee") + "\n" + line(rows + "Me/TextDmg", "600") + "\n" + line(rows + "Me/TextKills", "1"), screen);
            Assert.Contains(line(rows + "Me/TextName", "Neji") + "\n" + line(rows + "Me/TextDmg", "900") + "\n" + line(rows + "Me/TextKills", "1"), screen);
            Assert.Contains(line(rows + "Enemy/TextName", "Kisame") + "\n" + line(rows + "Enemy/TextDmg", "1,300") + "\n" + line(rows + "Enemy/TextKills", "1"), screen);
            // The beast tab is offered because the log has beast lines.
            Assert.True(up(end + "btnTabBeast"));
        }

        [Fact]
        public void WorldWarReplayOfAnotherPlayersBattleNamesTheServersAndTheWinner()
        {
            const string r = "ScrReplayWorldWar/";
            // Removing Win and the one-side names and levels and adding both players, server names
            // and WinnerStt builds a battle the viewer watches from outside.
            JsonObject spectated = oldRow(o =>
            {
                foreach (string c in new[] { "Win", "AtkName", "DefName", "AtkLv", "DefLv" }) o.Remove(c);
                // IsMine here is the JSON true, and the assertions below expect the outside view:
                // server-prefixed names, the winner's name with WIN, and no btnStronger. The
                // number 1 in the second block gives the owner's view instead.
                o["IsMine"] = true; o["Round"] = 3; o["PlayerName1"] = "LeafGenin"; o["PlayerName2"] = "SandRival"; o["PlayerLv1"] = 20;
                o["ServerName1"] = "S1 - Konoha"; o["ServerName2"] = "S2 - Suna"; o["WinnerStt"] = 2; o["Stt1"] = 1;
            });
            using (Run.Procedure("P2BattleWorldWarLog", oneRow(spectated)))
            {
                oldOpen("SceneReplayWorldWar", () => { });
                Assert.Contains(line(r + "panelBattle/viewTop/txtRole", "S2 - Suna - SandRival"), Run.Do("show"));
                oldSkip("SceneReplayWorldWar");
                string screen = Run.Do("show");
                Assert.Contains(line(r + "panelEnd/textWinLose", "SandRival " + Lang.T("WIN")), screen);
                Assert.Contains(line(r + "panelEnd/textIdGame", Lang.T("Round ") + "3 - " + Lang.T("ID: ") + "7101"), screen);
                Assert.Contains(line(r + "panelEnd/txtLvMe", "Lv 20"), screen);
                Assert.False(up(r + "panelEnd/btnStronger"));
            }
            // With IsMine = 1 and WinnerStt equal to Stt1, the same row reads as the viewer's own
            // win with the Enemy label.
            spectated["IsMine"] = 1;
            spectated["WinnerStt"] = 1;
            using (Run.Procedure("P2BattleWorldWarLog", oneRow(spectated)))
            {
                oldOpen("SceneReplayWorldWar");
                Assert.Contains(line(r + "panelBattle/viewTop/txtRole", Lang.T("Enemy") + " - SandRival"), Run.Do("show"));
                oldSkip("SceneReplayWorldWar");
                Assert.True(up(r + "panelEnd/imgBannerWin"));
            }
        }

        [Fact]
        public void ClashAnimatorStepsThroughItsSlashFramesAtEachKnockout()
        {
            using (Run.Procedure("P4BattleLog", oneRow(oldRow())))
            {
                oldOpen("SceneReplay");
                var slash = EngineHost.Find("ScrReplay/panelBattle/clashAnimator/fightImage").GetComponent<Image>();
                var me = (RectTransform)EngineHost.Find("ScrReplay/panelBattle/viewBottom/rect").transform;
                float home = me.anchoredPosition.y, reach = home;
                var seen = new System.Collections.Generic.List<string>();
                var clock = Stopwatch.StartNew();
                // Steps single frames by hand, so that each sprite the slash shows and the
                // fighter's highest point are both seen.
                while (!up("ScrReplay/panelEnd") && clock.Elapsed.TotalSeconds < 30)
                {
                    EngineHost.Frame();
                    reach = Mathf.Max(reach, me.anchoredPosition.y);
                    // Records a sprite only when it differs from the last one recorded, so a frame
                    // held over several engine frames counts once.
                    if (slash.enabled && (seen.Count == 0 || seen[seen.Count - 1] != slash.sprite.name)) seen.Add(slash.sprite.name);
                }
                // Two knockouts, each 6 frames over 0.6 s.
                var frames = Enumerable.Range(0, 6).Select(i => "fightFrames[" + i + "]");
                // The shipped log has two knockouts, and each plays all six slash frames in order.
                Assert.Equal(frames.Concat(frames), seen);
                // My fighter rushed up at the enemy's side and came back.
                Assert.True(reach > home + 200f);
                Assert.Equal(home, me.anchoredPosition.y);
            }
        }

        // ========== demo ==========

        static void toDemo()
        {
            toMainWithoutGuide();
            // The demo is a scene of its own, not an additive one, so it replaces SceneMain.
            Run.Do("call ToScene.LoadScene SceneDemo");
            Assert.Equal("SceneDemo", Run.Scene);
        }

        static void demoSkip()
        {
            Run.Do("click " + Demo + "ButtonBack");
            Run.Do("wait 1");
            // The demo's result panel is EndLayer, not panelEnd.
            Assert.True(up(Demo + "EndLayer"));
        }

        [Fact]
        public void DemoPlaysAServerBattleToItsResult()
        {
            toDemo();
            // The demo asks for its battle with an empty body, with no id.
            Assert.Equal("{}", Run.Body(DemoPath));
            string screen = Run.Do("show");
            Assert.Contains(line(Demo + "PlayerA", Lang.T("Player A") + " " + Lang.T("Lv.") + "60"), screen);
            Assert.Contains(line(Demo + "PlayerB", Lang.T("Player B") + " " + Lang.T("Lv.") + "60"), screen);
            Assert.Contains(line(Demo + "Ninja1_8/Hp", "40000/40000"), screen);
            until(() => up(Demo + "EndLayer"));
            Run.Do("wait 1");
            screen = Run.Do("show");
            Assert.Contains(line(Demo + "EndLayer/Win", Lang.T("Team 2 wins!")), screen);
            Assert.Contains(line(Demo + "Ninja2_2/Hp", "41000/45000"), screen);
            // Knocked-out units vanish from the demo's stage, as in the 9vs9 replay.
            Assert.DoesNotContain(Demo + "Ninja1_8", screen);
            Assert.DoesNotContain(Demo + "Ninja1_5", screen);
            Assert.Contains(line(Demo + "EndLayer/ButtonReplay/Text", Lang.T("Replay")), screen);
            Assert.Contains(line(Demo + "EndLayer/ButtonNext/Text", Lang.T("Watch next")), screen);
            Assert.Contains(line(Demo + "EndLayer/ButtonHome/Text", Lang.T("Back")), screen);
        }

        [Fact]
        public void DemoSkipJumpsToTheResult()
        {
            toDemo();
            demoSkip();
            string screen = Run.Do("show");
            Assert.Contains(line(Demo + "EndLayer/Win", Lang.T("Team 2 wins!")), screen);
            Assert.Contains(line(Demo + "Ninja2_5/Hp", "38000/38000"), screen);
            // The skip removes every unit of team 1 from the stage.
            Assert.DoesNotContain(Demo + "Ninja1_", screen);
            Assert.False(up(Demo + "ButtonBack"));
        }

        [Fact]
        public void DemoSpeedTogglesBetweenX1AndX2()
        {
            toDemo();
            Run.Do("click " + Demo + "ButtonSpeed");
            Assert.Contains(line(Demo + "ButtonSpeed/Text", "x2"), Run.Do("show"));
            Assert.Equal(2f, Time.timeScale);
            Run.Do("click " + Demo + "ButtonSpeed");
            Assert.Contains(line(Demo + "ButtonSpeed/Text", "x1"), Run.Do("show"));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void DemoReplayPlaysTheLastStoredBattleOnlyWhenTheServerHasOne()
        {
            toDemo();
            demoSkip();
            // With Result 0 in the stored-battle answer, Replay does nothing and EndLayer stays
            // up.
            using (answer(LogPath, o => o["Result"] = 0))
            {
                Run.Do("click " + Demo + "EndLayer/ButtonReplay");
                Assert.True(up(Demo + "EndLayer"));
            }
            int demos = asked(DemoPath);
            Run.Do("click " + Demo + "EndLayer/ButtonReplay");
            // Replay asks LogPath with an empty body and makes no new demo request, so it plays a
            // stored battle, the one where team 1 wins.
            Assert.Equal("{}", Run.Body(LogPath));
            Assert.Equal(demos, asked(DemoPath));
            Assert.False(up(Demo + "EndLayer"));
            Assert.Contains(line(Demo + "Ninja1_1/Hp", "50000/50000"), Run.Do("show"));
            demoSkip();
            Assert.Contains(line(Demo + "EndLayer/Win", Lang.T("Team 1 wins!")), Run.Do("show"));
            // A row without Result throws in the replay coroutine.
            using (Run.ServerPath(LogPath, "{\"BattleLog\":\"V9|1\"}"))
            {
                Run.Do("click " + Demo + "EndLayer/ButtonReplay");
                Assert.Contains(EngineHost.Exceptions, e => e is ArgumentException);
            }
        }

        [Fact]
        public void DemoWatchNextFetchesAnotherAndBackGoesHome()
        {
            toDemo();
            demoSkip();
            int demos = asked(DemoPath);
            Run.Do("click " + Demo + "EndLayer/ButtonNext");
            // Watch next makes exactly one new demo request and plays it.
            Assert.Equal(demos + 1, asked(DemoPath));
            Assert.False(up(Demo + "EndLayer"));
            // Sets x2 before going home, so the test can check that Back resets timeScale to 1.
            Run.Do("click " + Demo + "ButtonSpeed");
            demoSkip();
            Run.Do("click " + Demo + "EndLayer/ButtonHome");
            Assert.Equal("SceneMain", Run.Scene);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void DemoStaysEmptyWithoutASessionOrALogItReads()
        {
            Run.Player();
            Run.Do("wait");
            // With no session token the demo sends no request and builds no stage.
            ConnectSv.Session.Token = null;
            SceneManager.LoadScene("SceneDemo");
            Run.Do("wait 1");
            Assert.Equal(0, asked(DemoPath));
            Assert.False(up(Demo + "ButtonBack"));
            // Three answers that must leave the stage empty: an error status, a version line other
            // than V9, and a row without BattleLog.
            foreach (string bad in new[] { "{\"$status\":500}", "{\"BattleLog\":\"V8|1\\nU|11|1|1|0|5|A|B\"}", "{\"Id\":1}" })
                using (Run.ServerPath(DemoPath, bad))
                {
                    toDemo();
                    Assert.False(up(Demo + "ButtonBack"));
                    Assert.DoesNotContain(Demo + "Ninja", Run.Do("show"));
                }
        }

        // ========== animation table and frame animations ==========

        [Fact]
        public void AnimationTableLoadsFromEitherServerAndLooksUpByCode()
        {
            toMainWithoutGuide();
            // The table is fetched at start-up, and Get looks rows up by AniCode.
            Assert.Contains("/api/animation", Run.Paths);
            Assert.Equal("Images/animation/40005_a", AniTable.Get("A4").img1);
            Assert.Equal(6, AniTable.Get("A4").frame2);
            // Old beast codes without a row: the beast's big image.
            Assert.Equal("Images/beast/7_big", AniTable.Get("B7").img1);
            Assert.Equal("Images/beast/10_big", AniTable.Get("BT").img1);
            Assert.Null(AniTable.Get("BX"));
            Assert.Null(AniTable.Get("A9"));
            Assert.Null(AniTable.Get(""));

            // LoadCentral is a coroutine and needs a live MonoBehaviour to run on; ScrMain is
            // found even when inactive.
            MonoBehaviour host = UnityEngine.Object.FindObjectsByType<ScrMain>(FindObjectsInactive.Include)[0];
            // Three rows: the code " A1 " with spaces, a blank code and the code A1 again;
            // AniFrame1 is null in the A1 rows.
            string table = "[{\"AniCode\":\" A1 \",\"AniImg1\":\"first\",\"AniFrame1\":null,\"AniImg2\":null,\"AniFrame2\":2,\"Element\":1},"
                + "{\"AniCode\":\"\",\"AniImg1\":\"blank\",\"AniFrame1\":1,\"AniImg2\":\"b\",\"AniFrame2\":1,\"Element\":1},"
                + "{\"AniCode\":\"A1\",\"AniImg1\":\"later\",\"AniFrame1\":null,\"AniImg2\":null,\"AniFrame2\":3,\"Element\":1}]";
            try
            {
                using (Run.ServerPath("/api/animation", table))
                {
                    host.StartCoroutine(AniTable.LoadCentral(true));
                    Run.Do("wait");
                }
                // Get("A1") returns the later row's image, and a null AniFrame1 reads as 0.
                Assert.Equal("later", AniTable.Get("A1").img1);
                Assert.Equal(0, AniTable.Get("A1").frame1);
                // A4 is gone after the load, so a load replaces the whole table rather than
                // merging into it.
                Assert.Null(AniTable.Get("A4"));
                using (Run.ServerPath("/api/animation", "{\"$status\":500}"))
                {
                    host.StartCoroutine(AniTable.LoadCentral(true));
                    Run.Do("wait");
                }
                // A failed load keeps the table that was there.
                Assert.Equal("later", AniTable.Get("A1").img1);
            }
            finally
            {
                // Reloads the shipped table whatever happened, so later tests find A4 again.
                host.StartCoroutine(AniTable.Load(true));
                Run.Do("wait");
            }
            Assert.NotNull(AniTable.Get("A4"));
        }

        /// <summary>
        /// A named 8x8 sprite with no texture, enough for the animator tests to compare sprite
        /// names.
        /// </summary>
        static Sprite frame(string name) { Sprite s = Sprite.Create(null, new Rect(0, 0, 8, 8), Vector2.zero); s.name = name; return s; }

        [Fact]
        public void SpriteFrameAnimatorStepsThroughItsFramesOverTime()
        {
            Run.Engine();
            Image img = Run.New<Image>("imgAura");
            // The frames are set up while the object is inactive, so activation shows the first
            // frame.
            img.gameObject.SetActive(false);
            var anim = img.gameObject.AddComponent<SpriteFrameAnimator>();
            anim.frames = new[] { frame("aura_0"), frame("aura_1"), frame("aura_2") };
            // 6 fps is 1/6 s per frame. At the 0.2 s per 12 frames noted below, 12 frames pass one
            // frame boundary and 22 frames (about 0.37 s) pass two, reaching aura_2.
            anim.fps = 6f;
            anim.loop = false;
            int peaks = 0;
            anim.OnPeak += () => peaks++;
            img.gameObject.SetActive(true);
            Assert.Equal("aura_0", img.sprite.name);
            Run.Frames(12);   // 0.2 s: one frame on
            Assert.Equal("aura_1", img.sprite.name);
            Run.Frames(10);
            Assert.Equal("aura_2", img.sprite.name);
            // Progress is 1 on the last frame, and OnPeak fires once there.
            Assert.Equal(1f, anim.Progress);
            Run.Frames(60);   // not looping: it stays on the last frame
            Assert.Equal("aura_2", img.sprite.name);
            Assert.Equal(1, peaks);
            // Switching loop on while it sits on the last frame wraps it back to the first within
            // ten frames.
            anim.loop = true;
            Run.Frames(10);
            Assert.Equal("aura_0", img.sprite.name);
            // With a single frame the animator leaves the image as it was, still aura_0.
            anim.frames = new[] { frame("one") };   // fewer than two frames: nothing to step
            Run.Frames(30);
            Assert.Equal("aura_0", img.sprite.name);
        }
    }
}
