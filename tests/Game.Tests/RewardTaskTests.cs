/*
 * Drives the level-up gift ladder, daily gift, mission, story task and gallery screens through Run
 * commands, then checks the text dump that "show" returns. In that dump each element is a "text",
 * "button" or "object" line, and a disabled button has "(not interactable)" appended. Each test
 * enters its scene with toScene and works against the default server answers. A using block around
 * Run.Procedure or Run.ServerPath swaps one answer for the steps inside it. Requests are read back
 * through Server.Requests, Run.Sql, Run.Body and calls, and the line builders text, notice and
 * info come from RewardTests through the static import.
 */
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.RewardTests;

namespace Game.Tests
{
    /// <summary>Rewards and tasks: level-up gifts, daily gift, missions, story tasks, gallery.</summary>
    public class RewardTaskTests
    {
        // ========== level-up gifts ==========

        const string Ladder = "ScrGift/GiftViewport/GiftList/Gift";

        /// <summary>
        /// Ladder rows are addressed by tier number appended to Ladder, so Ladder + "2" is tier 2.
        /// With the default answers the player is level 20: tier 1 is claimed, tiers 2, 3 and 4 are
        /// the three ready gifts, and tier 5 stays locked until level 25, so it has no claim
        /// button.
        /// </summary>
        [Fact]
        public void GiftLadderShowsTheLevelAndClaimsOneReadyGift()
        {
            toScene("SceneGift");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrGift/GiftHeader/TextLv", Lang.T("Lv ") + "20"), screen);
            Assert.Contains(text("ScrGift/GiftHeader/TextNext", Lang.T("Next: Lv ") + "25"), screen);
            Assert.Contains(text("ScrGift/GiftHeader/TextReady", "3 " + Lang.T("gifts ready")), screen);
            Assert.Contains(Run.Text(Ladder + "1/Body/TextClaimed", "Claimed"), screen);
            Assert.Contains("button " + Ladder + "2/Body/ButtonClaim", screen);
            Assert.Contains(text(Ladder + "5/Body/TextLock", Lang.T("Reach Lv ") + "25"), screen);
            Assert.Contains(Run.Text(Ladder + "6/Body/TextBig", "Big milestone"), screen);
            Assert.DoesNotContain(Ladder + "5/Body/ButtonClaim", screen);

            // Claiming tier 2 sends that tier to P1GiftClaim, marks the row claimed, lowers the
            // ready count from 3 to 2 and shows the tier's gold in the reveal.
            Run.Do("click " + Ladder + "2/Body/ButtonClaim");
            Assert.Equal("EXECUTE dbo.P1GiftClaim @Tier = 2", Run.Sql("P1GiftClaim"));
            screen = Run.Do("show");
            Assert.Contains(Run.Text(Ladder + "2/Body/TextClaimed", "Claimed"), screen);
            Assert.Contains(text("ScrGift/GiftHeader/TextReady", "2 " + Lang.T("gifts ready")), screen);
            Assert.Contains(text("ScrGift/panelReveal/TextRevealLabel", "x10000"), screen);

            Run.Do("wait 3");
            Run.Do("click ScrGift/btnInfo");
            Assert.Contains(info("ScrGift"), Run.Do("show"));
        }

        /// <summary>
        /// Claim-all sends one P1GiftClaim per ready tier, in tier order. The single reveal adds
        /// them up: x60000 here against x10000 for tier 2 alone in the ladder test.
        /// </summary>
        [Fact]
        public void ClaimAllTakesEveryReadyGiftAndAFailureKeepsTheRestReady()
        {
            toScene("SceneGift");
            Run.Do("click ScrGift/ButtonClaimAll");
            // Each body ends in the tier followed by a quote and a brace. Splitting on spaces and
            // trimming those two characters from the last piece leaves the tier, so a body ending
            // in @Tier = 3"} gives "3".
            Assert.Equal(new[] { "2", "3", "4" }, Server.Requests.Where(r => r.Body.Contains("P1GiftClaim")).Select(r => r.Body.Split(' ').Last().TrimEnd('"', '}')));
            string screen = Run.Do("show");
            // Gold from the three tiers comes as one reward.
            Assert.Contains(text("ScrGift/panelReveal/TextRevealLabel", "x60000"), screen);
            // With nothing left to claim, the button turns off and its label names the next level
            // to reach, 25, the level of the locked tier 5.
            Assert.Contains("button ScrGift/ButtonClaimAll (not interactable)", screen);
            Assert.Contains(text("ScrGift/ButtonClaimAll/Text (TMP)", Lang.T("Reach Lv ") + "25"), screen);

            // Re-entering the scene clears the earlier requests from Server.Requests: three claims
            // were sent above, yet only one P1GiftClaim is counted below.
            toScene("SceneGift");
            // A Result 0 on the first claim stops the run there. Only one request goes out, tier 2
            // keeps its claim button, and the label still offers all three.
            using (Run.Procedure("P1GiftClaim", "[[{\"Result\": 0}]]"))
                Run.Do("click ScrGift/ButtonClaimAll");
            screen = Run.Do("show");
            Assert.Contains(notice("ScrGift", "Claim failed!"), screen);
            Assert.Equal(1, Server.Requests.Count(r => r.Body.Contains("P1GiftClaim")));
            Assert.Contains("button " + Ladder + "2/Body/ButtonClaim", screen);
            Assert.Contains(text("ScrGift/ButtonClaimAll/Text (TMP)", Lang.T("Claim all") + " (3)"), screen);
        }

        // ========== daily gift ==========

        const string Days = "ScrGiftDay/dayImages[";

        [Fact]
        public void DailyGiftChecksInThenClaimsTodayAndTurnsAwayOtherDays()
        {
            toScene("SceneGiftDay");
            // Only SQL requests are kept, in the order sent. Comparing the two positions shows the
            // check-in procedure goes out before P3GiftDay loads the week.
            string[] asked = Server.Requests.Where(r => r.Path.StartsWith("/api/sql/")).Select(r => r.Body).ToArray();
            Assert.True(System.Array.FindIndex(asked, b => b.Contains("P0GiftDayCheckIn")) < System.Array.FindIndex(asked, b => b.Contains("P3GiftDay")));
            string screen = Run.Do("show");
            Assert.Contains(text("ScrGiftDay/txtFrom", Lang.T("From: ") + "14/12/2026"), screen);
            Assert.Contains(text("ScrGiftDay/txtTo", Lang.T("To: ") + "20/12/2026"), screen);

            Run.Do("click " + Days + "3]");
            Assert.Equal("EXECUTE dbo.P1GiftDayClaim @Day = 4", Run.Sql("P1GiftDayClaim"));
            Assert.Contains(Run.Text("ScrGiftDay/panelReveal/TextRevealLabel", "Claimed!"), Run.Do("show"));
            Run.Do("wait 2");

            // Already claimed, missed and future days are answered here, without the server.
            Run.Do("click " + Days + "0]");
            // Under the default answers, index 0 is a claimed day, index 1 a missed one and index
            // 5 a day after today; each gets its own notice.
            Assert.Contains(notice("ScrGiftDay", "Claimed"), Run.Do("show"));
            Run.Do("wait 2.5");
            Run.Do("click " + Days + "1]");
            Assert.Contains(notice("ScrGiftDay", "Missed"), Run.Do("show"));
            Run.Do("wait 2.5");
            Run.Do("click " + Days + "5]");
            Assert.Contains(notice("ScrGiftDay", "Locked"), Run.Do("show"));
            Assert.Equal(1, calls("P1GiftDayClaim"));
            Run.Do("wait 2.5");

            // Tapping today again while P1GiftDayClaim answers Result 0 gives the failure notice
            // instead of the claim reveal.
            using (Run.Procedure("P1GiftDayClaim", "[[{\"Result\": 0}]]"))
                Run.Do("click " + Days + "3]");
            Assert.Contains(notice("ScrGiftDay", "Claim failed!"), Run.Do("show"));
            Run.Do("click ScrGiftDay/btnInfo");
            Assert.Contains(info("ScrGiftDay"), Run.Do("show"));
        }

        /// <summary>
        /// The make-up button first opens a yes/no panel, and rejecting sends nothing. Confirming
        /// spends the diamond, updates the shared ScrMain.strDiamond string and loads the week
        /// again. That is why P3GiftDay is counted twice: once on entry and once after the make-up.
        /// </summary>
        [Fact]
        public void MakeUpAsksThenSpendsDiamondAndIsRefusedWithoutIt()
        {
            toScene("SceneGiftDay");
            Run.Do("click ScrGiftDay/btnMakeup");
            Assert.Contains(Run.Text("ScrGiftDay/panelYesNo/txtYesNo", "Spend 100 Diamond to make up a missed day?"), Run.Do("show"));
            Run.Do("click ScrGiftDay/panelYesNo/btnYesReject");
            Assert.Equal(0, calls("P1GiftDayMakeup"));
            Run.Do("click ScrGiftDay/btnMakeup");
            Run.Do("click ScrGiftDay/panelYesNo/btnYesConfirm");
            Assert.Contains(notice("ScrGiftDay", "Make-up successful!"), Run.Do("show"));
            Assert.Equal("1250", ScrMain.strDiamond);
            Assert.Equal(2, calls("P3GiftDay"));
            Run.Do("wait 2.5");

            // A Result 0 from P1GiftDayMakeup gives one notice that covers both refusals: too
            // little diamond, or no missed day.
            using (Run.Procedure("P1GiftDayMakeup", "[[{\"Result\": 0}]]"))
            {
                Run.Do("click ScrGiftDay/btnMakeup");
                Run.Do("click ScrGiftDay/panelYesNo/btnYesConfirm");
            }
            Assert.Contains(notice("ScrGiftDay", "Cannot make up (not enough Diamond or nothing missed)"), Run.Do("show"));

            // Every day unlocked: nothing to make up.
            string week = string.Join(", ", Enumerable.Range(1, 7).Select(d => "{\"Day\": " + d + ", \"Unlocked\": 1, \"Claimed\": 1, \"GiftImg\": null, \"Today\": 7, \"WeekStartText\": \"14/12/2026\", \"WeekEndText\": \"20/12/2026\"}"));
            using (Run.Procedure("P3GiftDay", "[[" + week + "]]"))
                toScene("SceneGiftDay");
            Assert.DoesNotContain("button ScrGiftDay/btnMakeup", Run.Do("show"));
        }

        // ========== missions ==========

        const string Row = "ScrMission/ScrollMission/Viewport/content/rowTemplate(Clone)/";

        /// <summary>
        /// Every tab is built from one P3MissionList load, and switching tabs makes no new request,
        /// as the single call counted at the end shows. A row's bar pairs the count with its
        /// percentage: one of three reads "1/3  33%", with 33.3 shown as 33.
        /// </summary>
        [Fact]
        public void MissionsShowEachTabWithItsRowsDotsAndProgress()
        {
            toScene("SceneMission");
            string screen = Run.Do("show");
            Assert.Contains(text(Row + "txtName", "Log in today"), screen);
            Assert.Contains(text(Row + "bar/txtPct", "1/3  33%"), screen);
            Assert.Contains(Run.Text(Row + "btnAct/txtAct", "Claim"), screen);
            Assert.Contains(Run.Text(Row + "btnAct/txtAct", "Go"), screen);
            Assert.Contains(Run.Text(Row + "btnAct/txtAct", "Claimed"), screen);
            Assert.Contains(text("ScrMission/PanelTop/BarTab/txtTabPct", "50%"), screen);
            // Tabs 0 and 2 carry a dot and tab 1 has none. Tab 0 also shows the claim-all button,
            // which is absent once tab 1 is chosen.
            Assert.Contains("object ScrMission/dotTabs[0]", screen);
            Assert.Contains("object ScrMission/dotTabs[2]", screen);
            Assert.DoesNotContain("object ScrMission/dotTabs[1]", screen);
            Assert.Contains("button ScrMission/PanelTop/ButtonClaimAll", screen);
            Assert.Contains("text ScrMission/txtReset: \"" + Lang.T("Resets in") + " ", screen);

            Run.Do("click ScrMission/btnTabs[1]");
            screen = Run.Do("show");
            Assert.Contains(text(Row + "txtName", "Draw 10 ninjas"), screen);
            Assert.DoesNotContain("Log in today", screen);
            Assert.Contains("button " + Row + "imgIcon", screen);
            Assert.DoesNotContain("ScrMission/PanelTop/ButtonClaimAll", screen);
            // The chosen tab is remembered in PlayerPrefs under MissionTab.
            Assert.Equal(1, PlayerPrefs.GetInt("MissionTab"));

            // Tab 3 holds locked rows: their action button is disabled and reads Locked, the reset
            // countdown is blank, and the tab bar reads 10%.
            Run.Do("click ScrMission/btnTabs[3]");
            screen = Run.Do("show");
            Assert.Contains("button " + Row + "btnAct (not interactable)", screen);
            Assert.Contains(Run.Text(Row + "btnAct/txtAct", "Locked"), screen);
            Assert.Contains(text("ScrMission/txtReset", ""), screen);
            Assert.Contains(text("ScrMission/PanelTop/BarTab/txtTabPct", "10%"), screen);

            Run.Do("click ScrMission/btnInfo");
            Assert.Contains(info("ScrMission"), Run.Do("show"));
            Assert.Equal(1, calls("P3MissionList"));
        }

        /// <summary>
        /// A row's Claim button only opens ClaimPopup with the reward. P1MissionClaim2 goes out,
        /// with the row's mission id 101, when the popup's own claim button is pressed, and the
        /// list is then loaded again.
        /// </summary>
        [Fact]
        public void ClaimingAMissionOrAllOfATabGoesThroughTheRewardsPopup()
        {
            toScene("SceneMission");
            Run.Do("click " + Row + "btnAct");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrMission/ClaimPopup/Panel/Gift/Name", ScrCommon.ItemName("Sushi")), screen);
            Assert.Equal(0, calls("P1MissionClaim2"));
            Run.Do("click ScrMission/ClaimPopup/Panel/ButtonClaim");
            Assert.Equal("EXECUTE dbo.P1MissionClaim2 @MissionId = 101", Run.Sql("P1MissionClaim2"));
            Assert.Contains(notice("ScrMission", "Received"), Run.Do("show"));
            Assert.Equal(2, calls("P3MissionList"));
            Run.Do("wait 2.5");

            // Claim-all on tab 2 goes through the same popup and sends the tab number to
            // P2MissionClaimAll. The notice counts the missions claimed, here one.
            Run.Do("click ScrMission/btnTabs[2]");
            Run.Do("click ScrMission/PanelTop/ButtonClaimAll");
            Run.Do("click ScrMission/ClaimPopup/Panel/ButtonClaim");
            Assert.Equal("EXECUTE dbo.P2MissionClaimAll @Tab = 2", Run.Sql("P2MissionClaimAll"));
            Assert.Contains(text("ScrMission/panelNotice/txtNotice", Lang.T("Claimed rewards from ") + "1" + Lang.T(" missions")), Run.Do("show"));
            Run.Do("wait 2.5");

            // Result 2 from P1MissionClaim2 shows the full-slot notice.
            using (Run.Procedure("P1MissionClaim2", "[[{\"Result\": 2}]]"))
            {
                Run.Do("click " + Row + "btnAct");
                Run.Do("click ScrMission/ClaimPopup/Panel/ButtonClaim");
            }
            Assert.Contains(notice("ScrMission", "Full slot!"), Run.Do("show"));
            Assert.Equal(3, calls("P3MissionList"));
        }

        /// <summary>
        /// On tab 1 the row icon is a button that previews the box's rewards in the same popup,
        /// with quantities shortened as in 50K and no claim button. Tapping the popup itself closes
        /// it. The row's Go button leaves for the scene of the objective, here SceneHouse1.
        /// </summary>
        [Fact]
        public void MissionGiftBoxPreviewsItsRewardsAndGoOpensTheObjective()
        {
            toScene("SceneMission");
            Run.Do("click ScrMission/btnTabs[1]");
            Run.Do("click " + Row + "imgIcon");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrMission/ClaimPopup/Panel/Gift/Name", ScrCommon.DbName("Ninja chest", "Rương nhẫn giả")), screen);
            Assert.Contains(text("ScrMission/ClaimPopup/Panel/Gift/Quantity/Text", "50K"), screen);
            Assert.DoesNotContain("ScrMission/ClaimPopup/Panel/ButtonClaim", screen);
            Run.Do("click ScrMission/ClaimPopup");
            Assert.DoesNotContain("ScrMission/ClaimPopup", Run.Do("show"));

            Run.Do("click " + Row + "btnAct");
            Assert.Equal("SceneHouse1", Run.Scene);
        }

        // ========== story tasks ==========

        const string Map = "ScrTaskDetail/panelTask/";
        const string Detail = "ScrTaskDetail/panelTaskDetail/";
        /// <summary>
        /// Chapter and Mission are paths shared by every cloned chapter button and mission row, so
        /// a Contains check on them matches any clone.
        /// </summary>
        const string Chapter = Detail + "ScrollHeader/Viewport/contentChapterHeader/ButtonChapter(Clone)";
        const string Mission = Detail + "ScrollList/Viewport/contentChapterList/PanelChildChapter(Clone)/";

        /// <summary>
        /// The map opens on its first page with no previous arrow. Three next taps, each followed
        /// by half a second for the page to move, reach the last page, where the next arrow is
        /// gone.
        /// </summary>
        [Fact]
        public void StoryMapLocksLaterTasksAndPagesWithArrowsAndSwipes()
        {
            toScene("SceneStory");
            string screen = Run.Do("show");
            Assert.Contains("object " + Map + "contentTask/PanelStory1/Image1_1", screen);
            Assert.Contains("object " + Map + "contentTask/PanelStory1/Image2_4", screen);
            Assert.Contains("object " + Map + "contentTask/PanelStory4/Image28_4", screen);
            Assert.DoesNotContain("Image2_1", screen);
            Assert.DoesNotContain("button " + Map + "story/btnPrevious", screen);
            Assert.Contains("button " + Map + "story/btnNext", screen);

            for (int i = 0; i < 3; i++) { Run.Do("click " + Map + "story/btnNext"); Run.Do("wait 0.5"); }
            screen = Run.Do("show");
            Assert.DoesNotContain("button " + Map + "story/btnNext", screen);
            Assert.Contains("button " + Map + "story/btnPrevious", screen);

            // A drag on the map: short ones snap back, long ones turn the page.
            Run.Do("drag " + Map + "story 60 0");
            Run.Do("wait 1");
            Run.Do("drag " + Map + "story -300 0");   // not past the last page
            Run.Do("wait 1");
            Assert.DoesNotContain("button " + Map + "story/btnNext", Run.Do("show"));
            // A 300-pixel drag the other way turns back one page, so the next arrow comes back.
            Run.Do("drag " + Map + "story 300 0");
            Run.Do("wait 1");
            Assert.Contains("button " + Map + "story/btnNext", Run.Do("show"));
        }

        /// <summary>
        /// OpenTask 1 hides the story map and lists the task's chapters. Only chapters within the
        /// progress are interactable, and missions are listed only up to the progress, so 1-3
        /// appears but 2-1 does not.
        /// </summary>
        [Fact]
        public void OpeningATaskListsItsChaptersAndMissionsUpToTheProgress()
        {
            toScene("SceneStory");
            Run.Do("call ScrTaskDetail.OpenTask 1");
            string screen = Run.Do("show");
            Assert.DoesNotContain("ScrTaskDetail/panelTask/story", screen);
            Assert.Contains("button " + Chapter + "\n" + text(Chapter + "/Text (TMP)", "Konoha Gate"), screen);
            Assert.Contains("button " + Chapter + " (not interactable)\n" + text(Chapter + "/Text (TMP)", "Forest of Death"), screen);
            Assert.Contains(text(Mission + "TextNo", "1-3"), screen);
            Assert.Contains(text(Mission + "TextEnergy", Lang.T("Energy: ") + "6"), screen);
            Assert.Contains(text(Mission + "TextExp", Lang.T("Exp: ") + "160"), screen);
            Assert.Contains(text(Mission + "TextContent", "Defeat the rogue ninja on the wall.") + "\n" + "button " + Mission + "ButtonExecute (not interactable)", screen);
            Assert.DoesNotContain(text(Mission + "TextNo", "2-1"), screen);

            // Progress in the second chapter: it opens there, and the first chapter's button switches back.
            Run.Do("click " + Detail + "btnBack");
            // Progress Scid 4 from P1GetTaskProgress reaches the second chapter, so the list opens
            // there with 2-1 and without 1-1.
            using (Run.Procedure("P1GetTaskProgress", "[[{\"Scid\": 4}]]"))
                Run.Do("call ScrTaskDetail.OpenTask 1");
            screen = Run.Do("show");
            Assert.Contains(text(Mission + "TextNo", "2-1"), screen);
            Assert.Contains(text(Mission + "TextContent", "Beat the snake summoner at the tower.") + "\n" + "button " + Mission + "ButtonExecute (not interactable)", screen);
            Assert.DoesNotContain(text(Mission + "TextNo", "1-1"), screen);
            Run.Do("click " + Chapter);
            screen = Run.Do("show");
            Assert.Contains(text(Mission + "TextNo", "1-1"), screen);
            Assert.DoesNotContain(text(Mission + "TextNo", "2-1"), screen);

            // Back removes the detail panel and brings the map back with its arrows.
            Run.Do("click " + Detail + "btnBack");
            screen = Run.Do("show");
            Assert.DoesNotContain(Detail, screen);
            Assert.Contains("button " + Map + "story/btnNext", screen);
        }

        /// <summary>
        /// The try/finally resets the static BattleContext.SkipAnimation even when an assertion
        /// fails, so later tests do not inherit the auto-skip setting made here.
        /// </summary>
        [Fact]
        public void FightingAMissionOpensTheReplayAndItsCloseRefreshesTheTask()
        {
            try
            {
                // An account with auto-skip: the toggle's panel shows and the choice goes to the replay.
                using (Run.Procedure("P4MainLoad", d => d[0][0]["AutoSkip"] = 1))
                    toScene("SceneStory");
                Assert.Contains("object ScrTaskDetail/panelAutoSkip", Run.Do("show"));
                Run.Do("call ScrTaskDetail.OpenTask 1");
                // Toggling saves the choice as autoSkipBattle in PlayerPrefs.
                Run.Do("click " + Detail + "tglAutoSkip");
                Assert.Equal(1, PlayerPrefs.GetInt("autoSkipBattle"));

                Run.Do("click " + Mission + "ButtonExecute");
                // Only the first 42 characters of the /api/battle body are compared, exactly the
                // length of the expected prefix, so the fields after atkOrDef are not pinned.
                Assert.Equal("{\"opponentId\":1,\"isBot\":true,\"atkOrDef\":1,", Run.Body("/api/battle").Substring(0, 42));
                // The replay scene is loaded while SceneStory stays the current scene, and the
                // game id from the battle answer ends up in BattleContext.IdGame.
                Assert.True(SceneManager.GetSceneByName("SceneReplay_9vs9").IsValid());
                Assert.Equal("SceneStory", Run.Scene);
                Assert.Equal(9201, BattleContext.IdGame);
                Run.Do("wait 0.5");
                Assert.Contains("button ScrReplay_9vs9/panelEnd/buttonClose", Run.Do("show"));

                // Closing the replay refreshes the progress and the main data, then shows the item won.
                int progress = calls("P1GetTaskProgress"), main = calls("P2Main");
                using (Run.Procedure("P1GetTaskProgress", "[[{\"Scid\": 3}]]"))
                    Run.Do("call ScrReplay_9vs9.close");
                Assert.Equal(progress + 1, calls("P1GetTaskProgress"));
                Assert.Equal(main + 1, calls("P2Main"));
                string screen = waitFor(text("ScrTaskDetail/panelReveal/txtRevealLabel", "Energy potion"));
                Assert.Contains(text("ScrTaskDetail/panelReveal/txtRevealLabel", "Energy potion"), screen);
                // The trailing newline pins the execute button's whole line, so after the close,
                // with progress Scid 3, that button must be enabled.
                Assert.Contains(text(Mission + "TextContent", "Defeat the rogue ninja on the wall.") + "\n" + "button " + Mission + "ButtonExecute\n", screen);
            }
            finally { BattleContext.SkipAnimation = false; }
        }

        /// <summary>
        /// Each refusal from /api/battle gets its own answer on screen. Error Locked gives the
        /// stage-locked notice, a 500 status gives the empty-team notice, and Error NoEnergy opens
        /// the energy top-up prefab instead of the replay.
        /// </summary>
        [Fact]
        public void FightRefusalsShowTheirNoticeOrTheEnergyTopUp()
        {
            toScene("SceneStory");
            Run.Do("call ScrTaskDetail.OpenTask 1");
            using (Run.ServerPath("/api/battle", "{\"Error\": \"Locked\", \"Id\": 0}"))
                Run.Do("click " + Mission + "ButtonExecute");
            Assert.Contains(notice("ScrTaskDetail", "Stage locked!"), Run.Do("show"));
            Run.Do("wait 2.5");
            using (Run.ServerPath("/api/battle", "{\"$status\": 500}"))
                Run.Do("click " + Mission + "ButtonExecute");
            Assert.Contains(notice("ScrTaskDetail", "Team has no ninja!"), Run.Do("show"));
            Run.Do("wait 2.5");
            using (Run.ServerPath("/api/battle", "{\"Error\": \"NoEnergy\", \"Id\": 0}"))
                Run.Do("click " + Mission + "ButtonExecute");
            Assert.False(SceneManager.GetSceneByName("SceneReplay_9vs9").IsValid());
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrTaskDetail/PrefabBeforePlot(Clone)/txtFight", "Fight"), screen);
            Assert.Contains(Run.Text("ScrTaskDetail/PrefabBeforePlot(Clone)/txtTitle", "Not enough Energy!"), screen);
        }

        [Fact]
        public void TaskSheetIsReadInBlocksOfFourteenAndProgressPastItUnlocksTheLastTask()
        {
            // A ver element anywhere is skipped, and an unfinished last block is left out.
            string sheet = File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Resources", "TaskSheet.xml"));
            // The ver element goes right before SCID 2. Three loose elements, fewer than a block
            // of fourteen, are placed before the closing tag.
            string cut = sheet.Replace("<SCID>2</SCID>", "<ver>2</ver><SCID>2</SCID>")
                .Replace("</TaskSheet>", "<SCID>6</SCID><SCIID>3</SCIID><SCPID1>2</SCPID1></TaskSheet>");
            toScene("SceneStory");
            // The edited sheet must be in taskXml before ParseXml runs, and ParseXml before
            // OpenTask. Both calls sit inside the using, so the Scid 99 answer is the progress
            // OpenTask reads.
            var detail = Object.FindObjectsByType<ScrTaskDetail>()[0];
            detail.taskXml = new TextAsset(cut);
            using (Run.Procedure("P1GetTaskProgress", "[[{\"Scid\": 99}]]"))
            {
                Run.Do("call ScrTaskDetail.ParseXml");
                Run.Do("call ScrTaskDetail.OpenTask 1");
            }
            string screen = Run.Do("show");
            // Progress 99 lies past every parsed block, so 2-2 is the last row shown and no 2-3
            // row appears. Its execute button is enabled and the second chapter is no longer
            // disabled.
            Assert.Contains(text(Mission + "TextNo", "2-2"), screen);
            Assert.DoesNotContain(text(Mission + "TextNo", "2-3"), screen);
            Assert.Contains(text(Mission + "TextContent", "Beat the snake summoner at the tower.") + "\n" + "button " + Mission + "ButtonExecute\n", screen);
            Assert.DoesNotContain(" (not interactable)\n" + text(Chapter + "/Text (TMP)", "Forest of Death"), screen);
        }

        // ========== gallery ==========

        const string Ninjas = "ScrGallery/panelNinja/ScrollNinja/Viewport/panel/item(Clone)/";
        const string Equips = "ScrGallery/panelEquip/ScrollEquip/Viewport/panel2/item2(Clone)/";

        /// <summary>
        /// Ninja cards list known names first, and the unknown ones carry a TextUnknown object; the
        /// equipment panel is hidden until btnEquip. Star tabs run from 5 down to 3 with no tab for
        /// zero stars. The selected tab, TabAll at first, is the disabled one.
        /// </summary>
        [Fact]
        public void GalleryShowsBothCollectionsSwitchesAndFiltersByStar()
        {
            toScene("SceneGallery");
            string screen = Run.Do("show");
            Assert.Contains(text(Ninjas + "TextName", "Naruto") + "\n" + text(Ninjas + "TextName", "Madara") + "\nobject " + Ninjas + "TextUnknown", screen);
            Assert.Contains(text(Ninjas + "TextName", ScrCommon.DbName("Unknown scout", "Trinh sát bí ẩn")), screen);
            Assert.DoesNotContain(Equips, screen);
            const string tabs = "ScrGallery/panelNinja/StarTabs/";
            Assert.Contains("button " + tabs + "TabAll (not interactable)", screen);
            Assert.True(screen.IndexOf(tabs + "TabStar5") < screen.IndexOf(tabs + "TabStar4") && screen.IndexOf(tabs + "TabStar4") < screen.IndexOf(tabs + "TabStar3"));
            Assert.DoesNotContain(tabs + "TabStar0", screen);

            Run.Do("click " + tabs + "TabStar5");
            screen = Run.Do("show");
            Assert.Contains(text(Ninjas + "TextName", "Madara"), screen);
            Assert.DoesNotContain("Sakura", screen);
            Assert.Contains("button " + tabs + "TabStar5 (not interactable)", screen);
            // A disabled control is not clicked: Run.Do returns a "... is not interactable"
            // message instead.
            Assert.Equal(tabs + "TabStar5 is not interactable", Run.Do("click " + tabs + "TabStar5"));
            Run.Do("click " + tabs + "TabAll");
            Assert.Contains("Sakura", Run.Do("show"));

            // Switching to equipment hides the ninja list and offers btnNinja to switch back.
            Run.Do("click ScrGallery/btnEquip");
            screen = Run.Do("show");
            Assert.Contains(text(Equips + "TextName", ScrCommon.DbName("Headband", "Băng trán")), screen);
            Assert.DoesNotContain(Ninjas, screen);
            Assert.Contains("button ScrGallery/btnNinja", screen);
            Run.Do("click ScrGallery/btnNinja");
            Assert.Contains(Ninjas, Run.Do("show"));
        }
    }
}
