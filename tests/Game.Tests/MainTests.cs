/*
 * Drives the main screen and the scenes it opens through Run's text commands (show, click, type,
 * drag, wait, call), then checks the printed screen dump and the requests that reached Server.
 * Login clears the tutorial check and reaches SceneMain. Shown cuts one text value out of a show
 * dump, and Until repeats a step until a condition holds or the wall clock runs out. Tests that
 * need other server answers make them inside using blocks from Run.Procedure or Run.ServerPath, so
 * the override lasts only for the block. xUnit builds and disposes a fresh instance per fact, so
 * Dispose runs after every test.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ConnectSv;
using GameServer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The main screen and what it opens in place: home, settings, profile, the guide.</summary>
    public class MainTests : IDisposable
    {
        // A tutorial chapter left open over main would make the next start's new-character guide unload itself.
        public void Dispose() { ScrNewbie.FromMain = false; }

        /// <summary>From the start to SceneMain, as on a fresh start (the tutorial check has not run yet).</summary>
        internal static void Login() { ScrNewbie.LastChecked = null; Run.ToMain(); }

        /// <summary>The text that `show` prints for path (it may run over several lines), or null.</summary>
        internal static string Shown(string path)
        {
            // The whole dump is fetched once. head is the start of one text line, opening quote
            // included: path "ScrMain/txtLv" gives head `text ScrMain/txtLv: "`, and the ': "'
            // ending keeps a longer path such as txtLvMax from matching.
            string s = Run.Do("show"), head = "text " + path + ": \"";
            int i = s.IndexOf(head);
            // Null when the dump has no text line for the path, as for a hidden or missing object;
            // several tests assert this.
            if (i < 0) return null;
            i += head.Length;
            // A value can hold quotes and newlines, so it ends only at a quote plus newline that
            // begins another show line (text, input, toggle, dropdown, button or object), or at
            // the end of the dump.
            Match end = Regex.Match(s.Substring(i), "\"\n(?=(text|input|toggle|dropdown|button|object) |$)");
            // end.Index counts from the start of the value, so it is the value's length.
            return s.Substring(i, end.Index);
        }

        /// <summary>Runs the game until done holds, for at most the given seconds of the clock
        /// (the chat's waits are on the clock, its idle wait on game time).</summary>
        internal static void Until(Func<bool> done, double seconds, string step = "wait 1")
        {
            // The Stopwatch measures real time, not game time. Each pass sleeps 10 ms and then
            // runs step, which defaults to one game second. Until(done, 5) therefore gives up
            // after five clock seconds, however many game seconds have passed.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { Thread.Sleep(10); Run.Do(step); }
            // The check is repeated after the loop, so a timeout fails the test instead of
            // returning quietly.
            Assert.True(done());
        }

        /// <summary>
        /// True while SceneNewbie, the tutorial chapter, is loaded next to the current scene.
        /// </summary>
        static bool newbieOpen { get { return SceneManager.GetSceneByName("SceneNewbie").isLoaded; } }

        // ========== home ==========

        [Fact]
        public void HomeShowsTheBarsBadgesAndTeam()
        {
            // The figures below come from the server's default answers. For example, gold 125400
            // is shortened on the bar to 125.4K.
            Login();
            string screen = Run.Do("show");
            // Each expected line only has to appear somewhere in the dump, so order and other
            // lines don't matter.
            foreach (string line in new[] {
                "text ScrMain/txtName: \"LeafGenin\"", "text ScrMain/txtLv: \"20\"", "text ScrMain/txtEx: \"75%\"",
                "text ScrMain/txtGold: \"125.4K\"", "text ScrMain/txtDiamond: \"1350\"", "text ScrMain/txtEnergy: \"42/60\"",
                "text ScrMain/txtBP: \"7/10\"",
                // gift-day 1 and gifts 2; the total adds scratch (1) and gifts only
                "text ScrMain/panelNoticeNo3/txtNo3: \"1\"", "text ScrMain/panelNoticeNo8/txtNo8: \"2\"", "text ScrMain/panelNoticeNoTotal/txtNoTotal: \"3\"",
                "object ScrMain/panelNoticeNo2", "object ScrMain/PanelMainContent/PanelIcon/ImageIcon8",
                "text ScrMain/panelNoticeNoTool/txtNoTool: \"2\"", "text ScrMain/panelNoticeNoFriend/txtNoFriend: \"2\"",
                "object ScrMain/PanelMainContent/PanelIcon/ImageIcon5/ImageNoticeGift",
                "object ScrMain/PanelMainContent/PanelIcon/ImageIcon6/ImageNoticeMission",
                // five slots unlocked: cards 6-10 locked
                "object ScrMain/imgNinjaBarLock[5]", "object ScrMain/imgNinjaBarLock[9]" })
                Assert.Contains(line, screen);
            // Card index 4, the fifth card, is the last open slot, so it has no lock. Locks [5]
            // and [9] mark both ends of the locked run.
            Assert.DoesNotContain("object ScrMain/imgNinjaBarLock[4]", screen);
            // The main screen loads through one request whose JSON body carries the procedure's
            // SQL.
            Assert.Contains("{\"sql\":\"EXECUTE dbo.P4MainLoad\"}", Server.Requests.Select(r => r.Body));
        }

        [Fact]
        public void BadgesHideWhenTheServerHasNothing()
        {
            // The three check procedures answer zero. P4MainLoad's callback edits the default
            // answer in place, setting its first row's four counters to 0 (d[0][0] is the first
            // row of the first result set). Only Login runs under the overrides, so the screen it
            // builds is the one checked.
            using (Run.Procedure("P1MailHasGift", "[[{\"HasGift\":0}]]"))
            using (Run.Procedure("P1MissionHasReward", "[[{\"HasReward\":0}]]"))
            using (Run.Procedure("P1RelationshipPending", "[[{\"Pending\":0}]]"))
            using (Run.Procedure("P4MainLoad", d => { foreach (string c in new[] { "ScratchFreeAvailable", "GiftDayUnclaimedCount", "GiftUnclaimedCount", "CatOpen" }) d[0][0][c] = 0; }))
                Login();
            string screen = Run.Do("show");
            // The trailing newline matches the badge's own object line and not a child path that
            // begins the same way.
            foreach (string badge in new[] { "ImageIcon5/ImageNoticeGift", "ImageIcon6/ImageNoticeMission", "ImageIcon8" })
                Assert.DoesNotContain("object ScrMain/PanelMainContent/PanelIcon/" + badge + "\n", screen);
            // panelNoticeNo2 is checked as a whole object line. The other panels are checked for
            // any child path ("/"), which covers their count texts.
            foreach (string panel in new[] { "panelNoticeNo2", "panelNoticeNo3", "panelNoticeNo8", "panelNoticeNoTotal", "panelNoticeNoTool", "panelNoticeNoFriend" })
                Assert.DoesNotContain(" ScrMain/" + panel + (panel == "panelNoticeNo2" ? "\n" : "/"), screen);
        }

        [Fact]
        public void TeamCardOpensTheTeamOnItsSlot()
        {
            Login();
            // Bar indexes are zero-based, so bar [1] is the second card.
            Run.Do("click ScrMain/btnNinjaBar[1]");
            Assert.Equal("SceneTeam", Run.Scene);
            // the team screen opens on the second slot
            Assert.StartsWith("2/", Shown("ScrTeam/txtSlot"));
        }

        [Fact]
        public void EventBoardOpensSwitchesTabsAndCloses()
        {
            // Login leaves the event board open, so its first notice can be read without a click.
            Login();
            // ShowNoticeOnMain: the board is up on arrival, on the first notice
            Assert.Equal("Nhân đôi vàng", Shown("ScrMain/panelEvent/NoticeTabs/Detail/Heading"));
            // Tab1 is the second notice.
            Run.Do("click ScrMain/panelEvent/NoticeTabs/TabView/Tabs/Tab1");
            // no Vietnamese dates for this one: the English cell stands in
            Assert.Equal("Every day", Shown("ScrMain/panelEvent/NoticeTabs/Detail/Date"));
            Assert.Equal("Quà đăng nhập", Shown("ScrMain/panelEvent/NoticeTabs/Detail/Heading"));
            // A click on panelEventCatcher closes the whole board.
            Run.Do("click ScrMain/panelEventCatcher");
            Assert.DoesNotContain("ScrMain/panelEvent", Run.Do("show"));
            // OpenPanelNotice brings the board back with its catcher, and ClosePanelNotice removes
            // both again.
            Run.Do("call ScrMain.OpenPanelNotice");
            Assert.Contains("button ScrMain/panelEventCatcher", Run.Do("show"));
            Run.Do("call ScrMain.ClosePanelNotice");
            Assert.DoesNotContain("ScrMain/panelEvent", Run.Do("show"));
        }

        /// <summary>
        /// Path of the broadcast ticker's text, shared by both ticker tests.
        /// </summary>
        const string ticker = "ScrMain/PanelMainContent/BroadcastTicker/Area/Text";

        [Fact]
        public void BroadcastTickerScrollsTheNoticesAndAsksForNewerOnes()
        {
            Login();
            // The notice arrives inside a noparse tag, so TextMeshPro prints any tag inside it as
            // typed.
            Assert.Equal("<noparse>Server maintenance tonight 02:00-03:00 (UTC+7).</noparse>", Shown(ticker));
            // The first ask starts at id 0, before any notice has been seen.
            Assert.Contains("{\"sql\":\"EXECUTE dbo.P4BroadcastNotice @LastId=0\"}", Server.Requests.Select(r => r.Body));
            // Each step of Until advances game time by one second until the ticker reaches the
            // next notice. Below, the poll answer keeps the default body from Server.Data and only
            // adds the X-Notify header, so the header alone has to bring the ask for ids past 12.
            Until(() => Shown(ticker) == "<noparse>KonohaFox summoned Kakashi Hatake!</noparse>", 5);
            // A "broadcast" notice from the server makes the next 30 s tick ask past the last id seen.
            using (Run.ServerPath("/api/chat/poll", "{\"$status\":200,\"$headers\":{\"X-Notify\":\"broadcast\"},\"$body\":"
                + Server.Data["paths"]["/api/chat/poll"].ToJsonString() + "}"))
                Until(() => Server.Requests.Any(r => r.Body.Contains("P4BroadcastNotice @LastId=12")), 10);
        }

        [Fact]
        public void FailedBroadcastIsAskedAgainOnTheNextTick()
        {
            // While P4BroadcastNotice is given no JSON, the login's first ask brings no notice and
            // the ticker text stays absent.
            using (Run.Procedure("P4BroadcastNotice", json: null))
            {
                Login();
                Assert.Null(Shown(ticker));
            }
            // With the override gone, waiting past the next tick asks again. No notice has been
            // seen, so the ask is still from id 0, which makes two such requests in all.
            Run.Do("wait 31");
            Assert.NotNull(Shown(ticker));
            Assert.Equal(2, Server.Requests.Count(r => r.Body.Contains("P4BroadcastNotice @LastId=0")));
        }

        [Fact]
        public void HousesOpenTheirPanelAndScenes()
        {
            Login();
            // The tutorial is closed first, since while it runs the entrance stays up longer (see
            // the next test).
            Run.Do("call ScrNewbie.Close");
            // Clicking a house shows its entrance button, and clicking that enters. House 2 opens
            // a panel on main instead of a scene.
            Run.Do("click ScrMain/btnHouse2");
            Run.Do("click ScrMain/btnEnter2");
            Assert.Contains("ScrMain/panelHouse2/", Run.Do("show"));
            Run.Do("click ScrMain/panelHouse2/btnClosePanel2");
            Assert.DoesNotContain("ScrMain/panelHouse2/", Run.Do("show"));

            Run.Do("click ScrMain/btnHouse1");
            Run.Do("wait 6");
            // the entrance stays up 5 s only
            Assert.Equal("ScrMain/btnEnter1 is not active", Run.Do("click ScrMain/btnEnter1"));
            Run.Do("click ScrMain/btnHouse1");
            Run.Do("click ScrMain/btnEnter1");
            Assert.Equal("SceneHouse1", Run.Scene);

            // LoadScene returns straight to main, so house 3 can be tried from a fresh screen.
            Run.Do("call ToScene.LoadScene SceneMain");
            Run.Do("click ScrMain/btnHouse3");
            Run.Do("click ScrMain/btnEnter3");
            Assert.Equal("SceneStone", Run.Scene);
        }

        [Fact]
        public void HouseEntranceWaitsLongerWhileTheTutorialRuns()
        {
            Login();
            // Unlike the test above, the tutorial is left open here.
            Assert.True(newbieOpen);
            Run.Do("click ScrMain/btnHouse4");
            Run.Do("wait 6");
            // Six seconds on, the entrance is still there, past the five seconds it gets without
            // the tutorial.
            Assert.Contains("button ScrMain/btnEnter4", Run.Do("show"));
        }

        [Fact]
        public void HousesFourAndFiveCollectEnergyAndBP()
        {
            Login();
            Run.Do("click ScrMain/btnHouse4");
            Run.Do("click ScrMain/btnEnter4");
            string screen = Run.Do("show");
            // House 4 gives 10 energy and 1,200 gold: 42 + 10 = 52 of 60, and 125,400 + 1,200 =
            // 126,600, which the bar shortens to 126.6K.
            Assert.Contains("text ScrMain/panelNotice/txtNotice: \"+10 " + Lang.T("Energy") + "   +1,200 " + Lang.T("Gold") + "\"", screen);
            Assert.Contains("text ScrMain/txtEnergy: \"52/60\"", screen);
            Assert.Contains("text ScrMain/txtGold: \"126.6K\"", screen);
            // Two seconds pass before house 5, as collect does before each house.
            Run.Do("wait 2");
            Run.Do("click ScrMain/btnHouse5");
            Run.Do("click ScrMain/btnEnter5");
            screen = Run.Do("show");
            // House 5 adds 2 BP to 7, giving 9 of 10.
            Assert.Contains("text ScrMain/panelNotice/txtNotice: \"+2 BP\"", screen);
            Assert.Contains("text ScrMain/txtBP: \"9/10\"", screen);
        }

        [Fact]
        public void HouseNoticesSayFullOrTooSoonWhenNothingIsGained()
        {
            Login();
            // refused with savings held back: already full; without: not enough time
            using (Run.Procedure("P2GetEnergy", "[[{\"Result\":0,\"Gold\":126600,\"Energy\":60,\"Gained\":0,\"Saved\":5}]]"))
                collect(4, "Already full");
            // Result 0 with Saved 0 gives the too-soon notice, matching the rule in the comment
            // above.
            using (Run.Procedure("P2GetBP", "[[{\"Result\":0,\"Gold\":125400,\"BP\":9,\"Gained\":0,\"Saved\":0}]]"))
                collect(5, "Not enough time");
            // accepted but nothing gained and no gold: the same notices
            using (Run.Procedure("P2GetEnergy", "[[{\"Result\":1,\"Gold\":125400,\"Energy\":52,\"Gained\":0,\"Saved\":3}]]"))
                collect(4, "Already full");
            // accepted with gold only: the gold line alone
            using (Run.Procedure("P2GetEnergy", "[[{\"Result\":1,\"Gold\":2125400,\"Energy\":52,\"Gained\":0,\"Saved\":0}]]"))
                collect(4, null);
            // The answer's gold of 2,125,400 against the 125,400 of the answer before gives
            // +2,000,000, printed as +2M. The bar rounds 2,125,400 down to 2.1M.
            Assert.Contains("text ScrMain/panelNotice/txtNotice: \"+2M " + Lang.T("Gold") + "\"", Run.Do("show"));
            Assert.Contains("text ScrMain/txtGold: \"2.1M\"", Run.Do("show"));
        }

        /// <summary>
        /// Waits two seconds, opens the house and enters it. The notice is checked only when given,
        /// and through Lang.T, so the test holds in either language.
        /// </summary>
        static void collect(int house, string notice)
        {
            Run.Do("wait 2");
            Run.Do("click ScrMain/btnHouse" + house);
            Run.Do("click ScrMain/btnEnter" + house);
            if (notice != null) Assert.Equal(Lang.T(notice), Shown("ScrMain/panelNotice/txtNotice"));
        }

        [Fact]
        public void ShortcutsOpenTheirScenes()
        {
            Login();
            // Each entry is a button name and the scene it should load, split on the space.
            foreach (var shortcut in new[] { "btnScratch SceneScratch", "btnGiftDay SceneGiftDay", "btnLegendary SceneLegendary", "btnAccount SceneRecharge" })
            {
                string[] w = shortcut.Split(' ');
                // Every shortcut starts from a freshly loaded main screen.
                Run.Do("call ToScene.LoadScene SceneMain");
                Run.Do("click ScrMain/" + w[0]);
                Assert.Equal(w[1], Run.Scene);
            }
        }

        [Fact]
        public void ToolAndActivityPanelsToggle()
        {
            Login();
            // Each Open call toggles its panel. The first pair shows each panel with its hide
            // panel, and the second pair hides all four.
            Run.Do("call ScrMain.OpenPanelTool");
            Run.Do("call ScrMain.OpenPanelActivity");
            string screen = Run.Do("show");
            foreach (string panel in new[] { "panelTool", "panelHideTool", "panelActivity", "panelHideActivity" })
                Assert.Contains("object ScrMain/" + panel + "\n", screen);
            Run.Do("call ScrMain.OpenPanelTool");
            Run.Do("call ScrMain.OpenPanelActivity");
            screen = Run.Do("show");
            foreach (string panel in new[] { "panelTool", "panelHideTool", "panelActivity", "panelHideActivity" })
                Assert.DoesNotContain("object ScrMain/" + panel + "\n", screen);
        }

        [Fact]
        public void KeepAlivePingsOnlyAfterAQuietSpell()
        {
            using (Run.ServerPath("/api/chat/poll", "{\"$status\":500}"))   // the chat's polls fail: only the screens talk
            {
                // ToMain is used rather than Login, so the tutorial check isn't reset and the
                // chapter may or may not open, hence the conditional close.
                Run.ToMain();
                if (newbieOpen) Run.Do("call ScrNewbie.Close");
                // Counts only keep-alive requests. With chat polls failing, these are the pings.
                Func<int> pings = () => Server.Requests.Count(r => r.Path == "/api/ping");
                Run.Do("wait 31");
                Assert.Equal(0, pings());   // main loaded under 30 s ago
                Run.Do("wait 30");
                // On main the first ping arrives between 31 and 61 game seconds after load.
                Assert.Equal(1, pings());
                Run.Do("call ToScene.LoadScene SceneBag");
                Run.Do("wait 60");
                // On SceneBag the quiet spell is longer: none in the first 60 seconds, one more by
                // 90.
                Assert.Equal(1, pings());   // elsewhere: 60 s
                Run.Do("wait 30");
                Assert.Equal(2, pings());
            }
        }

        [Fact]
        public void NewbieChapterOpensOncePerNameAndLevel()
        {
            Login();
            Assert.True(newbieOpen);
            // Closing the chapter unloads SceneNewbie at once.
            Run.Do("call ScrNewbie.Close");
            Assert.False(newbieOpen);
            // back on main at the same level: nothing new
            Run.Do("call ToScene.LoadScene SceneSetting");
            Run.Do("call ToScene.LoadScene SceneMain");
            Assert.False(newbieOpen);
            // P2Main's first row is given level 21 only for the return to main, which is enough to
            // reopen the chapter.
            using (Run.Procedure("P2Main", d => d[0][0]["Lv"] = 21))
            {
                Run.Do("call ToScene.LoadScene SceneSetting");
                Run.Do("call ToScene.LoadScene SceneMain");
            }
            Assert.True(newbieOpen);
            // The chapter opens over main rather than leaving it, and the bar shows the new level.
            Assert.Equal("SceneMain", Run.Scene);
            Assert.Equal("21", Shown("ScrMain/txtLv"));
        }

        [Fact]
        public void ShortNumShortensFromTenThousandRoundingDown()
        {
            // Values under 10,000 are left as they are.
            Assert.Equal("9999", ScrMain.ShortNum("9999"));
            // 12345 becomes 12.3K, cut after one decimal and not rounded.
            Assert.Equal("12.3K", ScrMain.ShortNum("12345"));
            // A zero decimal is dropped: 10000 gives 10K, not 10.0K.
            Assert.Equal("10K", ScrMain.ShortNum("10000"));
            // 1,999,999 gives 1.9M, showing that it rounds down rather than up to 2.0M.
            Assert.Equal("1.9M", ScrMain.ShortNum("1999999"));
            Assert.Equal("2.5B", ScrMain.ShortNum("2500000000"));
            // Negative numbers are returned as given.
            Assert.Equal("-20000", ScrMain.ShortNum("-20000"));
            // A string that is not a plain number, such as a bar already shortened, passes through
            // unchanged.
            Assert.Equal("12.3K/60", ScrMain.ShortNum("12.3K/60"));
        }

        // ========== settings ==========

        static void toSetting()
        {
            // Settings are reached from main, so main's music is already playing when the sliders
            // move.
            Login();
            Run.Do("call ToScene.LoadScene SceneSetting");
            Assert.Equal("SceneSetting", Run.Scene);
        }

        [Fact]
        public void VolumeSlidersAndMuteIcons()
        {
            toSetting();
            Assert.Equal("100%", Shown("ScrSetting/txtMusic"));
            // A 60-unit drag to the left takes the full music slider to 40%, which is stored in
            // PlayerPrefs as musicVol 0.4.
            Run.Do("drag ScrSetting/sldMusic -60 0");
            Assert.Equal("40%", Shown("ScrSetting/txtMusic"));
            // The third argument is the precision in decimal places.
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("musicVol"), 3);
            // the main screen's music plays at that volume
            Assert.True(AudioPlayerManager.bgAudio2.isPlaying);
            Assert.Equal(0.4f, AudioPlayerManager.bgAudio2.volume, 3);
            // Muting shows 0% and the mute image, stores 1 under "music" and stops the main music.
            Run.Do("click ScrSetting/btnMusicIcon");
            Assert.Equal("0%", Shown("ScrSetting/txtMusic"));
            Assert.Contains("object ScrSetting/imgMusicMute", Run.Do("show"));
            Assert.Equal(1, PlayerPrefs.GetInt("music"));
            Assert.False(AudioPlayerManager.bgAudio2.isPlaying);
            // unmuting brings back the volume before the mute
            Run.Do("click ScrSetting/btnMusicIcon");
            Assert.Equal("40%", Shown("ScrSetting/txtMusic"));
            Assert.DoesNotContain("object ScrSetting/imgMusicMute", Run.Do("show"));

            // dragged down to nothing, the icon brings back the last volume above zero
            Run.Do("drag ScrSetting/sldSound -150 0");
            Assert.Contains("object ScrSetting/imgSoundMute", Run.Do("show"));
            // Dragging to zero mutes in the same way, storing 1 under "sound".
            Assert.Equal(1, PlayerPrefs.GetInt("sound"));
            Run.Do("click ScrSetting/btnSoundIcon");
            Assert.Equal("10%", Shown("ScrSetting/txtSound"));

            // a slider's ends are exact: fully right is 100%, fully left is muted
            Run.Do("drag ScrSetting/sldSound 100 0");
            // A full drag right lands exactly on 100%.
            Assert.Equal("100%", Shown("ScrSetting/txtSound"));
            Run.Do("drag ScrSetting/sldSound -100 0");
            Assert.Equal(1, PlayerPrefs.GetInt("sound"));
        }

        [Fact]
        public void LanguageButtonsSwitchAndReloadTheScreen()
        {
            // The language is global, so it is saved here and put back in finally for the tests
            // that follow.
            bool was = Lang.IsVietnamese;
            try
            {
                toSetting();
                Assert.Contains("object ScrSetting/panelLangViOn", Run.Do("show"));
                // Switching language reloads SceneSetting, which is why the scene is checked
                // again.
                Run.Do("click ScrSetting/btnLangEn");
                Assert.False(Lang.IsVietnamese);
                Assert.Equal("SceneSetting", Run.Scene);
                string screen = Run.Do("show");
                Assert.Contains("object ScrSetting/panelLangEnOn", screen);
                Assert.Contains("text ScrSetting/txtVersion: \"Version 26.11.04\"", screen);
                // the language already chosen: nothing reloads, what was typed stays
                Run.Do("type ScrSetting/ipfCode ABC");
                // ipfCode is typed first so that a reload would show up as the text being lost.
                Run.Do("click ScrSetting/btnLangEn");
                Assert.Contains("input ScrSetting/ipfCode: \"ABC\"", Run.Do("show"));
                Run.Do("click ScrSetting/btnLangVi");
                Assert.True(Lang.IsVietnamese);
                Assert.Contains("object ScrSetting/panelLangViOn", Run.Do("show"));
            }
            finally { Lang.SetVietnamese(was); }
        }

        [Fact]
        public void GiftCodeIsRedeemedOnceAndFailsOtherwise()
        {
            toSetting();
            // With the code field empty, nothing is sent to the server.
            Run.Do("click ScrSetting/btnCode");
            Assert.DoesNotContain("P1Code", string.Join(" ", Server.Requests.Select(r => r.Body)));
            Run.Do("type ScrSetting/ipfCode NINJA'26");
            Run.Do("click ScrSetting/btnCode");
            Assert.Equal(Lang.T("Received"), Shown("ScrSetting/panelNotice/txtNotice"));
            // The apostrophe is doubled inside the N'...' literal, so NINJA'26 is sent as
            // N'NINJA''26'.
            Assert.Equal("{\"sql\":\"EXECUTE dbo.P1Code @Code = N'NINJA''26'\"}", Run.Body("/api/sql/scalar"));
            // Each answer's first character is the Result the server gives, and the text after
            // position 2 is the expected English notice. The typed code stays in the field for
            // each retry.
            foreach (var answer in new[] { "2 Previously used code!", "0 Failed!" })
                using (Run.Procedure("P1Code", "[[{\"Result\":" + answer.Substring(0, 1) + "}]]"))
                {
                    Run.Do("click ScrSetting/btnCode");
                    Assert.Equal(Lang.T(answer.Substring(2)), Shown("ScrSetting/panelNotice/txtNotice"));
                }
        }

        [Fact]
        public void LogoutGoesToLoginAndTheNextLoginPollsChatAgain()
        {
            toSetting();
            Run.Do("click ScrSetting/btnLogout");
            Assert.Equal("SceneLogin", Run.Scene);
            // Logging out clears the session token, resets the server choice to 0 and sends the
            // logout request.
            Assert.Null(Session.Token);
            Assert.Equal(0, ScrSelectSv.SvValue);
            Assert.Contains("/api/session/logout", Run.Paths);
            // The next login goes through the login form and the server list back to main.
            Run.Do("type ScrLogin/panelLogin/ipfUNameL kakashi");
            Run.Do("type ScrLogin/panelLogin/ipfPassL secret");
            Run.Do("click ScrLogin/panelLogin/btnLoginL");
            Run.Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
            Assert.Equal("SceneMain", Run.Scene);
            string[] paths = Run.Paths;
            // The chat has to poll again after the logout, starting from lastWorld -1, and its
            // ticker shows the first line from the default poll answer.
            int logout = Array.LastIndexOf(paths, "/api/session/logout");
            Assert.True(Array.LastIndexOf(paths, "/api/chat/poll") > logout);
            Assert.Contains("\"lastWorld\":-1", Run.Body("/api/chat/poll"));
            Assert.Equal("<b><noparse>SandWall</noparse></b>: <noparse>Count me in!</noparse>", Shown("UiChatTicker/txtLine"));
        }

        // ========== profile ==========

        static void toInfo()
        {
            Login();
            Run.Do("call ToScene.LoadScene SceneInfo");
            Assert.Equal("SceneInfo", Run.Scene);
        }

        [Fact]
        public void ProfileShowsThePlayerAndOpensVip()
        {
            toInfo();
            string screen = Run.Do("show");
            // The profile prints full numbers with separators (125,400), unlike main's short form.
            // Run.Text builds lines for translated labels. The ID line drops its closing quote so
            // 1001 can be added before a new one.
            foreach (string line in new[] {
                "text ScrInfo/txtName: \"LeafGenin\"", "text ScrInfo/txtVip: \"VIP 0\"", "text ScrInfo/txtLv: \"20\"",
                "text ScrInfo/txtGold: \"125,400\"", "text ScrInfo/txtDiamond: \"1,350\"", "text ScrInfo/txtEnergy: \"42/60\"",
                "text ScrInfo/txtBP: \"7/10\"", "text ScrInfo/txtAtkWin: \"34\"", "text ScrInfo/txtDefLose: \"11\"",
                "text ScrInfo/txtRateAtk: \"68%\"", "text ScrInfo/txtRateDef: \"45%\"",
                Run.Text("ScrInfo/txtID", "ID: ").TrimEnd('"') + "1001\"", Run.Text("ScrInfo/txtGuild", "No guild yet") })
                Assert.Contains(line, screen);
            Run.Do("click ScrInfo/btnVipInfo");
            Assert.Equal("SceneVip", Run.Scene);
        }

        [Fact]
        public void ProfileShowsTheGuildAndAnEmptyRecord()
        {
            // The profile answer is given a guild and no defence games at all, so the defence rate
            // prints 0%.
            using (Run.Procedure("P2Info", d => { var r = d[0][0]; r["GuildName"] = "Akatsuki"; r["GuildEmblemImg"] = "ninja/21"; r["DefWin"] = 0; r["DefLose"] = 0; }))
                toInfo();
            Assert.Equal("Akatsuki", Shown("ScrInfo/txtGuild"));
            Assert.Equal("0%", Shown("ScrInfo/txtRateDef"));
            Assert.Equal("LeafGenin", Shown("ScrInfo/txtName"));
        }

        /// <summary>
        /// Opens the rename panel, types the name unless it is null, and confirms, which runs the
        /// name check before any question is asked.
        /// </summary>
        static void rename(string name)
        {
            Run.Do("click ScrInfo/btnRename");
            if (name != null) Run.Do("type ScrInfo/panelRename/ipfRename " + name);
            Run.Do("click ScrInfo/panelRename/btnRenameConfirm");
        }

        [Fact]
        public void RenameChecksTheNameThenSpendsDiamond()
        {
            toInfo();
            rename(null);
            // An empty name is turned down on the screen before any request is sent.
            Assert.Equal(Lang.T("Please enter your name!"), Shown("ScrInfo/panelRename/txtError"));
            // The name check answering 2 stops the rename before the diamond question.
            using (Run.Procedure("P1UserNameCheck", "[[{\"Result\":2}]]"))
                rename("Itachi");
            Assert.Equal(Lang.T("Name already exists!"), Shown("ScrInfo/panelRename/txtError"));
            // the question's Confirm is hidden with it
            Assert.Equal("ScrInfo/panelYesNo/btnYesNoConfirm is not active", Run.Do("click ScrInfo/panelYesNo/btnYesNoConfirm"));
            // Each answer's first character is P1UserRename's Result, and the rest is the English
            // error it should show after the question is confirmed.
            foreach (var answer in new[] { "3 Not enough Diamond!", "2 Name already exists!", "0 Rename failed!" })
                using (Run.Procedure("P1UserRename", "[[{\"Result\":" + answer.Substring(0, 1) + ",\"NewDiamond\":350}]]"))
                {
                    rename("Itachi");
                    Run.Do("click ScrInfo/panelYesNo/btnYesNoConfirm");
                    Assert.Equal(Lang.T(answer.Substring(2)), Shown("ScrInfo/panelRename/txtError"));
                }
            // no: the dialog closes and nothing is spent
            rename("Sasuke");
            Assert.Equal(Lang.T("Use 1000 Diamond to change your name?"), Shown("ScrInfo/panelYesNo/txtYesNo"));
            Run.Do("click ScrInfo/panelYesNo/btnYesNoReject");
            Assert.DoesNotContain("ScrInfo/panelYesNo/", Run.Do("show"));
            // Rejecting still leaves the name check on record as the last row request, with the
            // name inside N'...'.
            Assert.Equal("{\"sql\":\"EXECUTE dbo.P1UserNameCheck @Name = N'Sasuke'\"}", Run.Body("/api/sql/row"));

            // The rename panel is still open, so confirming again asks the question again and then
            // renames with the default answer.
            Run.Do("click ScrInfo/panelRename/btnRenameConfirm");
            Run.Do("click ScrInfo/panelYesNo/btnYesNoConfirm");
            Assert.Equal("{\"sql\":\"EXECUTE dbo.P1UserRename @Name = N'Sasuke'\"}", Run.Body("/api/sql/row"));
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrInfo/panelNotice/txtNotice", "Name changed successfully!"), screen);
            Assert.Contains("text ScrInfo/txtName: \"Sasuke\"", screen);
            // 1,350 diamonds less the 1,000 asked is 350, printed without a separator.
            Assert.Contains("text ScrInfo/txtDiamond: \"350\"", screen);
            Assert.DoesNotContain("ScrInfo/panelRename/", screen);
            // the main bars follow
            Assert.Contains("text ScrMain/txtName: \"Sasuke\"", screen);
            Assert.Contains("text ScrMain/txtDiamond: \"350\"", screen);
        }

        // ========== guide ==========

        [Fact]
        public void GuideSwitchesTopics()
        {
            Login();
            Run.Do("call ToScene.LoadScene SceneTutorial");
            // Path of the one card's title in the Vietnamese scroll view.
            const string title = "ScrTutorial/scrollViewVietnam/Viewport/Content/Card(Clone)/Header/Title";
            // The topic on arrival is Tab0's, and its card title repeats the tab label.
            Assert.Equal(Shown("ScrTutorial/TabBar/Tabs/Tab0/Text"), Shown(title));
            // Tab10 exists, so there are at least eleven topics.
            Assert.NotNull(Shown("ScrTutorial/TabBar/Tabs/Tab10/Text"));
            Run.Do("click ScrTutorial/TabBar/Tabs/Tab4");
            Assert.Equal(Shown("ScrTutorial/TabBar/Tabs/Tab4/Text"), Shown(title));
            Assert.NotEqual(Shown("ScrTutorial/TabBar/Tabs/Tab0/Text"), Shown(title));
            // one card at a time
            Assert.Single(Regex.Matches(Run.Do("show"), "Card\\(Clone\\)/Body"));
            // Only the Vietnamese view is built; nothing under the English one shows.
            Assert.DoesNotContain("scrollViewEnglish/", Run.Do("show"));
        }
    }
}
