/*
 * Drives the four battle-menu screens through the Run harness. Each test opens a scene and issues
 * click, drag and wait commands. It then checks the text dump returned by show, the request bodies
 * recorded per server path and the call counts. Procedure and server replies are changed only
 * inside using blocks, so the default replies apply again to later calls. A fight is checked by
 * the battle id left in BattleContext and by replayLoaded, and its result notice is only asserted
 * after BattleContext.OnClose and a wait. Expected strings are built through Lang and ScrCommon,
 * so the asserts follow the active language.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static Game.Tests.BattleTests;

namespace Game.Tests
{
    /// <summary>The battle modes off the battle menu: training caves, the ultimate trial, the boss
    /// event and world war.</summary>
    public class BattleModesTests
    {
        // ========== training caves ==========

        const string Cave = "ScrTraining/panelCave/";
        /// <summary>
        /// Panel prefixes are joined to a control name in every assert, so a renamed panel needs
        /// only its constant changed.
        /// </summary>
        const string Tier = "ScrTraining/panelTier/";
        const string Stage = "ScrTraining/panelStage/";

        [Fact]
        public void CavesShowWhichAreOpenTodayAndTheRunsLeft()
        {
            // Under the default data, cave 1 is the Fire Cave with 2 of 3 runs left, and cave 2 is
            // closed today, so its button is shown not interactable.
            Run.Open("SceneTraining");
            string screen = Run.Do("show");
            Assert.Contains(text(Cave + "txtCaveName1", Lang.D("cave", "Fire Cave")), screen);
            Assert.Contains(text(Cave + "txtCaveStatus1", Lang.T("Runs: ") + "2/3"), screen);
            Assert.Contains(Run.Text(Cave + "txtCaveStatus2", "Closed today!"), screen);
            Assert.Contains("button " + Cave + "btnCave2 (not interactable)", screen);
            // The loading image must be gone once every table has arrived; the second half of the
            // test shows the opposite case.
            Assert.DoesNotContain("object ScrTraining/imageLoading", screen);

            // Without the tier table the screen keeps loading.
            using (Run.Procedure("P4TrainStatus", d => { d.AsArray().RemoveAt(2); d.AsArray().RemoveAt(1); }))
                Run.Open("SceneTraining");
            // RemoveAt(2) runs before RemoveAt(1) so that the first removal does not shift the
            // second index; only the first table is left, and the screen stays on its loading
            // image.
            Assert.Contains("object ScrTraining/imageLoading", Run.Do("show"));
        }

        [Fact]
        public void CaveShowsItsTiersForAttackAndForDefend()
        {
            Run.Open("SceneTraining");
            // Opening cave 1 lands on the attack side of the tier panel, where btnAtk is hidden;
            // btnDef switches sides and btnAtk switches back.
            Run.Do("click " + Cave + "btnCave1");
            string screen = Run.Do("show");
            Assert.Contains(text(Tier + "txtTierCaveName", Lang.D("cave", "Fire Cave")), screen);
            // A cleared tier shows its level and, on a second line, stages done out of 10; tier 3
            // at level 40 has no count and its button is not interactable.
            Assert.Contains(text(Tier + "txtTier2", Lang.T("Lv: ") + "20\n4/10"), screen);
            Assert.Contains(text(Tier + "txtTier3", Lang.T("Lv: ") + "40"), screen);
            Assert.Contains("button " + Tier + "btnTier3 (not interactable)", screen);
            Assert.DoesNotContain("button " + Tier + "btnAtk", screen);

            Run.Do("click " + Tier + "btnDef");
            screen = Run.Do("show");
            // Runs are counted per side: defend shows 3/3 and attack 2/3, and the attack count is
            // checked again after switching back.
            Assert.Contains(text(Tier + "txtTierRuns", Lang.T("Runs: ") + "3/3"), screen);
            Assert.Contains(text(Tier + "txtTier1", Lang.T("Lv: ") + "10\n2/10"), screen);
            Assert.Contains("button " + Tier + "btnTier2 (not interactable)", screen);
            Run.Do("click " + Tier + "btnAtk");
            Assert.Contains(text(Tier + "txtTierRuns", Lang.T("Runs: ") + "2/3"), Run.Do("show"));
            // btnBackTier leaves the tier panel and returns to the cave list.
            Run.Do("click " + Tier + "btnBackTier");
            Assert.Contains("button " + Cave + "btnCave1", Run.Do("show"));
        }

        [Fact]
        public void StageMapFightsAStageAndReportsALossAfterTheReplay()
        {
            Run.Open("SceneTraining");
            Run.Do("click " + Cave + "btnCave1");
            Run.Do("click " + Tier + "btnTier2");
            string screen = Run.Do("show");
            // Tier 2 on the attack side asks for its stages with @Mode = 1, and the assert matches
            // the quoted SQL text sent to /api/sql/table.
            Assert.Contains("\"EXECUTE dbo.P3TrainStageList @Cave = 1, @Tier = 2, @Mode = 1\"", Run.Body("/api/sql/table"));
            Assert.Contains(text(Stage + "txtStageTitle", Lang.T("Tier ") + "2 - " + Lang.T("Attack")), screen);
            Assert.Contains("button " + Stage + "btnStage4", screen);
            // Stage 4 is playable and stage 5 is still locked, so the fight below uses stage 4.
            Assert.Contains("button " + Stage + "btnStage5 (not interactable)", screen);

            // The changed reply gives battle id 50202 with Win 0, which lets the test check both
            // the replay load and the loss notice after it.
            using (Run.ServerPath("/api/battle/train", "{\"Result\":1,\"Id\":50202,\"Win\":0}"))
                Run.Do("click " + Stage + "btnStage4");
            // The body carries every choice made on the way in: cave 1, tier 2, mode 1 for attack
            // and stage 4.
            Assert.Equal("{\"cave\":1,\"tier\":2,\"mode\":1,\"stageNo\":4}", Run.Body("/api/battle/train"));
            Assert.Equal(50202, BattleContext.IdGame);
            Assert.True(replayLoaded);
            // The result notice is only expected after the battle context is closed and the
            // harness has waited.
            BattleContext.OnClose();
            Run.Do("wait");
            // The loss notice quotes the runs left, 2 here.
            Assert.Contains(text("ScrTraining/panelNotice/txtNotice", Lang.T("You lost!") + " " + Lang.T("Runs left: ") + "2"), Run.Do("show"));
            // The status procedure ran twice: once when the scene opened and once more after the
            // battle closed.
            Assert.Equal(2, calls("P4TrainStatus"));
        }

        [Fact]
        public void RefusedStageSaysWhy()
        {
            Run.Open("SceneTraining");
            Run.Do("click " + Cave + "btnCave1");
            Run.Do("click " + Tier + "btnTier1");
            // Result codes choose the notice: 2 means no runs left, 5 a locked stage, and an
            // unlisted code such as 9 gets the generic error.
            using (Run.ServerPath("/api/battle/train", "{\"Result\":2}"))
                Run.Do("click " + Stage + "btnStage1");
            Assert.Contains(Run.Text("ScrTraining/panelNotice/txtNotice", "No runs left today!"), Run.Do("show"));
            using (Run.ServerPath("/api/battle/train", "{\"Result\":5}"))
                Run.Do("click " + Stage + "btnStage1");
            Assert.Contains(Run.Text("ScrTraining/panelNotice/txtNotice", "Stage locked!"), Run.Do("show"));
            // Two stage-list loads in all: one from opening tier 1 and one more caused by one of
            // the two refusals.
            Assert.Equal(2, calls("P3TrainStageList"));
            using (Run.ServerPath("/api/battle/train", "{\"Result\":9}"))
                Run.Do("click " + Stage + "btnStage1");
            Assert.Contains(Run.Text("ScrTraining/panelNotice/txtNotice", "Error!"), Run.Do("show"));
            // None of the refused starts loads a replay.
            Assert.False(replayLoaded);
        }

        [Fact]
        public void AutoSkipShowsOnlyWhenOfferedAndIsRemembered()
        {
            Run.Open("SceneTraining");
            // The auto-skip toggle stays hidden unless the main load data offers it.
            Assert.DoesNotContain("ScrTraining/tglAutoSkip", Run.Do("show"));

            // Setting AutoSkip in the first row of the main load data makes the toggle appear, and
            // it starts off.
            using (Run.Procedure("P4MainLoad", d => d[0][0]["AutoSkip"] = 1))
                Run.Open("SceneTraining");
            Assert.Contains("toggle ScrTraining/tglAutoSkip: off", Run.Do("show"));
            Run.Do("click ScrTraining/tglAutoSkip");
            // The choice is stored in PlayerPrefs under autoSkipBattle, so it outlives the scene.
            Assert.Equal(1, PlayerPrefs.GetInt("autoSkipBattle"));
            Run.Do("click " + Cave + "btnCave1");
            Run.Do("click " + Tier + "btnTier1");
            Run.Do("click " + Stage + "btnStage1");
            // With the pref on, the replay reaches its end panel within half a second of the stage
            // click.
            Run.Do("wait 0.5");
            Assert.Contains("button ScrReplay_9vs9/panelEnd/buttonClose", Run.Do("show"));   // at the end at once
            // SkipAnimation is false at this point, so the jump to the end does not leave that
            // flag set.
            Assert.False(BattleContext.SkipAnimation);
            Run.Do("click ScrReplay_9vs9/panelEnd/buttonReplay");   // watched again: it plays through
            Run.Do("wait 0.5");
            // After buttonReplay the end panel is gone half a second later, so the replay is
            // playing rather than jumping to the end again.
            Assert.DoesNotContain("ScrReplay_9vs9/panelEnd", Run.Do("show"));
        }

        [Fact]
        public void GuideShowsTheScheduleAndCaveInfoThenBackToTheMenu()
        {
            Run.Open("SceneTraining");
            Run.Do("click ScrTraining/btnInfo");
            string screen = Run.Do("show");
            Assert.Contains(Lang.T("Sunday: all 3 caves open"), screen);
            // Each cave line puts its days in bold dark-gold markup after the cave name, starting
            // here with Monday.
            Assert.Contains(Lang.D("cave", "Fire Cave") + ": <color=#b8860b><b>" + Lang.T("Monday") + ", ", screen);
            // Tab1 switches the guide to the per-cave info, which lists the best elements and item
            // names.
            Run.Do("click ScrTraining/panelInfo/Tab1");
            screen = Run.Do("show");
            Assert.Contains(Lang.T("Best elements"), screen);
            Assert.Contains(ScrCommon.DbName("Toad Oil", "Dầu Cóc"), screen);
            Run.Do("click ScrTraining/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("ScrTraining/panelInfo/", Run.Do("show"));
            Run.Do("click ScrTraining/btnBack");
            // btnBack leaves training for the battle menu scene.
            Assert.Equal("SceneBattle", Run.Scene);
        }

        // ========== ultimate trial ==========

        const string Choose = "ScrUltimate/panelChooseMode/";
        /// <summary>
        /// The buff panel holds one column per buff, colBuff1 to colBuff3, each with its own name,
        /// percent, cost and buy button.
        /// </summary>
        const string Buff = "ScrUltimate/panelBuff/";

        [Fact]
        public void TrialModeShowsItsStatusAndTheThreeDifficulties()
        {
            Run.Open("SceneUltimate");
            Run.Do("click " + Choose + "btnEnterDef");
            string screen = Run.Do("show");
            // The defend entry loads the status with @Mode = 2; the attack entry uses mode 1, as
            // the challenge body further down shows.
            Assert.Contains("EXECUTE dbo.P4UltimateStatus @Mode = 2", Run.Body("/api/sql/dataset"));
            // The progress line joins the stage reached, 8, and the stages still needed for the
            // gift, 3, between translated fragments.
            Assert.Contains(text("ScrUltimate/txtProgress", Lang.T("Stage ") + "8" + Lang.T(". Clear ") + "3" + Lang.T(" more stage(s) for a gift")), screen);
            Assert.Contains(text("ScrUltimate/txtRun", Lang.T("Runs left: ") + "3"), screen);
            Assert.Contains(text("ScrUltimate/txtBonusEnemyAtk", Lang.T("Enemy ATK -") + "5%"), screen);
            // Difficulty 3 is shown as 3 VS 5 and labelled Hard.
            Assert.Contains(text("ScrUltimate/txtVs3", "3" + Lang.T(" VS ") + "5"), screen);
            Assert.Contains(Run.Text("ScrUltimate/txtLevel3", "Hard"), screen);
            // The mode chooser is hidden while a mode is open, and btnClose brings it back.
            Assert.DoesNotContain(Choose, screen);
            Run.Do("click ScrUltimate/btnClose");
            Assert.Contains("button " + Choose + "btnEnterAtk", Run.Do("show"));

            // No runs left at stage 0: that mode is spent and nothing can be fought.
            using (Run.Procedure("P4UltimateStatus", d => { d[0][0]["RunsLeft"] = 0; d[0][0]["StageNo"] = 0; }))
                Run.Do("click " + Choose + "btnEnterDef");
            screen = Run.Do("show");
            // With no runs left, challenge 1 is not interactable.
            Assert.Contains("button ScrUltimate/btnChallenge1 (not interactable)", screen);
            Run.Do("click ScrUltimate/btnClose");
            screen = Run.Do("show");
            // The entry buttons then show ImageDef0 and ImageAtk1, which tells the spent defend
            // mode apart from the attack mode that still has runs.
            Assert.Contains("object " + Choose + "btnEnterDef/ImageDef0", screen);
            Assert.Contains("object " + Choose + "btnEnterAtk/ImageAtk1", screen);
        }

        [Fact]
        public void ChallengeFightsAtTheDifficultyAndReportsALoss()
        {
            Run.Open("SceneUltimate");
            Run.Do("click " + Choose + "btnEnterAtk");
            using (Run.ServerPath("/api/battle/ultimate", "{\"Result\":1,\"Id\":50302,\"Star\":0,\"Error\":null}"))
                Run.Do("click ScrUltimate/btnChallenge3");
            // The challenge posts the mode and the difficulty as star, so btnChallenge3 from the
            // attack entry sends mode 1 and star 3.
            Assert.Equal("{\"mode\":1,\"star\":3}", Run.Body("/api/battle/ultimate"));
            Assert.Equal(50302, BattleContext.IdGame);
            Assert.True(replayLoaded);
            BattleContext.OnClose();
            Run.Do("wait");
            // After the loss the notice still shows 3 runs left.
            Assert.Contains(text("ScrUltimate/panelNotice/txtNotice", Lang.T("You lost!") + " " + Lang.T("Runs left: ") + "3"), Run.Do("show"));

            Run.Do("wait 2");
            // Result 4 means every stage is cleared; Result 0 with an Error text shows that text
            // after the "Error: " prefix.
            using (Run.ServerPath("/api/battle/ultimate", "{\"Result\":4,\"Id\":null,\"Error\":null}"))
                Run.Do("click ScrUltimate/btnChallenge1");
            Assert.Contains(Run.Text("ScrUltimate/panelNotice/txtNotice", "You have cleared every stage!"), Run.Do("show"));
            using (Run.ServerPath("/api/battle/ultimate", "{\"Result\":0,\"Id\":null,\"Error\":\"Busy\"}"))
                Run.Do("click ScrUltimate/btnChallenge1");
            Assert.Contains(text("ScrUltimate/panelNotice/txtNotice", Lang.T("Error: ") + "Busy"), Run.Do("show"));
        }

        [Fact]
        public void PendingBuffIsBoughtWithStarsOrSkipped()
        {
            // A pending buff opens the buff panel as soon as the scene loads.
            using (Run.Procedure("P4UltimateStatus", d => d[0][0]["PendingBuff"] = 1))
                Run.Open("SceneUltimate");
            string screen = Run.Do("show");
            Assert.Contains(text(Buff + "colBuff1/txtBuffName1", Lang.D("ultimate", "ATK")), screen);
            Assert.Contains(text(Buff + "colBuff2/txtBuffPct2", "5%"), screen);
            Assert.Contains(text(Buff + "colBuff3/txtBuffCost3", Lang.T("Cost ") + "60"), screen);
            // Buff 3 costs 60 and its buy button is not interactable under the default data.
            Assert.Contains("button " + Buff + "colBuff3/btnBuyBuff3 (not interactable)", screen);
            // The challenges stay disabled while a buff is pending.
            Assert.Contains("button ScrUltimate/btnChallenge2 (not interactable)", screen);

            // Result 2 from the buy procedure shows the not-enough-stars notice and leaves the
            // panel open for a second try.
            using (Run.Procedure("P1UltimateBuyBuff", "[[{\"Result\":2}]]"))
                Run.Do("click " + Buff + "colBuff2/btnBuyBuff2");
            Assert.Contains(Run.Text("ScrUltimate/panelNotice/txtNotice", "Not enough Star!"), Run.Do("show"));
            Run.Do("click " + Buff + "colBuff2/btnBuyBuff2");
            // The default buy reply succeeds: the call carries mode 1 and buff id 2, and the buff
            // panel closes.
            Assert.Contains("EXECUTE dbo.P1UltimateBuyBuff @Mode = 1, @BuffId = 2", Run.Body("/api/sql/scalar"));
            Assert.DoesNotContain(Buff, Run.Do("show"));

            using (Run.Procedure("P4UltimateStatus", d => d[0][0]["PendingBuff"] = 1))
                Run.Do("click " + Choose + "btnEnterAtk");
            Run.Do("click " + Buff + "btnCloseBuff");
            // Closing the panel without buying still calls the buy procedure, with BuffId 0.
            Assert.Contains("EXECUTE dbo.P1UltimateBuyBuff @Mode = 1, @BuffId = 0", Run.Body("/api/sql/scalar"));
            // The trailing newline is there so this only matches a button without the "(not
            // interactable)" suffix, showing that the challenges are enabled again.
            Assert.Contains("button ScrUltimate/btnChallenge2\n", Run.Do("show"));
        }

        [Fact]
        public void FiveStageGiftIsClaimedAndRevealed()
        {
            using (Run.Procedure("P4UltimateStatus", d => d[0][0]["PendingReward"] = 1))
                Run.Open("SceneUltimate");
            // A pending reward makes the scene claim it for mode 1 on load, through the row
            // endpoint.
            Assert.Contains("EXECUTE dbo.P2UltimateClaim @Mode = 1", Run.Body("/api/sql/row"));
            // The reveal shows the claimed item and its count, then goes away within two seconds.
            Assert.Contains(text("ScrUltimate/panelReveal/txtRevealLabel", ScrCommon.DbName("Ninja Egg", "Trứng Ninja") + " x2"), Run.Do("show"));
            Run.Do("wait 2");
            Assert.DoesNotContain("ScrUltimate/panelReveal/", Run.Do("show"));
            // The status was loaded twice: on open and again after the claim.
            Assert.Equal(2, calls("P4UltimateStatus"));

            using (Run.Procedure("P4UltimateStatus", d => d[0][0]["PendingReward"] = 1))
            using (Run.Procedure("P2UltimateClaim", "[[{\"Result\":0}]]"))
                Run.Open("SceneUltimate");
            // When the claim returns Result 0, nothing is revealed and the status is not loaded
            // again, so there is one call.
            Assert.DoesNotContain("ScrUltimate/panelReveal/", Run.Do("show"));
            Assert.Equal(1, calls("P4UltimateStatus"));
        }

        [Fact]
        public void TrialRankingAndGuideOpenAndClose()
        {
            Run.Open("SceneUltimate");
            Run.Do("click ScrUltimate/btnViewRank");
            string screen = Run.Do("show");
            // The ranking rows come from the default data; each test checks the first clone's name
            // and stage.
            Assert.Contains(text("ScrUltimate/panelRank/contentRank/RowRank(Clone)/txtName", "LeafGenin"), screen);
            Assert.Contains(text("ScrUltimate/panelRank/contentRank/RowRank(Clone)/txtStage", "120"), screen);
            Run.Do("click ScrUltimate/panelRank/btnCloseRank");
            Assert.DoesNotContain("ScrUltimate/panelRank/", Run.Do("show"));
            Run.Do("click ScrUltimate/btnInfo");
            // Only the start of a txtInfo text is checked, so any guide wording passes.
            Assert.Contains("text ScrUltimate/panelInfo/txtInfo: \"", Run.Do("show"));
            Run.Do("click ScrUltimate/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("ScrUltimate/panelInfo/", Run.Do("show"));
        }

        // ========== boss event ==========

        [Fact]
        public void BossShowsTheBeastItsHpAndTheClosingClock()
        {
            Run.Open("SceneBoss");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrBoss/txtCurentBeast", ScrCommon.ItemName("Isobu")), screen);
            // The HP line is current over max, each formatted with N0 in the current culture,
            // followed by the percent: 7,400,000 of 10,000,000 gives 74%.
            Assert.Contains(text("ScrBoss/txtHp", 7400000L.ToString("N0") + " / " + 10000000L.ToString("N0") + "  (74%)"), screen);
            Assert.Contains(text("ScrBoss/txtFrom", Lang.T("Window: ") + "20:00 - 22:00"), screen);
            Assert.Contains(Run.Text("ScrBoss/txtTo", "Closes in "), screen);
            // The countdown may show 50:00 or 49:5x, so a second or more passing between the load
            // and show does not fail the test.
            Assert.Matches("txtCountdown: \"(50:00|49:5\\d)\"", screen);
            // The trailing newline requires the battle button to have no "(not interactable)"
            // suffix.
            Assert.Contains("button ScrBoss/btnBattle\n", screen);

            // When the event is closed, the clock counts down to opening instead, 600 seconds
            // shown as 10:00 or just under, and the battle button is disabled.
            using (Run.Procedure("P2BossInfo", d => { d[0][0]["EventOpen"] = 0; d[0][0]["SecondsToOpen"] = 600; }))
                Run.Open("SceneBoss");
            screen = Run.Do("show");
            Assert.Matches(Regex.Escape("txtTime: \"" + Lang.T("Opens in ")) + "(10:00|09:5\\d)", screen);
            Assert.Contains("button ScrBoss/btnBattle (not interactable)", screen);
        }

        [Fact]
        public void AttackPlaysTheReplayThenShowsTheHitAndItsDrops()
        {
            Run.Open("SceneBoss");
            Run.Do("click ScrBoss/btnBattle");
            // The boss attack posts an empty JSON object; the default reply carries battle id
            // 50501.
            Assert.Equal("{}", Run.Body("/api/battle/boss"));
            Assert.Equal(50501, BattleContext.IdGame);
            Assert.True(replayLoaded);
            BattleContext.OnClose();
            Run.Do("wait 0.5");
            string screen = Run.Do("show");
            // Half a second after the replay closes, the reward panel shows the hit, the fame
            // gained and the revealed drop with its quantity.
            Assert.Contains(Run.Text("ScrBoss/panelReward/txtRewardTitle", "Hit landed!"), screen);
            Assert.Contains(text("ScrBoss/panelReward/txtRewardFame", "+35 " + Lang.T("Fame")), screen);
            Assert.Contains(text("ScrBoss/panelReveal/txtRevealLabel", ScrCommon.WithQty(ScrCommon.ItemName("Ninja Scroll"), 2)), screen);
            Run.Do("wait 2");
            // Boss info was loaded twice: on open and once more after the hit.
            Assert.Equal(2, calls("P2BossInfo"));
            Run.Do("click ScrBoss/panelReward/btnCloseReward");
            Assert.DoesNotContain("ScrBoss/panelReward/", Run.Do("show"));

            // Result 2 is the cooldown reply: CooldownRemain of 20 seconds drives txtTime, which
            // may show 20S or 19S, and the button stays disabled.
            using (Run.ServerPath("/api/battle/boss", "{\"Result\":2,\"Error\":null,\"CooldownRemain\":20}"))
                Run.Do("click ScrBoss/btnBattle");
            Run.Do("wait 0.5");
            screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrBoss/panelNotice/txtNotice", "On Cooldown!"), screen);
            Assert.Matches("txtTime: \"(20|19)S\"", screen);
            Assert.Contains("button ScrBoss/btnBattle (not interactable)", screen);
        }

        [Fact]
        public void RefusedAttackSaysWhy()
        {
            Run.Open("SceneBoss");
            using (Run.ServerPath("/api/battle/boss", "{\"Result\":5,\"Error\":null}"))
                Run.Do("click ScrBoss/btnBattle");
            // Result 5 means the beast is already defeated, and boss info is loaded again, giving
            // two calls.
            Assert.Contains(Run.Text("ScrBoss/panelNotice/txtNotice", "Beast Defeated!"), Run.Do("show"));
            Assert.Equal(2, calls("P2BossInfo"));
            Run.Do("wait 2");
            // Result 0 is read by its Error: "Busy" gives the busy notice, while a null Error
            // gives the no-team notice.
            using (Run.ServerPath("/api/battle/boss", "{\"Result\":0,\"Error\":\"Busy\"}"))
                Run.Do("click ScrBoss/btnBattle");
            Assert.Contains(Run.Text("ScrBoss/panelNotice/txtNotice", "Server busy, try again!"), Run.Do("show"));
            using (Run.ServerPath("/api/battle/boss", "{\"Result\":0,\"Error\":null}"))
                Run.Do("click ScrBoss/btnBattle");
            Assert.Contains(Run.Text("ScrBoss/panelNotice/txtNotice", "No Team!"), Run.Do("show"));
            // None of the refused attacks loads a replay.
            Assert.False(replayLoaded);
        }

        [Fact]
        public void DamageRankingListsTheHittersAndMyRank()
        {
            Run.Open("SceneBoss");
            Run.Do("click ScrBoss/btnViewRank");
            string screen = Run.Do("show");
            // Damage is shortened with a suffix: 2.5M in the list and 125K for the player's own
            // line.
            Assert.Contains(text("ScrBoss/panelRank/content/Row(Clone)/TextDame", "2.5M"), screen);
            Assert.Contains(text("ScrBoss/panelRank/content/Row(Clone)/TextName", "LeafGenin"), screen);
            // My rank and my damage share one text, split by four spaces.
            Assert.Contains(text("ScrBoss/panelRank/txtMyRank", Lang.T("My Rank: ") + "6    " + Lang.T("Dame: ") + "125K"), screen);
            Assert.Contains(Run.Text("ScrBoss/panelRank/Title", "Damage Ranking"), screen);
            Run.Do("click ScrBoss/panelRank/btnCloseRank");
            Assert.DoesNotContain("ScrBoss/panelRank/", Run.Do("show"));
        }

        // ========== world war ==========

        const string Player = "ScrWorldWar/contentListPlayer/Row(Clone)/";

        [Fact]
        public void WorldWarListsTheRegisteredPlayersMyStatusAndTeam()
        {
            Run.Open("SceneWorldWar");
            string screen = Run.Do("show");
            // The status query embeds the user name as an N'' Unicode literal along with the
            // server value.
            Assert.Contains("\"EXECUTE dbo.P4WorldWarStatus @UName = N'kakashi', @SvValue = 1\"", Run.Body("/api/sql/dataset"));
            Assert.Contains(text(Player + "TextName", "Lv.55 ShadowKage"), screen);
            // Row status depends on the player's state: the round reached, the round of
            // elimination, or plain Registered.
            Assert.Contains(text(Player + "TextStatus", Lang.T("Round ") + "2"), screen);
            Assert.Contains(text(Player + "TextStatus", Lang.T("Eliminated round ") + "1"), screen);
            Assert.Contains(Run.Text(Player + "TextStatus", "Registered"), screen);
            Assert.Contains(text("ScrWorldWar/MyCard/txtMyName", "Lv.20 LeafGenin"), screen);
            Assert.Contains(Run.Text("ScrWorldWar/MyCard/TextStatus", "Not registered"), screen);
            // With players listed, the empty-list text is absent.
            Assert.DoesNotContain("ScrWorldWar/TextEmpty", screen);

            // Clearing the player table and returning an empty team leaves no rows, so TextEmpty
            // shows and my card's name is blank.
            using (Run.Procedure("P4WorldWarStatus", d => d[0].AsArray().Clear()))
            using (Run.Procedure("P3WorldWarTeam", "[[]]"))
                Run.Open("SceneWorldWar");
            screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrWorldWar/TextEmpty", "No players registered yet"), screen);
            Assert.Contains(text("ScrWorldWar/MyCard/txtMyName", ""), screen);
        }

        [Fact]
        public void RegisterReloadsTheListWithMeRegisteredOrSaysWhyNot()
        {
            Run.Open("SceneWorldWar");
            using (Run.Procedure("P4WorldWarStatus", d =>
            {
                // For the reload after registering, the player list gains a row for the player and
                // Rank in the second table's first row is set empty; the card then reads
                // Registered.
                d[0].AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse("{\"PlayerLv\":20,\"PlayerName\":\"LeafGenin\",\"ServerName\":\"S1 - Konoha\",\"Rank\":\"\",\"Img1\":\"ninja/21\",\"Img2\":null,\"Img3\":null}"));
                d[1][0]["Rank"] = "";
            }))
                Run.Do("click ScrWorldWar/btnRegister");
            string screen = Run.Do("show");
            // Registering posts an empty JSON object.
            Assert.Equal("{}", Run.Body("/api/worldwar/register"));
            Assert.Contains(Run.Text("ScrWorldWar/panelNotice/txtNotice", "Registered!"), screen);
            Assert.Contains(Run.Text("ScrWorldWar/MyCard/TextStatus", "Registered"), screen);
            Assert.Contains(text(Player + "TextName", "Lv.20 LeafGenin"), screen);

            // The register reply carries its result as a string; "7" maps to the top-30 rank
            // notice.
            using (Run.ServerPath("/api/worldwar/register", "{\"result\":\"7\"}"))
                Run.Do("click ScrWorldWar/btnRegister");
            Assert.Contains(Run.Text("ScrWorldWar/panelNotice/txtNotice", "Reach Top 30 in Rank to join World War!"), Run.Do("show"));
            // A reply with HTTP status 500 gets the generic error notice.
            using (Run.ServerPath("/api/worldwar/register", "{\"$status\":500}"))
                Run.Do("click ScrWorldWar/btnRegister");
            Assert.Contains(Run.Text("ScrWorldWar/panelNotice/txtNotice", "Error!"), Run.Do("show"));
        }
    }
}
