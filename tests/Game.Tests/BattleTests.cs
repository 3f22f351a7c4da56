/*
 * Tests for the battle scene's rank, plunder and guild lists, its opponent card, the three-battle
 * report, the BP popup and the ranking scene. Each test drives the game through Run's text
 * commands (open, click, show, wait), then matches the "show" dump against lines built with text
 * or Run.Text and checks the requests that Server recorded. toMode is the usual start: it opens
 * SceneBattle, picks a mode and, if asked, a row. Run.Procedure and Run.ServerPath change what the
 * server returns, and each wraps only the action that should see the change.
 */
using System.Linq;
using GameServer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The battle menu (rank, plunder, guild), its opponent card, the three-battle report,
    /// the stamina popup and the ranking screen.</summary>
    public class BattleTests
    {
        /// <summary>
        /// Path of the cloned row in each mode's list. Several rows share the name, so one Contains
        /// check can match any one of them.
        /// </summary>
        const string Rank = "ScrBattle/panelRank/contentRank/RowRank(Clone)";
        const string Plunder = "ScrBattle/panelPlunder/contentPlunder/RowPlunder(Clone)";
        const string Guild = "ScrBattle/panelGuildBattle/contentGuildBattle/RowGuild(Clone)";
        /// <summary>
        /// The card, report and popup roots end in a slash so callers can append a child name
        /// directly.
        /// </summary>
        const string Card = "ScrBattle/panelDetail/";
        const string Report = "ScrBattle/PrefabPvpReport(Clone)/";
        const string Popup = "ScrBattle/PrefabBeforeBattle(Clone)/";
        const string Eat = Popup + "content/rowTemplate(Clone)/ButtonEat";

        /// <summary>
        /// Builds one line of the show dump exactly as matched, for example text("A", "7") gives
        /// `text A: "7"`. The value is put between quotes as it stands, with nothing escaped.
        /// </summary>
        internal static string text(string path, string value) { return "text " + path + ": \"" + value + "\""; }
        /// <summary>
        /// Counts the recorded requests whose path equals what, or whose body names "dbo." + what.
        /// One helper therefore counts both endpoints such as "/api/battle/plunder" and procedure
        /// names such as "P2RankList". The path must match exactly, so "/api/battle/plunder-list"
        /// is not counted as "/api/battle/plunder".
        /// </summary>
        internal static int calls(string what) { return Server.Requests.Count(r => r.Path == what || r.Body.Contains("dbo." + what)); }
        /// <summary>
        /// True while the replay scene is loaded. Run.Scene can still report another scene at the
        /// same time.
        /// </summary>
        internal static bool replayLoaded { get { return SceneManager.GetSceneByName("SceneReplay_9vs9").isLoaded; } }

        /// <summary>
        /// A null row only opens the mode's list. The closing wait lets each test start from the
        /// settled list.
        /// </summary>
        static void toMode(string button, string row)
        {
            Run.Open("SceneBattle");
            Run.Do("click ScrBattle/panelBattleMode/" + button);
            if (row != null) Run.Do("click " + row);
            Run.Do("wait 1");
        }

        // ========== battle menu ==========

        [Fact]
        public void MenuShowsTheTeamThenListsRankOpponentsAndMyRank()
        {
            Run.Open("SceneBattle");
            string screen = Run.Do("show");
            // Attack and defence come from the shipped team data. Until a mode is picked, the
            // my-card panel is not in the dump at all.
            Assert.Contains(text("ScrBattle/txtAtk", Lang.T("Atk: ") + "15230"), screen);
            Assert.Contains(text("ScrBattle/txtDef", Lang.T("Def: ") + "12840"), screen);
            Assert.DoesNotContain("ScrBattle/panelMyCard", screen);

            // Picking the rank mode hides the mode buttons and brings up the list and the player's
            // own rank card.
            Run.Do("click ScrBattle/panelBattleMode/buttonRankBattle");
            screen = Run.Do("show");
            Assert.Contains(text(Rank + "/TextName", "ShadowKage"), screen);
            Assert.Contains(text(Rank + "/TextLv", Lang.T("Lv.") + "40"), screen);
            // The rank row's value here is a plain number, while the my-card value carries a "#"
            // prefix.
            Assert.Contains(text(Rank + "/TextValue", "11"), screen);
            Assert.Contains(Run.Text("ScrBattle/panelMyCard/txtMyLabel", "My Rank"), screen);
            Assert.Contains(text("ScrBattle/panelMyCard/txtMyValue", "#12"), screen);
            Assert.Contains(text("ScrBattle/panelMyCard/txtMyBP", "7"), screen);
            Assert.DoesNotContain("button ScrBattle/panelBattleMode/buttonRankBattle", screen);
            // the top rank's hat is the start-up override of the shipped manifest, a 4 x 4 blank image
            Assert.Equal(new Rect(0, 0, 4, 4), EngineHost.Find(Rank + "/Hat").GetComponent<Image>().sprite.rect);
        }

        [Fact]
        public void PlunderListTagsTheRichRowsAndShowsWhatIPlunderedToday()
        {
            toMode("buttonPlunderBattle", null);
            string screen = Run.Do("show");
            // Two rows are tagged, as top 1 and top 2 rich. Both lines sit under the same cloned
            // path, so each Contains finds its own row.
            Assert.Contains(text(Plunder + "/TagRichest/Text", string.Format(Lang.T("Top {0} rich"), 1)), screen);
            Assert.Contains(text(Plunder + "/TagRichest/Text", string.Format(Lang.T("Top {0} rich"), 2)), screen);
            // The expected amounts use the same "N0" formatting as the screen, so the group
            // separator follows the current culture.
            Assert.Contains(text(Plunder + "/TextValue", 12000L.ToString("N0")), screen);
            Assert.Contains(text("ScrBattle/panelMyCard/txtMyLabel", Lang.T("Plundered today") + "  #4"), screen);
            Assert.Contains(text("ScrBattle/panelMyCard/txtMyValue", 35000L.ToString("N0")), screen);
            // The plunder list is fetched with an empty JSON object as its body.
            Assert.Equal("{}", Run.Body("/api/battle/plunder-list"));
        }

        [Fact]
        public void GuildListShowsMyGuildAndItsOpponents()
        {
            toMode("buttonGuildBattle", null);
            string screen = Run.Do("show");
            Assert.Contains(text("ScrBattle/txtMyRank", Lang.T("Guild Rank: ") + "3"), screen);
            Assert.Contains(text("ScrBattle/panelGuildBattle/txtGuildName", "Hidden Leaf"), screen);
            Assert.Contains(text(Guild + "/TextName", Lang.T("Name: ") + "MistBlade"), screen);
            Assert.Contains(text(Guild + "/TextVip", Lang.T("Guild: ") + "Rock Clan"), screen);
            // The guild list offers no ranking button, unlike the rank and plunder lists.
            Assert.DoesNotContain("button ScrBattle/buttonViewRanking", screen);
        }

        [Fact]
        public void OpponentCardShowsTheRewardAndTheButtonsEachModeOffers()
        {
            // Here toMode clicks the row's Challenge button, not the row itself, to open the card.
            toMode("buttonRankBattle", Rank + "/ButtonChallenge");
            string screen = Run.Do("show");
            Assert.Contains(text(Card + "TextName", "ShadowKage"), screen);
            Assert.Contains(text(Card + "BarValue/TextValue", "#1"), screen);
            Assert.Contains(text(Card + "TextHint", string.Format(Lang.T("Win to take rank #{0}"), 1)), screen);
            Assert.Contains("button " + Card + "ButtonVisit", screen);
            // A rank card offers a single fight only. Battle3 shows up only on the plunder and
            // guild cards.
            Assert.DoesNotContain("button " + Card + "ButtonBattle3", screen);

            // A bot can't be visited.
            Run.Do("click " + Card + "ButtonClose");
            Run.Do("click ScrBattle/panelRank/buttonBackRank");
            // The first entry of the first result set is dropped just for the reload that this
            // click triggers. The row clicked next is the entry that followed it.
            using (Run.Procedure("P2RankList", d => d[0].AsArray().RemoveAt(0)))
                Run.Do("click ScrBattle/panelBattleMode/buttonRankBattle");
            Run.Do("click " + Rank);
            Assert.DoesNotContain("button " + Card + "ButtonVisit", Run.Do("show"));

            Run.Do("click " + Card + "ButtonClose");
            Run.Do("click ScrBattle/panelRank/buttonBackRank");
            Run.Do("click ScrBattle/panelBattleMode/buttonPlunderBattle");
            Run.Do("click " + Plunder);
            Run.Do("wait 1");
            screen = Run.Do("show");
            // The plunder card's bar shows the target's gold in the same "N0" format as the list.
            Assert.Contains(text(Card + "BarValue/TextValue", 85000L.ToString("N0")), screen);
            Assert.Contains(Run.Text(Card + "TextHint", "Win to plunder their Gold!"), screen);
            Assert.Contains("button " + Card + "ButtonBattle3", screen);

            Run.Do("click ScrBattle/panelPlunder/buttonBackPlunder");
            Run.Do("click ScrBattle/panelBattleMode/buttonGuildBattle");
            Run.Do("click " + Guild);
            screen = Run.Do("show");
            Assert.Contains(text(Card + "TextHint", Lang.T("Guild: ") + "Rock Clan"), screen);
            // A guild card has no bar value and no Visit button, and its hint names the opponent's
            // guild.
            Assert.DoesNotContain(Card + "BarValue/TextValue", screen);
            Assert.DoesNotContain("button " + Card + "ButtonVisit", screen);
            Assert.Contains("button " + Card + "ButtonBattle3", screen);

            // Back on a rank card, the burst that the guild card hid shows again, and its Visit opens the player's team.
            Run.Do("click ScrBattle/panelGuildBattle/buttonBackGuild");
            Run.Do("click ScrBattle/panelBattleMode/buttonRankBattle");
            Run.Do("click " + Rank);
            // The burst image hidden on the guild card must become active again on a rank card.
            Assert.True(EngineHost.Find(Card + "ImageBurst").activeInHierarchy);
            Assert.Contains(Run.Text(Card + "ButtonVisit/Text (TMP)", "Visit"), Run.Do("show"));
            Run.Do("click " + Card + "ButtonVisit");
            // Visit loads the visit scene; the other tests check that the active scene stays where
            // it was.
            Assert.True(SceneManager.GetSceneByName("SceneVisit").isLoaded);
        }

        [Fact]
        public void FightCallsTheModesBattleLoadsTheReplayAndReloadsTheListAfter()
        {
            toMode("buttonRankBattle", Rank);
            Run.Do("click " + Card + "ButtonBattle");
            // The rank fight sends the rank number of the top row picked.
            Assert.Equal("{\"targetRankNo\":1}", Run.Body("/api/battle/rank"));
            // The game id is taken from the fight's reply.
            Assert.Equal(50101, BattleContext.IdGame);
            Assert.True(replayLoaded);
            // The replay is loaded alongside the menu, and the menu stays the active scene.
            Assert.Equal("SceneBattle", Run.Scene);
            // Each single fight costs one BP: 7 becomes 6 here.
            Assert.Contains(text("ScrBattle/panelMyCard/txtMyBP", "6"), Run.Do("show"));
            // Closing the replay must reload the rank list exactly once, which the count of calls
            // before and after shows.
            int lists = calls("P2RankList");
            BattleContext.OnClose();
            Run.Do("wait");
            Assert.Equal(lists + 1, calls("P2RankList"));

            Run.Do("click ScrBattle/panelRank/buttonBackRank");
            Run.Do("click ScrBattle/panelBattleMode/buttonPlunderBattle");
            Run.Do("click " + Plunder);
            Run.Do("click " + Card + "ButtonBattle");
            // Plunder and guild fights send the opponent's id, not a rank number.
            Assert.Equal("{\"opponentId\":2101}", Run.Body("/api/battle/plunder"));
            Run.Do("click ScrBattle/panelPlunder/buttonBackPlunder");
            Run.Do("click ScrBattle/panelBattleMode/buttonGuildBattle");
            Run.Do("click " + Guild);
            Run.Do("click " + Card + "ButtonBattle");
            Assert.Equal("{\"opponentId\":2201}", Run.Body("/api/battle/guild"));
            // Three single fights, one per mode, leave 7 − 3 = 4 BP.
            Assert.Equal("4", ScrMain.strBP);
        }

        [Fact]
        public void RefusedFightShowsWhyAndStaysOnTheMenu()
        {
            toMode("buttonRankBattle", Rank);
            // An Error field in the reply is a refusal. It shows its own notice and loads no
            // replay.
            using (Run.ServerPath("/api/battle/rank", "{\"Error\":\"NoTarget\",\"Id\":null}"))
                Run.Do("click " + Card + "ButtonBattle");
            Assert.Contains(Run.Text("ScrBattle/panelNotice/txtNotice", "Target not available!"), Run.Do("show"));
            // The refusal holds the fight lock while its notice is up.
            Run.Do("wait 2");
            // The row is clicked again because the card has to be opened afresh for the second
            // try.
            Run.Do("click " + Rank);
            // A 500 status is reported as a plain failure.
            using (Run.ServerPath("/api/battle/rank", "{\"$status\":500}"))
                Run.Do("click " + Card + "ButtonBattle");
            Assert.Contains(Run.Text("ScrBattle/panelNotice/txtNotice", "Battle failed!"), Run.Do("show"));
            Assert.False(replayLoaded);
            // Neither the refused fight nor the failed one costs BP, so it stays at 7.
            Assert.Equal("7", ScrMain.strBP);
        }

        [Fact]
        public void FightThreeTimesReportsEachBattleAndStopsAtTheFirstRefusal()
        {
            toMode("buttonPlunderBattle", Plunder);
            Run.Do("click " + Card + "ButtonBattle3");
            string screen = Run.Do("show");
            // Battle3 makes three fight calls and fetches three replay logs.
            Assert.Equal(3, calls("/api/battle/plunder"));
            Assert.Equal(3, calls("/api/battle/9vs9/log"));
            Assert.Contains(text(Report + "txtTarget", "GoldHoarder"), screen);
            // The title counts wins out of the battles actually fought.
            Assert.Contains(text(Report + "txtResultTitle", string.Format(Lang.T("Won {0}/{1}"), 3, 3)), screen);
            // resultRows[2] is the third battle. A victory row adds the gold won in "N0" format.
            Assert.Contains(text(Report + "resultRows[2]/TextResult", string.Format(Lang.T("Battle {0}"), 3) + ":  <color=#1e7a2e>"
                + Lang.T("Victory") + "</color>  <color=#b07a00>+" + 8500L.ToString("N0") + "</color>"), screen);
            // Three battles at one BP each: 7 − 3 = 4.
            Assert.Equal("4", ScrMain.strBP);
            // Closing the report reloads the plunder list once and removes the report.
            int lists = calls("/api/battle/plunder-list");
            Run.Do("click " + Report + "btnResultClose");
            Assert.Equal(lists + 1, calls("/api/battle/plunder-list"));
            Assert.DoesNotContain(Report, Run.Do("show"));

            Run.Do("click " + Plunder);
            // When the first fight is refused, nothing is fought, so the title reads 0/0.
            using (Run.ServerPath("/api/battle/plunder", "{\"Error\":\"PlunderLimit\",\"Id\":null}"))
                Run.Do("click " + Card + "ButtonBattle3");
            screen = Run.Do("show");
            Assert.Contains(text(Report + "txtResultTitle", string.Format(Lang.T("Won {0}/{1}"), 0, 0)), screen);
            // The refused row shows the reason for PlunderLimit, and the rows that were never
            // fought show "-".
            Assert.Contains(text(Report + "resultRows[0]/TextResult", string.Format(Lang.T("Battle {0}"), 1)
                + ":  <color=#555555>" + Lang.T("Already plundered this target's Gold limit today!") + "</color>"), screen);
            Assert.Contains(text(Report + "resultRows[1]/TextResult", string.Format(Lang.T("Battle {0}"), 2) + ":  <color=#555555>-</color>"), screen);
            // A refused row has no View button, since there is no replay to view.
            Assert.DoesNotContain("button " + Report + "resultRows[0]/ButtonView", screen);
            Run.Do("click " + Report + "btnResultClose");

            // A log that isn't a win counts as a defeat.
            Run.Do("click " + Plunder);
            // Every log reply says Win false, so all three count as defeats: the title reads 0/3
            // and BP drops from 4 to 1.
            using (Run.ServerPath("/api/battle/9vs9/log", "{\"Win\":false}"))
                Run.Do("click " + Card + "ButtonBattle3");
            Assert.Contains(text(Report + "txtResultTitle", string.Format(Lang.T("Won {0}/{1}"), 0, 3)), Run.Do("show"));
            Assert.Equal("1", ScrMain.strBP);
        }

        [Fact]
        public void WithTooLittleBpTheStaminaPopupEatsARefillThenFightsThreeTimes()
        {
            // The main load is overridden to give 2 BP, one short of the 3 that three fights need.
            using (Run.Procedure("P4MainLoad", d => d[0][0]["BP"] = 2))
                toMode("buttonPlunderBattle", Plunder);
            Run.Do("click " + Card + "ButtonBattle3");
            string screen = Run.Do("show");
            // With too little BP the client opens the popup and makes no fight call.
            Assert.Equal(0, calls("/api/battle/plunder"));
            Assert.Contains(Run.Text(Popup + "txtTitle", "Not enough BP!"), screen);
            Assert.Contains(text(Popup + "txtHint", string.Format(Lang.T("Need {0} {1} to fight"), 3, "BP")), screen);
            // The popup shows the refills eaten today against the daily limit: 2 of 5.
            Assert.Contains(text(Popup + "txtUsed", string.Format(Lang.T("Eaten today: {0}/{1}"), 2, 5)), screen);
            Assert.Contains(text(Popup + "content/rowTemplate(Clone)/TextName", (Lang.IsVietnamese ? "Bình BP" : "BP Potion") + "  <color=#1e7a2e>+5</color>"), screen);
            Assert.Contains("button " + Eat + " (not interactable)", screen);
            Assert.Contains("button " + Popup + "btnFight (not interactable)", screen);

            // The status read after eating is overridden to return 7 BP, and that is the value
            // that must reach the screen.
            using (Run.Procedure("P4StaminaStatus", d => d[0][0]["BP"] = 7))
                Run.Do("click " + Eat);
            // Eating sends the item id with a quantity of 1.
            Assert.Equal("{\"item\":301,\"quantity\":1}", Run.Body("/api/reward/use-item"));
            // The new BP shows both in ScrMain and on the battle card.
            Assert.Equal("7", ScrMain.strBP);
            Assert.Contains(text("ScrBattle/panelMyCard/txtMyBP", "7"), Run.Do("show"));
            // With enough BP, Fight on the popup runs all three battles.
            Run.Do("click " + Popup + "btnFight");
            Assert.Equal(3, calls("/api/battle/plunder"));
            Assert.Contains(text(Report + "txtResultTitle", string.Format(Lang.T("Won {0}/{1}"), 3, 3)), Run.Do("show"));
        }

        [Fact]
        public void ServerOutOfBpOpensThePopupWhichShowsWhyAnEatIsRefused()
        {
            toMode("buttonRankBattle", Rank);
            // A NoBP refusal from the server opens the same popup that the client opens itself
            // when BP is short.
            using (Run.ServerPath("/api/battle/rank", "{\"Error\":\"NoBP\",\"Id\":null}"))
                Run.Do("click " + Card + "ButtonBattle");
            string screen = Run.Do("show");
            // The popup shows 0 of a 10 maximum.
            Assert.Contains(text(Popup + "txtValue", "BP <color=#c0392b>0</color> / 10"), screen);
            Assert.DoesNotContain("Sushi", screen);
            // An eat reply with Result 5 means the daily limit is used up, and Result 6 means BP
            // is already full. Each puts its own line in the hint.
            using (Run.ServerPath("/api/reward/use-item", "[{\"Result\":5}]"))
                Run.Do("click " + Eat);
            Assert.Contains(text(Popup + "txtHint", "<color=#c0392b>" + Lang.T("No more eats today!") + "</color>"), Run.Do("show"));
            using (Run.ServerPath("/api/reward/use-item", "[{\"Result\":6}]"))
                Run.Do("click " + Eat);
            Assert.Contains(text(Popup + "txtHint", "<color=#c0392b>" + Lang.T("Already full!") + "</color>"), Run.Do("show"));
            // A refused eat leaves BP where it was.
            Assert.Equal("7", ScrMain.strBP);
            Run.Do("click " + Popup + "btnClose");
            Assert.DoesNotContain(Popup, Run.Do("show"));
            // Closing the popup starts no fight and loads no replay.
            Assert.False(replayLoaded);
        }

        [Fact]
        public void BackButtonsMoveBetweenTheMenuPanels()
        {
            toMode("buttonRankBattle", null);
            // Back from a list returns to the mode buttons, and panelStart stays hidden.
            Run.Do("click ScrBattle/panelRank/buttonBackRank");
            string screen = Run.Do("show");
            Assert.Contains("button ScrBattle/panelBattleMode/buttonRankBattle", screen);
            Assert.DoesNotContain("ScrBattle/panelRank/", screen);
            Assert.DoesNotContain("object ScrBattle/panelStart", screen);
            // Back from the mode buttons brings panelStart back.
            Run.Do("click ScrBattle/panelBattleMode/buttonBack");
            Assert.Contains("object ScrBattle/panelStart", Run.Do("show"));
        }

        // ========== ranking ==========

        const string Top = "ScrRank/panelRank/contentRank/RowRank(Clone)";
        /// <summary>
        /// Row paths on the ranking scene's rank and plunder tabs.
        /// </summary>
        const string Gold = "ScrRank/panelPlunder/contentPlunder/RowPlunder(Clone)";

        [Fact]
        public void RankingListsTheTop20AndPinsMyRow()
        {
            toMode("buttonRankBattle", null);
            // View ranking switches the active scene to SceneRank, opening the tab that matches
            // the current mode.
            Run.Do("click ScrBattle/buttonViewRanking");
            Assert.Equal("SceneRank", Run.Scene);
            string screen = Run.Do("show");
            // The player's own row in the top list is tagged " (You)".
            Assert.Contains(text(Top + "/txtName", "LeafGenin" + Lang.T(" (You)")), screen);
            Assert.Contains(text(Top + "/txtLv", Lang.T("Lv: ") + "65"), screen);
            Assert.Contains(text(Top + "/TextRank", "6"), screen);
            // A pinned copy of the player's row sits outside the list content.
            Assert.Contains(text("ScrRank/panelRank/RowRank(Clone)/txtName", "LeafGenin" + Lang.T(" (You)")), screen);
            Assert.Contains(text("ScrRank/panelRank/txtMyRank", "12"), screen);
            // The rank tab does not load the plunder top list.
            Assert.DoesNotContain("P2PlunderTop20", string.Concat(Server.Requests.Select(r => r.Body)));

            // Rank 25, given in the second result set, is shown as "Outside Top 20" on the pinned
            // row.
            using (Run.Procedure("P2RankTop20", d => d[1][0]["RankNo"] = 25))
                Run.Open("SceneRank");
            Assert.Contains(Run.Text("ScrRank/panelRank/RowRank(Clone)/txtLv", "Outside Top 20"), Run.Do("show"));
            using (Run.Procedure("P2RankTop20", d => d[0][2]["RankNo"] = null))   // a player's row without a number
                Run.Open("SceneRank");
            // Even with a null rank in the top list, the pinned row still names the player.
            Assert.Contains(text("ScrRank/panelRank/RowRank(Clone)/txtName", "LeafGenin" + Lang.T(" (You)")), Run.Do("show"));
            // A null rank for the player reads "Not ranked yet", and txtMyRank reads "-".
            using (Run.Procedure("P2RankTop20", d => d[1][0]["RankNo"] = null))
                Run.Open("SceneRank");
            screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrRank/panelRank/RowRank(Clone)/txtLv", "Not ranked yet"), screen);
            Assert.Contains(text("ScrRank/panelRank/txtMyRank", "-"), screen);
        }

        [Fact]
        public void PlunderRankingShowsTheTop20AndWhatIStoleToday()
        {
            toMode("buttonPlunderBattle", null);
            Run.Do("click ScrBattle/buttonViewRanking");
            string screen = Run.Do("show");
            Assert.Contains(text(Gold + "/txtName", "GoldHoarder"), screen);
            // On the plunder tab, txtLv holds the total gold, and the pinned row holds today's
            // amount.
            Assert.Contains(text(Gold + "/txtLv", "185000"), screen);
            Assert.Contains(text("ScrRank/panelPlunder/RowPlunder(Clone)/txtLv", Lang.T("Today: ") + "35000"), screen);
            Assert.DoesNotContain("ScrRank/panelRank/", screen);
            // Switching to the rank tab and back loads each top list only once.
            Run.Do("click ScrRank/btnRank");
            Run.Do("click ScrRank/btnPlunder");
            Assert.Equal(1, calls("P2PlunderTop20"));
            Assert.Equal(1, calls("P2RankTop20"));
            // The flag that opened the plunder tab is cleared once it has been used.
            Assert.False(ScrRank.openPlunderTab);
        }

        [Fact]
        public void VisitOpensAPlayersTeamButBotsHaveNone()
        {
            Run.Open("SceneRank");
            string screen = Run.Do("show");
            // Each row with a Visit button adds one line to the dump; three are expected, and bot
            // rows have none.
            Assert.Equal(3, screen.Split('\n').Count(l => l.StartsWith("button " + Top + "/btnVisit")));
            Run.Do("click " + Top + "/btnVisit");
            Assert.True(SceneManager.GetSceneByName("SceneVisit").isLoaded);
            // Visit loads SceneVisit next to the ranking scene, which stays active.
            Assert.Equal("SceneRank", Run.Scene);
        }
    }
}
