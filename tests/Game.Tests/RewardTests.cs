/*
 * Holds the scene entry, request counting and screen-line helpers used by both test classes, and
 * tests the summon house with its deck carousel, keys, scratch card, lucky wheel, weekend exchange
 * and cat screens. Each test opens its screen from main with toScene and sends clicks with Run.Do.
 * It reads the server side through Server.Requests, Run.Sql and Run.Body, and matches the "show"
 * dump against lines built by text, notice and info. Run.Procedure changes a stored procedure's
 * answer and Run.ServerPath an HTTP path's answer for the steps inside a using block. waitFor
 * moves game time in quarter seconds until an animated result is on screen.
 */
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Draws and events: summon house and its deck, keys, scratch, lucky wheel, weekend exchange, cat.</summary>
    public class RewardTests
    {
        /// <summary>
        /// HTTP paths of the house draw and the key opening; Run.Body and calls take them directly,
        /// because calls also matches by path.
        /// </summary>
        const string Draw = "/api/reward/house-draw";
        const string Keys = "/api/reward/key-open";

        /// <summary>
        /// Three scenes are entered through their main-screen buttons, SceneHouse1 with two clicks,
        /// and any other name through ToScene.LoadScene. After one second the current scene must be
        /// the one asked for, so a wrong route fails here rather than later in the test.
        /// </summary>
        internal static void toScene(string scene)
        {
            Run.ToMain();
            if (scene == "SceneHouse1") { Run.Do("click ScrMain/btnHouse1"); Run.Do("click ScrMain/btnEnter1"); }
            else if (scene == "SceneScratch") Run.Do("click ScrMain/btnScratch");
            else if (scene == "SceneGiftDay") Run.Do("click ScrMain/btnGiftDay");
            else Run.Do("call ToScene.LoadScene " + scene);
            Run.Do("wait 1");
            Assert.Equal(scene, Run.Scene);
        }

        /// <summary>
        /// Counts requests sent to the given path, or whose body names the procedure as dbo. plus
        /// the name followed by a space or a quote. The end character keeps prefixes apart:
        /// "P1MissionClaim" would not count a body with dbo.P1MissionClaim2. The quote case catches
        /// a procedure sent with no parameters, such as EXECUTE dbo.P1Scratch at the end of the
        /// body's string.
        /// </summary>
        internal static int calls(string pathOrProc)
        {
            return Server.Requests.Count(q => q.Path == pathOrProc || q.Body.Contains("dbo." + pathOrProc + " ") || q.Body.Contains("dbo." + pathOrProc + "\""));
        }

        /// <summary>
        /// Builds a dump line such as text ScrHouse1/txtGold: "125,400", with the value quoted
        /// exactly as given.
        /// </summary>
        internal static string text(string path, string value) { return "text " + path + ": \"" + value + "\""; }
        /// <summary>
        /// Builds the panelNotice line under the screen's root through Run.Text, from the English
        /// notice.
        /// </summary>
        internal static string notice(string root, string english) { return Run.Text(root + "/panelNotice/txtNotice", english); }
        /// <summary>The line of an open info popup's text.</summary>
        internal static string info(string root) { return "text " + root + "/panelInfo/txtInfo: \""; }

        /// <summary>Runs game time until the screen shows the line (animations and auto runs take a while).</summary>
        internal static string waitFor(string line, float seconds = 10f)
        {
            // The screen is read before any wait, so a line already shown costs no game time. Each
            // round then waits 0.25 s and reads again, for at most 40 rounds at the default 10
            // seconds. The last screen is returned even when the line never appeared, leaving the
            // failure to the caller's Assert.Contains.
            string screen = Run.Do("show");
            for (float t = 0f; t < seconds && !screen.Contains(line); t += 0.25f)
            {
                Run.Do("wait 0.25");
                screen = Run.Do("show");
            }
            return screen;
        }

        // ========== summon house ==========

        [Fact]
        public void HouseDrawsAPackAndTheDrawRevealsTheNextPack()
        {
            // The house starts at 125,400 gold with pack 4 hidden. btn1 sends {"btn":1} and the
            // gold drops by 5,000 to 120,400, which is also stored unformatted in ScrMain.strGold;
            // the default answer opens btn4.
            toScene("SceneHouse1");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrHouse1/txtGold", "125,400"), screen);
            Assert.DoesNotContain("button ScrHouse1/btn4", screen);

            Run.Do("click ScrHouse1/btn1");
            Assert.Equal("{\"btn\":1}", Run.Body(Draw));
            screen = Run.Do("show");
            Assert.Contains(text("ScrHouse1/txtGold", "120,400"), screen);
            Assert.Contains("button ScrHouse1/btn4", screen);
            Assert.Equal("120400", ScrMain.strGold);

            // The 80K pack is spent by its draw and comes back when the answer opens it again.
            using (Run.ServerPath(Draw, "{\"Result\": 1, \"Gold\": 40400, \"NextBtn\": 0, \"Ninja\": \"33\", \"Star\": 5}"))
                Run.Do("click ScrHouse1/btn4");
            // The answer's Gold 40400 is 120400 less 80,000. With NextBtn 0, btn4 is gone after
            // the draw.
            Run.Do("wait 2");
            Assert.Equal("{\"btn\":4}", Run.Body(Draw));
            screen = Run.Do("show");
            Assert.Contains(text("ScrHouse1/txtGold", "40,400"), screen);
            Assert.DoesNotContain("button ScrHouse1/btn4", screen);

            Run.Do("click ScrHouse1/btnInfo");
            Assert.Contains(info("ScrHouse1"), Run.Do("show"));
            Run.Do("click ScrHouse1/panelInfo/btnCloseInfo");
            Assert.DoesNotContain(info("ScrHouse1"), Run.Do("show"));
        }

        /// <summary>
        /// Result codes 2, 3 and 9 are tried in turn. Each shows its own notice while the gold
        /// stays at 125,400 and btn2 never appears.
        /// </summary>
        [Fact]
        public void HouseRefusalsShowTheirNoticeAndKeepTheGold()
        {
            toScene("SceneHouse1");
            foreach (var c in new[] { new[] { "2", "Not enough Gold!" }, new[] { "3", "Full slot!" }, new[] { "9", "Failed!" } })
            {
                using (Run.ServerPath(Draw, "{\"Result\": " + c[0] + "}"))
                    Run.Do("click ScrHouse1/btn1");
                string screen = Run.Do("show");
                Assert.Contains(notice("ScrHouse1", c[1]), screen);
                Assert.Contains(text("ScrHouse1/txtGold", "125,400"), screen);
                Assert.DoesNotContain("button ScrHouse1/btn2", screen);
                Run.Do("wait 2.5");
            }
        }

        /// <summary>
        /// The run asks for confirmation first. Only the first draw is inside the override, which
        /// opens pack 2. The one-second wait lets the run send its second draw to btn2, the highest
        /// open pack below 80K, whose default answer opens btn4 and ends the run. Asking again
        /// while btn4 is open is refused on screen with no draw sent, so the count stays at 2.
        /// </summary>
        [Fact]
        public void GoTo80kDrawsTheHighestPackBelow80kUntilItOpens()
        {
            toScene("SceneHouse1");
            Run.Do("click ScrHouse1/btnGoto80k");
            Assert.Contains(text("ScrHouse1/panelYesNo/txtYesNo", Lang.T("This may cost a lot of Gold. Are you sure?")), Run.Do("show"));
            // The first draw opens the 5K pack; the run waits between draws, and the next answer opens 80K.
            using (Run.ServerPath(Draw, "{\"Result\": 1, \"Gold\": 124400, \"NextBtn\": 2, \"Ninja\": \"0\", \"Star\": 0}"))
                Run.Do("click ScrHouse1/panelYesNo/btnYesNoConfirm");
            Assert.Contains("button ScrHouse1/btnStop", Run.Do("show"));
            Run.Do("wait 1");
            var draws = Server.Requests.Where(r => r.Path == Draw).Select(r => r.Body).ToArray();
            Assert.Equal(new[] { "{\"btn\":1}", "{\"btn\":2}" }, draws);
            string screen = Run.Do("show");
            Assert.Contains(notice("ScrHouse1", "The 80K pack is open!"), screen);
            Assert.Contains("button ScrHouse1/btn4", screen);
            Assert.Contains("button ScrHouse1/btnGoto80k", screen);
            Assert.DoesNotContain("button ScrHouse1/btnStop", screen);

            Run.Do("wait 2.5");
            Run.Do("click ScrHouse1/btnGoto80k");
            Run.Do("click ScrHouse1/panelYesNo/btnYesNoConfirm");
            Assert.Contains(notice("ScrHouse1", "The 80K pack is already open!"), Run.Do("show"));
            Assert.Equal(2, calls(Draw));
        }

        /// <summary>
        /// Every draw inside the block is answered with NextBtn 2, so the ten requests end with
        /// {"btn":2}, and btnStop replaces btn10Time while a run is going. Pressing stop right
        /// after starting a second run still lets one draw go out, which gives eleven draws in all.
        /// </summary>
        [Fact]
        public void TenBurstsDrawTenTimesAndStopEndsARunAfterItsDraw()
        {
            toScene("SceneHouse1");
            using (Run.ServerPath(Draw, "{\"Result\": 1, \"Gold\": 124400, \"NextBtn\": 2, \"Ninja\": \"0\", \"Star\": 0}"))
            {
                Run.Do("click ScrHouse1/btn10Time");
                string screen = Run.Do("show");
                Assert.Contains("button ScrHouse1/btnStop", screen);
                Assert.DoesNotContain("button ScrHouse1/btn10Time", screen);
                // The notice keeps a {0} slot for the draw count, filled here with 10.
                string done = notice("ScrHouse1", "Done: {0} draws").Replace("{0}", "10");
                Assert.Contains(done, waitFor(done));
                Assert.Equal(10, calls(Draw));
                Assert.Equal("{\"btn\":2}", Run.Body(Draw));

                Run.Do("wait 2.5");
                Run.Do("click ScrHouse1/btn10Time");
                Run.Do("click ScrHouse1/btnStop");
            }
            string after = waitFor(notice("ScrHouse1", "Stopped"));
            Assert.Contains(notice("ScrHouse1", "Stopped"), after);
            Assert.Contains("button ScrHouse1/btn10Time", after);
            Assert.Equal(11, calls(Draw));
        }

        /// <summary>
        /// The deck on the main screen starts on page 2 of pages 0 to 4, so two next taps reach
        /// page 4 and four previous taps reach page 0. The content's x position tracks the page:
        /// one page is 720 wide, and a fifth of it is 144. A 100-pixel drag falls short and snaps
        /// back to 0, while a 200-pixel drag passes the limit and turns to -720.
        /// </summary>
        [Fact]
        public void HouseDeckStepsWithTheArrowsAndADragPastAFifthOfAPageTurnsIt()
        {
            Run.ToMain();
            // Lands on page 2 of 0..4: both arrows show; the arrows hide at the ends.
            Run.Do("click HouseCarousel/btnNext");
            Run.Do("click HouseCarousel/btnNext");
            Run.Do("wait 1");
            Assert.DoesNotContain("button HouseCarousel/btnNext", Run.Do("show"));
            for (int i = 0; i < 4; i++) Run.Do("click HouseCarousel/btnPrev");
            Run.Do("wait 1");
            string screen = Run.Do("show");
            Assert.DoesNotContain("button HouseCarousel/btnPrev", screen);
            Assert.Contains("button HouseCarousel/btnNext", screen);

            var content = (RectTransform)UnityEngine.Object.FindObjectsByType<HouseCarousel>()[0].GetComponent<UnityEngine.UI.ScrollRect>().content;
            Run.Do("drag HouseCarousel -100 0");
            Run.Do("wait 2");
            Assert.DoesNotContain("button HouseCarousel/btnPrev", Run.Do("show"));
            Assert.Equal(0f, content.anchoredPosition.x);
            Run.Do("drag HouseCarousel -200 0");
            Run.Do("wait 2");
            Assert.Contains("button HouseCarousel/btnPrev", Run.Do("show"));
            Assert.Equal(-720f, content.anchoredPosition.x);
        }

        // ========== keys ==========

        [Fact]
        public void KeysShowCountsAndOpenABronzeSilverAndGoldChest()
        {
            // Each open sends its key type: 1 for bronze, 2 for silver, 3 for gold. A successful
            // open loads P2KeyStatus again, which is why it is counted twice after the first open.
            toScene("SceneKey");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrKey/CardBronze/Pill/txtBronze", "x3"), screen);
            Assert.Contains(text("ScrKey/CardSilver/Pill/txtSilver", "x1"), screen);
            Assert.Contains(text("ScrKey/CardGold/Pill/txtGold", "x1"), screen);
            Assert.Contains(Run.Text("ScrKey/CardGold/btnGold/Text (TMP)", "Open"), screen);

            Run.Do("click ScrKey/CardBronze/btnBronze");
            Assert.Equal("{\"keyType\":1}", Run.Body(Keys));
            string reveal = text("ScrKey/panelReveal/txtRevealLabel", ScrCommon.ItemName("Sushi") + " x3");
            Assert.Contains(reveal, waitFor(reveal));
            Run.Do("wait 2");
            Assert.Equal(2, calls("P2KeyStatus"));

            Run.Do("click ScrKey/CardSilver/btnSilver");
            Assert.Equal("{\"keyType\":2}", Run.Body(Keys));
            Run.Do("wait 3");
            // A gold answer with IsMultiplier 1 shows the multiplier message in the reveal instead
            // of an item.
            using (Run.ServerPath(Keys, "{\"Result\": 1, \"IsMultiplier\": 1, \"TotalMultiplier\": 4}"))
                Run.Do("click ScrKey/CardGold/btnGold");
            Assert.Equal("{\"keyType\":3}", Run.Body(Keys));
            reveal = Run.Text("ScrKey/panelReveal/txtRevealLabel", "Next reward multiplied!");
            Assert.Contains(reveal, waitFor(reveal));
            Run.Do("wait 2");

            // No gold key left: the chest cannot be opened.
            using (Run.Procedure("P2KeyStatus", "[[{\"Bronze\": 2, \"Silver\": 0, \"Gold\": 0, \"MultBronze\": 1, \"MultSilver\": 1, \"MultGold\": 1}]]"))
            {
                // The reload after this bronze open gets zero gold keys from the override, so the
                // gold button turns off and reads No keys. The click that follows is refused by
                // Run.Do without a request, which keeps four key requests: bronze, silver, gold,
                // bronze.
                Run.Do("click ScrKey/CardBronze/btnBronze");
                Run.Do("wait 3");
            }
            screen = Run.Do("show");
            Assert.Contains("button ScrKey/CardGold/btnGold (not interactable)", screen);
            Assert.Contains(Run.Text("ScrKey/CardGold/btnGold/Text (TMP)", "No keys"), screen);
            Assert.Equal("ScrKey/CardGold/btnGold is not interactable", Run.Do("click ScrKey/CardGold/btnGold"));
            Assert.Equal(4, calls(Keys));
        }

        /// <summary>
        /// Result 2 gives the not-enough-keys notice and Result 0 the general failure notice.
        /// </summary>
        [Fact]
        public void KeyRefusalsShowANoticeAndKeepTheCounts()
        {
            toScene("SceneKey");
            using (Run.ServerPath(Keys, "{\"Result\": 2}"))
                Run.Do("click ScrKey/CardBronze/btnBronze");
            Assert.Contains(notice("ScrKey", "Not enough keys!"), Run.Do("show"));
            Run.Do("wait 2.5");
            using (Run.ServerPath(Keys, "{\"Result\": 0}"))
                Run.Do("click ScrKey/CardBronze/btnBronze");
            Assert.Contains(notice("ScrKey", "Action failed!"), Run.Do("show"));
            // A refusal reloads nothing.
            Assert.Equal(1, calls("P2KeyStatus"));
        }

        /// <summary>
        /// The guide opens on its info text. Tab1 replaces it with the treasure list: the bronze,
        /// silver and gold pools in that order, with rows giving a quantity and item, a percentage
        /// or a name. Tab0 goes back to the info.
        /// </summary>
        [Fact]
        public void KeyGuideOpensAndItsRewardsTabListsEachChestsPoolInOrder()
        {
            toScene("SceneKey");
            Run.Do("click ScrKey/btnInfo");
            string screen = Run.Do("show");
            Assert.Contains(info("ScrKey"), screen);
            Assert.Contains(Run.Text("ScrKey/panelInfo/Tab1/Text", "Rewards"), screen);

            Run.Do("click ScrKey/panelInfo/Tab1");
            screen = Run.Do("show");
            Assert.DoesNotContain(info("ScrKey"), screen);
            const string list = "ScrKey/panelListTreasure/Scroll View/Viewport/contentTreasure/";
            int bronze = screen.IndexOf(Run.Text(list + "Header1/Text", "Bronze Chest"));
            int silver = screen.IndexOf(Run.Text(list + "Header2/Text", "Silver Chest"));
            int gold = screen.IndexOf(Run.Text(list + "Header3/Text", "Gold Chest"));
            Assert.True(bronze >= 0 && bronze < silver && silver < gold);
            Assert.Contains(text(list + "Row/Text", "5000 X " + ScrCommon.DbName("Gold", "Vàng")), screen);
            Assert.Contains(text(list + "Row/Text", "12.5%"), screen);
            Assert.Contains(text(list + "Row/Text", ScrCommon.DbName("Weapon egg 5*", "Trứng vũ khí 5*")), screen);

            Run.Do("click ScrKey/panelListTreasure/Tab0");
            Assert.Contains(info("ScrKey"), Run.Do("show"));
            Run.Do("click ScrKey/panelInfo/btnCloseInfo");
            Assert.DoesNotContain(info("ScrKey"), Run.Do("show"));
        }

        // ========== scratch ==========

        const string Cells = "ScrScratch/cellImages[";

        /// <summary>
        /// Taps each cell from 0 to 8 except the listed indices, which the caller has already
        /// opened.
        /// </summary>
        static void scratchAll(params int[] except)
        {
            for (int i = 0; i < 9; i++) if (!except.Contains(i)) Run.Do("click " + Cells + i + "]");
        }

        /// <summary>
        /// The first tap on the free turn sends P1Scratch with no parameters and reveals that cell,
        /// 100 in cell 4. The balance stays 350 because the turn is free, and the label counts the
        /// cells scratched out of nine.
        /// </summary>
        [Fact]
        public void ScratchPlaysTheFreeTurnThenAsksBeforeAPaidRound()
        {
            toScene("SceneScratch");
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrScratch/textFreeToday", "Free today: 1 turn"), screen);
            Assert.Contains(text("ScrScratch/textYourDiamond", "350"), screen);

            Run.Do("click " + Cells + "4]");
            Assert.Equal("EXECUTE dbo.P1Scratch", Run.Sql("P1Scratch"));
            Run.Do("wait 1");
            screen = Run.Do("show");
            Assert.Contains(text("ScrScratch/cellTexts[4]", "100"), screen);
            Assert.Contains(text("ScrScratch/textFreeToday", Lang.T("Scratched ") + "1/9"), screen);
            Assert.Equal("350", ScrMain.strDiamond);

            // Scratching the rest asks the server nothing more; three tier-2 cells win the round.
            scratchAll(4);
            string won = text("ScrScratch/panelReveal/TextRevealLabel", "+100 " + Lang.T("Diamond"));
            Assert.Contains(won, waitFor(won));
            Assert.Equal(1, calls("P1Scratch"));
            Run.Do("wait 2");
            screen = Run.Do("show");
            // Once the free turn is used, the label shows the price per scratch and the board is
            // cleared, with cell 4 blank again.
            Assert.Contains(Run.Text("ScrScratch/textFreeToday", "Each scratch: 20 Diamond"), screen);
            Assert.Contains(text("ScrScratch/cellTexts[4]", ""), screen);

            // Paid: the first tap asks; cancelling sends nothing, confirming starts the round.
            Run.Do("click " + Cells + "0]");
            Assert.Contains(Run.Text("ScrScratch/panelScratchYesNo/txtScratchYesNo", "This will cost 20 Diamond. Continue scratching?"), Run.Do("show"));
            Run.Do("click ScrScratch/panelScratchYesNo/btnScratchReject");
            Assert.Equal(1, calls("P1Scratch"));
            Run.Do("click " + Cells + "0]");
            Run.Do("click ScrScratch/panelScratchYesNo/btnScratchConfirm");
            Assert.Equal(2, calls("P1Scratch"));

            Run.Do("click ScrScratch/btnInfo");
            Assert.Contains(info("ScrScratch"), Run.Do("show"));
        }

        /// <summary>
        /// A Result 0 refusal keeps the free turn on offer and leaves cell 2 blank even after a
        /// second.
        /// </summary>
        [Fact]
        public void ScratchWithoutDiamondIsRefusedAndTheBoardStaysShut()
        {
            toScene("SceneScratch");
            using (Run.Procedure("P1Scratch", "[[{\"Result\": 0}]]"))
                Run.Do("click " + Cells + "2]");
            string screen = Run.Do("show");
            Assert.Contains(notice("ScrScratch", "Not enough Diamond!"), screen);
            Assert.Contains(Run.Text("ScrScratch/textFreeToday", "Free today: 1 turn"), screen);
            Run.Do("wait 1");
            Assert.Contains(text("ScrScratch/cellTexts[2]", ""), Run.Do("show"));
        }

        /// <summary>
        /// Cells carry Pos 1 to 9 and Diamond equal to Pos times 10. Tier is Pos mod 3 plus 1,
        /// which gives tiers 2, 3, 1, 2, 3, 1, 2, 3, 1, three cells each. Cell index i shows
        /// position i+1, so cellTexts[0] reads 10 and cellTexts[8] reads 90, and the balance shown
        /// is NewDiamond, 330.
        /// </summary>
        [Fact]
        public void ScratchOutcomeComesFromTheServersCells()
        {
            // No tier matches WinTier 0: every cell shows its diamonds and the round is lost.
            string cells = string.Join(", ", Enumerable.Range(1, 9).Select(p =>
                "{\"Pos\": " + p + ", \"Img\": \"ninja/head/2" + p + "\", \"Diamond\": " + p * 10 + ", \"Tier\": " + (p % 3 + 1)
                + ", \"Result\": 1, \"WinTier\": 0, \"WinDiamond\": 0, \"IsFree\": 0, \"NewDiamond\": 330}"));
            toScene("SceneScratch");
            using (Run.Procedure("P1Scratch", "[[" + cells + "]]"))
                Run.Do("click " + Cells + "8]");
            scratchAll(8);
            string screen = waitFor(notice("ScrScratch", "Sorry, better luck next time!"));
            Assert.Contains(notice("ScrScratch", "Sorry, better luck next time!"), screen);
            for (int i = 0; i < 9; i++) Assert.Contains(text("ScrScratch/cellTexts[" + i + "]", ((i + 1) * 10).ToString()), screen);
            Assert.Contains(text("ScrScratch/textYourDiamond", "330"), screen);
            // Not a free round: the free turn is still there once the board resets.
            Run.Do("wait 2.5");
            Assert.Contains(Run.Text("ScrScratch/textFreeToday", "Free today: 1 turn"), Run.Do("show"));
        }

        // ========== lucky wheel ==========

        [Fact]
        public void WheelShowsStatusJackpotWinnersAndTheRanking()
        {
            // Balance and jackpot are shown with thousands separators. Ten spins cost 3,500, and
            // all 12 item images are enabled. In the rank panel, names come in rank order.
            toScene("SceneTurnplate");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrTurnplate/txtYourDiamond", "1,350"), screen);
            Assert.Contains(text("ScrTurnplate/txtGrandPrizeValue", "125,000"), screen);
            Assert.Contains(text("ScrTurnplate/txtPrize", Lang.T("Top Prize: ") + ScrCommon.ItemName("Susanoo blade")), screen);
            Assert.Contains(text("ScrTurnplate/ScrollLog/Viewport/contentLog/Row(Clone)/TextName", "KonohaFox"), screen);
            Assert.Contains(text("ScrTurnplate/ScrollLog/Viewport/contentLog/Row(Clone)/TextGift", ScrCommon.ItemName("Gold")), screen);
            Assert.Contains("button ScrTurnplate/btn1Time", screen);
            Assert.Contains(text("ScrTurnplate/btn10Time/txtDiamond(Clone)", "3,500"), screen);
            Assert.Equal(12, Enumerable.Range(0, 12).Count(i => UnityEngine.Object.FindObjectsByType<ScrTurnplate>()[0].imageItem[i].enabled));

            Run.Do("click ScrTurnplate/btnViewRank");
            screen = Run.Do("show");
            const string rank = "ScrTurnplate/panelRank/ScrollRank/Viewport/contentRank/Row(Clone)/";
            Assert.True(screen.IndexOf(text(rank + "TextName", "SandWall")) < screen.IndexOf(text(rank + "TextName", "KonohaFox")));
            Assert.Contains(text(rank + "TextRank", "3"), screen);
            Assert.Contains(text(rank + "TextScore", "140"), screen);
            Run.Do("click ScrTurnplate/panelRank/btnCloseRank");
            Assert.DoesNotContain("ScrTurnplate/panelRank/btnCloseRank", Run.Do("show"));

            Run.Do("click ScrTurnplate/btnInfo");
            Assert.Contains(info("ScrTurnplate"), Run.Do("show"));

            // Closed: the spin buttons are off, and the clock counts to the opening.
            using (Run.Procedure("P2TurnplateStatus", "[[{\"EventOpen\": 0, \"EventFrom\": \"2099-01-01 00:00:00\", \"EventTo\": \"2099-01-03 00:00:00\", \"Diamond\": 1350, \"Jackpot\": 125000, \"EquipName\": null, \"EquipImg\": null}]]"))
                toScene("SceneTurnplate");
            // With EventOpen 0 both spin buttons are disabled, and a null EquipName shows the top
            // prize as "-".
            screen = Run.Do("show");
            Assert.Contains("button ScrTurnplate/btn1Time (not interactable)", screen);
            Assert.Contains("button ScrTurnplate/btn10Time (not interactable)", screen);
            Assert.Contains(text("ScrTurnplate/txtPrize", Lang.T("Top Prize: ") + "-"), screen);
        }

        [Fact]
        public void WheelSpinsOnceAndTenTimesAfterAskingAndTurnsAwayAShortBalance()
        {
            toScene("SceneTurnplate");
            Run.Do("click ScrTurnplate/btn1Time");
            Assert.Contains(text("ScrTurnplate/panelYesNo/TextUpgradeYesNo", Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", "350")), Run.Do("show"));
            Run.Do("click ScrTurnplate/panelYesNo/ButtonUpgradeConfirm");
            Assert.Equal("EXECUTE dbo.P1TurnplateSpin @Times = 1", Run.Sql("P1TurnplateSpin"));
            Assert.Contains("button ScrTurnplate/btn1Time (not interactable)", Run.Do("show"));
            string reveal = text("ScrTurnplate/panelReveal/txtRevealLabel", ScrCommon.ItemName("Ninja chest"));
            Assert.Contains(reveal, waitFor(reveal));
            waitFor("button ScrTurnplate/btn1Time\n");
            Assert.Equal(2, calls("P3TurnplateLog"));
            Assert.Equal(2, calls("P2TurnplateStatus"));
            Assert.Contains("button ScrTurnplate/btn1Time", Run.Do("show"));

            Run.Do("click ScrTurnplate/btn10Time");
            Assert.Contains(text("ScrTurnplate/panelYesNo/TextUpgradeYesNo", Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", "3,500")), Run.Do("show"));
            // Result 2 gives the diamond notice and loads no log; Result 4 gives event closed. The
            // final reject sends nothing, which keeps three spin requests.
            using (Run.Procedure("P1TurnplateSpin", "[[{\"Result\": 2}]]"))
                Run.Do("click ScrTurnplate/panelYesNo/ButtonUpgradeConfirm");
            Assert.Equal("EXECUTE dbo.P1TurnplateSpin @Times = 10", Run.Sql("P1TurnplateSpin"));
            Assert.Contains(notice("ScrTurnplate", "Not enough Diamond!"), Run.Do("show"));
            Assert.Equal(2, calls("P3TurnplateLog"));
            Run.Do("wait 2.5");
            using (Run.Procedure("P1TurnplateSpin", "[[{\"Result\": 4}]]"))
            {
                Run.Do("click ScrTurnplate/btn1Time");
                Run.Do("click ScrTurnplate/panelYesNo/ButtonUpgradeConfirm");
            }
            Assert.Contains(notice("ScrTurnplate", "Event Closed!"), Run.Do("show"));
            Run.Do("wait 2.5");
            Run.Do("click ScrTurnplate/btn1Time");
            Run.Do("click ScrTurnplate/panelYesNo/ButtonUpgradeReject");
            Assert.Equal(3, calls("P1TurnplateSpin"));
        }

        /// <summary>
        /// Position is one-based, so 9 lights the border at index 8, and 15 lands on index 11. A
        /// jackpot reveal stays until btnRevealKeep is pressed, and only then is the log loaded
        /// again, going from 2 to 3 calls; this wait is allowed 15 seconds.
        /// </summary>
        [Fact]
        public void WheelLandsOnTheCellTheServerChoseAndAJackpotWaitsForKeep()
        {
            toScene("SceneTurnplate");
            var wheel = UnityEngine.Object.FindObjectsByType<ScrTurnplate>()[0];
            using (Run.Procedure("P1TurnplateSpin", "[[{\"Result\": 1, \"Position\": 9, \"IsJackpot\": 0, \"RewardImg\": \"item/3\", \"RewardName\": \"Weapon egg 5*\", \"RewardQty\": 1}]]"))
            {
                Run.Do("click ScrTurnplate/btn1Time");
                Run.Do("click ScrTurnplate/panelYesNo/ButtonUpgradeConfirm");
            }
            string reveal = text("ScrTurnplate/panelReveal/txtRevealLabel", ScrCommon.ItemName("Weapon egg 5*"));
            Assert.Contains(reveal, waitFor(reveal));
            Assert.Equal(new[] { 8 }, Enumerable.Range(0, 12).Where(i => wheel.imageBorder[i].gameObject.activeSelf));
            waitFor("button ScrTurnplate/btn1Time\n");

            // Past the last cell: it lands on the jackpot cell, and the reveal stays until Keep.
            using (Run.Procedure("P1TurnplateSpin", "[[{\"Result\": 1, \"Position\": 15, \"IsJackpot\": 1, \"RewardImg\": \"newui/diamond\", \"RewardQty\": 5000}]]"))
            {
                Run.Do("click ScrTurnplate/btn1Time");
                Run.Do("click ScrTurnplate/panelYesNo/ButtonUpgradeConfirm");
            }
            string keep = text("ScrTurnplate/panelRevealKeep/txtRevealKeepLabel", Lang.T("Jackpot!\n+") + "5000" + Lang.T(" Diamond"));
            Assert.Contains(keep, waitFor(keep, 15f));
            Assert.Equal(new[] { 11 }, Enumerable.Range(0, 12).Where(i => wheel.imageBorder[i].gameObject.activeSelf));
            Assert.Equal(2, calls("P3TurnplateLog"));
            Run.Do("click ScrTurnplate/panelRevealKeep/btnRevealKeep");
            Assert.DoesNotContain("ScrTurnplate/panelRevealKeep/txtRevealKeepLabel", Run.Do("show"));
            Assert.Equal(3, calls("P3TurnplateLog"));
        }

        // ========== weekend exchange ==========

        const string Gifts = "ScrCulture/giftRows[";

        /// <summary>
        /// Gift rows are zero-based in giftRows; row 0 is already owned, so its button is disabled.
        /// Counts above a thousand are shortened, 1500 as 1.5K and a cost of 2000 as x2K. A closed
        /// event with 3600 RemainSeconds counts down from 01:00:00, and its buttons read Not open.
        /// </summary>
        [Fact]
        public void ExchangeShowsTheRoundMaterialsGiftsAndTheCountdown()
        {
            toScene("SceneCulture");
            string screen = Run.Do("show");
            Assert.Contains("<color=#FFFFFF>2/3</color>", screen);
            Assert.Contains(text("ScrCulture/txtPill", "12"), screen);
            Assert.Contains(text("ScrCulture/txtDiamondItem", "1.5K"), screen);
            Assert.Contains(text("ScrCulture/txtChest", "3"), screen);
            Assert.Contains(text(Gifts + "1]/TextName", ScrCommon.DbName("Susanoo blade", "Kiếm Susanoo")), screen);
            Assert.Contains(text(Gifts + "2]/TextCostDiamond", "x2K"), screen);
            Assert.Contains("button " + Gifts + "0]/ButtonExchange (not interactable)", screen);
            Assert.Contains(Run.Text(Gifts + "0]/ButtonExchange/Text", "Owned"), screen);
            Assert.Contains(Run.Text(Gifts + "1]/ButtonExchange/Text", "Exchange"), screen);
            Assert.Contains(Lang.T("Ends in ") + "</color><color=#FFFFFF>24:00:00</color>", screen);

            Run.Do("click ScrCulture/btnInfo");
            Assert.Contains(info("ScrCulture"), Run.Do("show"));

            // Closed: every gift reads Not open, and the clock counts to the opening.
            using (Run.Procedure("P2CultureStatus", "[[{\"EventOpen\": 0, \"Round\": 1, \"RemainSeconds\": 3600, \"PillOwned\": 0, \"DiamondOwned\": 0, \"ChestOwned\": 0}],"
                + " [{\"GiftSlot\": 1, \"Img\": \"equip/41\", \"Name\": \"Susanoo blade\", \"CostPill\": 8, \"CostDiamond\": 800, \"CostChest\": 2, \"Exchanged\": 0}]]"))
                toScene("SceneCulture");
            screen = Run.Do("show");
            Assert.Contains("button " + Gifts + "0]/ButtonExchange (not interactable)", screen);
            Assert.Contains(Run.Text(Gifts + "0]/ButtonExchange/Text", "Not open"), screen);
            Assert.Contains(Lang.T("Opens in ") + "</color><color=#FFFFFF>01:00:00</color>", screen);
        }

        [Fact]
        public void ExchangeRevealsTheGiftAndNamesTheMissingMaterials()
        {
            toScene("SceneCulture");
            Run.Do("click " + Gifts + "1]/ButtonExchange");
            Assert.Equal("EXECUTE dbo.P1CultureExchange @GiftSlot = 2", Run.Sql("P1CultureExchange"));
            Run.Do("wait 0.5");
            Assert.Contains(text("ScrCulture/panelReveal/txtRevealLabel", ScrCommon.DbName("Susanoo blade", "Kiếm Susanoo")), Run.Do("show"));
            Run.Do("wait 2");
            Assert.Equal(2, calls("P2CultureStatus"));

            // Hashirama costs 20 pills, 2000 diamond material and 5 chests against 12, 1500 and 3.
            using (Run.Procedure("P1CultureExchange", "[[{\"Result\": 3}]]"))
                Run.Do("click " + Gifts + "2]/ButtonExchange");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrCulture/panelNotice/txtNotice", Lang.T("Not enough materials!") + "\n" + Lang.T("Missing: ")
                + "8 " + Lang.T("Rainbow Pill") + ", 500 " + Lang.T("Diamond material") + ", 2 " + Lang.T("Gold Chest")), screen);
            Assert.Contains(Run.Text(Gifts + "2]/ButtonExchange/Text", "Exchange"), screen);
            Assert.Contains("button " + Gifts + "2]/ButtonExchange", screen);
            Run.Do("wait 2.5");
            using (Run.Procedure("P1CultureExchange", "[[{\"Result\": 2}]]"))
                Run.Do("click " + Gifts + "3]/ButtonExchange");
            Assert.Contains(notice("ScrCulture", "Already exchanged this round!"), Run.Do("show"));
            Assert.Equal(2, calls("P2CultureStatus"));
        }

        // ========== cat ==========

        [Fact]
        public void CatShowsItsTurnAndPlaysAnInvestmentAfterAsking()
        {
            toScene("SceneCat");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrCat/txtTurn", Lang.T("Turn: ") + "3/7"), screen);
            Assert.Contains(text("ScrCat/yourDiamond", Lang.T("Your Diamond: ") + "1,350"), screen);
            Assert.Contains(text("ScrCat/txtFrom", Lang.T("From: ") + "07/12/2026"), screen);
            Assert.Contains(text("ScrCat/text2", "1") + "\n" + text("ScrCat/text3", "0"), screen);

            Run.Do("click ScrCat/btnPlay");
            Assert.Contains(text("ScrCat/panelYesNo/TextUpgradeYesNo", Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", "1,000")), Run.Do("show"));
            Run.Do("click ScrCat/panelYesNo/ButtonUpgradeConfirm");
            Assert.Equal("EXECUTE dbo.P1CatPlay", Run.Sql("P1CatPlay"));
            Run.Do("wait 3.5");
            screen = Run.Do("show");
            Assert.Contains(text("ScrCat/panelReturn/textDiamond1", "1250"), screen);
            Assert.Contains(text("ScrCat/yourDiamond", Lang.T("Your Diamond: ") + "1,600"), screen);
            Assert.Contains(string.Join("\n", "01250".Select((d, i) => text("ScrCat/text" + (i + 1), d.ToString()))), screen);

            Run.Do("click ScrCat/panelReturn/btnKeep");
            Assert.DoesNotContain("ScrCat/panelReturn/btnKeep", Run.Do("show"));
            Assert.Equal(2, calls("P2Cat"));

            Run.Do("click ScrCat/btnInfo");
            Assert.Contains(info("ScrCat"), Run.Do("show"));
        }

        /// <summary>
        /// Result 0 gives the diamond notice and no return panel. With 500 diamond against a cost
        /// of 1000, Play is disabled; at CatLevel 8 with a null cost, Play is hidden and the turn
        /// reads 7/7.
        /// </summary>
        [Fact]
        public void CatTurnsAwayAShortBalanceAndHidesPlayAfterTheLastTurn()
        {
            toScene("SceneCat");
            using (Run.Procedure("P1CatPlay", "[[{\"Result\": 0}]]"))
            {
                Run.Do("click ScrCat/btnPlay");
                Run.Do("click ScrCat/panelYesNo/ButtonUpgradeConfirm");
            }
            Assert.Contains(notice("ScrCat", "Not enough Diamond!"), Run.Do("show"));
            Assert.DoesNotContain("ScrCat/panelReturn/btnKeep", Run.Do("show"));

            using (Run.Procedure("P2Cat", "[[{\"CatLevel\": 3, \"DiamondOwned\": 500, \"CatFrom\": null, \"CatTo\": null, \"DiamondCost\": 1000}]]"))
                toScene("SceneCat");
            Assert.Contains("button ScrCat/btnPlay (not interactable)", Run.Do("show"));
            using (Run.Procedure("P2Cat", "[[{\"CatLevel\": 8, \"DiamondOwned\": 500, \"CatFrom\": null, \"CatTo\": null, \"DiamondCost\": null}]]"))
                toScene("SceneCat");
            string screen = Run.Do("show");
            Assert.DoesNotContain("button ScrCat/btnPlay", screen);
            Assert.Contains(text("ScrCat/txtTurn", Lang.T("Turn: ") + "7/7"), screen);
            Assert.Contains(text("ScrCat/text2", "0"), screen);
        }
    }
}
