/*
 * Exercises the gear screens end to end through the scripted harness. Each test reaches a scene by
 * clicks or Run.Open, reads the text dump that "show" returns, and checks both the rendered text
 * and the SQL the client sent, which Run.Sql reads back and Server.Requests counts. Run.Procedure
 * replaces a stored procedure's reply inside a using block, either with fixed JSON or by editing
 * the default rows. The tests use this to reach refusal codes and edge states, and rely on the
 * override ending with the block. The navigation helpers and control-path constants are shared
 * across tests, so a renamed scene object is changed in one place.
 */
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Equipment and stones: equip upgrade, recasting, stone inlay, stone fusion, the legendary draw.
    public class EquipTests
    {
        // House 3 on the main screen opens the stone screen with its recast and fusion panels.
        static void toStone()
        {
            Run.ToMain();
            Run.Do("click ScrMain/btnHouse3");
            Run.Do("click ScrMain/btnEnter3");
            // Asserting the scene inside the helper makes a broken route fail here rather than in
            // a later, less clear assertion.
            Assert.Equal("SceneStone", Run.Scene);
        }

        /// <summary>
        /// Opens the upgrade scene directly and takes the first picker card; the SQL checks below
        /// show this card is gear 501, the Kunai at Lv.10.
        /// </summary>
        static void toUpgrade()
        {
            Run.Open("SceneEquipUpgrade");
            Run.Do("click ScrEquipUpgrade/btnOpenPicker");
            Run.Do("click " + Picked);
        }

        const string Picked = "ScrEquipUpgrade/panelPicker/contentPicker/rootPickerItem(Clone)";
        const string Fuel = "ScrEquipUpgrade/contentFuel/rootFuelItem(Clone)";

        /// <summary>
        /// Counts requests whose body contains the text, so a name that prefixes another, such as
        /// P3Stone and P3StoneNinja, matches both. Callers append " @" or a quote to narrow the
        /// match, as the stone tests do.
        /// </summary>
        static int count(string proc) { return Server.Requests.Count(r => r.Body.Contains(proc)); }
        /// <summary>
        /// Expected dump line for the notice panel under a given screen root, built by Run.Text
        /// from the message.
        /// </summary>
        static string notice(string root, string english) { return Run.Text(root + "/panelNotice/txtNotice", english); }

        // ========== equip upgrade ==========

        [Fact]
        public void UpgradeFeedsHandPickedFuelToTheChosenGear()
        {
            toUpgrade();
            string screen = Run.Do("show");
            Assert.Contains("text ScrEquipUpgrade/txtSelectedName: \"" + ScrCommon.DbName("Kunai", "Phi tiêu") + "\"", screen);
            Assert.Contains("text ScrEquipUpgrade/txtPage: \"1 / 2\"", screen);
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"x3\"", screen);
            // With no fuel chosen the button refuses the click, and the harness returns that
            // refusal as text instead of acting.
            Assert.Equal("ScrEquipUpgrade/btnUpgrade is not interactable", Run.Do("click ScrEquipUpgrade/btnUpgrade"));

            // Each tap takes one more of the group; a tap on the full group puts it all back.
            for (int i = 0; i < 4; i++) Run.Do("click " + Fuel);
            // Three taps filled the group of three and the fourth emptied it again, so the badge
            // is back at the full x3 with nothing taken.
            Assert.Contains("text " + Fuel + "/CountBadge/Text: \"x3\"", Run.Do("show"));
            // This fifth tap takes a single piece; only fuel 701 is sent below, so one piece is
            // what lifts the preview from Lv.10 to Lv.12.
            Run.Do("click " + Fuel);
            screen = Run.Do("show");
            Assert.Contains("text ScrEquipUpgrade/txtSelectedLv: \"Lv.10 -> Lv.12\"", screen);
            Assert.Contains("text ScrEquipUpgrade/UpgradeBar/TextBar: \"+200%\"", screen);

            Run.Do("click ScrEquipUpgrade/btnUpgrade");
            Assert.Contains("text ScrEquipUpgrade/panelUpgradeYesNo/txtUpgradeYesNo: \"" + Lang.T("Upgrade ") + ScrCommon.DbName("Kunai", "Phi tiêu") + "?\"", Run.Do("show"));
            Run.Do("click ScrEquipUpgrade/panelUpgradeYesNo/btnUpgradeConfirm");
            // The reveal panel carries the new level first; the header is checked only after the
            // wait lets the reveal run its course.
            Assert.Contains("text ScrEquipUpgrade/panelReveal/txtRevealLabel: \"Lv.12\"", Run.Do("show"));
            Run.Do("wait 2");
            Assert.Contains("text ScrEquipUpgrade/txtSelectedLv: \"Lv.12\"", Run.Do("show"));
            Assert.Equal("EXECUTE dbo.P1EquipUpgrade @Id = 501, @FuelIds = N'701'", Run.Sql("P1EquipUpgrade"));
            // After a successful upgrade the fuel list is fetched again from page 1, still
            // excluding gear 501 itself.
            Assert.Equal("EXECUTE dbo.P3EquipUpgradeFuel @ExcludeId = 501, @Page = 1", Run.Sql("P3EquipUpgradeFuel"));
        }

        [Fact]
        public void AutoFillFollowsTheStarFilterAndWarnsOfRareFuelAndWaste()
        {
            toUpgrade();
            Run.Do("click ScrEquipUpgrade/btnAll");
            // Auto-fill sends the star filter as two include flags, both on in the default state.
            Assert.Contains("@TargetId = 501, @Include4 = 1, @Include5 = 1", Run.Sql("P3EquipUpgradeAuto"));
            // 42 exp + 8 + 40 passes the 80 of Lv.20, the character's level.
            Run.Do("click " + Fuel);
            Assert.Contains(notice("ScrEquipUpgrade", string.Format(Lang.T("Selected fuel is already enough to reach Lv.{0}!"), 20)), Run.Do("show"));
            // The confirm text joins the rare-gear warning and the wasted EXP on one line: 42 + 8
            // + 40 = 90 against the 80 needed leaves 10 wasted.
            Run.Do("click ScrEquipUpgrade/btnUpgrade");
            Assert.Contains("text ScrEquipUpgrade/panelUpgradeYesNo/txtUpgradeYesNo: \"" + Lang.T("The selected fuel includes rare gear. Upgrade anyway?")
                + "\n" + string.Format(Lang.T("Wasted {0} EXP"), 10) + "\"", Run.Do("show"));
            // Rejecting the confirm keeps the accepted auto-fill, which the chip change below
            // proves by running it again.
            Run.Do("click ScrEquipUpgrade/panelUpgradeYesNo/btnUpgradeReject");

            // A chip change re-runs an accepted auto-fill and is remembered.
            Run.Do("click ScrEquipUpgrade/Toggle4Star");
            Assert.Contains("@Include4 = 0, @Include5 = 1", Run.Sql("P3EquipUpgradeAuto"));
            // The 4-star chip state is kept in PlayerPrefs under EquipUpgradeAuto4, with 0 meaning
            // off.
            Assert.Equal(0, PlayerPrefs.GetInt("EquipUpgradeAuto4"));
            Run.Do("click ScrEquipUpgrade/btnClear");
            Run.Do("click ScrEquipUpgrade/Toggle5Star");
            // After Clear the auto-fill is no longer accepted, so the 5-star chip sends nothing.
            // The count stays at two: one from btnAll and one from the 4-star chip.
            Assert.Equal(2, count("P3EquipUpgradeAuto"));
        }

        [Fact]
        public void UpgradeRefusalsPagesAndTheLevelCap()
        {
            toUpgrade();
            Run.Do("click ScrEquipUpgrade/btnNext");
            // Paging asks the server for page 2, and the label shows it is the last of two.
            Assert.Contains("@Page = 2", Run.Sql("P3EquipUpgradeFuel"));
            Assert.Contains("text ScrEquipUpgrade/txtPage: \"2 / 2\"", Run.Do("show"));
            Run.Do("click " + Fuel);
            // Result codes 0 and 2 each show their notice and keep the Lv.10 -> Lv.12 preview, so
            // a refused upgrade changes nothing on screen but the message.
            foreach (var c in new[] { new { result = "0", msg = "Upgrade Failed!" },
                                      new { result = "2", msg = "Equipment level cannot exceed your character level!" } })
                using (Run.Procedure("P1EquipUpgrade", "[[{\"Result\": " + c.result + "}]]"))
                {
                    Run.Do("click ScrEquipUpgrade/btnUpgrade");
                    Run.Do("click ScrEquipUpgrade/panelUpgradeYesNo/btnUpgradeConfirm");
                    Assert.Contains(notice("ScrEquipUpgrade", c.msg), Run.Do("show"));
                    Assert.Contains("text ScrEquipUpgrade/txtSelectedLv: \"Lv.10 -> Lv.12\"", Run.Do("show"));
                }

            // Gear already at the character's level: the notice on every fuel page and no upgrade.
            using (Run.Procedure("P3EquipUpgradePicker", n => { n[0][0]["Lv"] = 20; n[0][0]["LvExp"] = 80; }))
            {
                // Reopening the picker under the override loads gear at Lv.20 with 80 exp, which
                // is both the character's level and the cap seen in the auto-fill test.
                Run.Do("click ScrEquipUpgrade/btnOpenPicker");
                Run.Do("click " + Picked);
            }
            string screen = Run.Do("show");
            Assert.Contains(notice("ScrEquipUpgrade", "Equipment level cannot exceed your character level!"), screen);
            Assert.Contains("text ScrEquipUpgrade/txtSelectedLv: \"Lv.20 " + Lang.T("MAX") + "\"", screen);
            // At the cap the header shows MAX in place of a target level, and the button stays
            // disabled whatever fuel is chosen.
            Assert.Contains("button ScrEquipUpgrade/btnUpgrade (not interactable)", screen);
        }

        [Fact]
        public void UpgradeArrivesFromTheTeamWithTheGearPicked()
        {
            Run.ToMain();
            // The second ninja bar entry; its armor slot holds gear 601, the Iron armor at Lv.5.
            Run.Do("click ScrMain/btnNinjaBar[1]");
            Run.Do("click ScrTeam/btnEquipDef");
            // Going to upgrade from the slot's action menu carries the gear id over, so the picker
            // step is skipped and gear 601 is selected on arrival.
            Run.Do("click ScrTeam/panelSlotAction/btnGotoUpgrade");
            Assert.Equal("SceneEquipUpgrade", Run.Scene);
            string screen = Run.Do("show");
            Assert.Contains("text ScrEquipUpgrade/txtSelectedName: \"" + ScrCommon.DbName("Iron armor", "Giáp sắt") + "\"", screen);
            Assert.Contains("text ScrEquipUpgrade/txtSelectedLv: \"Lv.5\"", screen);
            Assert.Contains("@ExcludeId = 601, @Page = 1", Run.Sql("P3EquipUpgradeFuel"));
            // The handed-over id is back at 0 after the upgrade scene has used it.
            Assert.Equal(0, ScrCommon.pendingSelectId);
        }

        [Fact]
        public void UpgradeHelpAndBackToWhereItCameFrom()
        {
            Run.Open("SceneEquipUpgrade");
            Run.Do("click ScrEquipUpgrade/btnInfo");
            Assert.Contains("text ScrEquipUpgrade/panelInfo/txtInfo", Run.Do("show"));
            Run.Do("click ScrEquipUpgrade/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("ScrEquipUpgrade/panelInfo", Run.Do("show"));
            // Opened directly rather than from the team, this screen's Back lands on SceneMain.
            Run.Do("click ScrEquipUpgrade/btnBack");
            Assert.Equal("SceneMain", Run.Scene);
        }

        // ========== recasting ==========

        const string Recast = "ScrEquipRecasting";

        [Fact]
        public void RecastingRerollsTheSocketsForDiamond()
        {
            toStone();
            // The recast button stays disabled until a gear is picked.
            Assert.Contains("button " + Recast + "/btnRecasting (not interactable)", Run.Do("show"));
            Run.Do("click " + Recast + "/btnOpenPicker");
            Run.Do("click " + Recast + "/panelPicker/contentPicker/rootPickerItem(Clone)");
            // Socket frames are read from the component's imgGemBoder images by sprite name; a
            // null entry is an image with no sprite.
            var recast = EngineHost.Find(Recast).GetComponent<ScrEquipRecasting>();
            Assert.Equal(new[] { "GemColor1", "GemColor2", null, null }, recast.imgGemBoder.Select(i => i.sprite?.name));
            Run.Do("click " + Recast + "/btnRecasting");
            Assert.Contains("text " + Recast + "/panelUpgradeYesNo/txtUpgradeYesNo: \"" + Lang.T("Recasting ") + ScrCommon.DbName("Kunai", "Phi tiêu") + "?\"", Run.Do("show"));
            Run.Do("click " + Recast + "/panelUpgradeYesNo/btnUpgradeConfirm");
            string screen = Run.Do("show");
            Assert.Contains(notice(Recast, "Recasting Success!"), screen);
            // The Diamond line reads owned / cost, as the 60 / 100 with 60 owned in the next test
            // confirms.
            Assert.Contains("text " + Recast + "/txtDiamond: \"1,250 / 100\"", screen);
            // The reroll turned two sockets into three and changed their color order.
            Assert.Equal(new[] { "GemColor3", "GemColor1", "GemColor2", null }, recast.imgGemBoder.Select(i => i.sprite?.name));
            Assert.Equal("EXECUTE dbo.P1EquipRecasting @Id = 501", Run.Sql("P1EquipRecasting"));

            // Any refusal reads as short of Diamond.
            using (Run.Procedure("P1EquipRecasting", "[[{\"Result\": 0}]]"))
            {
                Run.Do("click " + Recast + "/btnRecasting");
                Run.Do("click " + Recast + "/panelUpgradeYesNo/btnUpgradeConfirm");
                Assert.Contains(notice(Recast, "Not enough Diamond!"), Run.Do("show"));
            }
            // The info panel opens from the recast screen just as on the other screens.
            Run.Do("click " + Recast + "/btnInfo");
            Assert.Contains("text " + Recast + "/panelInfo/txtInfo", Run.Do("show"));
        }

        [Fact]
        public void RecastingWithoutDiamondIsTurnedAway()
        {
            // Only the stone screen's entry load uses the overridden reply, so the screen starts
            // with 60 Diamond, below the cost of 100.
            using (Run.Procedure("P4MainLoad", n => n[0][0]["Diamond"] = 60))
                toStone();
            Run.Do("click " + Recast + "/btnOpenPicker");
            Run.Do("click " + Recast + "/panelPicker/contentPicker/rootPickerItem(Clone)");
            string screen = Run.Do("show");
            Assert.Contains("text " + Recast + "/txtDiamond: \"60 / 100\"", screen);
            Assert.Contains(Run.Text(Recast + "/txtReason", "Not enough Diamond!"), screen);
            Assert.Equal(Recast + "/btnRecasting is not interactable", Run.Do("click " + Recast + "/btnRecasting"));
            // The disabled button is refused by the harness, and no recast request ever reaches
            // the server.
            Assert.DoesNotContain(Server.Requests, r => r.Body.Contains("P1EquipRecasting"));
        }

        // ========== stone ==========

        static string slot(int n) { return "text ScrStone/txtSlot: \"" + Lang.T("Slot ") + n + "/10\""; }
        /// <summary>
        /// Expected dump line for a stat text: the translated label immediately followed by the
        /// formatted value.
        /// </summary>
        static string stat(string field, string english, string value) { return "text ScrStone/" + field + ": \"" + Lang.T(english) + value + "\""; }
        /// <summary>
        /// Looks the component up on every access, so it always reads the screen that is currently
        /// live.
        /// </summary>
        static ScrStone stone { get { return EngineHost.Find("ScrStone").GetComponent<ScrStone>(); } }

        [Fact]
        public void StoneOpensOnTheCurrentTeamWithEachEquipmentsStatsAndGems()
        {
            using (Run.Procedure("P1GetTeam", "[[{\"Team\": \"B\"}]]"))
                toStone();
            // The team saved as current, B, is read on entry, and both stone queries are sent for
            // it.
            Assert.Contains("@Team = 'B'", Run.Sql("P3Stone"));
            Assert.Contains("@Team = 'B'", Run.Sql("P3StoneNinja"));
            string screen = Run.Do("show");
            Assert.Contains(slot(1), screen);
            Assert.Contains(stat("txtEquipAtkAtk", "Atk ", "1,200"), screen);
            Assert.Contains(stat("txtEquipAtkDef", "Def ", "150"), screen);
            Assert.Contains(stat("txtEquipDefAtk", "Atk ", "80"), screen);
            Assert.Contains(stat("txtEquipDefDef", "Def ", "900"), screen);
            // Weapon: a red gem in socket 1, sockets 2 and 3 open (hinted), no socket 4; armor: one gem.
            Assert.Equal(new[] { "11", null, null, null }, stone.imgEquipAtkGem.Select(i => i.enabled ? i.sprite.name : null));
            Assert.Equal(new[] { "GemColor1", "GemColor2", "GemColor3", null }, stone.imgEquipAtkGemBoder.Select(i => i.enabled ? i.sprite.name : null));
            Assert.Equal(new[] { false, true, true, false }, stone.imgEquipAtkGemHint.Select(h => h.activeSelf));
            Assert.Equal(new[] { "21", null, null, null }, stone.imgEquipDefGem.Select(i => i.enabled ? i.sprite.name : null));
            // Neither empty placeholder is active, because slot 1 has both a weapon and an armor
            // equipped.
            Assert.Equal(new[] { false, false }, stone.objAtkEmpty.Select(o => o.activeSelf));

            Run.Do("click ScrStone/btnTeam[0]");
            Assert.Contains("@Team = 'A'", Run.Sql("P3Stone"));
            Run.Do("click ScrStone/btnTeam[0]");
            // Tapping team A loads A; tapping A a second time sends no new P3Stone. That leaves
            // two in all, B then A, and the " @" keeps P3StoneNinja and P3StoneGemList out of the
            // count.
            Assert.Equal(2, count("P3Stone @"));
        }

        [Fact]
        public void StoneOverTheTeamOpensOnItsSlotAndHandsBackOnClose()
        {
            Run.ToMain();
            Run.Do("click ScrMain/btnNinjaBar[1]");
            // Stone opens as an overlay on the team screen, so the scene stays SceneTeam and the
            // slot follows ninja bar index 1, shown as Slot 2.
            Run.Do("click ScrTeam/btnStone");
            Assert.Equal("SceneTeam", Run.Scene);
            Assert.Contains(slot(2), Run.Do("show"));
            // The trailing quote makes the match stop at the end of the procedure name, so longer
            // names that begin with P3Team are not counted.
            int teams = count("P3Team\"");
            Run.Do("click UiStoneNav/btnBack");
            Assert.DoesNotContain("ScrStone/", Run.Do("show"));
            Assert.Equal(teams + 1, count("P3Team\""));
            // Closing removes the stone screen, reloads the team once, and leaves InitialSlot at
            // 1, the same index as the ninja bar entry it opened from.
            Assert.Equal(1, ScrStone.InitialSlot);
            // A second round trip reloads the team once more, not twice.
            Run.Do("click ScrTeam/btnStone");
            Run.Do("click UiStoneNav/btnBack");
            // The count rises by one per close, two in total, so the reload does not pile up over
            // repeated visits.
            Assert.Equal(teams + 2, count("P3Team\""));
        }

        [Fact]
        public void StoneFromTheHouseGoesBackToMain()
        {
            toStone();
            // Entered from a house rather than from the team, Back changes scene instead of
            // closing an overlay.
            Run.Do("click UiStoneNav/btnBack");
            Assert.Equal("SceneMain", Run.Scene);
        }

        [Fact]
        public void StoneBrowsesSlotsBySwipeAndCard()
        {
            // With UnlockedSlots at 0, opening slot 1 from its card at the end of the test raises
            // the locked notice.
            using (Run.Procedure("P4MainLoad", n => n[0][0]["UnlockedSlots"] = 0))
                toStone();
            // A drag of -300 moves forward one slot; the wait lets the slide settle before the
            // dump is read.
            Run.Do("drag ScrStone/panelDetail -300 0");
            Run.Do("wait 1");
            string screen = Run.Do("show");
            Assert.Contains(slot(2), screen);
            Assert.Contains(stat("txtEquipAtkAtk", "Atk ", "640"), screen);
            // Slot 2 has a weapon but no armor, so only the armor placeholder shows, and tapping
            // an armor socket gives the no-armor notice.
            Assert.Contains(Run.Text("ScrStone/objAtkEmpty[1]", "Equip an armor in Team first"), screen);
            Assert.Equal(new[] { false, true }, stone.objAtkEmpty.Select(o => o.activeSelf));
            Run.Do("click ScrStone/btnEquipDefGem[0]");
            Assert.Contains(notice("ScrStone", "This ninja has no Armor equipped!"), Run.Do("show"));

            // A short drag snaps back; a drag right goes back one, and wraps from 1 to 10.
            Run.Do("drag ScrStone/panelDetail 50 0");
            Run.Do("wait 1");
            Assert.Contains(slot(2), Run.Do("show"));
            Run.Do("drag ScrStone/panelDetail 300 0");
            Run.Do("wait 1");
            // Two right drags go from 2 to 1, then wrap from 1 to 10.
            Run.Do("drag ScrStone/panelDetail 300 0");
            Run.Do("wait 1");
            screen = Run.Do("show");
            Assert.Contains(slot(10), screen);
            // Slot 10 holds no ninja, so the weapon placeholder shows and a socket tap reports the
            // empty slot.
            Assert.Contains(Run.Text("ScrStone/objAtkEmpty[0]", "Equip a weapon in Team first"), screen);
            Run.Do("click ScrStone/btnEquipAtkGem[0]");
            Assert.Contains(notice("ScrStone", "No ninja in this slot!"), Run.Do("show"));

            // A locked slot's card says so and still opens it.
            Run.Do("click ScrStone/content/rootAvatar(Clone)");
            screen = Run.Do("show");
            Assert.Contains(slot(1), screen);
            Assert.Contains(notice("ScrStone", "Slot locked!"), screen);
        }

        [Fact]
        public void StoneInlaysAGemIntoAnOpenSocket()
        {
            toStone();
            // Index 1 is the weapon's second socket, open with frame GemColor2, so the gem list is
            // requested for color 2.
            Run.Do("click ScrStone/btnEquipAtkGem[1]");
            Assert.Equal("EXECUTE dbo.P3StoneGemList @GemColor = 2", Run.Sql("P3StoneGemList"));
            Assert.Contains("text ScrStone/panelGemPicker/contentGem/rootGemItem(Clone)/TextQuantity: \"x3\"", Run.Do("show"));
            Run.Do("click ScrStone/panelGemPicker/contentGem/rootGemItem(Clone)");
            // The socket is sent one-based, so index 1 becomes GemSlot 2. A successful pick closes
            // the picker and reloads the ninja's gear, the second P3StoneNinja.
            Assert.Equal("EXECUTE dbo.P1StoneSetGem @EquipId = 501, @GemSlot = 2, @GemTypeId = 11", Run.Sql("P1StoneSetGem"));
            Assert.False(stone.panelGemPicker.activeSelf);
            Assert.Equal(2, count("P3StoneNinja"));

            // Index 3 is a fourth socket this weapon does not have, so the notice points to
            // recasting instead of opening the picker.
            Run.Do("click ScrStone/btnEquipAtkGem[3]");
            Assert.Contains(notice("ScrStone", "This gear has no gem socket here - Recast to roll new sockets!"), Run.Do("show"));
            // With an empty gem list the picker never opens, and a notice explains why.
            using (Run.Procedure("P3StoneGemList", "[[]]"))
            {
                Run.Do("click ScrStone/btnEquipAtkGem[2]");
                Assert.Contains(notice("ScrStone", "You have no gem of this color!"), Run.Do("show"));
                Assert.False(stone.panelGemPicker.activeSelf);
            }
            // Each refusal code shows its own message and leaves the picker open; the close button
            // shuts it so the next case starts clean.
            foreach (var c in new[] { new { result = "4", msg = "Wrong gem color!" }, new { result = "5", msg = "Not enough gem!" }, new { result = "0", msg = "Failed!" } })
                using (Run.Procedure("P1StoneSetGem", "[[{\"Result\": " + c.result + "}]]"))
                {
                    Run.Do("click ScrStone/btnEquipAtkGem[2]");
                    Run.Do("click ScrStone/panelGemPicker/contentGem/rootGemItem(Clone)");
                    Assert.Contains(notice("ScrStone", c.msg), Run.Do("show"));
                    Assert.True(stone.panelGemPicker.activeSelf);
                    Run.Do("click ScrStone/panelGemPicker/btnCloseGemPicker");
                }
        }

        [Fact]
        public void StoneChangesOrRemovesAFilledSocketsGem()
        {
            toStone();
            // A filled socket opens an action menu instead of the picker, and tapping the catcher
            // behind the menu dismisses it.
            Run.Do("click ScrStone/btnEquipDefGem[0]");
            Assert.Contains("button ScrStone/panelGemAction/btnGemRemove", Run.Do("show"));
            Run.Do("click ScrStone/panelGemActionCatcher");
            Assert.DoesNotContain("ScrStone/panelGemAction/", Run.Do("show"));

            Run.Do("click ScrStone/btnEquipDefGem[0]");
            Run.Do("click ScrStone/panelGemAction/btnGemRemove");
            // Remove is sent as gem type 0 for the first socket of armor 601.
            Assert.Equal("EXECUTE dbo.P1StoneSetGem @EquipId = 601, @GemSlot = 1, @GemTypeId = 0", Run.Sql("P1StoneSetGem"));
            Run.Do("click ScrStone/btnEquipAtkGem[0]");
            Run.Do("click ScrStone/panelGemAction/btnGemChange");
            // Change lists gems of the socket's own color, 1 for the red gem in the weapon's first
            // socket, and the pick overwrites that socket on gear 501.
            Assert.Contains("@GemColor = 1", Run.Sql("P3StoneGemList"));
            Run.Do("click ScrStone/panelGemPicker/contentGem/rootGemItem(Clone)");
            Assert.Contains("@EquipId = 501, @GemSlot = 1, @GemTypeId = 11", Run.Sql("P1StoneSetGem"));
            Run.Do("click ScrStone/btnInfo");
            Assert.Contains("text ScrStone/panelInfo/txtInfo", Run.Do("show"));
        }

        // ========== stone fusion ==========

        const string Fuse = "ScrStoneUpgrade";
        const string Gem = Fuse + "/panelPicker/contentPicker/rootPickerItem(Clone)";

        /// <summary>
        /// Opens the fusion picker and takes its first gem; tests wrap this call in procedure
        /// overrides to vary what the pick loads.
        /// </summary>
        static void pickGem()
        {
            Run.Do("click " + Fuse + "/btnOpenPicker");
            Run.Do("click " + Gem);
        }

        [Fact]
        public void FusionShowsChanceAndCostThenFusesTwoGems()
        {
            toStone();
            pickGem();
            string screen = Run.Do("show");
            Assert.Contains("text " + Fuse + "/txtSelectedName: \"" + ScrCommon.ItemName("Ruby") + "\"", screen);
            Assert.Contains("text " + Fuse + "/txtChance: \"75%\"", screen);
            // Gold reads owned / cost: 125,400 held against 10,000 needed, so the fusion is
            // allowed.
            Assert.Contains("text " + Fuse + "/txtGold: \"125,400 / 10,000\"", screen);
            // Picking the gem asks the server for the chance and cost of fusing type 11.
            Assert.Equal("EXECUTE dbo.P2StoneUpgradeInfo @Gem = 11", Run.Sql("P2StoneUpgradeInfo"));
            Run.Do("click " + Fuse + "/btnUpgrade");
            Assert.Contains("text " + Fuse + "/panelUpgradeYesNo/txtUpgradeYesNo: \"" + Lang.T("Upgrade ") + ScrCommon.ItemName("Ruby") + "?\"", Run.Do("show"));
            Run.Do("click " + Fuse + "/panelUpgradeYesNo/btnUpgradeConfirm");
            Assert.Contains("text " + Fuse + "/panelReveal/txtRevealLabel: \"" + ScrCommon.ItemName("Ruby") + "\"", Run.Do("show"));
            Assert.Equal("EXECUTE dbo.P1StoneUpgrade @Gem = 11", Run.Sql("P1StoneUpgrade"));
            Run.Do("wait 2");
            // The reveal names the result, and after the wait the info is fetched again, making
            // two P2StoneUpgradeInfo calls in all.
            Assert.Equal(2, count("P2StoneUpgradeInfo"));
            Run.Do("click " + Fuse + "/btnInfo");
            Assert.Contains("text " + Fuse + "/panelInfo/txtInfo", Run.Do("show"));
        }

        [Fact]
        public void FusionWithoutWhatItNeedsIsTurnedAway()
        {
            toStone();
            // 5000 Gold owned against a 10000 cost gives the Gold reason and a disabled button.
            using (Run.Procedure("P2StoneUpgradeInfo", "[[{\"Chance\": 35, \"Gold\": 10000, \"GoldOwned\": 5000}]]"))
                pickGem();
            string screen = Run.Do("show");
            Assert.Contains(Run.Text(Fuse + "/txtReason", "Not enough Gold"), screen);
            Assert.Contains("button " + Fuse + "/btnUpgrade (not interactable)", screen);

            // A Lv.3 gem makes Lv.4, over the cap of a Lv.20 character.
            using (Run.Procedure("P3StoneUpgradePicker", n => n[0][0]["Lv"] = 3))
                pickGem();
            // By this message a Lv.4 result needs character Lv.30, above the Lv.20 character, so
            // both the reason line and a notice show it.
            string cap = string.Format(Lang.T("Need character Lv.{0} to fuse Lv.{1} gems!"), 30, 4);
            screen = Run.Do("show");
            Assert.Contains("text " + Fuse + "/txtReason: \"" + cap + "\"", screen);
            Assert.Contains("text " + Fuse + "/panelNotice/txtNotice: \"" + cap + "\"", screen);
            Assert.Contains("button " + Fuse + "/btnUpgrade (not interactable)", screen);

            // Picked again with default data, the gem can be fused, so the server's own refusal
            // codes become reachable.
            pickGem();
            using (Run.Procedure("P1StoneUpgrade", "[[{\"Result\": 2}]]"))
            {
                Run.Do("click " + Fuse + "/btnUpgrade");
                Run.Do("click " + Fuse + "/panelUpgradeYesNo/btnUpgradeConfirm");
            }
            // Result 2 is reported in the closable panel rather than the plain notice, and its
            // close button hides that panel.
            Assert.Contains(Run.Text(Fuse + "/panelNoticeClose/txtNoticeClose", "Upgrade failed!"), Run.Do("show"));
            Run.Do("click " + Fuse + "/panelNoticeClose/btnNoticeClose");
            Assert.DoesNotContain(Fuse + "/panelNoticeClose/", Run.Do("show"));
            // Result 0 reports missing materials. Result 3 shows the server-side level cap for the
            // default gem: Lv.2 gems need character Lv.10.
            foreach (var c in new[] { new { result = "0", msg = Lang.T("Not enough materials!") }, new { result = "3", msg = string.Format(Lang.T("Need character Lv.{0} to fuse Lv.{1} gems!"), 10, 2) } })
                using (Run.Procedure("P1StoneUpgrade", "[[{\"Result\": " + c.result + "}]]"))
                {
                    Run.Do("click " + Fuse + "/btnUpgrade");
                    Run.Do("click " + Fuse + "/panelUpgradeYesNo/btnUpgradeConfirm");
                    Assert.Contains("text " + Fuse + "/panelNotice/txtNotice: \"" + c.msg + "\"", Run.Do("show"));
                }
            // An info reply that carries an Error field drops the selection back to the "Tap to
            // select a gem" prompt.
            using (Run.Procedure("P2StoneUpgradeInfo", "[[{\"Error\": \"no gem\"}]]"))
                pickGem();
            Assert.Contains(Run.Text(Fuse + "/txtSelectedName", "Tap to select a gem"), Run.Do("show"));
        }

        // ========== legendary ==========

        const string Leg = "ScrLegendary";

        static void toLegendary()
        {
            Run.ToMain();
            Run.Do("click ScrMain/btnLegendary");
            Assert.Equal("SceneLegendary", Run.Scene);
        }

        [Fact]
        public void LegendaryShowsTheEventAndTheRanking()
        {
            toLegendary();
            string screen = Run.Do("show");
            Assert.Contains(Run.Text(Leg + "/Period/State/Text", "Ongoing"), screen);
            Assert.Contains("text " + Leg + "/Hero/txtPrize: \"" + Lang.Ninja("Jiraiya") + "\"", screen);
            Assert.Contains("text " + Leg + "/Hero/ScorePill/txtScore: \"310\"", screen);
            Assert.Contains("text " + Leg + "/Period/Date0/txtFrom: \"01/12/2026\"", screen);
            Assert.Contains(Run.Text(Leg + "/Spin/TimeChip/txtTimeFree", "Ready!"), screen);
            Assert.Contains("text " + Leg + "/content/Row(Clone)/TextName: \"SandWall\"\ntext " + Leg + "/content/Row(Clone)/TextScore: \"1240\"", screen);
            Assert.Contains("text " + Leg + "/content/Row(Clone)/TextRank: \"4\"", screen);
            // The ranking rows list each name then score, and the row data also fills in a
            // separate rank row.
            Run.Do("click " + Leg + "/btnInfo");
            Assert.Contains("text " + Leg + "/panelInfo/txtInfo", Run.Do("show"));

            // An ended event with nobody ranked and no prize set: draws are off.
            using (Run.Procedure("P2LegendaryStatus", n => { n[0] = new JsonArray(); n[1][0]["EventOpen"] = 0; n[1][0]["NinjaName"] = null;
                n[1][0]["EventToText"] = null; n[1][0]["FreeDrawCount"] = 0; n[1][0]["FreeDrawRemain"] = 3725; }))
                toLegendary();
            screen = Run.Do("show");
            Assert.Contains(Run.Text(Leg + "/Period/State/Text", "Ended"), screen);
            Assert.Contains(Run.Text(Leg + "/Rank/Empty", "No one has joined yet"), screen);
            Assert.Contains(Run.Text(Leg + "/Hero/txtPrize", "Not configured"), screen);
            Assert.Contains("text " + Leg + "/Period/Date1/txtTo: \"-\"", screen);
            // 3725 seconds is 1 h 2 min 5 s. Only the 01:02:0 prefix is matched, so a second
            // ticking off between load and dump still passes.
            Assert.Contains("text " + Leg + "/Spin/TimeChip/txtTimeFree: \"01:02:0", screen);
            Assert.Contains("button " + Leg + "/Spin/btnFree (not interactable)", screen);
            // With the event ended, both draw buttons are disabled.
            Assert.Contains("button " + Leg + "/Spin/btnDiamond (not interactable)", screen);
        }

        [Fact]
        public void LegendaryFreeDraw()
        {
            toLegendary();
            Run.Do("click " + Leg + "/Spin/btnFree");
            // A free draw goes to the server as type 1 straight from the button, with no confirm
            // step.
            Assert.Equal("EXECUTE dbo.P1LegendaryDraw @Type = 1", Run.Sql("P1LegendaryDraw"));
            Assert.Contains("text " + Leg + "/panelReveal/txtRevealLabel: \"" + ScrCommon.ItemName("Weapon egg 5*") + "\"", Run.Do("show"));
            Run.Do("wait 2");
            // After the reveal's wait the status is loaded again, two calls counting the one on
            // entry.
            Assert.Equal(2, count("P2LegendaryStatus"));
            // Codes 2, 3 and 4 each map to their own message, while 9 shows the general Failed!
            // text.
            foreach (var c in new[] { new { result = "2", msg = "No Free Draw left!" }, new { result = "3", msg = "Full slot!" },
                                      new { result = "4", msg = "Event Closed!" }, new { result = "9", msg = "Failed!" } })
                using (Run.Procedure("P1LegendaryDraw", "[[{\"Result\": " + c.result + "}]]"))
                {
                    Run.Do("click " + Leg + "/Spin/btnFree");
                    Assert.Contains(notice(Leg, c.msg), Run.Do("show"));
                }
        }

        [Fact]
        public void LegendaryDiamondDrawsSingleBonusAndTen()
        {
            toLegendary();
            Run.Do("click " + Leg + "/Spin/btnDiamond");
            // A single Diamond draw asks first, quoting 350 Diamond with the placeholder filled
            // in.
            Assert.Contains("text " + Leg + "/panelYesNo/TextUpgradeYesNo: \"" + Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", 350.ToString("N0")) + "\"", Run.Do("show"));
            using (Run.Procedure("P1LegendaryDraw", "[[{\"Result\": 2}]]"))
            {
                Run.Do("click " + Leg + "/panelYesNo/ButtonUpgradeConfirm");
                Assert.Contains(notice(Leg, "Not enough Diamond!"), Run.Do("show"));
            }
            // The refused request went out as type 2, and code 2 on a Diamond draw reads as short
            // of Diamond.
            Assert.Contains("@Type = 2", Run.Sql("P1LegendaryDraw"));

            Run.Do("click " + Leg + "/Spin/tglX10");
            // The x10 toggle raises the price chip to 3500, ten times 350.
            Assert.Contains("text " + Leg + "/Spin/PriceChip/txtDiamond: \"3500\"", Run.Do("show"));
            Run.Do("click " + Leg + "/Spin/btnDiamond");
            Run.Do("click " + Leg + "/panelYesNo/ButtonUpgradeConfirm");
            // Ten draws use a separate procedure that takes no arguments.
            Assert.Equal("EXECUTE dbo.P1LegendaryDrawX10", Run.Sql("P1LegendaryDrawX10"));
            Assert.Contains("text " + Leg + "/panelReveal/txtRevealLabel: \"" + ScrCommon.ItemName("Armor egg 5*") + "\"", Run.Do("show"));
            Run.Do("wait 2");

            // Bonus draws: a single one is free and asks nothing; ten cost less.
            using (Run.Procedure("P2LegendaryStatus", n => n[1][0]["BonusDraw"] = 2))
            {
                toLegendary();
                // Two bonus draws turn the price chip into Free x2, and a single draw then goes
                // out as type 2 without the confirm.
                Assert.Contains("text " + Leg + "/Spin/PriceChip/txtDiamond: \"" + Lang.T("Free x") + "2\"", Run.Do("show"));
                Run.Do("click " + Leg + "/Spin/btnDiamond");
                Assert.Contains("@Type = 2", Run.Sql("P1LegendaryDraw"));
                Run.Do("wait 2");
                Run.Do("click " + Leg + "/Spin/tglX10");
                // With the bonus, ten draws cost 2800: 3500 less two draws at 350 each.
                Assert.Contains("text " + Leg + "/Spin/PriceChip/txtDiamond: \"2800\"", Run.Do("show"));
            }
        }
    }
}
