/*
 * Drives the ninja training screens (upgrade, ascend, attribute, potential and senjutsu) through
 * the game's text command driver, and checks the results in three places: the lines `show` prints,
 * the SQL statements and server request bodies the screens send, and the PlayerPrefs they write.
 * Each test opens a screen or reaches it through the team screen, picks a ninja with one of the
 * small pick helpers, and then taps buttons and confirm panels. `Run.Procedure` and
 * `Run.ServerPath` swap in a canned procedure result or endpoint reply while their using block is
 * open, so each failure code or edge reply reaches only the clicks inside that block. Game time
 * moves only on `wait`, so notices, reveals and banners are awaited before the next tap. One test
 * restarts the standalone player twice on the same prefs file to show that a setting outlives the
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using UnityEngine;
using Xunit;
using static Game.Tests.NinjaTests;

namespace Game.Tests
{
    /// <summary>The screens that make a ninja stronger: upgrade, ascend, attribute, potential, senjutsu.</summary>
    public class NinjaTrainingTests
    {
        /// <summary>
        /// Builds the line that `show` prints for a text element, for expected text that comes from
        /// a format string: shows("A/b", "Hi") gives text A/b: "Hi" with the quotes.
        /// </summary>
        static string shows(string path, string text) { return "text " + path + ": \"" + text + "\""; }
        // Runs the frames on until the line shows (an animation's end), for at most 5 s of game time.
        static bool shown(string line)
        {
            // Each round checks the screen first and only then advances 0.1 s, so 50 rounds bound
            // the wait at 5 s of game time. The false return lets Assert.True fail instead of
            // looping for ever.
            for (int i = 0; i < 50; i++) { if (Run.Do("show").Contains(line)) return true; Run.Do("wait 0.1"); }
            return false;
        }
        /// <summary>
        /// Counts the recorded server requests whose path matches exactly, whatever their body, so
        /// a test can prove that a screen read an endpoint again.
        /// </summary>
        static int calls(string path) { return Server.Requests.Count(r => r.Path == path); }

        // ========== upgrade ==========

        const string Fuel = "ScrNinjaUpgrade/contentFuel/rootFuelItem(Clone)";

        /// <summary>
        /// Reaches the upgrade screen the way a player does: main bar slot, team portrait, then the
        /// slot action's upgrade button. The bar index picks the ninja: 2 gives Sasuke (id 22) and
        /// 0 gives Naruto, who is already at the level cap. The scene assertion stops a broken
        /// route from showing up later as a wrong-text failure.
        /// </summary>
        static void upgradeFromTeam(int bar)
        {
            Run.ToMain();
            Run.Do("click ScrMain/btnNinjaBar[" + bar + "]");
            // The slot action panel holding btnGotoUpgrade is opened by calling the portrait
            // handler directly.
            Run.Do("call ScrTeam.OnPortraitTap");
            Run.Do("click ScrTeam/panelSlotAction/btnGotoUpgrade");
            Assert.Equal("SceneNinjaUpgrade", Run.Scene);
        }

        [Fact]
        public void UpgradeFeedsHandPickedFuelPageByPage()
        {
            upgradeFromTeam(2);
            string screen = Run.Do("show");
            Assert.Contains("text ScrNinjaUpgrade/txtSelectedName: \"Sasuke\"", screen);
            // An untouched fuel group shows its size as "x3". Once members are picked the badge
            // becomes picked/total, for example "2/3" below.
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"x3\"", screen);
            Assert.Contains("text ScrNinjaUpgrade/txtPage: \"1 / 2\"", screen);
            Assert.Contains("button ScrNinjaUpgrade/btnUpgrade (not interactable)", screen);   // no fuel yet
            // The fuel list excludes the ninja being upgraded (id 22), so a ninja can never feed
            // itself. The list is paged, starting at page 1.
            Assert.Contains("EXECUTE dbo.P3NinjaUpgradeFuel @ExcludeId = 22, @Page = 1", Run.Sql("P3NinjaUpgradeFuel"));

            Run.Do("click " + Fuel);
            Run.Do("click " + Fuel);   // each tap takes one more of the group
            screen = Run.Do("show");
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"2/3\"", screen);
            // The level preview and the bar percentage follow the picks on the client alone. No
            // procedure runs until the upgrade is confirmed.
            Assert.Contains("text ScrNinjaUpgrade/txtSelectedLv: \"Lv.15 -> Lv.17\"", screen);
            Assert.Contains("text ScrNinjaUpgrade/UpgradeBar/TextBar: \"+200%\"", screen);
            Run.Do("click ScrNinjaUpgrade/btnUpgrade");
            Assert.Contains("text ScrNinjaUpgrade/panelUpgradeYesNo/txtUpgradeYesNo: \"" + Lang.T("Upgrade ") + "Sasuke?\"", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/panelUpgradeYesNo/btnUpgradeConfirm");
            // The two picks from the group go to the server as one comma-joined id list, in a
            // single upgrade call.
            Assert.Contains("EXECUTE dbo.P1NinjaUpgrade @Id = 22, @FuelIds = N'101,102'", Run.Sql("P1NinjaUpgrade"));
            // The reveal label reads Lv.19, not the Lv.17 of the preview.
            Assert.Contains("text ScrNinjaUpgrade/panelReveal/txtRevealLabel: \"Lv.19\"", Run.Do("show"));
            // Once the 3 s reveal ends, the screen asks for the fuel list again and the picks are
            // gone, as the next two checks show.
            Run.Do("wait 3");
            Assert.Equal(2, count("P3NinjaUpgradeFuel"));   // the fuel list comes again, nothing picked
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"x3\"", Run.Do("show"));

            // Paging fetches page 2 from the server. On the last page Next is hidden and Previous
            // shows.
            Run.Do("click ScrNinjaUpgrade/btnNext");
            screen = Run.Do("show");
            Assert.Contains("EXECUTE dbo.P3NinjaUpgradeFuel @ExcludeId = 22, @Page = 2", Run.Sql("P3NinjaUpgradeFuel"));
            Assert.Contains("text ScrNinjaUpgrade/txtPage: \"2 / 2\"", screen);
            Assert.Contains("button ScrNinjaUpgrade/btnPrevious", screen);
            Assert.DoesNotContain("button ScrNinjaUpgrade/btnNext", screen);

            Run.Do("click ScrNinjaUpgrade/btnInfo");
            Assert.Contains("text ScrNinjaUpgrade/panelInfo/txtInfo:", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/panelInfo/btnCloseInfo");
            // The screen was entered from the team screen, so Back returns there.
            Run.Do("click ScrNinjaUpgrade/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);
        }

        [Fact]
        public void AutoPickFollowsTheStarTogglesAndClearEmptiesIt()
        {
            upgradeFromTeam(2);
            // Auto pick sends the two star toggles as 1/0 flags. Both are on by default, so the
            // first request carries 1 and 1.
            Run.Do("click ScrNinjaUpgrade/btnAll");
            Assert.Contains("EXECUTE dbo.P3NinjaUpgradeAuto @TargetId = 22, @Include4 = 1, @Include5 = 1", Run.Sql("P3NinjaUpgradeAuto"));
            string screen = Run.Do("show");
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"3/3\"", screen);
            Assert.Contains("text ScrNinjaUpgrade/txtSelectedLv: \"Lv.15 -> Lv.20\"", screen);
            Assert.Contains("button ScrNinjaUpgrade/btnUpgrade", screen);

            Run.Do("click ScrNinjaUpgrade/Toggle4Star");   // while auto is on, a toggle picks again
            Assert.Contains("@Include4 = 0, @Include5 = 1", Run.Sql("P3NinjaUpgradeAuto"));
            // The default of 1 in GetInt means that reading 0 proves the toggle was saved at once.
            Assert.Equal(0, PlayerPrefs.GetInt("NinjaUpgradeAuto4", 1));

            Run.Do("click ScrNinjaUpgrade/btnClear");
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"x3\"", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/Toggle5Star");   // auto is off now
            // Only two auto requests ran: the first auto pick and the one the 4-star toggle made.
            // Once Clear has turned auto off, the 5-star toggle makes no request.
            Assert.Equal(2, count("P3NinjaUpgradeAuto"));
        }

        [Fact]
        public void FuelStopsAtTheCapAndWarnsOfRareOrWastedFuel()
        {
            // Every fuel row is edited to give 12 EXP and be marked rare. The override wraps only
            // the route in, because the fuel list is fetched when the screen opens.
            using (Run.Procedure("P3NinjaUpgradeFuel", f => { foreach (JsonNode r in f[0].AsArray()) { r["FuelExp"] = 12; r["Valuable"] = "1"; } }))
                upgradeFromTeam(2);
            Run.Do("click " + Fuel);
            Run.Do("click " + Fuel);
            Run.Do("click " + Fuel);   // 60 + 24 EXP already passes Lv.20's 80
            string screen = Run.Do("show");
            // The third tap is refused with a notice, since two picks already reach Lv.20. The
            // badge stays at 2/3.
            Assert.Contains(shows("ScrNinjaUpgrade/panelNotice/txtNotice", string.Format(Lang.T("Selected fuel is already enough to reach Lv.{0}!"), 20)), screen);
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"2/3\"", screen);
            Run.Do("click ScrNinjaUpgrade/btnUpgrade");
            // The rare warning and the waste line share one confirm text, split by a newline. The
            // waste is 60 + 24 = 84 EXP against the 80 that Lv.20 needs, so 4 EXP is wasted.
            Assert.Contains("txtUpgradeYesNo: \"" + Lang.T("The selected fuel includes rare ninjas. Upgrade anyway?") + "\n"
                + string.Format(Lang.T("Wasted {0} EXP"), 4) + "\"", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/panelUpgradeYesNo/btnUpgradeReject");
            // Rejecting the confirm sends no upgrade call.
            Assert.Equal(0, count("P1NinjaUpgrade"));

            // Each case pairs an upgrade Result code with the notice it should bring: 0 is a
            // general failure and 2 is the character level cap.
            foreach (var c in new[] { new[] { "0", "Upgrade Failed!" }, new[] { "2", "Ninja level cannot exceed your character level!" } })
            {
                // Two seconds of game time pass before each round's button tap.
                Run.Do("wait 2");
                Run.Do("click ScrNinjaUpgrade/btnUpgrade");
                // The JSON string replaces the whole upgrade result with one row, and only for the
                // confirm click.
                using (Run.Procedure("P1NinjaUpgrade", "[[{\"Result\":" + c[0] + "}]]")) Run.Do("click ScrNinjaUpgrade/panelUpgradeYesNo/btnUpgradeConfirm");
                Assert.Contains(notice("ScrNinjaUpgrade", c[1]), Run.Do("show"));
            }
        }

        [Fact]
        public void ANinjaAtTheCapCantTrainAndAFiveStarSixtyGoesToAscend()
        {
            upgradeFromTeam(0);   // Naruto is Lv.20, the character's level
            string screen = Run.Do("show");
            Assert.Contains(notice("ScrNinjaUpgrade", "Ninja level cannot exceed your character level!"), screen);
            // At the cap neither the upgrade button nor the button to the ascend scene is shown.
            Assert.DoesNotContain("ScrNinjaUpgrade/btnUpgrade", screen);
            Assert.DoesNotContain("ScrNinjaUpgrade/btnToScene", screen);

            // The picker lists the other eligible ninja. Choosing one swaps the selection in
            // place, without leaving the screen.
            Run.Do("click ScrNinjaUpgrade/btnOpenPicker");
            Assert.Contains("text ScrNinjaUpgrade/panelPicker/contentPicker/rootPickerItem(Clone)/TextName: \"Sasuke\"", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/panelPicker/contentPicker/rootPickerItem(Clone)");
            Assert.Contains("text ScrNinjaUpgrade/txtSelectedName: \"Sasuke\"", Run.Do("show"));

            // A picker result holding only a 5-star Lv.60 ninja (id 40) makes the upgrade screen
            // offer the way to ascend instead. The chosen ninja goes with it, as the ascend name
            // check shows.
            using (Run.Procedure("P3NinjaUpgradePicker", "[[{\"Id\":40,\"Img\":\"ninja/40\",\"Name\":\"Minato\",\"Star\":5,\"Lv\":60,\"LvExp\":960}]]"))
                Run.Do("click ScrNinjaUpgrade/btnOpenPicker");
            Run.Do("click ScrNinjaUpgrade/panelPicker/contentPicker/rootPickerItem(Clone)");
            Assert.Contains("button ScrNinjaUpgrade/btnToScene", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/btnToScene");
            Assert.Equal("SceneNinjaAscend", Run.Scene);
            Assert.Contains("text ScrNinjaAscend/StageGroup/txtSelectedName: \"Minato\"", Run.Do("show"));
            Run.Do("click ScrNinjaAscend/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);   // the team's return scene is kept
        }

        // ========== ascend ==========

        static void pickAscend()
        {
            // Opens the ascend scene directly and picks the first picker entry. With default data
            // that is Minato, id 40.
            Run.Open("SceneNinjaAscend");
            Run.Do("click ScrNinjaAscend/btnOpenPicker");
            Run.Do("click ScrNinjaAscend/panelPicker/contentPicker/rootPickerItem(Clone)");
        }

        [Fact]
        public void AscendShowsChanceAndCostAndRisesARank()
        {
            pickAscend();
            string screen = Run.Do("show");
            Assert.Contains("text ScrNinjaAscend/StageGroup/txtSelectedName: \"Minato\"", screen);
            Assert.Contains("text ScrNinjaAscend/StageGroup/TextNext: \"" + string.Format(Lang.T("Next: +{0}"), 1) + "\"", screen);
            Assert.Contains("text ScrNinjaAscend/AscendInfo/txtChance: \"45%\"", screen);
            // Costs read owned / needed. From the reply shape used further down, soul is 12 owned
            // against 8 needed.
            Assert.Contains("text ScrNinjaAscend/AscendInfo/CostSoul/txtSoul: \"12 / 8\"", screen);
            // Gold is shortened with K and one decimal: 125400 owned becomes 125.4K and 50000
            // needed becomes 50K.
            Assert.Contains("text ScrNinjaAscend/AscendInfo/CostGold/txtGold: \"125.4K / 50K\"", screen);
            // With earlier failures the bonus line shows the gathered bonus and the step per
            // failure, here 10% at 5% each.
            Assert.Contains("text ScrNinjaAscend/AscendInfo/TextBonus: \"" + string.Format(Lang.T("+{0}% from failures (+{1}% per fail)"), 10, 5) + "\"", screen);
            Assert.Contains("toggle ScrNinjaAscend/ToggleAuto: off", screen);
            // The info request carries only the selected ninja's id.
            Assert.Equal("{\"id\":40}", Run.Body("/api/ascend/info"));

            Run.Do("click ScrNinjaAscend/btnAscend");
            screen = Run.Do("show");
            Assert.Contains("text ScrNinjaAscend/panelAscendYesNo/AscChance: \"45%\"", screen);
            // With auto off the confirm panel's warning is empty.
            Assert.Contains("text ScrNinjaAscend/panelAscendYesNo/AscWarn: \"\"", screen);
            Run.Do("click ScrNinjaAscend/panelAscendYesNo/btnAscendConfirm");
            Assert.True(shown(Run.Text("ScrNinjaAscend/SuccessBanner/TextSuccess", "Ascend success!")));   // after the charge and the orbit
            // The run request sends the auto flag as 0 or 1 next to the id.
            Assert.Equal("{\"id\":40,\"auto\":0}", Run.Body("/api/ascend/run"));
            Run.Do("wait 1");
            System.Threading.Thread.Sleep(1500);   // once popped in, the banner stays 1.4 s of real time
            Run.Do("wait 0.1");
            // After a success the selection is cleared and the prompt asks for a new ninja.
            Assert.Contains(Run.Text("ScrNinjaAscend/StageGroup/txtSelectedLv", "Choose a 5-Star Lv.60 ninja"), Run.Do("show"));   // pick again

            Run.Do("click ScrNinjaAscend/btnInfo");
            Assert.Contains("text ScrNinjaAscend/panelInfo/txtInfo:", Run.Do("show"));
            Run.Do("click ScrNinjaAscend/btnBack");
            // The scene was opened directly rather than from the team screen, so Back goes to the
            // main scene.
            Assert.Equal("SceneMain", Run.Scene);
        }

        [Fact]
        public void AutoRetryIsRememberedAndFailuresBringBackTheChance()
        {
            pickAscend();
            Run.Do("click ScrNinjaAscend/ToggleAuto");
            // Turning auto on is saved to PlayerPrefs under AscendAuto straight away.
            Assert.Equal(1, PlayerPrefs.GetInt("AscendAuto"));
            Run.Do("click ScrNinjaAscend/btnAscend");
            Assert.Contains(Run.Text("ScrNinjaAscend/panelAscendYesNo/AscWarn", "Auto: retries until success!"), Run.Do("show"));
            // The canned run reply reports failure code "2" after 3 attempts, with a 15% bonus for
            // next time. Both numbers appear in the failure title.
            using (Run.ServerPath("/api/ascend/run", "{\"Result\":\"2\",\"Attempts\":3,\"FailBonus\":15,\"Ascend\":0}"))
            {
                Run.Do("click ScrNinjaAscend/panelAscendYesNo/btnAscendConfirm");
                Run.Do("wait 3");
            }
            Assert.Equal("{\"id\":40,\"auto\":1}", Run.Body("/api/ascend/run"));
            Assert.Contains("text ScrNinjaAscend/AscendFail/Title: \"" + string.Format(Lang.T("Failed {0} times! Next +{1}%"), 3, 15) + "\"", Run.Do("show"));
            Run.Do("wait 4");
            // After the failure panel, the ascend info endpoint is called a second time, after the
            // call made at the pick, so the chance shown includes the new bonus. The selection
            // stays on Minato.
            Assert.Equal(2, calls("/api/ascend/info"));   // the chance is read again
            Assert.Contains("text ScrNinjaAscend/StageGroup/txtSelectedName: \"Minato\"", Run.Do("show"));

            Run.Do("click ScrNinjaAscend/ToggleAuto");
            Assert.Equal(0, PlayerPrefs.GetInt("AscendAuto"));
            Run.Do("click ScrNinjaAscend/btnAscend");
            // Result "0" on a single run becomes the missing materials notice.
            using (Run.ServerPath("/api/ascend/run", "{\"Result\":\"0\"}"))
            {
                Run.Do("click ScrNinjaAscend/panelAscendYesNo/btnAscendConfirm");
                Run.Do("wait 1");
            }
            Assert.Contains(notice("ScrNinjaAscend", "Not enough materials!"), Run.Do("show"));
        }

        [Fact]
        public void AutoRetryIsStillOnAfterQuitAndStartAgain()
        {
            // Starts the server for a real player process, which logs in through the login and
            // server select screens scripted below.
            Run.ServerUp();
            string prefs = Path.GetTempFileName();
            string toAscend = "wait\ntype ScrLogin/panelLogin/ipfUNameL kakashi\ntype ScrLogin/panelLogin/ipfPassL secret\nclick ScrLogin/panelLogin/btnLoginL\n"
                + "click ScrSelectSv/panelSv/StartBeat/btnSelect\ncall ToScene.LoadScene SceneNinjaAscend\nclick ScrNinjaAscend/btnOpenPicker\n"
                + "click ScrNinjaAscend/panelPicker/contentPicker/rootPickerItem(Clone)\n";
            // The first run turns auto on and quits. The second run, with the same prefs file,
            // only prints the screen, so an "on" toggle must come from the saved prefs.
            player(prefs, toAscend + "click ScrNinjaAscend/ToggleAuto\nquit\n");
            Assert.Contains("toggle ScrNinjaAscend/ToggleAuto: on", player(prefs, toAscend + "show\nquit\n"));
        }

        // The player's command line on a prefs file, fed the lines; what it printed.
        static string player(string prefs, string lines)
        {
            // Keeps the real console reader and writer so they can be restored later.
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var printed = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(lines));
                Console.SetOut(printed);
                // Main reads its command lines from the redirected input and prints to the
                // StringWriter. The arguments name the prefs file and set one pref,
                // LocalApi.EditorKey, to 1.
                Player.Program.Main(new[] { "--prefs", prefs, "--pref", LocalApi.EditorKey + "=1" });
            }
            finally { Console.SetIn(input); Console.SetOut(output); }
            // The finally block has already restored the console, even if Main threw, so later
            // tests still write to the real output.
            return printed.ToString();
        }

        [Fact]
        public void AscendNeedsBothCostsStopsAtTheTopAndSkipsTheAskAtFullChance()
        {
            // Soul is short (5 of 8) while gold is enough, and the button is disabled, so both
            // costs must be met. With no failures yet, the bonus line switches to the "each
            // failure adds" form.
            using (Run.ServerPath("/api/ascend/info", "{\"Error\":null,\"Ascend\":0,\"Chance\":45,\"Soul\":8,\"SoulOwned\":5,\"Gold\":50000,\"GoldOwned\":125400}"))
                pickAscend();
            string screen = Run.Do("show");
            Assert.Contains("button ScrNinjaAscend/btnAscend (not interactable)", screen);
            Assert.Contains("text ScrNinjaAscend/AscendInfo/TextBonus: \"" + string.Format(Lang.T("Each failure adds +{0}% next time"), 0) + "\"", screen);

            // Ascend 8 with a null chance makes the screen report the top rank and keep the button
            // disabled.
            using (Run.ServerPath("/api/ascend/info", "{\"Error\":null,\"Ascend\":8,\"Chance\":null,\"Soul\":0,\"SoulOwned\":5,\"Gold\":0,\"GoldOwned\":125400}"))
                pickAscend();
            Assert.Contains(Run.Text("ScrNinjaAscend/TextReason", "Max Ascend reached"), Run.Do("show"));
            Assert.Contains("button ScrNinjaAscend/btnAscend (not interactable)", Run.Do("show"));

            // An Error in the info reply drops the choice and shows the pick prompt again.
            using (Run.ServerPath("/api/ascend/info", "{\"Error\":\"not max level\"}"))
                pickAscend();
            Assert.Contains(Run.Text("ScrNinjaAscend/StageGroup/txtSelectedLv", "Choose a 5-Star Lv.60 ninja"), Run.Do("show"));

            // At a 100% chance with both costs covered, tapping Ascend skips the confirm panel and
            // sends exactly one run request.
            using (Run.ServerPath("/api/ascend/info", "{\"Error\":null,\"Ascend\":0,\"Chance\":100,\"Soul\":8,\"SoulOwned\":12,\"Gold\":50000,\"GoldOwned\":125400}"))
                pickAscend();
            Run.Do("click ScrNinjaAscend/btnAscend");
            Assert.DoesNotContain("object ScrNinjaAscend/panelAscendYesNo", Run.Do("show"));
            Run.Do("wait 2");
            Assert.Equal(1, calls("/api/ascend/run"));
        }

        // ========== attribute ==========

        const string AttrFuel = "ScrNinjaAttribute/scrollFuel/contentFuel/rootFuelItem(Clone)";

        /// <summary>
        /// The default picker choice in this scene is Kakashi, id 31 in the SQL checks below.
        /// </summary>
        static void pickAttribute()
        {
            Run.Do("click ScrNinjaAttribute/btnOpenPicker");
            Run.Do("click ScrNinjaAttribute/panelPicker/contentPicker/rootPickerItem(Clone)");
            Assert.Contains("text ScrNinjaAttribute/txtSelectedName: \"Kakashi\"", Run.Do("show"));
        }

        [Fact]
        public void AttributeModesEvolveWithFuelOrRerollForDiamond()
        {
            Run.Open("SceneNinjaAttribute");
            string screen = Run.Do("show");
            // Super is the starting mode: its highlight shows and its own button is hidden.
            // Pressing another mode brings the Super button back.
            Assert.Contains("object ScrNinjaAttribute/goSuperHighlight", screen);
            Assert.DoesNotContain("ScrNinjaAttribute/btnSuper", screen);
            Run.Do("click ScrNinjaAttribute/btnKage");
            screen = Run.Do("show");
            Assert.Contains("object ScrNinjaAttribute/goKageHighlight", screen);
            Assert.Contains("button ScrNinjaAttribute/btnSuper", screen);

            Run.Do("click ScrNinjaAttribute/btnAttribute");
            // The diamond reroll mode shows no fuel list at all.
            Assert.DoesNotContain("object ScrNinjaAttribute/scrollFuel", Run.Do("show"));
            pickAttribute();
            // The picker call names the mode number, 3 here for the reroll.
            Assert.Contains("EXECUTE dbo.P3NinjaAttributePicker @Mode = 3", Run.Sql("P3NinjaAttributePicker"));
            // Diamond reads owned / cost, 1,350 against 100.
            Assert.Contains("text ScrNinjaAttribute/txtDiamondConver: \"" + Lang.T("Diamond: ") + "1,350 / 100\"", Run.Do("show"));
            Run.Do("click ScrNinjaAttribute/btnConversion");
            Assert.Contains("text ScrNinjaAttribute/panelConversionYesNo/txtConversionYesNo: \"" + Lang.T("Convert ") + "Kakashi?\"", Run.Do("show"));
            Run.Do("click ScrNinjaAttribute/panelConversionYesNo/btnConversionConfirm");
            // A reroll sends an empty fuel list.
            Assert.Contains("EXECUTE dbo.P1NinjaAttribute @Id = 31, @Mode = 3, @FuelIds = N''", Run.Sql("P1NinjaAttribute"));
            Run.Do("wait 3");
            // The main screen's diamond text drops to 1250, that is 1350 less the 100 cost.
            Assert.Equal("1250", ScrMain.strDiamond);

            Run.Do("click ScrNinjaAttribute/btnSuper");
            pickAttribute();
            // Super mode is sent as mode 1, with the fuel list paged and excluding the chosen
            // ninja.
            Assert.Contains("EXECUTE dbo.P3NinjaAttributeFuel @ExcludeId = 31, @Mode = 1, @Page = 1", Run.Sql("P3NinjaAttributeFuel"));
            Assert.Contains("button ScrNinjaAttribute/btnConversion (not interactable)", Run.Do("show"));
            Run.Do("click ScrNinjaAttribute/btnAll");
            // Picking a ninja again drops any fuel picked before, so Convert goes back to
            // disabled.
            pickAttribute();   // a new choice starts without the fuel picked before
            Assert.Contains("button ScrNinjaAttribute/btnConversion (not interactable)", Run.Do("show"));
            Run.Do("click ScrNinjaAttribute/btnAll");
            Run.Do("click ScrNinjaAttribute/btnConversion");
            Run.Do("click ScrNinjaAttribute/panelConversionYesNo/btnConversionConfirm");
            // The second pick-all, made after the re-pick, sends fuel ids 32 and 34.
            Assert.Contains("EXECUTE dbo.P1NinjaAttribute @Id = 31, @Mode = 1, @FuelIds = N'32,34'", Run.Sql("P1NinjaAttribute"));
            Run.Do("wait 6");
            // After a Super conversion the screen clears the choice and prompts for a ninja again.
            Assert.Contains(Run.Text("ScrNinjaAttribute/txtSelectedName", "Tap to choose a ninja"), Run.Do("show"));   // a Super goes no further here
        }

        [Fact]
        public void FuelMustMatchTheModeAndARerollNeedsDiamond()
        {
            Run.Open("SceneNinjaAttribute");
            Run.Do("click ScrNinjaAttribute/btnKage");
            pickAttribute();
            Run.Do("click " + AttrFuel);   // the same attribute as the ninja: refused
            Assert.DoesNotContain("object " + AttrFuel + "/ImageTick", Run.Do("show"));
            Run.Do("click ScrNinjaAttribute/btnAll");   // takes only the two other attributes, four are needed
            Assert.Contains("button ScrNinjaAttribute/btnConversion (not interactable)", Run.Do("show"));
            Run.Do("click ScrNinjaAttribute/btnClear");

            // Result 0 on conversion brings the failure notice. The override spans the mode switch
            // and the pick, but only the confirm uses this procedure.
            using (Run.Procedure("P1NinjaAttribute", "[[{\"Result\":0}]]"))
            {
                Run.Do("click ScrNinjaAttribute/btnSuper");
                pickAttribute();
                Run.Do("click ScrNinjaAttribute/btnAll");
                Run.Do("click ScrNinjaAttribute/btnConversion");
                Run.Do("click ScrNinjaAttribute/panelConversionYesNo/btnConversionConfirm");
            }
            Assert.Contains(notice("ScrNinjaAttribute", "Conversion Failed!"), Run.Do("show"));

            // An empty picker result gives a notice instead of opening an empty picker.
            using (Run.Procedure("P3NinjaAttributePicker", "[[]]"))
            {
                Run.Do("wait 2");
                Run.Do("click ScrNinjaAttribute/btnOpenPicker");
            }
            Assert.Contains(notice("ScrNinjaAttribute", "No eligible ninja."), Run.Do("show"));

            // Reopening the scene with the main data edited to 50 Diamond makes the reroll show a
            // reason and disable Convert, because 100 is needed.
            using (Run.Procedure("P4MainLoad", m => m[0][0]["Diamond"] = 50)) Run.Open("SceneNinjaAttribute");
            Run.Do("click ScrNinjaAttribute/btnAttribute");
            pickAttribute();
            Assert.Contains(Run.Text("ScrNinjaAttribute/TextReason", "Need 100 Diamond"), Run.Do("show"));
            Assert.Contains("button ScrNinjaAttribute/btnConversion (not interactable)", Run.Do("show"));
        }

        // ========== potential ==========

        const string Team = "ScrPotential/contentTeam/rootFuelItem(Clone)";

        [Fact]
        public void PotentialTrainsAtkAndDefByOneTenOrAHundredAndRefunds()
        {
            Run.Open("ScenePotential");
            string screen = Run.Do("show");
            // Chakra pills and gold come from main data when the scene opens, before any ninja is
            // chosen.
            Assert.Contains("text ScrPotential/txtChak: \"30\"", screen);
            Assert.Contains("text ScrPotential/txtGold: \"125.4K\"", screen);
            // Exactly three team entries are listed, counted as whole lines of the printed screen.
            Assert.Equal(3, screen.Split('\n').Count(l => l == "button " + Team));
            Run.Do("click " + Team);
            screen = Run.Do("show");
            // Atk shows the base value, then the trained potential in green markup, here +12.
            Assert.Contains("text ScrPotential/txtAtk: \"1500<color=#7CFC00>+12</color>\"", screen);
            Assert.Contains("text ScrPotential/txtChance: \"" + string.Format(Lang.T("Success rate: {0}%"), 90) + "\"", screen);
            Assert.Contains("EXECUTE dbo.P2PotentialNinja @NinjaId = 21", Run.Sql("P2PotentialNinja"));

            // Stat 1 is Atk and Times follows the multiplier toggle, 1 when neither is on.
            Run.Do("click ScrPotential/imgAtkAdd");
            Assert.Contains("EXECUTE dbo.P1PotentialAdd @NinjaId = 21, @Stat = 1, @Times = 1", Run.Sql("P1PotentialAdd"));
            screen = Run.Do("show");
            Assert.Contains("text ScrPotential/panelNotice/txtNotice: \"Atk +1\"", screen);
            // One successful point moves Atk potential from 12 to 13 and pills from 30 to 29.
            Assert.Contains("text ScrPotential/txtAtk: \"1500<color=#7CFC00>+13</color>\"", screen);
            Assert.Contains("text ScrPotential/txtChak: \"29\"", screen);
            Run.Do("wait 2");
            Run.Do("click ScrPotential/tglX10");
            Run.Do("click ScrPotential/imgDefAdd");
            // Stat 2 is Def, and the x10 toggle sends Times 10.
            Assert.Contains("@Stat = 2, @Times = 10", Run.Sql("P1PotentialAdd"));
            Run.Do("wait 2");
            Run.Do("click ScrPotential/tglX100");
            Assert.Contains("toggle ScrPotential/tglX10: off", Run.Do("show"));   // a radio pair
            Run.Do("click ScrPotential/imgDefAdd");
            Assert.Contains("@Stat = 2, @Times = 100", Run.Sql("P1PotentialAdd"));

            Run.Do("wait 2");
            Run.Do("click ScrPotential/btnRestore");
            // The restore confirm offers 18 points for 1000 Diamond, with the count filled into
            // both places of the format.
            Assert.Contains("text ScrPotential/panelRestoreYesNo/txtRestoreYesNo: \""
                + string.Format(Lang.T("Restore {0} points and get {0} Chakra Pills back for 1000 Diamond?"), 18) + "\"", Run.Do("show"));
            Run.Do("click ScrPotential/panelRestoreYesNo/btnRestoreConfirm");
            Assert.Contains("EXECUTE dbo.P1PotentialRestore @NinjaId = 21", Run.Sql("P1PotentialRestore"));
            screen = Run.Do("show");
            // The notice count comes from the restore reply, 17 here, apart from the 18 offered in
            // the confirm.
            Assert.Contains(shows("ScrPotential/panelNotice/txtNotice", string.Format(Lang.T("Got {0} Chakra Pills back!"), 17)), screen);
            Assert.Contains("text ScrPotential/txtChak: \"47\"", screen);
            // The main screen's diamond text is 350, that is 1,350 less the 1000 restore fee.
            Assert.Equal("350", ScrMain.strDiamond);
            Run.Do("wait 2");
            Run.Do("click ScrPotential/btnRestore");   // every point is back
            Assert.Contains(notice("ScrPotential", "Nothing to restore!"), Run.Do("show"));
        }

        [Fact]
        public void PotentialNeedsANinjaPillsGoldAndDiamond()
        {
            Run.Open("ScenePotential");
            Run.Do("click ScrPotential/imgAtkAdd");
            // Training with no ninja chosen gives a notice and calls no procedure.
            Assert.Contains(notice("ScrPotential", "Select a ninja first!"), Run.Do("show"));
            Assert.Equal(0, count("P1PotentialAdd"));
            Run.Do("wait 2");
            Run.Do("click " + Team);
            // Each case pairs a training Result code with its notice: 2 for pills, 3 for gold and
            // 9 for the general failure.
            foreach (var c in new[] { new[] { "2", "Not enough Chakra Pills!" }, new[] { "3", "Not enough Gold!" }, new[] { "9", "Failed!" } })
            {
                // The reply rows carry Pill 0, which the pill text shows afterwards.
                using (Run.Procedure("P1PotentialAdd", "[[{\"Result\":" + c[0] + ",\"AtkPotential\":12,\"DefPotential\":5,\"Gold\":900,\"Pill\":0,\"Chance\":90}]]"))
                    Run.Do("click ScrPotential/imgAtkAdd");
                Assert.Contains(notice("ScrPotential", c[1]), Run.Do("show"));
                Run.Do("wait 2");
            }
            Assert.Contains("text ScrPotential/txtChak: \"0\"", Run.Do("show"));
            Run.Do("click ScrPotential/btnRestore");
            // Result 3 on restore means too little Diamond.
            using (Run.Procedure("P1PotentialRestore", "[[{\"Result\":3}]]")) Run.Do("click ScrPotential/panelRestoreYesNo/btnRestoreConfirm");
            Assert.Contains(notice("ScrPotential", "Not enough Diamond!"), Run.Do("show"));
        }

        // ========== senjutsu ==========

        static void pickSenjutsu()
        {
            // Picks the first senjutsu picker entry. With default data that is Naruto, id 21.
            Run.Do("click ScrSenjutsu/btnOpenPicker");
            Run.Do("click ScrSenjutsu/panelPicker/contentPicker/rootPickerItem(Clone)");
        }

        [Fact]
        public void SenjutsuShowsTheSageLevelAndItsMaterialsAndUpgrades()
        {
            Run.Open("SceneSenjutsu");
            // Upgrade stays disabled until a ninja is chosen.
            Assert.Contains("button ScrSenjutsu/btnUpgrade (not interactable)", Run.Do("show"));
            Run.Do("click ScrSenjutsu/btnOpenPicker");
            // Picker names show the current sage level in brackets after two spaces.
            Assert.Contains("text ScrSenjutsu/panelPicker/contentPicker/rootPickerItem(Clone)/TextName: \"Naruto  [1]\"", Run.Do("show"));
            Run.Do("click ScrSenjutsu/panelPicker/contentPicker/rootPickerItem(Clone)");
            string screen = Run.Do("show");
            // The level line gives the current and top sage level, then on a second line the self
            // and team HP bonuses.
            Assert.Contains("text ScrSenjutsu/txtSelectedLv: \"" + string.Format(Lang.T("Sage Lv {0}/{1}"), 1, 5) + "\n"
                + string.Format(Lang.T("Self +{0}% HP, team +{1}% HP"), 2, 1) + "\"", screen);
            // Each material row reads owned / needed. The row's name ends in the material's
            // number, 55 or 57.
            Assert.Contains("text ScrSenjutsu/txtQuantity55: \"20 / 10\"", screen);
            Assert.Contains("text ScrSenjutsu/txtQuantity57: \"3 / 2\"", screen);
            Assert.Contains("EXECUTE dbo.P4SenjutsuInfo @NinjaId = 21", Run.Sql("P4SenjutsuInfo"));

            Run.Do("click ScrSenjutsu/btnUpgrade");
            // The confirm names the next sage level, current level plus one.
            Assert.Contains("text ScrSenjutsu/panelUpgradeYesNo/txtUpgradeYesNo: \"" + string.Format(Lang.T("Upgrade {0} to Sage Lv {1}?"), "Naruto", 2) + "\"", Run.Do("show"));
            Run.Do("click ScrSenjutsu/panelUpgradeYesNo/btnUpgradeConfirm");
            Assert.Contains("EXECUTE dbo.P1SenjutsuUpgrade @NinjaId = 21", Run.Sql("P1SenjutsuUpgrade"));
            Assert.Contains("text ScrSenjutsu/panelReveal/txtRevealLabel: \"Naruto +2\"", Run.Do("show"));
            Run.Do("wait 3");
            // After the reveal the sage info is read again, two reads in all.
            Assert.Equal(2, count("P4SenjutsuInfo"));
            Run.Do("click ScrSenjutsu/btnBack");
            Assert.Equal("SceneMain", Run.Scene);
        }

        [Fact]
        public void SenjutsuUpgradeNeedsEveryMaterialAndStopsAtTheTop()
        {
            // Lowering row 2 of the second result set to 1 owned leaves material 57 short (1 of
            // 2), so Upgrade is disabled.
            using (Run.Procedure("P4SenjutsuInfo", d => d[1][2]["Owned"] = 1))
            {
                Run.Open("SceneSenjutsu");
                pickSenjutsu();
            }
            Assert.Contains("text ScrSenjutsu/txtQuantity57: \"1 / 2\"", Run.Do("show"));
            Assert.Contains("button ScrSenjutsu/btnUpgrade (not interactable)", Run.Do("show"));

            // Picking again outside the override brings back the default materials, so the upgrade
            // is allowed once more.
            pickSenjutsu();
            // Each case pairs a senjutsu upgrade Result code with its notice: 3 for materials, 2
            // for the top level and 0 for a general failure.
            foreach (var c in new[] { new[] { "3", "Not enough materials!" }, new[] { "2", "Max level reached!" }, new[] { "0", "Upgrade Failed!" } })
            {
                Run.Do("click ScrSenjutsu/btnUpgrade");
                using (Run.Procedure("P1SenjutsuUpgrade", "[[{\"Result\":" + c[0] + "}]]")) Run.Do("click ScrSenjutsu/panelUpgradeYesNo/btnUpgradeConfirm");
                Assert.Contains(notice("ScrSenjutsu", c[1]), Run.Do("show"));
                Run.Do("wait 2.5");
            }
            // The three reads are the pick inside the override, the pick again, and the one
            // re-read after code 3.
            Assert.Equal(3, count("P4SenjutsuInfo"));   // only a lack of materials reads the needs again

            // Sage level 5 equals the top of 5, so Upgrade is disabled.
            using (Run.Procedure("P4SenjutsuInfo", d => d[0][0]["SenjutsuLv"] = 5)) pickSenjutsu();
            Assert.Contains("button ScrSenjutsu/btnUpgrade (not interactable)", Run.Do("show"));
            // An empty info result leaves the selected name blank.
            using (Run.Procedure("P4SenjutsuInfo", "[[]]")) pickSenjutsu();
            Assert.Contains("text ScrSenjutsu/txtSelectedName: \"\"", Run.Do("show"));
        }
    }
}
