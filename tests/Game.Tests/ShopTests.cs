/*
 * End-to-end checks for the shop, daily diamond-spending milestones, top-up requests, the first
 * top-up gift and the VIP page, each run as text commands against a running client. Every test
 * enters a scene through toScene and acts with Run.Do commands such as click, type, wait and show.
 * It then checks three things: the "show" dump of visible objects, the SQL text or API body that
 * reached the server, and how many requests were made. Run.Procedure and Run.ServerPath replace a
 * server answer only for the using block around them, so one response can be refused or odd while
 * the rest stay on their defaults. Helpers at the top build expected dump lines, count procedure
 * calls and capture console output.
 */
using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Several tests run many steps in sequence and depend on state from earlier steps in the same
    /// test, such as gold already spent or a tab already open, so steps cannot be reordered freely.
    /// </summary>
    public class ShopTests
    {
        /// <summary>
        /// Hierarchy paths of the cloned list cells and the shared quantity popup; the path matches
        /// the first cell, which is what a click on it hits.
        /// </summary>
        const string Item = "ScrShop/tabItem/panel/rootItem(Clone)";
        const string Fame = "ScrShop/tabBattle/panelBattle/rootItemBattle(Clone)";
        const string Vip = "ScrShop/tabVip/contentVip/rootVipItem(Clone)";
        const string Popup = "ScrShop/popupQuantity";
        /// <summary>
        /// Path prefixes that end in a slash, so child names are appended directly, as in Gifts +
        /// "Gift500/Body/ButtonClaim".
        /// </summary>
        const string Gifts = "ScrDiamond/GiftViewport/GiftList/";
        const string Gift = "ScrFirstRecharge/panelMain/";
        const string Rows = "ScrVip/ScrollView/Viewport/content/";

        /// <summary>
        /// Always starts from the main scene so every test begins in the same state, then waits one
        /// second for the load before checking the active scene name.
        /// </summary>
        static void toScene(string scene)
        {
            Run.ToMain();
            // The top-up scene is reached by clicking the main screen's account button; every
            // other scene is loaded by name through ToScene.LoadScene.
            Run.Do(scene == "SceneRecharge" ? "click ScrMain/btnAccount" : "call ToScene.LoadScene " + scene);
            Run.Do("wait 1");
            Assert.Equal(scene, Run.Scene);
        }

        /// <summary>
        /// Counts requests whose body names the procedure followed by a space or a closing quote,
        /// so "P3Shop" does not also count "P3ShopVip". The quote case covers a call with no
        /// parameters that ends the JSON string, as in EXECUTE dbo.P2Main.
        /// </summary>
        static int calls(string proc) { return Server.Requests.Count(q => q.Body.Contains("dbo." + proc + " ") || q.Body.Contains("dbo." + proc + "\"")); }

        /// <summary>What the engine printed while the command ran (Application.OpenURL prints the address).</summary>
        static string printed(string command)
        {
            // Console.Out is swapped for a synchronized writer and put back in finally, so a
            // throwing command still leaves the console restored for later tests.
            TextWriter was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(sw));
            try { Run.Do(command); }
            finally { Console.SetOut(was); }
            return sw.ToString();
        }

        /// <summary>
        /// Builds one line of the "show" dump in the form text path: "value", for use with
        /// Assert.Contains.
        /// </summary>
        static string text(string path, string value) { return "text " + path + ": \"" + value + "\""; }

        // ========== shop ==========

        [Fact]
        public void ItemShopListsTheRowsThenBuysThroughTheQuantityPopupAndShowsDropRates()
        {
            // The default item list shows 125,400 gold and 1,350 diamonds; the purchase below is
            // checked against these numbers.
            toScene("SceneShop");
            string screen = Run.Do("show");
            Assert.Contains(text(Item + "/txtNameVi", "Rương nhẫn giả"), screen);
            Assert.Contains(text(Item + "/txtNameVi", "Sushi"), screen);
            Assert.Contains(text(Item + "/txtPrice", "2000"), screen);
            Assert.Contains(text(Item + "/ImageSale/TextSale", "-20%"), screen);
            Assert.Contains(text("ScrShop/tabItem/txtGold", "125,400"), screen);
            Assert.Contains(text("ScrShop/tabItem/txtDiamond", "1,350"), screen);

            // The first click selects the cell, which reveals its quick-buy button inside
            // cellAction.
            Run.Do("click " + Item);
            Run.Do("click " + Item + "/cellAction/btnBuyQuick");
            // Two plus taps raise the quantity from 1 to 3, so at 20,000 gold each the total reads
            // 60000.
            Run.Do("click " + Popup + "/btnPlus");
            Run.Do("click " + Popup + "/btnPlus");
            Assert.Contains(text(Popup + "/txtInfo", Lang.T("Total: ") + "60000"), Run.Do("show"));
            Run.Do("click " + Popup + "/btnRate");
            // The rate button fetches the chest's drop table for item 5 before the rates are
            // listed with their percentages.
            Assert.Equal("{\"item\":5}", Run.Body("/api/reward/item-rates"));
            screen = Run.Do("show");
            Assert.Contains(Lang.T("Drop rates"), screen);
            Assert.Contains("Jiraiya  <color=#b8860b><b>2.5%", screen);
            Assert.Contains(Lang.T("Star ") + "4  <color=#b8860b><b>17.5%", screen);

            Run.Do("click " + Popup + "/btnConfirm");
            // The quantity from the popup goes into @Quantity, so three chests are bought in a
            // single call.
            Assert.Equal("EXECUTE dbo.P2BuyItemQty @Buy = 1, @Quantity = 3", Run.Sql("P2BuyItemQty"));
            screen = Run.Do("show");
            // 125,400 − 60,000 = 65,400 gold. The popup input disappears after the confirm, which
            // shows the popup has closed.
            Assert.Contains(text("ScrShop/tabItem/txtGold", "65,400"), screen);
            Assert.Contains(text("ScrShop/panelReveal/txtRevealLabel", "Rương nhẫn giả X3"), screen);
            Assert.DoesNotContain("input " + Popup + "/ipfQuantity", screen);
        }

        [Fact]
        public void FameShopBuysUpToTheFameItHasAndReadsTheLastTable()
        {
            toScene("SceneShop");
            // Switching to the fame tab hides the item-tab cells, which the DoesNotContain check
            // on Item confirms.
            Run.Do("click ScrShop/btnBattleTab");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrShop/tabBattle/txtFame", "3200"), screen);
            Assert.Contains(text(Fame + "/txtNameBattleVi", "Cuộn Rasengan"), screen);
            Assert.Contains(text(Fame + "/txtNameBattleVi", "Kakashi"), screen);
            Assert.DoesNotContain(Item, screen);

            // a second tap on the same cell opens the popup
            Run.Do("click " + Fame);
            Run.Do("click " + Fame);
            // With 3200 fame and a 1500 price, Max sets the quantity to 2, because 3200 / 1500
            // rounds down to 2; the total becomes 3000.
            Run.Do("click " + Popup + "/btnMax");
            screen = Run.Do("show");
            Assert.Contains("input " + Popup + "/ipfQuantity: \"2\"", screen);
            Assert.Contains(text(Popup + "/txtInfo", Lang.T("Total: ") + "3000"), screen);
            Run.Do("click " + Popup + "/btnConfirm");
            // The purchase goes out as a dataset request carrying the EXECUTE text in its sql
            // field, not as a plain procedure call.
            Assert.Equal("{\"sql\":\"EXECUTE dbo.P2BuyBattleQty @Buy = 11, @Quantity = 2\"}", Run.Body("/api/sql/dataset"));
            screen = Run.Do("show");
            // The expected 1700 and X1 are not 3200 − 3000 and the quantity of 2 sent, so this
            // step checks that the screen follows the purchase reply, not the popup's own totals.
            Assert.Contains(text("ScrShop/tabBattle/txtFame", "1700"), screen);
            Assert.Contains(text("ScrShop/panelReveal/txtRevealLabel", "Cuộn Rasengan X1"), screen);
        }

        [Fact]
        public void VipShopBuysOneItemReloadsAndItsBadgeOpensTheVipPage()
        {
            toScene("SceneShop");
            Run.Do("click ScrShop/btnVipTab");
            string screen = Run.Do("show");
            Assert.Contains(text(Vip + "/TextName2", "Bình năng lượng"), screen);
            Assert.Contains(text(Vip + "/TextLock", Lang.T("Bought")), screen);
            Assert.Contains(text("ScrShop/tabVip/txtDiamondVip", "1,350"), screen);

            // An item marked Bought sits next to this one; the buy path below uses the first VIP
            // cell.
            Run.Do("click " + Vip);
            Run.Do("click " + Vip + "/cellAction/btnBuyQuick");
            screen = Run.Do("show");
            Assert.Contains(text(Popup + "/txtInfo", Lang.T("Total: ") + "100"), screen);
            // A VIP item is bought one at a time, so the plus button is disabled and the total
            // stays at one price of 100 diamonds.
            Assert.Contains("button " + Popup + "/btnPlus (not interactable)", screen);
            Run.Do("click " + Popup + "/btnConfirm");
            Assert.Equal("EXECUTE dbo.P2BuyVip @Buy = 21", Run.Sql("P2BuyVip"));
            // The two-second wait lets the list reload after the purchase: 1,350 − 100 = 1,250
            // diamonds, and P3ShopVip counts twice, once on open and once on reload.
            Run.Do("wait 2");
            Assert.Contains(text("ScrShop/tabVip/txtDiamondVip", "1,250"), Run.Do("show"));
            Assert.Equal(2, calls("P3ShopVip"));

            // The badge on the VIP tab leaves the shop and loads the VIP scene directly.
            Run.Do("click ScrShop/tabVip/imgVipBadge");
            Assert.Equal("SceneVip", Run.Scene);
        }

        [Fact]
        public void ShopCapsTheQuantityByTheBalanceAndShowsEachRefusal()
        {
            // Worth more diamonds than the account has: the popup opens at 1 and will not confirm.
            using (Run.Procedure("P3Shop", "[[{\"Id\": 3, \"Name\": \"Scroll of wisdom\", \"Name2\": \"Cuộn bí kíp\", \"Quantity\": 1, \"Price\": 2000, \"ImgPrice\": \"newui/diamond\", \"Img\": \"item/9\", \"Item\": 9}]]"))
                toScene("SceneShop");
            // The replaced list holds one item priced at 2000 diamonds against 1,350 in hand, so
            // even a quantity of 1 cannot be paid. Two clicks, select then open, bring up the
            // popup.
            Run.Do("click " + Item);
            Run.Do("click " + Item);
            string screen = Run.Do("show");
            // The rate button is also absent here, and clicking the disabled confirm returns a
            // refusal string instead of sending P2BuyItemQty.
            Assert.Contains("button " + Popup + "/btnConfirm (not interactable)", screen);
            Assert.DoesNotContain("button " + Popup + "/btnRate", screen);
            Assert.Equal(Popup + "/btnConfirm is not interactable", Run.Do("click " + Popup + "/btnConfirm"));
            Assert.Null(Run.Sql("P2BuyItemQty"));

            // A typed number above what the gold buys (125400 / 20000 = 6) comes back to 6.
            toScene("SceneShop");
            Run.Do("click " + Item);
            Run.Do("click " + Item);
            // Typing 9 is cut back to 6, so the total shows 6 × 20,000 = 120000.
            Run.Do("type " + Popup + "/ipfQuantity 9");
            Assert.Contains(text(Popup + "/txtInfo", Lang.T("Total: ") + "120000"), Run.Do("show"));
            // The capped quantity is still sent, and a Result of 2 from the server maps to the
            // gold/diamond notice.
            using (Run.Procedure("P2BuyItemQty", "[[{\"Result\": 2}]]"))
                Run.Do("click " + Popup + "/btnConfirm");
            Assert.Contains(Run.Text("ScrShop/panelNotice/txtNotice", "Not enough Gold/Diamond!"), Run.Do("show"));
            Assert.Equal("EXECUTE dbo.P2BuyItemQty @Buy = 1, @Quantity = 6", Run.Sql("P2BuyItemQty"));

            // The fame popup opens with the same select-then-open pair of clicks as the item tab.
            Run.Do("click ScrShop/btnBattleTab");
            Run.Do("click " + Fame);
            Run.Do("click " + Fame);
            // Exec2Last: the first table's Result is not the answer.
            using (Run.Procedure("P2BuyBattleQty", "[[{\"Result\": 1}], [{\"Result\": 3}]]"))
                Run.Do("click " + Popup + "/btnConfirm");
            Assert.Contains(Run.Text("ScrShop/panelNotice/txtNotice", "Full slot!"), Run.Do("show"));

            // This replaced VIP row is Locked with RequireVip 2, so a single tap shows the
            // required level and opens no popup.
            using (Run.Procedure("P3ShopVip", "[[{\"Id\": 23, \"Img\": \"item/3\", \"Name\": \"Weapon egg 5*\", \"Quantity\": 1, \"PriceDiamond\": 900, \"Locked\": 1, \"Claimed\": 0, \"RequireVip\": 2}]]"))
                Run.Do("click ScrShop/btnVipTab");
            Run.Do("click " + Vip);
            screen = Run.Do("show");
            Assert.Contains(text("ScrShop/panelNotice/txtNotice", Lang.T("Requires VIP ") + "2"), screen);
            Assert.DoesNotContain("input " + Popup + "/ipfQuantity", screen);
            // Leaving the tab and coming back reloads the default VIP list, because the replaced
            // P3ShopVip answer only applied inside the using block.
            Run.Do("click ScrShop/btnItemTab");
            Run.Do("click ScrShop/btnVipTab");
            Run.Do("click " + Vip);
            Run.Do("click " + Vip);
            using (Run.Procedure("P2BuyVip", "[[{\"Result\": 4}]]"))
                Run.Do("click " + Popup + "/btnConfirm");
            Assert.Contains(Run.Text("ScrShop/panelNotice/txtNotice", "Not enough Diamond!"), Run.Do("show"));
            // Only the final confirm reached P2BuyVip; the locked row sent nothing, and Result 4
            // maps to the diamond notice.
            Assert.Equal(1, calls("P2BuyVip"));
        }

        // ========== diamond milestones ==========

        [Fact]
        public void DiamondMilestonesShowTodayAndClaimTheReachedOne()
        {
            // The default data has 650 diamonds spent today with 1,000 as the next milestone. The
            // same IconNum/Text path appears for both, so both values are found in the dump.
            toScene("SceneDiamond");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrDiamond/SpendHeader/IconNum/Text", "650"), screen);
            Assert.Contains(Run.Text("ScrDiamond/SpendHeader/TextNext", "Next milestone"), screen);
            Assert.Contains(text("ScrDiamond/SpendHeader/IconNum/Text", "1,000"), screen);
            Assert.Matches("text ScrDiamond/Pill/Text: \"<mspace=0.6em>01</mspace>.*<mspace=0.6em>29</mspace>", screen);
            Assert.Contains(Run.Text(Gifts + "Gift300/Body/TextClaimed", "Claimed"), screen);
            Assert.Contains("button " + Gifts + "Gift500/Body/ButtonClaim", screen);
            // not reached: what is still missing, and no button
            Assert.Contains(text(Gifts + "Gift1000/Body/IconNum/Text", "350"), screen);
            // For the unreached 1000 milestone, the cell shows 1000 − 650 = 350 still missing and
            // has no claim button.
            Assert.DoesNotContain(Gifts + "Gift1000/Body/ButtonClaim", screen);
            Assert.Contains(text(Gifts + "Gift10000/Body/Slot/TextQty", "x1M"), screen);

            // The reached but unclaimed 500 milestone is claimed by value, and the page then
            // reloads, so P4DiamondSpending counts two calls.
            Run.Do("click " + Gifts + "Gift500/Body/ButtonClaim");
            Assert.Equal("EXECUTE dbo.P1DiamondSpendingClaim @Milestone = 500", Run.Sql("P1DiamondSpendingClaim"));
            Assert.Equal(2, calls("P4DiamondSpending"));
            screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrDiamond/RewardPopup/Card/Title", "Rewards received"), screen);
            Assert.Contains(text("ScrDiamond/RewardPopup/Card/Cell/Qty", "x50,000"), screen);
            Assert.Contains(text("ScrDiamond/RewardPopup/Card/Cell/Name", "Cuộn bí kíp"), screen);

            Run.Do("click ScrDiamond/btnInfo");
            Assert.Contains("button ScrDiamond/panelInfo/btnClosePanelInfo", Run.Do("show"));
            Run.Do("click ScrDiamond/panelInfo/btnClosePanelInfo");
            Assert.DoesNotContain("ScrDiamond/panelInfo", Run.Do("show"));
        }

        [Fact]
        public void DiamondMilestoneRefusalsAndStates()
        {
            toScene("SceneDiamond");
            // results and notices are parallel arrays; each Result code is paired with the notice
            // at the same index.
            string[] results = { "3", "2", "5", "0" };
            string[] notices = { "Milestone not reached yet!", "Ninja/Equip storage full!", "Too late, the gift is being sent to your Mail!", "Claim failed!" };
            for (int i = 0; i < results.Length; i++)
            {
                using (Run.Procedure("P1DiamondSpendingClaim", "[[{\"Result\": " + results[i] + "}]]"))
                    Run.Do("click " + Gifts + "Gift500/Body/ButtonClaim");
                Assert.Contains(Run.Text("ScrDiamond/panelNotice/txtNotice", notices[i]), Run.Do("show"));
                Assert.DoesNotContain("ScrDiamond/RewardPopup", Run.Do("show"));
                // Waiting 2.1 seconds between rounds means each notice check reads that round's
                // text, not a notice left over from the last click.
                Run.Do("wait 2.1");
            }
            // Every refused round still sent one claim, giving four calls, and none of them opened
            // the reward popup.
            Assert.Equal(4, calls("P1DiamondSpendingClaim"));

            // every milestone reached and claimed: no next one, nothing to claim
            using (Run.Procedure("P4DiamondSpending", "[[{\"TodaySpent\": 12000, \"NextMilestone\": null}], [{\"Milestone\": 300, \"Reached\": true, \"Claimed\": true, \"Item\": 1, \"Quantity\": 5, \"Img\": null, \"Name\": \"Sushi\"}, {\"Milestone\": 10000, \"Reached\": \"True\", \"Claimed\": \"True\", \"Item\": 3, \"Quantity\": 1, \"Img\": \"item/3\", \"Name\": \"Weapon egg 5*\"}]]"))
                toScene("SceneDiamond");
            // Reached and Claimed arrive as both JSON booleans and "True" strings in the replaced
            // answer, and both forms are read as set.
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrDiamond/SpendHeader/TextNext", "All milestones reached!"), screen);
            Assert.Contains(text("ScrDiamond/SpendHeader/IconNum/Text", "12,000"), screen);
            // With NextMilestone null, only one IconNum/Text line remains in the header, the total
            // spent, and no next target is shown.
            Assert.Single(screen.Split('\n'), l => l.StartsWith("text ScrDiamond/SpendHeader/IconNum/Text"));
            Assert.DoesNotContain("ButtonClaim", screen);
            Assert.Contains(Run.Text(Gifts + "Gift10000/Body/TextClaimed", "Claimed"), screen);

            // An empty first table makes the page show its load-failure notice instead of
            // milestones.
            using (Run.Procedure("P4DiamondSpending", "[[]]"))
                toScene("SceneDiamond");
            Assert.Contains(Run.Text("ScrDiamond/panelNotice/txtNotice", "Could not load data!"), Run.Do("show"));
        }

        // ========== top-up ==========

        [Fact]
        public void TopUpShowsTheBanksOfATabTheRatesAndTheAccountPage()
        {
            // The top-up page opens on the Indo tab, listing two bank rows and exactly one QR
            // button, while the VN tab's objects are not shown.
            toScene("SceneRecharge");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrRecharge/tabIndo/bankRow1Indo", "VCB - 0123456789 - NINJA GAME CO"), screen);
            Assert.Contains(text("ScrRecharge/tabIndo/bankRow2Indo", "TCB - 19035555888 - NINJA GAME CO"), screen);
            Assert.Equal(1, screen.Split('\n').Count(l => l == "button ScrRecharge/tabIndo/ButtonQr"));
            Assert.DoesNotContain("tabVN/", screen);

            // Selecting the VN tab shows its bank dropdown at index 0, with btnVN0 present, and
            // hides the Indo tab.
            Run.Do("click ScrRecharge/btnVN");
            screen = Run.Do("show");
            Assert.Contains("dropdown ScrRecharge/tabVN/ddBankVN: 0 \"Vietcombank\"", screen);
            Assert.Contains("object ScrRecharge/btnVN0", screen);
            Assert.DoesNotContain("tabIndo/", screen);
            // The copy button puts the account number on the system clipboard and confirms with a
            // notice.
            Run.Do("click ScrRecharge/tabVN/ButtonCopy");
            Assert.Equal("0123456789", GUIUtility.systemCopyBuffer);
            Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Copied"), Run.Do("show"));
            Assert.Contains("[unity] open URL: https://topup.example/qr/1", printed("click ScrRecharge/tabVN/ButtonQr"));

            Run.Do("click ScrRecharge/btnInfo");
            screen = Run.Do("show");
            // The info panel lists, per currency, the diamonds given for 1000 units of that
            // currency.
            Assert.Contains("1000 IDR = <color=#b8860b><b>160" + Lang.T(" Diamond"), screen);
            Assert.Contains("1000 THB = <color=#b8860b><b>72000" + Lang.T(" Diamond"), screen);
            Assert.Contains("1000 VND = <color=#b8860b><b>100" + Lang.T(" Diamond"), screen);
            Assert.Contains("[unity] open URL: https://topup.example/account", printed("click ScrRecharge/btnAccount"));
            // opened on its own, not over another screen: nothing to close
            Assert.DoesNotContain("panelMenuClose", Run.Do("show"));
        }

        [Fact]
        public void TopUpRequestsAreRecordedAndWaitForApproval()
        {
            // The first submit, with every field empty, is refused with a notice before any
            // confirmation dialog appears.
            toScene("SceneRecharge");
            Run.Do("click ScrRecharge/btnVN");
            Run.Do("click ScrRecharge/tabVN/btnSubmitVN");
            Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Please fill all fields!"), Run.Do("show"));
            Run.Do("type ScrRecharge/tabVN/ddBankVN Techcombank");
            Run.Do("type ScrRecharge/tabVN/ipfNameVN NGUYEN VAN A");
            Run.Do("type ScrRecharge/tabVN/ipfNumberVN 0123456789");
            Run.Do("type ScrRecharge/tabVN/ipfPriceVN 100000");
            Run.Do("click ScrRecharge/tabVN/btnSubmitVN");
            Assert.Contains(Run.Text("ScrRecharge/panelYesNo/txtYesNo", "Confirm submit this top-up request?"), Run.Do("show"));
            // Submitting a filled form only asks for confirmation; P1Pay is sent once Yes is
            // clicked.
            Assert.Null(Run.Sql("P1Pay"));
            Run.Do("click ScrRecharge/panelYesNo/btnYesNoConfirm");
            // The bank-transfer form sends PayType 2: the bank name goes in @Card, the holder name
            // in @Seri and the account number in @Pin. The VN tab sends @SubAdmin as NULL.
            Assert.Equal("EXECUTE dbo.P1Pay @UName = N'kakashi', @PayType = 2, @Card = N'Techcombank', @Seri = N'NGUYEN VAN A', "
                + "@Pin = N'0123456789', @Price = 100000, @SubAdmin = NULL, @ServerId = 1", Run.Sql("P1Pay"));
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Recorded. Please wait for approval."), screen);
            // After a recorded request the form is cleared, so the name field reads empty.
            Assert.Contains("input ScrRecharge/tabVN/ipfNameVN: \"\"", screen);

            Run.Do("wait 2");
            Run.Do("click ScrRecharge/btnVNCard");
            Run.Do("type ScrRecharge/tabVNCard/ddCardType VIETTEL");
            // The card price dropdown is typed by index; index 1 is sent as @Price = 100000.
            Run.Do("type ScrRecharge/tabVNCard/ddCardPrice 1");
            Run.Do("type ScrRecharge/tabVNCard/ipfSeri 10001234567");
            Run.Do("type ScrRecharge/tabVNCard/ipfPin 912345678901");
            Run.Do("click ScrRecharge/tabVNCard/btnSubmitCard");
            Run.Do("click ScrRecharge/panelYesNo/btnYesNoConfirm");
            // The card form sends PayType 1, with card type, serial and pin in @Card, @Seri and
            // @Pin.
            Assert.Equal("EXECUTE dbo.P1Pay @UName = N'kakashi', @PayType = 1, @Card = N'VIETTEL', @Seri = N'10001234567', "
                + "@Pin = N'912345678901', @Price = 100000, @SubAdmin = NULL, @ServerId = 1", Run.Sql("P1Pay"));
            Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Recorded. Please wait for approval."), Run.Do("show"));
        }

        [Fact]
        public void TopUpRequestFieldsPerTabAndTheRefusals()
        {
            toScene("SceneRecharge");
            Run.Do("type ScrRecharge/tabIndo/ipfNameIndo O'Neil");
            Run.Do("type ScrRecharge/tabIndo/ipfNumberIndo 8800");
            // Both a non-number and zero count as a missing price, so no confirm dialog opens.
            foreach (string price in new[] { "abc", "0" })
            {
                Run.Do("type ScrRecharge/tabIndo/ipfPriceIndo " + price);
                Run.Do("click ScrRecharge/tabIndo/btnSubmitIndo");
                Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Please fill all fields!"), Run.Do("show"));
                Assert.DoesNotContain("ScrRecharge/panelYesNo", Run.Do("show"));
            }
            Run.Do("type ScrRecharge/tabIndo/ipfPriceIndo 500000");
            Run.Do("click ScrRecharge/tabIndo/btnSubmitIndo");
            // Rejecting the dialog sends nothing.
            Run.Do("click ScrRecharge/panelYesNo/btnYesNoReject");
            Assert.Null(Run.Sql("P1Pay"));

            Run.Do("click ScrRecharge/tabIndo/btnSubmitIndo");
            using (Run.Procedure("P1Pay", "[[{\"Result\": 0}]]"))
                Run.Do("click ScrRecharge/panelYesNo/btnYesNoConfirm");
            // The Indo tab fills @Card with its fixed bank and sends @SubAdmin N'01'; an
            // apostrophe in the name is doubled inside the N'' literal.
            Assert.Equal("EXECUTE dbo.P1Pay @UName = N'kakashi', @PayType = 2, @Card = N'Bank Central Asia (BCA)', @Seri = N'O''Neil', "
                + "@Pin = N'8800', @Price = 500000, @SubAdmin = N'01', @ServerId = 1", Run.Sql("P1Pay"));
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Invalid information!"), screen);
            // A Result of 0 is refused as invalid information, and the form keeps what was typed
            // so it can be sent again.
            Assert.Contains("input ScrRecharge/tabIndo/ipfPriceIndo: \"500000\"", screen);

            Run.Do("wait 2");
            Run.Do("click ScrRecharge/btnTL");
            Run.Do("type ScrRecharge/tabTL/ipfNameTL Somchai");
            Run.Do("type ScrRecharge/tabTL/ipfNumberTL 123");
            Run.Do("type ScrRecharge/tabTL/ipfPriceTL 1000");
            Run.Do("click ScrRecharge/tabTL/btnSubmitTL");
            Run.Do("click ScrRecharge/panelYesNo/btnYesNoConfirm");
            // The TL tab sends @SubAdmin N'02' and the typed price as given.
            Assert.EndsWith("@Price = 1000, @SubAdmin = N'02', @ServerId = 1", Run.Sql("P1Pay"));

            Run.Do("wait 2");
            Run.Do("click ScrRecharge/btnVNCard");
            Run.Do("type ScrRecharge/tabVNCard/ipfSeri 10001234567");
            Run.Do("click ScrRecharge/tabVNCard/btnSubmitCard");
            Assert.Contains(Run.Text("ScrRecharge/panelNotice/txtNotice", "Please fill all fields!"), Run.Do("show"));
            // Two P1Pay calls went out in this test, the Indo retry and the TL request; the card
            // form with only a serial filled was refused on the client.
            Assert.Equal(2, calls("P1Pay"));
        }

        // ========== first top-up gift ==========

        [Fact]
        public void FirstTopUpGiftShowsProgressLetsAPickAndSendsToTopUp()
        {
            // The default gift data has nothing recharged yet against a 2,000 diamond goal, so the
            // bar is at 0% and the main button offers a recharge.
            toScene("SceneFirstRecharge");
            string screen = Run.Do("show");
            Assert.Contains(text(Gift + "TextProgress", Lang.T("Recharged") + ": 0 / " + 2000.ToString("N0") + " " + Lang.T("Diamond")), screen);
            Assert.Contains(text(Gift + "Bar/TextBar", "0%"), screen);
            Assert.Contains(Run.Text(Gift + "ButtonMain/TextBtn", "Recharge now"), screen);
            Assert.Contains(text(Gift + "TextNinjaName", "Jiraiya"), screen);

            // The arrow and a tap on a card both change the shown ninja, each after a one-second
            // animation wait.
            Run.Do("click " + Gift + "ArrowRight");
            Run.Do("wait 1");
            Assert.Contains(text(Gift + "TextNinjaName", "Orochimaru"), Run.Do("show"));
            Run.Do("click " + Gift + "Cards/Card2");
            Run.Do("wait 1");
            Assert.Contains(text(Gift + "TextNinjaName", "Tsunade Senju"), Run.Do("show"));

            // not enough yet: the main button opens the top-up page over this one, and closing it reloads
            Run.Do("click " + Gift + "ButtonMain");
            // When the goal is not reached, the main button keeps this scene and opens the top-up
            // page over it, with a close button; no claim is requested.
            Assert.Equal("SceneFirstRecharge", Run.Scene);
            Assert.Contains("button ScrRecharge/panelMenuClose/btnCloseMenu", Run.Do("show"));
            Assert.DoesNotContain("/api/first-recharge/claim", Run.Paths);
            Run.Do("click ScrRecharge/panelMenuClose/btnCloseMenu");
            Assert.DoesNotContain("ScrRecharge/", Run.Do("show"));
            // Closing the top-up page reloads the progress, so the info path appears twice.
            Assert.Equal(2, Run.Paths.Count(p => p == "/api/first-recharge/info"));

            Run.Do("click ScrFirstRecharge/btnInfo");
            Assert.Contains("button ScrFirstRecharge/panelInfo/btnClosePanelInfo", Run.Do("show"));
        }

        [Fact]
        public void FirstTopUpGiftClaimIsTheServersToGrant()
        {
            // With 2400 recharged against a 2000 goal, the replaced info shows the claim button.
            using (Run.ServerPath("/api/first-recharge/info", "{\"Recharged\": 2400, \"Need\": 2000, \"Claimed\": 0, \"Ninja\": 0}"))
            {
                toScene("SceneFirstRecharge");
                string screen = Run.Do("show");
                Assert.Contains(Run.Text(Gift + "ButtonMain/TextBtn", "Claim"), screen);
                // Progress is shown capped at the goal, as 2,000 / 2,000 and 100%.
                Assert.Contains(text(Gift + "TextProgress", Lang.T("Recharged") + ": " + 2000.ToString("N0") + " / " + 2000.ToString("N0") + " " + Lang.T("Diamond")), screen);
                Assert.Contains(text(Gift + "Bar/TextBar", "100%"), screen);
                // Picking Card1 sets the ninja that the claim sends, which is ninja 113 in the
                // body.
                Run.Do("click " + Gift + "Cards/Card1");
                Run.Do("wait 1");
                // the shipped claim answer: the top-up is not approved yet
                Run.Do("click " + Gift + "ButtonMain");
            }
            // The claim goes out with the picked ninja, but granting it is left to the server. Its
            // default answer refuses the claim, so a notice appears and the page returns to the
            // recharge state.
            Assert.Equal("{\"ninja\":113}", Run.Body("/api/first-recharge/claim"));
            Assert.Contains(Run.Text("ScrFirstRecharge/panelNotice/txtNotice", "Not enough recharge yet"), Run.Do("show"));
            Run.Do("wait 2.1");
            Assert.Contains(Run.Text(Gift + "ButtonMain/TextBtn", "Recharge now"), Run.Do("show"));

            // claimed already: the pick is locked and the button only says so
            using (Run.ServerPath("/api/first-recharge/info", "{\"Recharged\": 2000, \"Need\": 2000, \"Claimed\": 1, \"Ninja\": 114}"))
                toScene("SceneFirstRecharge");
            // Once the gift is claimed, tapping a card does not change the ninja on show, and the
            // main button only reports that the gift was claimed.
            Run.Do("click " + Gift + "Cards/Card0");
            Run.Do("wait 1");
            string shown = Run.Do("show");
            Assert.Contains(text(Gift + "TextNinjaName", "Tsunade Senju"), shown);
            Assert.Contains(Run.Text(Gift + "ButtonMain/TextBtn", "Claimed"), shown);
            Run.Do("click " + Gift + "ButtonMain");
            Assert.Contains(Run.Text("ScrFirstRecharge/panelNotice/txtNotice", "Already claimed"), Run.Do("show"));

            // not loaded: Retry loads again
            using (Run.ServerPath("/api/first-recharge/info", "{\"$status\": 500}"))
                toScene("SceneFirstRecharge");
            // A 500 from the info path leaves the page in a retry state, showing a hint.
            Assert.Contains(Run.Text(Gift + "ButtonMain/TextBtn", "Retry"), Run.Do("show"));
            Assert.Contains(Run.Text(Gift + "TextHint", "Could not load. Tap to retry."), Run.Do("show"));
            // Retry reloads the info with the default answer and never reaches the claim path.
            Run.Do("click " + Gift + "ButtonMain");
            Assert.Contains(Run.Text(Gift + "ButtonMain/TextBtn", "Recharge now"), Run.Do("show"));
            Assert.DoesNotContain("/api/first-recharge/claim", Run.Paths);
        }

        // ========== VIP ==========

        [Fact]
        public void VipPageShowsLevelAndPerksAndTopsUpFromThere()
        {
            // The default account is VIP 0 with 0 EXP, so 100 more EXP reaches VIP 1; row chips
            // read Current, Next and Locked in order.
            toScene("SceneVip");
            string screen = Run.Do("show");
            Assert.Contains(text("ScrVip/HeroCard/txtVip", "0"), screen);
            // The expected string is the same localized template filled with 100 and level 1, so
            // it matches in any language.
            Assert.Contains(text("ScrVip/HeroCard/TextNeed", string.Format(Lang.T("Top up <color=#f3c14a><b>{0}</b></color> more VIP EXP to reach VIP {1}"), "100", 1)), screen);
            Assert.Contains(text("ScrVip/HeroCard/TextBar", "0 / 100"), screen);
            Assert.Contains(Run.Text(Rows + "Row0/Chip/Text", "Current"), screen);
            Assert.Contains(Run.Text(Rows + "Row1/Chip/Text", "Next"), screen);
            Assert.Contains(Run.Text(Rows + "Row2/Chip/Text", "Locked"), screen);
            Assert.Contains(text(Rows + "Row1/Title", "Trung nhẫn"), screen);
            Assert.Contains(text(Rows + "Row1/Includes", "Gồm mọi đặc quyền VIP 0"), screen);
            // perks against the level below: a changed number is UP, a new line is NEW
            Assert.Contains(text(Rows + "Row1/Perk", "Sushi mỗi ngày x6") + "\n" + Run.Text(Rows + "Row1/Tag/Text", "UP"), screen);
            Assert.Contains(text(Rows + "Row1/Perk", "Vàng +5%") + "\n" + Run.Text(Rows + "Row1/Tag/Text", "NEW"), screen);
            // Each perk is compared with the level below: a raised value is tagged UP and a new
            // perk NEW. In Row4 the two perk lines come one after the other, with no tag line
            // between them.
            Assert.Contains(text(Rows + "Row4/Perk", "Sushi mỗi ngày x8") + "\n" + text(Rows + "Row4/Perk", "Vàng +15%"), screen);

            // the next level starts open; a tap on another opens that one and closes the first
            Func<string, float> height = row => ((RectTransform)EngineHost.Find(Rows + row).transform).sizeDelta.y;
            // Row heights come from each row's RectTransform; 130 is a collapsed row, and the Next
            // row starts taller because it starts open.
            Assert.True(height("Row1") > 130f);
            Run.Do("click " + Rows + "Row3/Hit");
            Run.Do("wait 1");
            // Opening Row3 collapses Row1 back to 130, so only one row is open at a time.
            Assert.Equal(130f, height("Row1"));
            Assert.True(height("Row3") > 130f);

            Run.Do("click ScrVip/HeroCard/btnRecharge");
            Assert.Contains("button ScrRecharge/panelMenuClose/btnCloseMenu", Run.Do("show"));
            // While the top-up page is open over this scene, the VIP scene's event system is gone;
            // closing the page brings it back and reloads the account through P2Main.
            Assert.DoesNotContain("object ScrVip/eventSystem", Run.Do("show"));
            Run.Do("click ScrRecharge/panelMenuClose/btnCloseMenu");
            Assert.Equal("EXECUTE dbo.P2Main", Run.Sql("P2Main"));
            Assert.Contains("object ScrVip/eventSystem", Run.Do("show"));

            Run.Do("click ScrVip/btnInfo");
            Assert.Contains("button ScrVip/panelInfo/btnCloseInfo", Run.Do("show"));
        }

        [Fact]
        public void VipProgressRunsFromTheLevelsNeedToTheNextAndStopsAtTheTop()
        {
            toScene("SceneVip");
            // The replaced P2Main answer is read when the top-up page closes, which updates the
            // VIP card without leaving the scene.
            using (Run.Procedure("P2Main", "[[{\"Vip\": 1, \"VipExp\": 300}]]"))
            {
                Run.Do("click ScrVip/HeroCard/btnRecharge");
                Run.Do("click ScrRecharge/panelMenuClose/btnCloseMenu");
            }
            Run.Do("wait 1");
            string screen = Run.Do("show");
            // (300 - 100) / (500 - 100)
            Assert.Contains(text("ScrVip/HeroCard/TextPct", "50%"), screen);
            Assert.Contains(text("ScrVip/HeroCard/TextBar", "300 / 500"), screen);
            Assert.Contains(text("ScrVip/HeroCard/TextNeed", string.Format(Lang.T("Top up <color=#f3c14a><b>{0}</b></color> more VIP EXP to reach VIP {1}"), "200", 2)), screen);
            // Rows below the current level show a tick and Reached instead of Current.
            Assert.Contains(text(Rows + "Row0/Chip/Text", "✓ " + Lang.T("Reached")), screen);

            // VIP 4 is the top level, so there is no next target.
            using (Run.Procedure("P2Main", "[[{\"Vip\": 4, \"VipExp\": 3200}]]"))
            {
                Run.Do("click ScrVip/HeroCard/btnRecharge");
                Run.Do("click ScrRecharge/panelMenuClose/btnCloseMenu");
            }
            Run.Do("wait 1");
            screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrVip/HeroCard/TextNeed", "Max VIP reached!"), screen);
            Assert.Contains(text("ScrVip/HeroCard/TextPct", "MAX"), screen);
            // At the top level the bar shows only the EXP total with no denominator, and the
            // percent reads MAX.
            Assert.Contains(text("ScrVip/HeroCard/TextBar", "3,200"), screen);
            Assert.Contains(Run.Text(Rows + "Row4/Chip/Text", "Current"), screen);
        }
    }
}
