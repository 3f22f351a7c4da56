/*
 * Drives the tailed-beast scene through the Run harness. The tests browse beasts by buttons and
 * drags, start a merge and finish it with diamonds, fill and empty summon slots, and fight chip
 * holders to steal chips. next and drag add a half-second wait after each action so panels can
 * settle before the screen is read. Costs and gains are checked through request bodies, ScrMain's
 * string fields and the notices shown after BattleContext.OnClose. Procedure and server replies
 * are changed only inside using blocks.
 */
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.BattleTests;

namespace Game.Tests
{
    /// <summary>The tailed beasts: browsing, merging, the summon slots and stealing chips.</summary>
    public class BattleTailsTests
    {
        /// <summary>
        /// The first chip is the rootChip object itself, and the other chips are its clones.
        /// </summary>
        const string Chips = "ScrTails/panelBeastDetail/chipContainer/";
        const string Holder = "ScrTails/panelChipBattle/contentChipBattle/rootRowChipBattle(Clone)/";
        const string Target = "ScrTails/PrefabBattleDetail(Clone)/";
        const string Slot = "ScrTails/panelSummon/";
        const string Notice = "ScrTails/panelNotice/txtNotice";

        /// <summary>
        /// Clicks a control under ScrTails, then waits half a second for the panel animation.
        /// </summary>
        static void next(string button) { Run.Do("click ScrTails/" + button); Run.Do("wait 0.5"); }
        /// <summary>
        /// Drags a panel horizontally by dx pixels, with negative values going left, then waits
        /// half a second.
        /// </summary>
        static void drag(string panel, int dx) { Run.Do("drag ScrTails/" + panel + " " + dx + " 0"); Run.Do("wait 0.5"); }

        [Fact]
        public void BeastsBrowseBothWaysAndShowTheirChipsOrWhatUnlocksThem()
        {
            Run.Open("SceneTails");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrTails/panelBeastDetail/txtBeastName", Lang.D("beast", "Shukaku")), screen);
            // Shukaku is level 3, and its first chip is held twice while a cloned chip shows 0.
            Assert.Contains(text("ScrTails/txtLevel", Lang.T("Level: ") + "3"), screen);
            Assert.Contains(text(Chips + "rootChip/TextQuantity", "2"), screen);
            Assert.Contains(text(Chips + "rootChip(Clone)/TextQuantity", "0"), screen);
            Assert.Contains("button ScrTails/btnUpgrade", screen);

            next("btnNext");
            Assert.Contains(text("ScrTails/panelBeastDetail/txtBeastName", Lang.D("beast", "Matatabi")), Run.Do("show"));
            next("btnPrevious");
            // Two steps back from Matatabi wraps past Shukaku to Jubi, the last beast.
            next("btnPrevious");
            screen = Run.Do("show");
            Assert.Contains(text("ScrTails/panelBeastDetail/txtBeastName", Lang.D("beast", "Jubi")), screen);
            // A locked beast shows its unlock level in tinted markup in place of the upgrade
            // button, and its chips are not interactable.
            Assert.Contains(text("ScrTails/txtUpgradeStatus", "<color=#ffb3a7>" + Lang.T("Unlock at Level ") + "60</color>"), screen);
            Assert.Contains("button " + Chips + "rootChip (not interactable)", screen);
            Assert.DoesNotContain("button ScrTails/btnUpgrade", screen);
            // A drag left goes on from Jubi round to Shukaku; a short one snaps back.
            drag("panelBeastDetail", -300);
            drag("panelBeastDetail", 60);
            Assert.Contains(text("ScrTails/panelBeastDetail/txtBeastName", Lang.D("beast", "Shukaku")), Run.Do("show"));

            // Dropping entry 3 from the P4Tails data leaves the scene on its loading image with no
            // beast panel.
            using (Run.Procedure("P4Tails", d => d.AsArray().RemoveAt(3)))
                Run.Open("SceneTails");
            screen = Run.Do("show");
            Assert.Contains("object ScrTails/imageLoading", screen);
            Assert.DoesNotContain("ScrTails/panelBeastDetail/", screen);
        }

        [Fact]
        public void MergeStartsThenFinishesEarlyForDiamond()
        {
            Run.Open("SceneTails");
            Run.Do("click ScrTails/btnUpgrade");
            // Upgrading the shown beast starts a merge for beast 1 through the scalar endpoint.
            Assert.Contains("EXECUTE dbo.P1TailsUpgradeStart @BeastId = 1", Run.Body("/api/sql/scalar"));
            Assert.Contains(Lang.T("Merging started!"), Run.Do("show"));
            // Result 2 from the start procedure means a merge is already running.
            using (Run.Procedure("P1TailsUpgradeStart", "[[{\"Result\":2}]]"))
                Run.Do("click ScrTails/btnUpgrade");
            Assert.Contains(Run.Text(Notice, "Already merging!"), Run.Do("show"));

            next("btnNext");
            // Matatabi is mid-merge under the default data; only the "00:" start of its timer is
            // matched, so the test passes while time runs.
            Assert.Contains("text ScrTails/txtUpgradeStatus: \"" + Lang.T("Merging: ") + "<size=130%><color=#ffd34d>00:", Run.Do("show"));
            Run.Do("click ScrTails/btnSkip");
            Assert.Contains("EXECUTE dbo.P2TailsSkipQuote @BeastId = 2", Run.Body("/api/sql/row"));
            // Skipping first asks for a quote, 60 diamonds here, and shows it in the yes/no panel
            // before any diamonds are spent.
            Assert.Contains(text("ScrTails/panelYesNo/txtYesNo", string.Format(Lang.T("Spend {0} Diamond to finish merging now?"), 60)), Run.Do("show"));
            // Result 4 from the skip procedure shows the not-enough-diamond notice.
            using (Run.Procedure("P1TailsUpgradeSkip", "[[{\"Result\":4,\"NewDiamond\":null}]]"))
                Run.Do("click ScrTails/panelYesNo/btnYesConfirm");
            Assert.Contains(Run.Text(Notice, "Not enough Diamond!"), Run.Do("show"));
            Run.Do("click ScrTails/btnSkip");
            Run.Do("click ScrTails/panelYesNo/btnYesConfirm");
            Assert.Contains("EXECUTE dbo.P1TailsUpgradeSkip @BeastId = 2", Run.Body("/api/sql/row"));
            // The default skip reply's new diamond count, 1290, ends up in ScrMain.strDiamond.
            Assert.Equal("1290", ScrMain.strDiamond);
            Assert.Contains(Lang.T("Merge finished!"), Run.Do("show"));
        }

        [Fact]
        public void SummonSlotsBrowsePutABeastInAndTakeItOut()
        {
            Run.Open("SceneTails");
            Run.Do("click ScrTails/btnSummon");
            string screen = Run.Do("show");
            Assert.Contains(text(Slot + "txtSlotIndex", "1/5"), screen);
            // Slot 1 holds Shukaku at level 3, so it offers a remove button.
            Assert.Contains(text(Slot + "panelSlotDetail/txtSlotBeast", Lang.D("beast", "Shukaku") + " - Lv 3"), screen);
            Assert.Contains("button " + Slot + "btnRemoveBeast", screen);

            next("panelSummon/btnNextDetail");
            screen = Run.Do("show");
            Assert.Contains(text(Slot + "txtSlotIndex", "2/5"), screen);
            // Slot 2 is empty, so there is nothing to remove.
            Assert.DoesNotContain("button " + Slot + "btnRemoveBeast", screen);
            Run.Do("click " + Slot + "btnAssignBeast");
            screen = Run.Do("show");
            const string Pick = "ScrTails/panelBeastPicker/contentBeastPicker/rootBeastPickerItem(Clone)/";
            Assert.Contains(text(Pick + "TextNameBest", "Lv.1 " + Lang.D("beast", "Matatabi")), screen);
            // Only the text after the picker's first row is searched: Shukaku, already in slot 1,
            // is left out of the picker.
            Assert.DoesNotContain(Lang.D("beast", "Shukaku"), screen.Substring(screen.IndexOf(Pick)));
            // Result 3 from the summon procedure means the chosen beast is locked.
            using (Run.Procedure("P1TailsSummon", "[[{\"Result\":3}]]"))
                Run.Do("click " + Pick + "ImageBeast");
            Assert.Contains(Run.Text(Notice, "Beast locked!"), Run.Do("show"));
            Run.Do("click " + Pick + "ImageBeast");
            // The default reply puts beast 2 in slot 2, and the picker closes.
            Assert.Contains("EXECUTE dbo.P1TailsSummon @Slot = 2, @BeastId = 2", Run.Body("/api/sql/scalar"));
            Assert.DoesNotContain(Pick, Run.Do("show"));

            next("panelSummon/btnPreviousDetail");
            Run.Do("click " + Slot + "btnRemoveBeast");
            // Removing is the same procedure with BeastId 0 for the slot.
            Assert.Contains("EXECUTE dbo.P1TailsSummon @Slot = 1, @BeastId = 0", Run.Body("/api/sql/scalar"));
            drag("panelSummon/panelSlotDetail", 300);   // right from slot 1 round to 5
            // A 60-pixel drag is too short to move, so slot 5 stays shown.
            drag("panelSummon/panelSlotDetail", -60);
            Assert.Contains(text(Slot + "txtSlotIndex", "5/5"), Run.Do("show"));
            Run.Do("click " + Slot + "btnCloseSummon");
            Assert.DoesNotContain(Slot, Run.Do("show"));
        }

        [Fact]
        public void ChipShowsItsHoldersAndAFightStealsFromOne()
        {
            Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            string screen = Run.Do("show");
            // Clicking a chip loads its holders for that beast and chip number.
            Assert.Contains("EXECUTE dbo.P3TailsChipHolders @BeastId = 1, @ChipNo = 1", Run.Body("/api/sql/table"));
            Assert.Contains(text("ScrTails/panelChipBattle/txtChipBattleTitle", Lang.T("Steal Chip ") + "1"), screen);
            Assert.Contains(text(Holder + "TextName", "ChipHunter"), screen);
            // Holder power is shortened with a suffix, 152.3K here.
            Assert.Contains(text(Holder + "TextPower", "152.3K"), screen);
            // The BP line fills {0} by Replace rather than string.Format, matching how the screen
            // shows the current BP of 7.
            Assert.Contains(Lang.T("Current BP: {0}").Replace("{0}", "7"), screen);

            Run.Do("click " + Holder + "ButtonFight");
            screen = Run.Do("show");
            Assert.Contains(text(Target + "txtName", "ChipHunter"), screen);
            // The battle card shows x3 next to the single-fight button, and a three-fight button
            // is offered too.
            Assert.Contains(text(Target + "txtValue", "x3"), screen);
            Assert.Contains("button " + Target + "ButtonBattle3", screen);
            Run.Do("click " + Target + "ButtonBattle");
            // The steal posts the holder's user id with the beast and chip numbers.
            Assert.Equal("{\"targetUserId\":2301,\"beastId\":1,\"chipNo\":1}", Run.Body("/api/battle/tails"));
            // One fight costs 1 BP, taking ScrMain.strBP from 7 to 6.
            Assert.Equal("6", ScrMain.strBP);
            Assert.True(replayLoaded);
            BattleContext.OnClose();
            Run.Do("wait");
            // A won steal reports the chip and, on a second line, the gold taken, formatted with
            // N0.
            Assert.Contains(text("ScrTails/panelNoticeClose/txtNoticeClose", Lang.T("Successfully stole 1 chip!") + "\n"
                + string.Format(Lang.T("Plundered {0} Gold"), 6400L.ToString("N0"))), Run.Do("show"));
            Run.Do("click ScrTails/panelNoticeClose/btnNoticeClose");

            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonFight");
            // With ChipWon and Win both false, the notice after the replay reports a lost battle.
            using (Run.ServerPath("/api/battle/tails", "{\"Error\":null,\"ChipWon\":false,\"Win\":false,\"Id\":50402}"))
                Run.Do("click " + Target + "ButtonBattle");
            BattleContext.OnClose();
            Run.Do("wait");
            Assert.Contains(Run.Text("ScrTails/panelNoticeClose/txtNoticeClose", "You lost the battle!"), Run.Do("show"));
        }

        [Fact]
        public void RefusedStealSaysWhyAndAnEmptyChipHasNoHolders()
        {
            Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonFight");
            using (Run.ServerPath("/api/battle/tails", "{\"Error\":\"NoChip\",\"ChipWon\":null,\"Id\":null}"))
                Run.Do("click " + Target + "ButtonBattle");
            // Error NoChip gives the chip-gone notice with no replay, and BP stays at 7, so a
            // refused steal costs nothing.
            Assert.Contains(Run.Text(Notice, "Chip is gone!"), Run.Do("show"));
            Assert.False(replayLoaded);
            Assert.Equal("7", ScrMain.strBP);

            Run.Do("wait 2");
            // An empty holder table shows the no-holder text and no rows.
            using (Run.Procedure("P3TailsChipHolders", "[[]]"))
                Run.Do("click " + Chips + "rootChip");
            string screen = Run.Do("show");
            Assert.Contains(Lang.T("No one has this chip yet"), screen);
            Assert.DoesNotContain(Holder, screen);
        }

        [Fact]
        public void StealNeedsTheBpForOneOrThreeFightsThenReportsTheThree()
        {
            using (Run.Procedure("P4MainLoad", d => d[0][0]["BP"] = 0))
                Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonFight");
            Run.Do("click " + Target + "ButtonBattle");
            string screen = Run.Do("show");
            // With 0 BP a single fight shows a hint asking for 1 BP, and nothing is sent to the
            // server.
            Assert.Contains(text("ScrTails/PrefabBeforeBattle(Clone)/txtHint", string.Format(Lang.T("Need {0} {1} to fight"), 1, "BP")), screen);
            Assert.Equal(0, calls("/api/battle/tails"));
            Run.Do("click ScrTails/PrefabBeforeBattle(Clone)/btnClose");

            using (Run.Procedure("P4MainLoad", d => d[0][0]["BP"] = 2))
                Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonFight");
            Run.Do("click " + Target + "ButtonBattle3");
            // With 2 BP the three-fight button asks for 3, and again nothing is sent.
            Assert.Contains(text("ScrTails/PrefabBeforeBattle(Clone)/txtHint", string.Format(Lang.T("Need {0} {1} to fight"), 3, "BP")), Run.Do("show"));
            Assert.Equal(0, calls("/api/battle/tails"));

            Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonFight");
            Run.Do("click " + Target + "ButtonBattle3");
            const string Report = "ScrTails/PrefabPvpReport(Clone)/";
            screen = Run.Do("show");
            // With the default 7 BP, three fights make three server calls and leave 4 BP.
            Assert.Equal(3, calls("/api/battle/tails"));
            Assert.Contains(text(Report + "txtTitle", Lang.T("Steal Chip ") + "1"), screen);
            // Each report row gives the battle number, the outcome and any chip and gold gained,
            // all in colour markup.
            Assert.Contains(text(Report + "resultRows[0]/TextResult", string.Format(Lang.T("Battle {0}"), 1) + ":  <color=#1e7a2e>" + Lang.T("Victory")
                + "</color>  <color=#1e7a2e>+1 chip</color>  <color=#b07a00>+" + 6400L.ToString("N0") + "</color>"), screen);
            Assert.Equal("4", ScrMain.strBP);
            int loads = calls("P4Tails");
            Run.Do("click " + Report + "btnResultClose");
            // Closing the report loads the beast data once more, so the counts on screen follow
            // the fights.
            Assert.Equal(loads + 1, calls("P4Tails"));
        }

        [Fact]
        public void HolderCanBeVisitedFromTheListOrTheCard()
        {
            Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonVisit");
            // Visiting from a holder row loads SceneVisit.
            Assert.True(SceneManager.GetSceneByName("SceneVisit").isLoaded);

            Run.Open("SceneTails");
            Run.Do("click " + Chips + "rootChip");
            Run.Do("click " + Holder + "ButtonFight");
            Run.Do("click " + Target + "btnVisit");
            Assert.True(SceneManager.GetSceneByName("SceneVisit").isLoaded);
            // Visiting from the battle card does the same and also closes the card.
            Assert.DoesNotContain(Target, Run.Do("show"));
        }

        [Fact]
        public void InfoShowsTheBeastsEffectAndTheGuide()
        {
            Run.Open("SceneTails");
            Run.Do("click ScrTails/btnInfo");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrTails/panelInfo/Title", Lang.D("beast", "Shukaku")), screen);
            // The first info tab describes the shown beast's effect; btnTabGuide switches to the
            // general guide.
            Assert.Contains(Lang.T("- Stronger with each Beast level (up to Lv 10)"), screen);
            Run.Do("click ScrTails/panelInfo/btnTabGuide");
            screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrTails/panelInfo/Title", "Guide"), screen);
            Assert.Contains(Lang.T("- Beast 10: steal only"), screen);
            Run.Do("click ScrTails/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("ScrTails/panelInfo/", Run.Do("show"));
        }
    }
}
