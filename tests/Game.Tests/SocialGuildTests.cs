/*
 * Exercises the guild screen: the member, guild list, request, setting and boss tabs, the header,
 * the member detail panel, the shared yes/no question and the emblem picker. The default data
 * shows the player in Hidden Leaf with the leader's setting buttons. The helpers swap in a given
 * role (myInfo), no guild (noGuild, openWithoutGuild) or one member row (offers). An override
 * lasts only for its using block. Many tests therefore see one refusal and then retry under the
 * default reply, which succeeds, and Social.Count shows that both attempts were sent. Leaving a
 * tab and coming back reads the guild data again, which is how a test applies a new role or list
 * partway through.
 */
using System;
using System.Linq;
using Xunit;

namespace Game.Tests
{
    public class SocialGuildTests
    {
        /// <summary>
        /// The row paths carry (Clone) because the rows are made from prefabs. A click on one
        /// reaches the first such row.
        /// </summary>
        const string Member = "ScrGuild/tabMember/contentMemberList/itemMember(Clone)";
        const string Guild = "ScrGuild/tabGuild/contentGuildList/itemGuild(Clone)";
        const string Request = "ScrGuild/tabRequest/contentRequestList/itemRequest(Clone)";
        const string Detail = "ScrGuild/panelDetail/";
        /// <summary>
        /// Confirm button of the shared yes/no panel. Create, kick, role, transfer, rename,
        /// disband, leave and emblem purchase all use it.
        /// </summary>
        const string Yes = "ScrGuild/panelYesNoGuild/btnYesNoConfirm";

        static string notice(string english) { return Run.Text("ScrGuild/panelNotice/txtNotice", english); }
        static string[] lines() { return Run.Do("show").Split('\n'); }

        /// <summary>
        /// Builds a single P2MyGuildInfo row for guild 301, Hidden Leaf, level 3. IsLeader is 1
        /// only for role 2. In these tests 0 is a member, 1 a deputy (Make Deputy sends Role 1) and
        /// 2 the leader.
        /// </summary>
        static string myInfo(int role)
        {
            return "[[{\"GuildId\": 301, \"IsLeader\": " + (role == 2 ? 1 : 0) + ", \"Role\": " + role + ", \"GuildName\": \"Hidden Leaf\", \"GuildLv\": 3}]]";
        }

        /// <summary>
        /// A guild info row with every field null, which the screen treats as having no guild. The
        /// override is returned undisposed, so the caller's using sets how long it lasts.
        /// </summary>
        static IDisposable noGuild()
        {
            return Run.Procedure("P2MyGuildInfo", "[[{\"GuildId\": null, \"IsLeader\": 0, \"Role\": null, \"GuildName\": null, \"GuildLv\": null}]]");
        }

        /// <summary>
        /// Opens the scene with no guild in both the procedure and the /api/guild/info reply, which
        /// reports Error NoGuild. Both overrides end once the scene is open.
        /// </summary>
        static void openWithoutGuild()
        {
            using (noGuild())
            using (Run.ServerPath("/api/guild/info", "{\"Error\": \"NoGuild\"}"))
                Run.Open("SceneGuild");
        }

        [Fact]
        public void OpensOnMembersWithAGuildAndOnSearchWithout()
        {
            // With a guild the screen opens on the member tab, shown as the object btnMember0,
            // with request, setting and boss buttons.
            Run.Open("SceneGuild");
            string[] screen = lines();
            Assert.Contains("EXECUTE dbo.P0TeamBattleRefresh", Social.Sql);
            Assert.Contains("EXECUTE dbo.P3GuildMemberList", Social.Sql);
            Assert.Contains("object ScrGuild/btnMember0", screen);
            Assert.Contains("button ScrGuild/btnRequest", screen);
            Assert.Contains("button ScrGuild/btnSetting", screen);
            Assert.Contains("button ScrGuild/btnBoss", screen);
            Assert.DoesNotContain("button ScrGuild/btnGuild", screen);

            // Without a guild it opens on the guild list instead, hides setting and boss, and
            // sends no P3GuildMemberList.
            openWithoutGuild();
            screen = lines();
            Assert.Contains("object ScrGuild/btnGuild0", screen);
            Assert.Contains("button ScrGuild/btnRequest", screen);
            Assert.DoesNotContain("button ScrGuild/btnSetting", screen);
            Assert.DoesNotContain("button ScrGuild/btnBoss", screen);
            Assert.Contains("text " + Guild + "/TextName: \"Sand Siblings\"", screen);
            Assert.DoesNotContain("EXECUTE dbo.P3GuildMemberList", Social.Sql);
        }

        [Fact]
        public void HeaderShowsTheGuildOrACreateButton()
        {
            Run.Open("SceneGuild");
            string[] screen = lines();
            Assert.Contains("text ScrGuild/panelHeader/txtHeaderName: \"Hidden Leaf\"", screen);
            Assert.Contains("text ScrGuild/panelHeader/objHeaderLv/txtHeaderLv: \"Lv.3\"", screen);
            // Experience and contribution use thousands separators, as in 1,200 / 3,000 and 4,500.
            // Member reads 3/20.
            Assert.Contains("text ScrGuild/panelHeader/objHeaderExp/txtHeaderExp: \"1,200 / 3,000\"", screen);
            Assert.Contains("text ScrGuild/panelHeader/txtHeaderMeta: \"" + Lang.T("Member: ") + "3/20    " + Lang.T("Contribution: ") + "4,500\"", screen);
            Assert.DoesNotContain("button ScrGuild/panelHeader/btnHeaderCreate", screen);
            // A guild info reply with ExpNext 0 shows MAX. The info is read again when the setting
            // tab opens, which is why that click sits inside the using.
            using (Run.ServerPath("/api/guild/info", "{\"Lv\": 10, \"GuildName\": \"Hidden Leaf\", \"Exp\": 0, \"ExpNext\": 0, \"Menber\": 30, \"MaxMember\": 30}"))
                Run.Do("click ScrGuild/btnSetting");
            Assert.Contains(Run.Text("ScrGuild/panelHeader/objHeaderExp/txtHeaderExp", "MAX"), lines());

            openWithoutGuild();
            screen = lines();
            // Without a guild the header shows the no-guild name and a create button, and it has
            // no level object at all.
            Assert.Contains(Run.Text("ScrGuild/panelHeader/txtHeaderName", "No guild yet"), screen);
            Assert.Contains("button ScrGuild/panelHeader/btnHeaderCreate", screen);
            Assert.DoesNotContain("ScrGuild/panelHeader/objHeaderLv", string.Join("\n", screen));
        }

        [Fact]
        public void GuildListShowsWhoCanBeJoinedAndSearchesByName()
        {
            openWithoutGuild();
            string[] screen = lines();
            // The first guild list is asked for with @Name = NULL.
            Assert.Contains("EXECUTE dbo.P3GuildList @Name = NULL", Social.Sql);
            // Each subline joins level, members and rank with a middle dot. A guild without a rank
            // shows "-".
            Assert.Contains("text " + Guild + "/TextSub: \"Lv.5  ·  " + Lang.T("Member: ") + "12/25  ·  " + Lang.T("Rank: ") + "2\"", screen);
            Assert.Contains("text " + Guild + "/TextSub: \"Lv.2  ·  " + Lang.T("Member: ") + "5/20  ·  " + Lang.T("Rank: ") + "-\"", screen);
            // Only one row has a join button. The others show Full or Requested in TextFull.
            Assert.Single(screen, "button " + Guild + "/ButtonJoinRequest");
            Assert.Contains(Run.Text(Guild + "/TextFull", "Full"), screen);
            Assert.Contains(Run.Text(Guild + "/TextFull", "Requested"), screen);
            // Searching for Sand sends N'Sand', and an empty result shows No guild found.
            Run.Do("type ScrGuild/tabGuild/inputFieldName Sand");
            using (Run.Procedure("P3GuildList", "[[]]"))
                Run.Do("click ScrGuild/tabGuild/btnEnter");
            Assert.Contains("EXECUTE dbo.P3GuildList @Name = N'Sand'", Social.Sql);
            Assert.Contains(Run.Text("ScrGuild/tabGuild/textEmptyGuild", "No guild found"), lines());
        }

        [Fact]
        public void JoinRequestIsSentOrTurnedAway()
        {
            openWithoutGuild();
            // Result 3 means the guild is full and 4 means too many pending requests. Both leave
            // the join button, so the third click, under the default reply, succeeds.
            using (Run.Procedure("P1GuildRequestJoin", "[[{\"Result\": 3}]]"))
                Run.Do("click " + Guild + "/ButtonJoinRequest");
            Assert.Contains(notice("Guild is full!"), lines());
            using (Run.Procedure("P1GuildRequestJoin", "[[{\"Result\": 4}]]"))
                Run.Do("click " + Guild + "/ButtonJoinRequest");
            Assert.Contains(notice("Too many pending requests!"), lines());
            Run.Do("click " + Guild + "/ButtonJoinRequest");
            string[] screen = lines();
            Assert.Contains(notice("Request sent!"), screen);
            Assert.DoesNotContain("button " + Guild + "/ButtonJoinRequest", screen);
            // After that click no row has a join button: all three show Full or Requested, and
            // guild 302 has received three requests.
            Assert.Equal(3, screen.Count(l => l == Run.Text(Guild + "/TextFull", "Requested") || l == Run.Text(Guild + "/TextFull", "Full")));
            Assert.Equal(3, Social.Count("EXECUTE dbo.P1GuildRequestJoin @GuildId = 302"));
        }

        [Fact]
        public void CreatingAGuildNeedsANameAnd3000Diamond()
        {
            openWithoutGuild();
            Run.Do("click ScrGuild/tabGuild/btnCreateGuild");
            // A name of only spaces counts as empty. The error shows and no question opens.
            Run.Do("type ScrGuild/panelCreateGuild/inputFieldGuildName    ");
            Run.Do("click ScrGuild/panelCreateGuild/btnCreateConfirm");
            Assert.Contains(Run.Text("ScrGuild/panelCreateGuild/textErrorCreateGuild", "Please enter Guild name!"), lines());
            Assert.DoesNotContain("ScrGuild/panelYesNoGuild/", string.Join("\n", lines()));
            Run.Do("type ScrGuild/panelCreateGuild/inputFieldGuildName Leaf Village");
            Run.Do("click ScrGuild/panelCreateGuild/btnCreateConfirm");
            // With a name, confirm asks whether to spend 3000 Diamond. The default create result
            // is Not enough Diamond, which keeps the create panel open so the retry can press
            // confirm again.
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Use 3000 Diamond to create Guild?"), lines());
            Run.Do("click " + Yes);
            Assert.Contains(Run.Text("ScrGuild/panelCreateGuild/textErrorCreateGuild", "Not enough Diamond!"), lines());
            Assert.Contains("EXECUTE dbo.P1GuildCreate @Name = N'Leaf Village'", Social.Sql);

            // Result 1 with NewDiamond 350 creates the guild. ScrMain.strDiamond becomes 350, the
            // create panel closes and the member tab opens.
            using (Run.Procedure("P1GuildCreate", "[[{\"Result\": 1, \"NewDiamond\": 350}]]"))
            {
                Run.Do("click ScrGuild/panelCreateGuild/btnCreateConfirm");
                Run.Do("click " + Yes);
            }
            string[] screen = lines();
            Assert.Equal("350", ScrMain.strDiamond);
            Assert.DoesNotContain("ScrGuild/panelCreateGuild/", string.Join("\n", screen));
            Assert.Contains("object ScrGuild/btnMember0", screen);
        }

        [Fact]
        public void MemberRowsAndAMembersDetail()
        {
            Run.Open("SceneGuild");
            string[] screen = lines();
            // A member subline joins level, VIP and rank. Contribution 1500 shows as 1,500, and
            // roles show as Deputy or Leader chips.
            Assert.Contains("text " + Member + "/TextSub: \"Lv.22  ·  VIP 1  ·  " + Lang.T("Rank: ") + "15\"", screen);
            Assert.Contains("text " + Member + "/TextContrib: \"1,500\"", screen);
            Assert.Contains(Run.Text(Member + "/ImageChip/TextChip", "Deputy"), screen);
            Assert.Contains(Run.Text(Member + "/ImageChip/TextChip", "Leader"), screen);
            // The first row, SandWall, opens a detail panel that gives the role Member and offers
            // Make Deputy to the default viewer.
            Run.Do("click " + Member);
            screen = lines();
            Assert.Contains("text " + Detail + "txtDetailName: \"SandWall\"", screen);
            Assert.Contains(Run.Text(Detail + "txtDetailRole", "Member"), screen);
            Assert.Contains(Run.Text(Detail + "btnDetailRole/Text (TMP)", "Make Deputy"), screen);
            Run.Do("click " + Detail + "btnDetailClose");
            Assert.DoesNotContain(Detail, string.Join("\n", lines()));
        }

        /// <summary>
        /// Loads one member with the given role, as seen by a viewer with role myRole, and returns
        /// the detail buttons on show. Each name has the btnDetail prefix removed, Close is left
        /// out, and the names are joined by spaces in show order. The panel is closed again so the
        /// next call starts clean.
        /// </summary>
        static string offers(int myRole, int role, bool self)
        {
            string row = "[[{\"Id\": 2002, \"IsSelf\": " + (self ? "true" : "false") + ", \"Role\": " + role
                + ", \"Name\": \"SandWall\", \"Lv\": 22, \"Vip\": 1, \"RankNo\": 15, \"Contribution\": 800, \"Img1\": null}]]";
            using (Run.Procedure("P2MyGuildInfo", myInfo(myRole)))
            using (Run.Procedure("P3GuildMemberList", row))
            {
                // Away and back: the role and the list load again.
                Run.Do("click ScrGuild/btnBoss");
                Run.Do("click ScrGuild/btnMember");
                Run.Do("click " + Member);
            }
            const string button = "button " + Detail + "btnDetail";
            string offered = string.Join(" ", lines().Where(l => l.StartsWith(button) && l != button + "Close").Select(l => l.Substring(button.Length)));
            Run.Do("click " + Detail + "btnDetailClose");
            return offered;
        }

        [Fact]
        public void MemberDetailOffersWhatTheRoleAllows()
        {
            Run.Open("SceneGuild");
            // A leader sees all seven actions on a member or a deputy and none on its own row.
            Assert.Equal("Mail Battle Delete AddFriend Role Transfer Chat", offers(2, 0, false));
            Assert.Equal("Mail Battle Delete AddFriend Role Transfer Chat", offers(2, 1, false));
            Assert.Equal("", offers(2, 2, true));
            // A deputy may delete a member but not a deputy or the leader, and never gets Role or
            // Transfer. A member gets only Mail, Battle, AddFriend and Chat.
            Assert.Equal("Mail Battle Delete AddFriend Chat", offers(1, 0, false));
            Assert.Equal("Mail Battle AddFriend Chat", offers(1, 1, false));
            Assert.Equal("Mail Battle AddFriend Chat", offers(1, 2, false));
            Assert.Equal("Mail Battle AddFriend Chat", offers(0, 0, false));
        }

        [Fact]
        public void MailToAMemberNeedsWords()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            Run.Do("click " + Detail + "btnDetailMail");
            // Send with an empty field sends no P0SendMail.
            Run.Do("click ScrGuild/panelMail/btnMailSend");
            Assert.DoesNotContain(Social.Sql, s => s.StartsWith("EXECUTE dbo.P0SendMail"));
            Run.Do("type ScrGuild/panelMail/inputFieldMailContent Boss at 20:00, don't be late");
            Run.Do("click ScrGuild/panelMail/btnMailSend");
            Assert.Contains(notice("Sent"), lines());
            // The content is sent as N'' text with the apostrophe in don't doubled.
            Assert.Contains("EXECUTE dbo.P0SendMail @S2 = 2002, @Content = N'Boss at 20:00, don''t be late'", Social.Sql);
        }

        [Fact]
        public void BattleWithAMemberOpensTheReplayOrQuietlyStops()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            // A NoTeam error loads no replay and leaves no loading image.
            using (Run.ServerPath("/api/battle", "{\"Error\": \"NoTeam\", \"Id\": 0}"))
                Run.Do("click " + Detail + "btnDetailBattle");
            Assert.False(Social.Loaded("SceneReplay_9vs9"));
            Assert.DoesNotContain("object ScrGuild/imageLoading", lines());
            // The default reply sends member 2002 with atkOrDef 1, where the friend screen sends
            // 0, and loads the replay for game 9201.
            Run.Do("click " + Detail + "btnDetailBattle");
            Assert.Contains("\"opponentId\":2002,\"isBot\":false,\"atkOrDef\":1,", Run.Body("/api/battle"));
            Assert.True(Social.Loaded("SceneReplay_9vs9"));
            Assert.Equal(9201, BattleContext.IdGame);
        }

        [Fact]
        public void BefriendAMember()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            Run.Do("click " + Detail + "btnDetailAddFriend");
            Assert.Contains(notice("Added"), lines());
            // Add Friend from the guild detail sends the same P0AddFriend as the friend screen,
            // here for 2002.
            Assert.Contains("EXECUTE dbo.P0AddFriend @S2 = 2002", Social.Sql);
        }

        [Fact]
        public void ChatWithAMemberOpensTheChatOverTheGuild()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            // Chat closes the detail panel and loads SceneChat while SceneGuild stays current.
            Run.Do("click " + Detail + "btnDetailChat");
            Assert.True(Social.Loaded("SceneChat"));
            Assert.Equal("SceneGuild", Run.Scene);
            Assert.DoesNotContain(Detail, string.Join("\n", lines()));
        }

        [Fact]
        public void KickAsksAndReportsTheResult()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            Run.Do("click " + Detail + "btnDetailDelete");
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Remove this member from Guild?"), lines());
            // Reject closes the question without sending anything.
            Run.Do("click ScrGuild/panelYesNoGuild/btnYesNoReject");
            // Result 0 gives Action failed, and the default reply removes the member.
            using (Run.Procedure("P1GuildKickMember", "[[{\"Result\": 0}]]"))
            {
                Run.Do("click " + Detail + "btnDetailDelete");
                Run.Do("click " + Yes);
            }
            Assert.Contains(notice("Action failed!"), lines());
            Run.Do("click " + Detail + "btnDetailDelete");
            Run.Do("click " + Yes);
            Assert.Contains(notice("Member removed"), lines());
            Assert.Equal(2, Social.Count("EXECUTE dbo.P1GuildKickMember @TargetUserId = 2002"));
            // The open already loaded the member list once, so a total of two leaves room for only
            // one reload across both kicks.
            Assert.Equal(2, Social.Count("EXECUTE dbo.P3GuildMemberList"));
        }

        [Fact]
        public void DeputyIsMadeAndRemoved()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            Run.Do("click " + Detail + "btnDetailRole");
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Make this member Deputy?"), lines());
            // Result 3 means the deputy slots are full. The retry under the default reply
            // succeeds, and both presses send Role 1 for 2002.
            using (Run.Procedure("P1GuildSetRole", "[[{\"Result\": 3}]]"))
                Run.Do("click " + Yes);
            Assert.Contains(notice("Deputy slots are full!"), lines());
            Run.Do("click " + Detail + "btnDetailRole");
            Run.Do("click " + Yes);
            Assert.Contains(notice("Done"), lines());
            Assert.Equal(2, Social.Count("EXECUTE dbo.P1GuildSetRole @TargetUserId = 2002, @Role = 1"));

            // A member list whose first row is already a deputy, read by going to the boss tab and
            // back, turns the role button into the question to remove the rank. Confirming sends
            // Role 0 for 2001.
            using (Run.Procedure("P3GuildMemberList", "[[{\"Id\": 2001, \"IsSelf\": false, \"Role\": 1, \"Name\": \"KonohaFox\", \"Lv\": 25, \"Vip\": 2, \"RankNo\": 8, \"Contribution\": 1500, \"Img1\": null}]]"))
            {
                Run.Do("click ScrGuild/btnBoss");
                Run.Do("click ScrGuild/btnMember");
            }
            Run.Do("click " + Member);
            Run.Do("click " + Detail + "btnDetailRole");
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Remove Deputy rank?"), lines());
            Run.Do("click " + Yes);
            Assert.Contains("EXECUTE dbo.P1GuildSetRole @TargetUserId = 2001, @Role = 0", Social.Sql);
        }

        [Fact]
        public void LeadershipIsTransferredAfterAsking()
        {
            Run.Open("SceneGuild");
            Run.Do("click " + Member);
            Run.Do("click " + Detail + "btnDetailTransfer");
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Transfer Leader to this member?"), lines());
            Run.Do("click " + Yes);
            Assert.Contains(notice("Leadership transferred"), lines());
            string[] sql = Social.Sql;
            // The last SQL after the transfer is exactly P2MyGuildInfo and then P3GuildMemberList.
            // The role and the list load again straight away, and nothing else is sent after them.
            int at = Array.LastIndexOf(sql, "EXECUTE dbo.P1GuildTransferLeader @TargetUserId = 2002");
            Assert.Equal(new[] { "EXECUTE dbo.P2MyGuildInfo", "EXECUTE dbo.P3GuildMemberList" }, sql.Skip(at + 1).ToArray());
        }

        [Fact]
        public void RequestsAreAcceptedAndRejected()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnRequest");
            string[] screen = lines();
            // The default request tab shows two incoming requests with confirm buttons. Each
            // subline gives the state in its own colour, rejected or pending.
            Assert.Equal(2, screen.Count(l => l == "button " + Request + "/ButtonConfirm"));
            Assert.Contains("text " + Request + "/TextSub: \"Lv.5  ·  <color=#ff8c80>" + Lang.T("Rejected") + "</color>\"", screen);
            Assert.Contains("text " + Request + "/TextSub: \"Lv.8  ·  <color=#8ccbff>" + Lang.T("Pending") + "</color>\"", screen);
            // Result 3 on accept means the guild is full. The retry accepts 2003, and reject then
            // also goes to 2003.
            using (Run.Procedure("P1GuildAcceptMember", "[[{\"Result\": 3}]]"))
                Run.Do("click " + Request + "/ButtonConfirm");
            Assert.Contains(notice("Guild is full!"), lines());
            Run.Do("click " + Request + "/ButtonConfirm");
            Assert.Contains(notice("Member accepted!"), lines());
            Run.Do("click " + Request + "/ButtonReject");
            Assert.Contains(notice("Request rejected"), lines());
            Assert.Contains("EXECUTE dbo.P1GuildAcceptMember @TargetUserId = 2003", Social.Sql);
            Assert.Contains("EXECUTE dbo.P1GuildRejectRequest @TargetUserId = 2003", Social.Sql);
        }

        [Fact]
        public void OwnRequestsAreResentOrCancelled()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnRequest");
            Run.Do("click " + Request + "/ButtonResend");
            Assert.Contains(notice("Try again 24h after rejection"), lines());   // still rejected
            // A request row to guild 302 with IsReject 0 lets the resend go through. Both presses
            // reached P1GuildRequestResend, so the client sends the request each time and shows
            // the notice for the result.
            using (Run.Procedure("P3GuildRequestList", "[[{\"Mode\": 1, \"GuildId\": 302, \"UserId\": 1001, \"IsReject\": 0, \"Name\": \"Sand Siblings\", \"Lv\": 5}]]"))
                Run.Do("click " + Request + "/ButtonResend");
            Assert.Contains(notice("Request sent!"), lines());
            Assert.Equal(2, Social.Count("EXECUTE dbo.P1GuildRequestResend @GuildId = 302"));
            Run.Do("click " + Request + "/ButtonCancel");
            Assert.Contains(notice("Request cancelled"), lines());
            Assert.Contains("EXECUTE dbo.P1GuildRequestCancel @GuildId = 302", Social.Sql);
        }

        [Fact]
        public void RequestTabEmptyTextFollowsTheRole()
        {
            // With no requests the empty text depends on the role. With a guild it speaks of
            // pending requests. Without one, applied by going to members and back under noGuild,
            // it says nothing has been sent.
            using (Run.Procedure("P3GuildRequestList", "[[]]"))
            {
                Run.Open("SceneGuild");
                Run.Do("click ScrGuild/btnRequest");
                Assert.Contains(Run.Text("ScrGuild/tabRequest/textEmptyRequest", "No pending requests"), lines());
                using (noGuild())
                {
                    Run.Do("click ScrGuild/btnMember");
                    Run.Do("click ScrGuild/btnRequest");
                }
                Assert.Contains(Run.Text("ScrGuild/tabRequest/textEmptyRequest", "You have not sent any request"), lines());
            }
        }

        [Fact]
        public void SettingsShowTheLeadersButtonsAndTheDonateCards()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnSetting");
            string[] screen = lines();
            // The leader gets rename and delete but no leave.
            Assert.Contains("button ScrGuild/tabSetting/btnRenameGuild", screen);
            Assert.Contains("button ScrGuild/tabSetting/btnDeleteGuild", screen);
            Assert.DoesNotContain("button ScrGuild/tabSetting/btnLeaveGuild", screen);
            // The donate cards are indexed 0 to 2. Card 0 costs 10,000 Gold and gives +10 EXP and
            // +10 Contribution, with 2 of 3 left today. Card 1 costs 20 Diamond, and card 2 has
            // reached today's limit.
            string card = "ScrGuild/tabSetting/cardDonate[0]/";
            Assert.Contains("text " + card + "txtDonateTitle[0]: \"10,000 " + Lang.T("Gold") + "\"", screen);
            Assert.Contains("text " + card + "txtDonateSub[0]: \"+10 EXP  ·  +10 " + Lang.T("Contribution") + "\"", screen);
            Assert.Contains("text " + card + "txtDonateLeft[0]: \"" + Lang.T("Left today: ") + "2/3\"", screen);
            Assert.Contains("text ScrGuild/tabSetting/cardDonate[1]/txtDonateTitle[1]: \"20 " + Lang.T("Diamond") + "\"", screen);
            Assert.Contains(Run.Text("ScrGuild/tabSetting/cardDonate[2]/txtDonateLeft[2]", "Donate limit reached today!"), screen);

            // myInfo(0) makes the viewer a plain member, applied by going to members and back.
            // That viewer gets leave and no rename.
            using (Run.Procedure("P2MyGuildInfo", myInfo(0)))
            {
                Run.Do("click ScrGuild/btnMember");
                Run.Do("click ScrGuild/btnSetting");
            }
            screen = lines();
            Assert.Contains("button ScrGuild/tabSetting/btnLeaveGuild", screen);
            Assert.DoesNotContain("button ScrGuild/tabSetting/btnRenameGuild", screen);
        }

        [Fact]
        public void EachDonationIsSentUntilTheDaysLimit()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnSetting");
            Run.Do("click ScrGuild/tabSetting/cardDonate[0]/btnDonate1");
            Assert.Contains(notice("Donated!"), lines());
            // Each card posts its own type, 1 and 2 here. LevelUp 1 in the reply changes the
            // notice to Guild level up.
            using (Run.ServerPath("/api/guild/donate", "{\"Result\": 1, \"LevelUp\": 1}"))
                Run.Do("click ScrGuild/tabSetting/cardDonate[1]/btnDonate2");
            Assert.Contains(notice("Guild level up!"), lines());
            Assert.Contains("button ScrGuild/tabSetting/cardDonate[2]/btnDonate3 (not interactable)", lines());
            // Card 2 is at its limit, so its button is not interactable. The click returns that
            // message and sends nothing, leaving exactly two donate bodies.
            Assert.Equal("ScrGuild/tabSetting/cardDonate[2]/btnDonate3 is not interactable", Run.Do("click ScrGuild/tabSetting/cardDonate[2]/btnDonate3"));
            Assert.Equal(new[] { "{\"type\":1}", "{\"type\":2}" }, GameServer.Server.Requests.Where(r => r.Path == "/api/guild/donate").Select(r => r.Body).ToArray());
        }

        [Fact]
        public void DonationRefusals()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnSetting");
            // The donate result codes map to notices: 2 is the daily limit, 3 too little Gold, 4
            // too little Diamond, and 9 gives Action failed.
            foreach (var c in new[] { Tuple.Create("2", "Donate limit reached today!"), Tuple.Create("3", "Not enough Gold!"),
                Tuple.Create("4", "Not enough Diamond!"), Tuple.Create("9", "Action failed!") })
            {
                using (Run.ServerPath("/api/guild/donate", "{\"Result\": " + c.Item1 + "}"))
                    Run.Do("click ScrGuild/tabSetting/cardDonate[0]/btnDonate1");
                Assert.Contains(notice(c.Item2), lines());
            }
        }

        [Fact]
        public void RenameNeedsANameAndAsksFirst()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnSetting");
            Run.Do("click ScrGuild/tabSetting/btnRenameGuild");
            // Confirm with an empty name shows the name error on the rename panel.
            Run.Do("click ScrGuild/panelRenameGuild/btnRenameConfirm");
            Assert.Contains(Run.Text("ScrGuild/panelRenameGuild/textErrorRenameGuild", "Please enter Guild name!"), lines());
            Run.Do("type ScrGuild/panelRenameGuild/inputFieldRenameGuild Leaf Village");
            // Result 2 means the name already exists, and the error shows on the rename panel.
            using (Run.Procedure("P1GuildRename", "[[{\"Result\": 2, \"NewDiamond\": 1350}]]"))
            {
                Run.Do("click ScrGuild/panelRenameGuild/btnRenameConfirm");
                Run.Do("click " + Yes);
            }
            Assert.Contains(Run.Text("ScrGuild/panelRenameGuild/textErrorRenameGuild", "Guild name already exists!"), lines());
            // The retry asks whether to spend 1000 Diamond. The default reply closes the panel and
            // leaves ScrMain.strDiamond at 350, after two P1GuildRename calls.
            Run.Do("click ScrGuild/panelRenameGuild/btnRenameConfirm");
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Use 1000 Diamond to rename Guild?"), lines());
            Run.Do("click " + Yes);
            Assert.DoesNotContain("ScrGuild/panelRenameGuild/", string.Join("\n", lines()));
            Assert.Equal("350", ScrMain.strDiamond);
            Assert.Equal(2, Social.Count("EXECUTE dbo.P1GuildRename @Name = N'Leaf Village'"));
        }

        [Fact]
        public void DisbandAsksThenGoesToTheSearch()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnSetting");
            Run.Do("click ScrGuild/tabSetting/btnDeleteGuild");
            Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Delete Guild? All members will leave."), lines());
            // Result 0 gives Action failed and stays on the setting tab.
            using (Run.Procedure("P1GuildDelete", "[[{\"Result\": 0}]]"))
                Run.Do("click " + Yes);
            Assert.Contains(notice("Action failed!"), lines());
            Run.Do("click ScrGuild/tabSetting/btnDeleteGuild");
            // The second Yes runs under noGuild, so the reload after disbanding lands on the guild
            // list.
            using (noGuild())
                Run.Do("click " + Yes);
            Assert.Contains("object ScrGuild/btnGuild0", lines());
            Assert.Equal(2, Social.Count("EXECUTE dbo.P1GuildDelete"));
        }

        [Fact]
        public void MemberLeavesButALeaderMustHandOverFirst()
        {
            // Everything up to the second Leave press runs as a plain member, because the leave
            // button appears only for members.
            using (Run.Procedure("P2MyGuildInfo", myInfo(0)))
            {
                Run.Open("SceneGuild");
                Run.Do("click ScrGuild/btnSetting");
                Run.Do("click ScrGuild/tabSetting/btnLeaveGuild");
                Assert.Contains(Run.Text("ScrGuild/panelYesNoGuild/txtYesNoGuild", "Leave Guild?"), lines());
                // Result 2 means a leader must hand over leadership before leaving.
                using (Run.Procedure("P1GuildLeave", "[[{\"Result\": 2}]]"))
                    Run.Do("click " + Yes);
                Assert.Contains(notice("Transfer leadership before leaving!"), lines());
                Run.Do("click ScrGuild/tabSetting/btnLeaveGuild");
            }
            // The final Yes runs under noGuild, so after leaving the screen shows the guild list,
            // and P1GuildLeave has been sent twice.
            using (noGuild())
                Run.Do("click " + Yes);
            Assert.Contains("object ScrGuild/btnGuild0", lines());
            Assert.Equal(2, Social.Count("EXECUTE dbo.P1GuildLeave"));
        }

        const string Boss = "ScrGuild/tabBoss/";

        /// <summary>
        /// Builds boss info with three hits a day, HP 45000 of 60000, rank 2 and 3725 seconds to
        /// reset. Only the hits used, the killed flag and the cooldown vary.
        /// </summary>
        static string bossInfo(int hitsUsed, int killed, int cooldown)
        {
            return "[[{\"Result\": 1, \"HitsPerDay\": 3, \"HitsUsed\": " + hitsUsed + ", \"Killed\": " + killed + ", \"HP\": 45000, \"MaxHP\": 60000, "
                + "\"GuildLv\": 3, \"MyRank\": 2, \"Dame\": 8000, \"SecondsToReset\": 3725, \"CooldownRemain\": " + cooldown
                + ", \"BeastName\": \"Shukaku\", \"BeastImg\": \"beast/1\"}]]";
        }

        [Fact]
        public void BossTabShowsTheBeastAndAnAttackOpensTheReplay()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnBoss");
            string[] screen = lines();
            Assert.Contains("text " + Boss + "txtBossName: \"Shukaku\"", screen);
            // HP uses separators and a percent: 45000 of 60000 is 75%.
            Assert.Contains("text " + Boss + "txtBossHp: \"45,000 / 60,000  (75%)\"", screen);
            Assert.Contains("text " + Boss + "txtBossHits: \"2/3\"", screen);
            Assert.Contains("text " + Boss + "txtBossRankNo: \"#2\"", screen);
            Assert.Contains("text " + Boss + "contentBossRank/itemBossRank(Clone)/TextName: \"KonohaFox\"", screen);
            // A reset of 3725 seconds prints as 1h02m: one hour and 125 seconds, shown as two
            // whole minutes.
            Assert.Contains(Lang.T("Reset in ") + "1h02m\n" + Lang.T("Kill reward: ") + Lang.T("Gold") + " x50000, " + Lang.T("Diamond") + " x20   "
                + Lang.T("Top 1: ") + Lang.T("Diamond") + " x50\"", string.Join("\n", screen));
            Assert.Contains("EXECUTE dbo.P3GuildBossRank", Social.Sql);
            // Attack posts to /api/battle/guildboss and loads the replay for game 9101.
            Run.Do("click " + Boss + "btnBossAttack");
            Assert.Contains("/api/battle/guildboss", Run.Paths);
            Assert.True(Social.Loaded("SceneReplay_9vs9"));
            Assert.Equal(9101, BattleContext.IdGame);
        }

        [Fact]
        public void BossAttackWaitsOutItsCooldown()
        {
            using (Run.Procedure("P2GuildBossInfo", bossInfo(1, 0, 30)))
            {
                Run.Open("SceneGuild");
                Run.Do("click ScrGuild/btnBoss");
            }
            string label = "text " + Boss + "btnBossAttack/Text (TMP): \"" + Lang.T("Attack");
            // A cooldown of 30 shows on the label as (30s). A click during it gives the cooldown
            // notice and sends no request.
            Assert.Contains(label + " (30s)\"", lines());
            Run.Do("click " + Boss + "btnBossAttack");
            Assert.Contains(notice("On Cooldown!"), lines());
            Assert.DoesNotContain("/api/battle/guildboss", Run.Paths);
            // After wait 30 the label reads just Attack.
            Run.Do("wait 30");
            Assert.Contains(label + "\"", lines());
            // A reply of Result 2 with CooldownRemain 45 restarts the countdown at 45s. The click
            // after it sends nothing again, so the path is recorded once.
            using (Run.ServerPath("/api/battle/guildboss", "{\"Result\": 2, \"Error\": null, \"CooldownRemain\": 45}"))
                Run.Do("click " + Boss + "btnBossAttack");
            Assert.Contains(notice("On Cooldown!"), lines());
            Assert.Contains(label + " (45s)\"", lines());
            Run.Do("click " + Boss + "btnBossAttack");
            Assert.Single(Run.Paths, "/api/battle/guildboss");
            Assert.False(Social.Loaded("SceneReplay_9vs9"));
        }

        [Fact]
        public void BossCannotBeAttackedWithoutHitsALiveBossOrAGuild()
        {
            Run.Open("SceneGuild");
            foreach (var c in new[] { Tuple.Create(bossInfo(3, 0, 0), "No hits left today!"),
                Tuple.Create(bossInfo(1, 1, 0), "Boss defeated!") })
            {
                // Boss info is read each time the boss tab opens, so each case goes to settings
                // and back inside its using. Three hits used and a killed boss each disable the
                // button, with their own label.
                using (Run.Procedure("P2GuildBossInfo", c.Item1))
                {
                    Run.Do("click ScrGuild/btnSetting");
                    Run.Do("click ScrGuild/btnBoss");
                }
                Assert.Contains("button " + Boss + "btnBossAttack (not interactable)", lines());
                Assert.Contains(Run.Text(Boss + "btnBossAttack/Text (TMP)", c.Item2), lines());
            }
            // Result 0 from the boss info means no guild: the name line says to join a guild first
            // and the button is disabled.
            using (Run.Procedure("P2GuildBossInfo", "[[{\"Result\": 0}]]"))
            {
                Run.Do("click ScrGuild/btnSetting");
                Run.Do("click ScrGuild/btnBoss");
            }
            Assert.Contains(Run.Text(Boss + "txtBossName", "Join a guild first!"), lines());
            Assert.Contains("button " + Boss + "btnBossAttack (not interactable)", lines());
        }

        [Fact]
        public void BossAttackRefusals()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/btnBoss");
            // Attack reply codes: Result 4 means no guild, Error Busy gives the busy notice, and
            // Result 0 with no error means no team. None of them loads the replay.
            foreach (var c in new[] { Tuple.Create("{\"Result\": 4, \"Error\": null}", "Join a guild first!"),
                Tuple.Create("{\"Result\": 0, \"Error\": \"Busy\"}", "Server busy, try again!"),
                Tuple.Create("{\"Result\": 0, \"Error\": null}", "No Team!") })
            {
                using (Run.ServerPath("/api/battle/guildboss", c.Item1))
                    Run.Do("click " + Boss + "btnBossAttack");
                Assert.Contains(notice(c.Item2), lines());
            }
            Assert.False(Social.Loaded("SceneReplay_9vs9"));
        }

        const string Emblem = "ScrGuild/panelEmblem/";

        [Fact]
        public void EmblemPickerEquipsAnUnlockedDesign()
        {
            Run.Open("SceneGuild");
            Run.Do("click ScrGuild/panelHeader/btnHeaderEmblem");
            string[] screen = lines();
            // Four emblems show. The one in use, Naruto, is selected with In use and a disabled
            // action, and a locked emblem shows its price of 500 on its tag.
            Assert.Equal(4, screen.Count(l => l == "button " + Emblem + "contentEmblem/itemEmblem(Clone)"));
            Assert.Contains("text " + Emblem + "txtEmblemName: \"Naruto\"", screen);
            Assert.Contains(Run.Text(Emblem + "txtEmblemInfo", "In use"), screen);
            Assert.Contains("button " + Emblem + "btnEmblemAction (not interactable)", screen);
            Assert.Contains("text " + Emblem + "contentEmblem/itemEmblem(Clone)/ImageTag/TextTag: \"500\"", screen);
            // The owned filter leaves two emblems. The first of them, Gaara, offers Use, which
            // posts ninja 15 to emblem/set.
            Run.Do("click " + Emblem + "btnEmblemOwned");
            Assert.Equal(2, lines().Count(l => l == "button " + Emblem + "contentEmblem/itemEmblem(Clone)"));
            Run.Do("click " + Emblem + "contentEmblem/itemEmblem(Clone)");
            screen = lines();
            Assert.Contains("text " + Emblem + "txtEmblemName: \"Gaara\"", screen);
            Assert.Contains(Run.Text(Emblem + "btnEmblemAction/Text (TMP)", "Use"), screen);
            Run.Do("click " + Emblem + "btnEmblemAction");
            Assert.Contains(notice("Emblem changed!"), lines());
            Assert.Equal("{\"ninja\":15}", Run.Body("/api/guild/emblem/set"));
        }

        [Fact]
        public void EmblemIsBoughtAfterAskingUnlessDiamondIsShort()
        {
            // The emblem list holds only Sasuke, ninja 22, in state 2 at 500 Diamond, so the
            // action reads Buy 500 and asks first.
            using (Run.ServerPath("/api/guild/emblems", "[{\"Ninja\": 22, \"State\": 2, \"Star\": 3, \"Tier\": 0, \"Img\": \"ninja/22\", \"Name\": \"Sasuke\", \"Price\": 500, \"UnlockLv\": 5}]"))
            {
                Run.Open("SceneGuild");
                Run.Do("click ScrGuild/panelHeader/btnHeaderEmblem");
                Assert.Contains("text " + Emblem + "btnEmblemAction/Text (TMP): \"" + Lang.T("Buy") + " 500\"", lines());
                Run.Do("click " + Emblem + "btnEmblemAction");
                Assert.Contains("text ScrGuild/panelYesNoGuild/txtYesNoGuild: \"" + string.Format(Lang.T("Buy this emblem for {0} Diamond?"), "500") + "\"", lines());
                // Result 3 on buy means too little Diamond. The retry under the default reply buys
                // ninja 22.
                using (Run.ServerPath("/api/guild/emblem/buy", "{\"Result\": 3}"))
                    Run.Do("click " + Yes);
                Assert.Contains(notice("Not enough Diamond!"), lines());
                Run.Do("click " + Emblem + "btnEmblemAction");
                Run.Do("click " + Yes);
            }
            Assert.Contains(notice("Emblem purchased!"), lines());
            Assert.Equal("{\"ninja\":22}", Run.Body("/api/guild/emblem/buy"));
        }

        [Fact]
        public void HelpOpensAndCloses()
        {
            Run.Open("SceneGuild");
            // The help text opens on btnInfo and closes on btnCloseInfo.
            Run.Do("click ScrGuild/btnInfo");
            Assert.Contains("text ScrGuild/panelInfo/txtInfo:", string.Join("\n", lines()));
            Run.Do("click ScrGuild/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("ScrGuild/panelInfo/", string.Join("\n", lines()));
        }
    }
}
