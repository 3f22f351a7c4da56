/*
 * Drives sign-in end to end through the Run harness. Each test starts a player, types into and
 * clicks named UI paths, and then checks the results: the scene name, the lines that the show
 * command prints, the request bodies and paths recorded for the server, and the values left in
 * PlayerPrefs and Session. The helpers toLogin, login and loginAttempt build on each other, so a
 * test can begin on the login screen or already signed in on server select. Run.ServerPath
 * overrides a server reply only for its using block. ServerDown, the language and
 * ClientVersion.UpdateRequired are put back in finally blocks, so the next test starts from the
 * usual state.
 */
using System;
using ConnectSv;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Starts the player with PlayerPrefs entries written as Key=Value strings, runs one wait
        /// step and requires SceneLogin. RememberedLoginSendsTheTokenOnTheNextStart seeds a saved
        /// name and token this way.
        /// </summary>
        static void toLogin(params string[] prefs)
        {
            Run.Player(true, prefs);
            Run.Do("wait");
            Assert.Equal("SceneLogin", Run.Scene);
        }

        /// <summary>
        /// Signs in from a fresh start as kakashi with password secret and requires SceneSelectSv.
        /// The server select, change-password, new-user and session tests start from here.
        /// </summary>
        static void login()
        {
            toLogin();
            Run.Do("type ScrLogin/panelLogin/ipfUNameL kakashi");
            Run.Do("type ScrLogin/panelLogin/ipfPassL secret");
            Run.Do("click ScrLogin/panelLogin/btnLoginL");
            Assert.Equal("SceneSelectSv", Run.Scene);
        }

        [Fact]
        public void LoginRemembersTheTokenAndTurnsAwayAnEmptyPassword()
        {
            toLogin();
            // With only a user name typed, the client refuses the login itself: the notice reads
            // Login failed and no login path is recorded.
            Run.Do("type ScrLogin/panelLogin/ipfUNameL kakashi");
            Run.Do("click ScrLogin/panelLogin/btnLoginL");
            Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Login failed!"), Run.Do("show"));
            Assert.DoesNotContain("/api/session/login", Run.Paths);

            Run.Do("type ScrLogin/panelLogin/ipfPassL secret");
            // The eye shows the typed password and hides it again.
            const string Mirror = "text InputMirrorCanvas/Panel/Value: \"<noparse>";
            Assert.Contains(Mirror + "******<", Run.Do("show"));
            Run.Do("click ScrLogin/panelLogin/ipfPassL/eyeToggleL");
            Run.Do("click ScrLogin/panelLogin/ipfPassL");
            Assert.Contains(Mirror + "secret<", Run.Do("show"));
            Run.Do("click ScrLogin/panelLogin/ipfPassL/eyeToggleL");
            Run.Do("click ScrLogin/panelLogin/ipfPassL");
            Assert.Contains(Mirror + "******<", Run.Do("show"));
            // Turning remember on puts "remember":true in the body. The exact body check below
            // also fixes the key order: uname, remember, password.
            Run.Do("click ScrLogin/panelLogin/tglRememberL");
            Run.Do("click ScrLogin/panelLogin/btnLoginL");
            Assert.Equal("SceneSelectSv", Run.Scene);
            Assert.Equal("{\"uname\":\"kakashi\",\"remember\":true,\"password\":\"secret\"}", Run.Body("/api/session/login"));
            Assert.Equal("kakashi", Session.UName);
            // The test expects the login to leave remember-token-1 under RememberToken. The next
            // test seeds that same value to start a remembered login.
            Assert.Equal("remember-token-1", PlayerPrefs.GetString("RememberToken"));
        }

        [Fact]
        public void RememberedLoginSendsTheTokenOnTheNextStart()
        {
            // With a saved name and token, the password field shows eight masks although nothing
            // was typed, and the remember toggle starts on.
            toLogin("UName=kakashi", "RememberToken=remember-token-1");
            string screen = Run.Do("show");
            Assert.Contains("input ScrLogin/panelLogin/ipfPassL: \"********\"", screen);
            Assert.Contains("toggle ScrLogin/panelLogin/tglRememberL: on", screen);
            Run.Do("click ScrLogin/panelLogin/btnLoginL");
            Assert.Equal("SceneSelectSv", Run.Scene);
            // The login body then carries the saved token under the key rememberToken.
            Assert.Contains("\"rememberToken\":\"remember-token-1\"", Run.Body("/api/session/login"));
        }

        [Fact]
        public void RefusedLoginShowsTheServersReason()
        {
            // Each using block replaces the login reply only while it lasts. Result "2" and HTTP
            // status 429 each map to their own notice.
            using (Run.ServerPath("/api/session/login", "{\"result\":\"2\"}"))
            {
                loginAttempt();
                Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Account is locked!"), Run.Do("show"));
            }
            using (Run.ServerPath("/api/session/login", "{\"$status\":429}"))
            {
                loginAttempt();
                Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Too many attempts, please wait a minute!"), Run.Do("show"));
            }
            // While the server is down, the login gives the connection notice. ServerUp sits in
            // finally, so a failed assertion cannot leave the server down for later tests.
            Run.ServerDown();
            try
            {
                loginAttempt();
                Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Can't connect server!"), Run.Do("show"));
            }
            finally { Run.ServerUp(); }
        }

        /// <summary>
        /// Tries kakashi/secret and requires that the player stays on SceneLogin. It opens the
        /// login scene only when the player is not already there, so the three refusals in
        /// RefusedLoginShowsTheServersReason share one start.
        /// </summary>
        static void loginAttempt()
        {
            if (Run.Scene != "SceneLogin") toLogin();
            Run.Do("type ScrLogin/panelLogin/ipfUNameL kakashi");
            Run.Do("type ScrLogin/panelLogin/ipfPassL secret");
            Run.Do("click ScrLogin/panelLogin/btnLoginL");
            Assert.Equal("SceneLogin", Run.Scene);
        }

        [Fact]
        public void LanguageDropdownReloadsTheSceneInVietnamese()
        {
            // The language is a global setting, saved under Lang_IsVietnamese in PlayerPrefs. The
            // old value is read first and restored in finally.
            bool was = Lang.IsVietnamese;
            try
            {
                Lang.SetVietnamese(false);
                toLogin();
                // Typing an option label into the dropdown selects it. The scene reloads as
                // SceneLogin, and show then reports index 1 with the Vietnamese label.
                Run.Do("type ScrLogin/ddLanguage Tiếng Việt");
                Assert.True(Lang.IsVietnamese);
                Assert.Equal(1, PlayerPrefs.GetInt("Lang_IsVietnamese"));
                Assert.Equal("SceneLogin", Run.Scene);
                Assert.Contains("dropdown ScrLogin/ddLanguage: 1 \"Tiếng Việt\"", Run.Do("show"));
            }
            finally { Lang.SetVietnamese(was); }
        }

        [Fact]
        public void RegisterChecksTheRepeatAndFillsTheLogin()
        {
            toLogin();
            Run.Do("click ScrLogin/panelLogin/btnRegisterL");
            Assert.Contains("ScrLogin/panelRegister/", Run.Do("show"));
            Run.Do("type ScrLogin/panelRegister/ipfUNameR sakura");
            Run.Do("type ScrLogin/panelRegister/ipfPassR abc123");
            // abc124 differs from abc123, so the repeat check fails on the client and no register
            // request is recorded.
            Run.Do("type ScrLogin/panelRegister/ipfPass2R abc124");
            Run.Do("click ScrLogin/panelRegister/btnRegisterR");
            Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Register failed!"), Run.Do("show"));
            Assert.DoesNotContain("/api/session/register", Run.Paths);

            // With a matching repeat the registration succeeds. The register panel closes and the
            // new name is copied into the login name field.
            Run.Do("type ScrLogin/panelRegister/ipfPass2R abc123");
            Run.Do("click ScrLogin/panelRegister/btnRegisterR");
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Registered!"), screen);
            Assert.Contains("input ScrLogin/panelLogin/ipfUNameL: \"sakura\"", screen);
            Assert.DoesNotContain("ScrLogin/panelRegister/", screen);
        }

        [Fact]
        public void ForgotPasswordPanelOpensAndGoesBack()
        {
            toLogin();
            // The forgot panel replaces the login panel rather than covering it; its btnLoginF
            // leads back.
            Run.Do("click ScrLogin/panelLogin/btnFogotL");
            string screen = Run.Do("show");
            Assert.Contains("ScrLogin/panelFogot/", screen);
            Assert.DoesNotContain("ScrLogin/panelLogin/", screen);
            Run.Do("click ScrLogin/panelFogot/btnLoginF");
            Assert.Contains("ScrLogin/panelLogin/", Run.Do("show"));
        }

        [Fact]
        public void ServerSelectTurnsAwayClosedAndBusyServersAndEntersAnOpenOne()
        {
            login();
            // After login, S1 - Konoha is option 0. In this data S2 is under maintenance and S3 is
            // not yet open, and the S3 notice gives its opening time and date.
            Assert.Contains("dropdown ScrSelectSv/panelSv/drdServer: 0 \"S1 - Konoha\"", Run.Do("show"));
            Run.Do("type ScrSelectSv/panelSv/drdServer S2 - Suna");
            Run.Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
            Assert.Contains(Run.Text("ScrSelectSv/panelNotice/txtNotice", "Server under maintenance!"), Run.Do("show"));
            Run.Do("type ScrSelectSv/panelSv/drdServer S3 - Kiri");
            Run.Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
            Assert.Contains(string.Format(Lang.T("Server opens at: {0} on {1}."), "19h30", "01/03/2027"), Run.Do("show"));
            // A select-server result of "-1" means the account is in use on that server, and the
            // player stays on server select.
            using (Run.ServerPath("/api/session/select-server", "{\"result\":\"-1\"}"))
            {
                Run.Do("type ScrSelectSv/panelSv/drdServer S1 - Konoha");
                Run.Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
                Assert.Contains(Run.Text("ScrSelectSv/panelNotice/txtNotice", "Account is being used on this server!"), Run.Do("show"));
            }
            // No override and no new choice: S1 stays selected and the default reply enters
            // SceneMain. The nonquery body then carries P0SelectSv with the user name, server
            // value 1 and id 1001, and an animation request follows.
            Run.Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
            Assert.Equal("SceneMain", Run.Scene);
            Assert.Equal("{\"sql\":\"EXECUTE dbo.P0SelectSv @UName = N'kakashi', @SvValue = 1, @Id = 1001\"}", Run.Body("/api/sql/nonquery"));
            Assert.Contains("/api/animation", Run.Paths);
        }

        /// <summary>
        /// Opens the change-password panel from server select and submits it. The old password is
        /// secret, the one that login uses.
        /// </summary>
        static void changePass(string newPass, string repeat)
        {
            Run.Do("click ScrSelectSv/panelSv/btnToChangePass");
            Run.Do("type ScrSelectSv/panelChangePass/ipfOldPass secret");
            Run.Do("type ScrSelectSv/panelChangePass/ipfNewPass " + newPass);
            Run.Do("type ScrSelectSv/panelChangePass/ipfNewPass2 " + repeat);
            Run.Do("click ScrSelectSv/panelChangePass/btnChangePass");
        }

        [Fact]
        public void ChangePasswordChecksTheRepeatAndForgetsTheToken()
        {
            login();
            // Login did not ask to be remembered, so a token is seeded by hand so the test can see
            // the change remove it.
            PlayerPrefs.SetString("RememberToken", "remember-token-1");
            // The repeat secret3 does not match secret2, so the change fails.
            changePass("secret2", "secret3");
            Assert.Contains(Run.Text("ScrSelectSv/panelNotice/txtNotice", "Change password failed!"), Run.Do("show"));
            changePass("secret2", "secret2");
            Assert.Contains(Run.Text("ScrSelectSv/panelNotice/txtNotice", "Changed"), Run.Do("show"));
            // A successful change deletes the RememberToken key itself, not only its value.
            Assert.False(PlayerPrefs.HasKey("RememberToken"));
        }

        [Fact]
        public void NewCharacterNeedsANameThenGoesThroughTheGuideToMain()
        {
            // A select-server result of "0" sends the account to SceneNewUser instead of
            // SceneMain.
            using (Run.ServerPath("/api/session/select-server", "{\"result\":\"0\"}"))
            {
                login();
                Run.Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
            }
            Assert.Equal("SceneNewUser", Run.Scene);
            Run.Do("wait 2");
            // Pressing create before a card is chosen and a name is typed gives Create failed.
            Run.Do("click ScrNewUser/btnNewUser");
            Assert.Contains(Run.Text("ScrNewUser/panelNotice/txtNotice", "Create failed!"), Run.Do("show"));
            Run.Do("click ScrNewUser/Cards/Card1");
            Run.Do("wait 1");
            Run.Do("type ScrNewUser/ipfName Sasuke99");
            Run.Do("click ScrNewUser/btnNewUser");
            Assert.Equal("SceneNewbie", Run.Scene);
            // Choosing Card1 makes the new-user body carry ninja 15. The newbie guide then ends
            // through a direct call to ScrNewbie.Close, which lands on SceneMain.
            Assert.Contains("\"ninja\":15", Run.Body("/api/session/new-user"));
            Run.Do("call ScrNewbie.Close");
            Assert.Equal("SceneMain", Run.Scene);
        }
    
        [Fact]
        public void ExpiredSessionIsClearedAndSentBackToLogin()
        {
            login();
            Assert.Equal("session-token-1", Session.Token);
            // A 401 reply to change-pass clears Token and UName and leaves Expired false. It also
            // returns the player to SceneLogin with the session notice.
            using (Run.ServerPath("/api/account/change-pass", "{\"$status\":401}"))
                changePass("secret2", "secret2");
            Assert.Equal("SceneLogin", Run.Scene);
            Assert.Null(Session.Token);
            Assert.Null(Session.UName);
            Assert.False(Session.Expired);
            Assert.Contains(Run.Text("ScrLogin/panelNotice/txtNotice", "Session expired, please login again!"), Run.Do("show"));
        }

        [Fact]
        public void TooOldClientGoesToTheUpdateScreenOnce()
        {
            try
            {
                login();
                // A 426 reply sets ClientVersion.UpdateRequired and moves to SceneCheckUpdate.
                // That flag is static, so finally resets it.
                using (Run.ServerPath("/api/account/change-pass", "{\"$status\":426}"))
                    changePass("secret2", "secret2");
                Assert.True(ClientVersion.UpdateRequired);
                Assert.Equal("SceneCheckUpdate", Run.Scene);
                Assert.Contains(Run.Text("ScrCheckUpdate/txtStatus", "Please update to the latest version!"), Run.Do("show"));
                // change-pass is the second-to-last recorded path, so exactly one request followed
                // the refused call.
                Assert.Equal("/api/account/change-pass", Run.Paths[Run.Paths.Length - 2]);
            }
            finally { ClientVersion.UpdateRequired = false; }
        }
    }
}
