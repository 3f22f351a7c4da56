/*
 * Exercises the relationship screen: its friend, rival, request and search tabs, the player card
 * and the actions on rows and card. Run.Open loads the scene directly. Run.Procedure and
 * Run.ServerPath replace a stored procedure result or a server reply for one using block.
 * Social.Sql, Social.Count and Social.Loaded report the SQL text sent and the scenes loaded
 * besides the current one. The row constants are the path that every row of a list shares in show;
 * a click on that path reaches the first row, as the card tests show with KonohaFox and id 2001.
 * Counts of P4Relationship tell a real reload from a tab switch.
 */
using System;
using System.Linq;
using Xunit;

namespace Game.Tests
{
    public class SocialFriendTests
    {
        const string Friend = "ScrRelationship/tabFriend/panelFriend/Item";
        const string Rival = "ScrRelationship/tabRival/panelRival/Item";
        const string Found = "ScrRelationship/tabSearch/panelSearch/Item";
        const string Card = "ScrRelationship/PanelFriendCard/Card/";

        /// <summary>
        /// Expected show line for the relationship notice, built by Run.Text from the English text.
        /// </summary>
        static string notice(string english) { return Run.Text("ScrRelationship/panelNotice/txtNotice", english); }
        static string[] lines() { return Run.Do("show").Split('\n'); }
        /// <summary>
        /// Row action buttons are named after their translated label, so the path follows the
        /// current language.
        /// </summary>
        static string button(string label) { return "/Actions/Button" + Lang.T(label); }

        static void search(string name)
        {
            Run.Do("click ScrRelationship/btnSearch");
            Run.Do("type ScrRelationship/tabSearch/ipfSearch " + name);
            Run.Do("click ScrRelationship/tabSearch/btnSearchEnter");
        }

        [Fact]
        public void FriendListLoadsWithTheRequestCount()
        {
            Run.Open("SceneRelationship");
            string[] screen = lines();
            // Opening the screen runs both P4Relationship and P0TeamBattleRefresh.
            Assert.Contains("EXECUTE dbo.P4Relationship", Social.Sql);
            Assert.Contains("EXECUTE dbo.P0TeamBattleRefresh", Social.Sql);
            Assert.Contains("text " + Friend + "/TextName: \"KonohaFox\"", screen);
            Assert.Contains("text " + Friend + "/TextName: \"SandWall\"", screen);
            // The level chip puts the translated Lv. prefix before the number, and the VIP chip
            // reads VIP 2.
            Assert.Contains("text " + Friend + "/Chip/Text: \"" + Lang.T("Lv.") + "25\"", screen);
            Assert.Contains("text " + Friend + "/Chip/Text: \"VIP 2\"", screen);
            Assert.Contains("text " + Friend + "/TextRank: \"15\"", screen);   // ranks 1-5 wear a hat instead
            // With the default data the request badge reads 2.
            Assert.Contains("text ScrRelationship/btnRequest/Badge/Text: \"2\"", screen);
        }

        [Fact]
        public void EmptyListsSayWhyAndTheBadgeCapsAtNine()
        {
            // Twelve requests, ids 3001 to 3012, so the count goes past nine. The first result set
            // is empty, which gives the friend list its empty text, and the second holds the
            // requests.
            string requests = string.Join(", ", Enumerable.Range(1, 12).Select(i => "{\"Id\": " + (3000 + i) + ", \"Name\": \"R" + i + "\", \"RankNo\": null, \"Lv\": 5, \"Vip\": null}"));
            using (Run.Procedure("P4Relationship", "[[], [" + requests + "], []]"))
                Run.Open("SceneRelationship");
            string[] screen = lines();
            Assert.Contains(Run.Text("ScrRelationship/tabFriend/panelFriend/Empty", "No friends yet. Find ninjas in the Search tab!"), screen);
            // Twelve requests show as 9+, not as the number.
            Assert.Contains("text ScrRelationship/btnRequest/Badge/Text: \"9+\"", screen);
            Run.Do("click ScrRelationship/btnRival");
            Assert.Contains(Run.Text("ScrRelationship/tabRival/panelRival/Empty", "No rivals yet"), lines());
        }

        [Fact]
        public void TabsSwitchWithoutLoadingAgain()
        {
            Run.Open("SceneRelationship");
            // Switching tabs hides the pressed tab's button and the rows of the other tabs.
            Run.Do("click ScrRelationship/btnRival");
            string[] screen = lines();
            Assert.Contains("text " + Rival + "/TextName: \"AkatsukiRed\"", screen);
            Assert.DoesNotContain("button ScrRelationship/btnRival", screen);
            Assert.DoesNotContain(screen, l => l.StartsWith("text " + Friend));
            Run.Do("click ScrRelationship/btnRequest");
            Assert.Contains("text ScrRelationship/tabRequest/panelRequest/Item/TextName: \"MistWalker\"", lines());
            Run.Do("click ScrRelationship/btnFriend");
            Assert.Contains("text " + Friend + "/TextName: \"KonohaFox\"", lines());
            // Only one P4Relationship ran for three tab switches, so every tab is filled from the
            // load made when the screen opened.
            Assert.Equal(1, Social.Count("EXECUTE dbo.P4Relationship"));
        }

        [Fact]
        public void SearchNeedsANameAndListsWhatIsFound()
        {
            Run.Open("SceneRelationship");
            // An empty name is stopped with a notice before any P3Search is sent.
            search("");
            Assert.Contains(notice("Please enter a name!"), lines());
            Assert.DoesNotContain(Social.Sql, s => s.StartsWith("EXECUTE dbo.P3Search"));
            search("Naruto");
            string[] screen = lines();
            Assert.Contains("EXECUTE dbo.P3Search @Name = N'Naruto'", Social.Sql);
            Assert.Contains("text " + Found + "/TextName: \"NarutoFan\"", screen);
            Assert.Contains("text " + Found + "/TextName: \"NarutoKun\"", screen);
            // The name is sent as an N'' literal with its single quote doubled, so O'Brien becomes
            // O''Brien. An empty result set shows No results.
            using (Run.Procedure("P3Search", "[[]]"))
                search("O'Brien");
            Assert.Contains("EXECUTE dbo.P3Search @Name = N'O''Brien'", Social.Sql);
            Assert.Contains(Run.Text("ScrRelationship/tabSearch/panelSearch/Empty", "No results"), lines());
        }

        [Fact]
        public void FoundPlayerIsAddedAsFriend()
        {
            Run.Open("SceneRelationship");
            search("Naruto");
            // Add Friend on the first found row, NarutoFan with id 2006, removes that row after a
            // wait of 1. The lists reload, which makes two P4Relationship calls counting the open.
            Run.Do("click " + Found + button("Add Friend"));
            Run.Do("wait 1");
            string[] screen = lines();
            Assert.Contains(notice("Added"), screen);
            Assert.DoesNotContain("text " + Found + "/TextName: \"NarutoFan\"", screen);
            Assert.Contains("EXECUTE dbo.P0AddFriend @S2 = 2006", Social.Sql);
            Assert.Equal(2, Social.Count("EXECUTE dbo.P4Relationship"));
        }

        [Fact]
        public void FoundPlayerIsAddedAsRival()
        {
            Run.Open("SceneRelationship");
            search("Naruto");
            Run.Do("click " + Found + button("Add Rival"));
            Run.Do("wait 1");
            Assert.Contains(notice("Added"), lines());
            // Add Rival sends P0AddRival for the same first found row, id 2006.
            Assert.Contains("EXECUTE dbo.P0AddRival @S2 = 2006", Social.Sql);
        }

        [Fact]
        public void FriendRequestsAreAcceptedOrRejected()
        {
            Run.Open("SceneRelationship");
            Run.Do("click ScrRelationship/btnRequest");
            string row = "ScrRelationship/tabRequest/panelRequest/Item";
            // Accept and reject both go to P0Request for request 2003, with Reply 1 and then Reply
            // 0. Each one reloads the lists, so counting the open, P4Relationship runs three
            // times.
            Run.Do("click " + row + button("Accept"));
            Run.Do("wait 1");
            Assert.Contains(notice("Done"), lines());
            Run.Do("click " + row + button("Reject"));
            Run.Do("wait 0.5");   // before the first notice's 2 s end
            Assert.Contains(notice("Done"), lines());
            Assert.Contains("EXECUTE dbo.P0Request @S2 = 2003, @Reply = 1", Social.Sql);
            Assert.Contains("EXECUTE dbo.P0Request @S2 = 2003, @Reply = 0", Social.Sql);
            Assert.Equal(3, Social.Count("EXECUTE dbo.P4Relationship"));
        }

        [Fact]
        public void PlayerCardOpensAndClosesOnTheBackdrop()
        {
            Run.Open("SceneRelationship");
            // Clicking the row itself, not one of its buttons, opens the card for that friend with
            // five actions.
            Run.Do("click " + Friend);
            string[] screen = lines();
            Assert.Contains("text " + Card + "TextName: \"KonohaFox\"", screen);
            Assert.Contains("text " + Card + "Chip/Text: \"VIP 2\"", screen);
            foreach (string label in new[] { "Battle", "Chat", "Mail", "Visit", "Delete" })
                Assert.Contains("button " + Card + "Button" + Lang.T(label), screen);
            // A click on the backdrop closes the card.
            Run.Do("click ScrRelationship/PanelFriendCard/Backdrop");
            Assert.DoesNotContain("PanelFriendCard", Run.Do("show"));
        }

        [Fact]
        public void MailFromTheCardNeedsWords()
        {
            Run.Open("SceneRelationship");
            Run.Do("click " + Friend);
            Run.Do("click " + Card + "Button" + Lang.T("Mail"));
            // Send with no content keeps the mail panel open and sends no P0SendMail.
            Run.Do("click ScrRelationship/panelMail/btnSendMail");
            Assert.Contains("button ScrRelationship/panelMail/btnSendMail", lines());
            Assert.DoesNotContain(Social.Sql, s => s.StartsWith("EXECUTE dbo.P0SendMail"));
            Run.Do("type ScrRelationship/panelMail/content Rematch tomorrow?");
            // With content, the mail is sent as P0SendMail for the carded friend 2001, and the
            // panel closes.
            Run.Do("click ScrRelationship/panelMail/btnSendMail");
            string[] screen = lines();
            Assert.Contains(notice("Sent"), screen);
            Assert.DoesNotContain("button ScrRelationship/panelMail/btnSendMail", screen);
            Assert.Contains("EXECUTE dbo.P0SendMail @S2 = 2001, @Content = N'Rematch tomorrow?'", Social.Sql);
        }

        [Fact]
        public void UnfriendAsksFirst()
        {
            Run.Open("SceneRelationship");
            Run.Do("click " + Friend);
            Run.Do("click " + Card + "Button" + Lang.T("Delete"));
            // btnUnFriend2 closes the question without deleting and btnUnFriend1 deletes. The
            // count of 1 shows that the first answer sent nothing.
            Run.Do("click ScrRelationship/panelUnFriend/btnUnFriend2");
            Assert.DoesNotContain("ScrRelationship/panelUnFriend/", Run.Do("show"));
            Run.Do("click " + Card + "Button" + Lang.T("Delete"));
            Run.Do("click ScrRelationship/panelUnFriend/btnUnFriend1");
            Run.Do("wait 1");
            string screen = Run.Do("show");
            Assert.Contains(notice("Deleted"), screen);
            Assert.DoesNotContain("PanelFriendCard", screen);
            Assert.Equal(1, Social.Count("EXECUTE dbo.P0UnFriend @S2 = 2001"));
        }

        [Fact]
        public void UnrivalAsksOnTheRivalTab()
        {
            Run.Open("SceneRelationship");
            Run.Do("click ScrRelationship/btnRival");
            Run.Do("click " + Rival);
            // On the rival tab, Delete opens the unrival question instead of the unfriend one, and
            // confirming sends P0UnRival for 2005.
            Run.Do("click " + Card + "Button" + Lang.T("Delete"));
            string screen = Run.Do("show");
            Assert.Contains("button ScrRelationship/panelUnRival/btnUnRival1", screen);
            Assert.DoesNotContain("ScrRelationship/panelUnFriend/", screen);
            Run.Do("click ScrRelationship/panelUnRival/btnUnRival1");
            Run.Do("wait 1");
            Assert.Contains(notice("Deleted"), lines());
            Assert.Contains("EXECUTE dbo.P0UnRival @S2 = 2005", Social.Sql);
        }

        [Fact]
        public void BattleOpensTheReplay()
        {
            Run.Open("SceneRelationship");
            Run.Do("click " + Friend + button("Battle"));
            // The row's Battle posts opponent 2001, not a bot, with atkOrDef 0. It loads the 9vs9
            // replay with IdGame 9201, while Run.Scene stays SceneRelationship.
            Assert.Contains("{\"opponentId\":2001,\"isBot\":false,\"atkOrDef\":0,", Run.Body("/api/battle"));
            Assert.True(Social.Loaded("SceneReplay_9vs9"));
            Assert.Equal(9201, BattleContext.IdGame);
            Assert.Equal("SceneRelationship", Run.Scene);
        }

        [Fact]
        public void BattleRefusalsSayWhyOrOfferBp()
        {
            Run.Open("SceneRelationship");
            // Each error code in the battle reply maps to its own notice, and the loading image is
            // hidden again.
            foreach (var c in new[] { Tuple.Create("NoNinja", "Team has no ninja!"), Tuple.Create("NoTarget", "Target not available!"),
                Tuple.Create("Busy", "Battle failed!") })
            {
                using (Run.ServerPath("/api/battle", "{\"Error\": \"" + c.Item1 + "\", \"Id\": 0}"))
                    Run.Do("click " + Friend + button("Battle"));
                string[] screen = lines();
                Assert.Contains(notice(c.Item2), screen);
                Assert.DoesNotContain("object ScrRelationship/imageLoading", screen);
                Run.Do("wait 2");   // the notice holds the screen's actions until it goes
            }
            // NoBP opens the before-battle prefab with its Not enough BP title instead of a
            // notice. None of the refusals loads the replay.
            using (Run.ServerPath("/api/battle", "{\"Error\": \"NoBP\", \"Id\": 0}"))
                Run.Do("click " + Friend + button("Battle"));
            Assert.Contains(Run.Text("ScrRelationship/PrefabBeforeBattle(Clone)/txtTitle", "Not enough BP!"), lines());
            Assert.False(Social.Loaded("SceneReplay_9vs9"));
        }

        [Fact]
        public void ChatOpensFromTheRowAndFromTheCard()
        {
            Run.Open("SceneRelationship");
            // Chat opens SceneChat from the row button and from the card. The card closes as it
            // does so, and SceneRelationship stays current.
            Run.Do("click " + Friend + button("Chat"));
            Assert.True(Social.Loaded("SceneChat"));
            Assert.Equal("SceneRelationship", Run.Scene);
            Run.Do("click " + Friend);
            Run.Do("click " + Card + "Button" + Lang.T("Chat"));
            Assert.DoesNotContain("PanelFriendCard", Run.Do("show"));
            Assert.True(Social.Loaded("SceneChat"));
        }

        [Fact]
        public void VisitOpensThePlayersTeam()
        {
            Run.Open("SceneRelationship");
            // Slot1 of a friend row opens SceneVisit while the relationship scene stays current.
            Run.Do("click " + Friend + "/Slot1");
            Assert.True(Social.Loaded("SceneVisit"));
            Assert.Equal("SceneRelationship", Run.Scene);
        }

        [Fact]
        public void BackGoesToTheMainScreen()
        {
            Run.Open("SceneRelationship");
            Run.Do("click ScrRelationship/ButtonBack");
            Assert.Equal("SceneMain", Run.Scene);
        }

        [Fact]
        public void HelpOpensAndCloses()
        {
            Run.Open("SceneRelationship");
            // The help text opens on btnInfo and closes on btnCloseInfo.
            Run.Do("click ScrRelationship/btnInfo");
            Assert.Contains("text ScrRelationship/panelInfo/txtInfo:", Run.Do("show"));
            Run.Do("click ScrRelationship/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("ScrRelationship/panelInfo/", Run.Do("show"));
        }
    }
}
