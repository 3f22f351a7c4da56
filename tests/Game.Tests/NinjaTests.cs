/*
 * Covers the ninja screens a player reaches from main: the bag with its four tabs, the team with
 * slot, equipment and swap actions, a read-only visit to another player's team, and the 3x3
 * formation. Tests drive the screens with Run commands and check both the show dump and the SQL
 * sent, read back with Run.Sql or counted with count. Counting loads such as P4BagItem shows which
 * actions reload which tabs. Server answers are changed only inside using blocks of Run.Procedure
 * or Run.ServerPath, so the defaults come back afterwards.
 */
using System.Linq;
using GameServer;
using Xunit;

namespace Game.Tests
{
    /// <summary>The ninja screens a player reaches from the main screen: the bag, the team (and another
    /// player's team), the 3x3 formation. The upgrade screens are in NinjaTrainingTests.</summary>
    public class NinjaTests
    {
        /// <summary>How many requests ran the procedure.</summary>
        internal static int count(string name) { return Server.Requests.Count(r => ran(r, name)); }
        /// <summary>
        /// The name must be followed by a space (the parameters) or by the closing quote of the sql
        /// string (no parameters), so P3Team3x3 doesn't also count P1Team3x3Set's neighbours with a
        /// longer name. Requests without a body never match.
        /// </summary>
        static bool ran(Request r, string name) { return r.Body != null && (r.Body.Contains("dbo." + name + " ") || r.Body.Contains("dbo." + name + "\"")); }

        /// <summary>
        /// The expected show line for a screen's notice text, built by Run.Text from the English
        /// wording.
        /// </summary>
        internal static string notice(string screen, string english) { return Run.Text(screen + "/panelNotice/txtNotice", english); }

        // ========== bag ==========

        const string Item = "ScrBag/panelItem/panel1/rootItem1(Clone)";
        /// <summary>
        /// All cells of a tab share one path, so a Contains check on a line matches whichever cell
        /// prints it.
        /// </summary>
        const string Ninja = "ScrBag/panelNinja/panel2/rootItem2(Clone)";
        const string Equip = "ScrBag/panelEquip/panel3/rootItem3(Clone)";

        [Fact]
        public void BagTabsLoadOnceEachWithTheTotals()
        {
            // The bag opens straight on the item tab.
            Run.Open("SceneBag");
            string screen = Run.Do("show");
            Assert.Contains("text " + Item + "/TextNameVi: \"Cuộn ninja\"", screen);
            Assert.Contains("text " + Item + "/TextQuantity: \"20\"", screen);
            Assert.Contains("text ScrBag/txtGold: \"125,400\"", screen);
            // Loading the bag also updates ScrMain.strGold with the raw gold string.
            Assert.Equal("125400", ScrMain.strGold);

            // Switching tabs hides the one before, as the item panel's absence below shows.
            Run.Do("call ScrBag.ninja");
            screen = Run.Do("show");
            Assert.Contains("text " + Ninja + "/TextCount: \"x2\"", screen);
            Assert.Contains(Ninja + "/TextName: \"Naruto\"\ntext " + Ninja + "/TextQuantity: \"0\"", screen);   // equipped
            Assert.Contains("text ScrBag/panelNinja/panel2/imgStar2(Clone)/TextAscend: \"+2\"", screen);   // a banner per star and ascend
            Assert.DoesNotContain("object ScrBag/panelItem", screen);
            Run.Do("call ScrBag.equip");
            screen = Run.Do("show");
            Assert.Contains("text " + Equip + "/TextCount: \"x2\"", screen);
            // DbName picks the equipment name for the current language.
            Assert.Contains(Equip + "/TextName: \"" + ScrCommon.DbName("Wind Blade", "Phong kiếm") + "\"\ntext " + Equip + "/TextQuantity: \"0\"", screen);
            Run.Do("call ScrBag.gem");
            Assert.Contains("text ScrBag/panelGem/panel4/rootItem4(Clone)/TextNameVi: \"Lv.2 Lam ngọc\"", Run.Do("show"));

            // Going back to tabs already loaded doesn't reload them, so each of the four
            // procedures ran once.
            Run.Do("call ScrBag.item");
            Run.Do("call ScrBag.ninja");
            foreach (string p in new[] { "P4BagItem", "P4BagNinjaStack", "P4BagEquipStack", "P4BagGem" }) Assert.Equal(1, count(p));
        }

        /// <summary>
        /// Two clicks on the same cell. A double click opens the quantity popup directly, while a
        /// single click only selects the cell and shows its actions.
        /// </summary>
        static void doubleClick(string cell) { Run.Do("click " + cell); Run.Do("click " + cell); }

        [Fact]
        public void UsingAnItemAsksHowManyWithinWhatIsOwnedAndShowsWhatCameOut()
        {
            Run.Open("SceneBag");
            // The ninja tab gets only its totals row, so it loads with no ninja.
            using (Run.Procedure("P4BagNinjaStack", "[[{\"Gold\":1,\"Diamond\":2,\"Energy\":3,\"BP\":4}],[]]"))
                Run.Do("call ScrBag.ninja");   // no ninja yet
            Run.Do("call ScrBag.item");
            doubleClick(Item);
            string screen = Run.Do("show");
            Assert.Contains("text ScrBag/popupQuantity/txtInfo: \"" + Lang.T("Owned: ") + "3\"", screen);
            // At the smallest quantity the minus button cannot be used.
            Assert.Contains("button ScrBag/popupQuantity/btnMinus (not interactable)", screen);
            // Typing 9 when 3 are owned is clamped to 3.
            Run.Do("type ScrBag/popupQuantity/ipfQuantity 9");
            Assert.Contains("input ScrBag/popupQuantity/ipfQuantity: \"3\"", Run.Do("show"));

            Run.Do("click ScrBag/popupQuantity/btnRate");
            Assert.Contains("Jiraiya", Run.Do("show"));
            // The rates request names only the item, 12.
            Assert.Equal("{\"item\":12}", Run.Body("/api/reward/item-rates"));
            Run.Do("click ScrBag/panelInfo/btnCloseInfo");

            using (Run.ServerPath("/api/reward/use-item", "[{\"Result\":\"2\",\"Img\":\"ninja/31\",\"Name\":\"Kakashi\",\"Quantity\":1},"
                + "{\"Result\":\"2\",\"Img\":\"item/54\",\"Name\":\"Ninja Soul\",\"Name2\":\"Hồn ninja\",\"Quantity\":2}]"))
                Run.Do("click ScrBag/popupQuantity/btnConfirm");
            // The use request carries the clamped quantity 3, not the 9 typed.
            Assert.Equal("{\"item\":12,\"quantity\":3}", Run.Body("/api/reward/use-item"));
            // Rewards are revealed one at a time: each Keep moves to the next, and the last one
            // closes the panel.
            Assert.Contains("text ScrBag/panelRevealKeep/txtRevealKeepLabel: \"Kakashi\"", Run.Do("show"));
            Run.Do("click ScrBag/panelRevealKeep/btnRevealKeep");
            Assert.Contains("txtRevealKeepLabel: \"" + ScrCommon.DbName("Ninja Soul", "Hồn ninja") + " x2\"", Run.Do("show"));
            Run.Do("click ScrBag/panelRevealKeep/btnRevealKeep");
            Assert.DoesNotContain("object ScrBag/panelRevealKeep", Run.Do("show"));
            Assert.Equal(2, count("P4BagItem"));   // every tab is flagged and the items come again
            Run.Do("call ScrBag.ninja");
            Assert.Contains("text ScrBag/panelNinja/panel2/imgStar2(Clone)/TextAscend: \"+2\"", Run.Do("show"));   // the banners are back
        }

        [Fact]
        public void MaterialsCantBeUsedAndConsumablesSayWhatTheyGave()
        {
            // A single item with UseType 0, a material.
            using (Run.Procedure("P4BagItem", "[[{\"Gold\":1,\"Diamond\":2,\"Energy\":3,\"BP\":4}],"
                + "[{\"Item\":55,\"Name\":\"Sage Herb\",\"Quantity\":20,\"Img\":\"item/55\",\"UseType\":0,\"UseValue\":0,\"HasRate\":0}]]"))
            {
                Run.Open("SceneBag");
                // The first click selects the cell and shows its actions. The second makes a
                // double click, which gives a notice instead of the popup.
                Run.Do("click " + Item);
                Assert.DoesNotContain("cellAction/btnUseQuick", Run.Do("show"));   // no Use button on a material
                Run.Do("click " + Item);
                Assert.Contains(notice("ScrBag", "This item is a material and can't be used directly"), Run.Do("show"));
                Assert.DoesNotContain("popupQuantity/btnConfirm", Run.Do("show"));
            }
            // A consumable whose use gives 10,000 gold.
            using (Run.Procedure("P4BagItem", "[[{\"Gold\":1,\"Diamond\":2,\"Energy\":3,\"BP\":4}],"
                + "[{\"Item\":11,\"Name\":\"Gold Pouch\",\"Quantity\":5,\"Img\":\"item/11\",\"UseType\":1,\"UseValue\":10000}]]"))
            {
                Run.Open("SceneBag");
                Run.Do("click " + Item);
                Run.Do("click " + Item + "/cellAction/btnUseQuick");
                Assert.Contains("text ScrBag/popupQuantity/txtName: \"" + Lang.Any("Gold Pouch") + " (10,000 " + Lang.T("Gold") + ")\"", Run.Do("show"));
                // With no HasRate in the row, no rate button is shown.
                Assert.DoesNotContain("button ScrBag/popupQuantity/btnRate", Run.Do("show"));
                using (Run.ServerPath("/api/reward/use-item", "[{\"Result\":\"1\",\"UseType\":1,\"Gained\":10000,\"UsedToday\":1,\"PerDay\":10}]"))
                    Run.Do("click ScrBag/popupQuantity/btnConfirm");
                // The result notice gives the gold gained and the day's use count against the
                // daily limit, 1 of 10.
                Assert.Contains(Lang.T("Gold") + " +10000\n" + Lang.T("Used today: ") + "1/10", Run.Do("show"));
            }
        }

        [Fact]
        public void UseAndRatesReportWhatTheServerTurnedDown()
        {
            Run.Open("SceneBag");
            // Each case pairs a use answer with the English notice it should bring. Result 6
            // depends on UseType (4 for BP, 3 for energy), and an empty list or an HTTP 500 both
            // fall back to "Use Failed!".
            string[][] cases = {
                new[] { "[{\"Result\":\"0\"}]", "Use Failed!" }, new[] { "[{\"Result\":\"3\"}]", "Full slot!" },
                new[] { "[{\"Result\":\"4\"}]", "No unlocked tailed beast yet!" },
                new[] { "[{\"Result\":\"5\"}]", "Daily use limit reached! Higher VIP can use more." },
                new[] { "[{\"Result\":\"6\",\"UseType\":4}]", "BP is full!" }, new[] { "[{\"Result\":\"6\",\"UseType\":3}]", "Energy is full!" },
                new[] { "[]", "Use Failed!" }, new[] { "{\"$status\":500}", "Use Failed!" } };
            foreach (string[] c in cases)
            {
                doubleClick(Item);
                // The popup stays open after a refusal, so each case double-clicks again before
                // confirming.
                using (Run.ServerPath("/api/reward/use-item", c[0])) Run.Do("click ScrBag/popupQuantity/btnConfirm");
                Assert.Contains(notice("ScrBag", c[1]), Run.Do("show"));
                Run.Do("wait 0.4");   // the next pair of clicks is not read as a third click
            }
            Assert.Equal(1, count("P4BagItem"));   // nothing used, nothing reloaded
            doubleClick(Item);
            // An empty rate list gives a notice instead of the rate panel.
            using (Run.ServerPath("/api/reward/item-rates", "[]")) Run.Do("click ScrBag/popupQuantity/btnRate");
            Assert.Contains(notice("ScrBag", "No drop rate data"), Run.Do("show"));
        }

        /// <summary>
        /// Switches to the ninja tab, selects the cell and opens its detail panel through the quick
        /// action.
        /// </summary>
        static void ninjaDetail()
        {
            Run.Do("call ScrBag.ninja");
            Run.Do("click " + Ninja);
            Run.Do("click " + Ninja + "/cellAction/btnDetailQuick");
            Assert.Contains("object ScrBag/panelDetail", Run.Do("show"));
        }

        [Fact]
        public void NinjaDetailSellsOneAndTheSellPanelSellsAllOfAStar()
        {
            Run.Open("SceneBag");
            ninjaDetail();
            string screen = Run.Do("show");
            Assert.Contains("text ScrBag/panelDetail/txtDetailName: \"Kakashi\"", screen);
            Assert.Contains("text ScrBag/panelDetail/txtDetailLv: \"Lv.12\"", screen);
            Assert.Contains("text ScrBag/panelDetail/txtComboInfo1Vi: \"Cùng Naruto: Công +10%\"", screen);
            Assert.Contains("button ScrBag/panelDetail/btnUpgradeGoto", screen);
            Assert.DoesNotContain("btnAscendGoto", screen);
            // Detail asks with type 1 for a ninja. The equipment detail further down uses type 2.
            Assert.Contains("EXECUTE dbo.P2Detail @Detail = 31, @Type = 1", Run.Sql("P2Detail"));

            Run.Do("click ScrBag/panelDetail/btnSellDetail");
            // The sell question is built from translated pieces around the name and the sale price
            // of 2000.
            Assert.Contains("text ScrBag/panelSellYesNo/txtSellYesNo: \"" + Lang.T("Sell ") + "Kakashi" + Lang.T(", receive ") + "2000" + Lang.T(" Gold?") + "\"", Run.Do("show"));
            Run.Do("click ScrBag/panelSellYesNo/btnSellConfirm");
            Assert.Contains("EXECUTE dbo.P1Sell @Id = 31, @Type = 1", Run.Sql("P1Sell"));
            screen = Run.Do("show");
            Assert.Contains(notice("ScrBag", "Done"), screen);
            Assert.DoesNotContain("object ScrBag/panelDetail", screen);
            // A sale closes the detail and reloads the ninja tab, making two loads.
            Assert.Equal(2, count("P4BagNinjaStack"));

            // sell1 opens the sell-all panel. btnSell3 clears every 3-star ninja, sent as Star 3
            // and Type 1.
            Run.Do("click ScrBag/panelNinja/sell1");
            Assert.Contains(Run.Text("ScrBag/panelSell/txtSell", "Sell all ninja?"), Run.Do("show"));
            Run.Do("click ScrBag/panelSell/btnSell3");
            Assert.Contains("EXECUTE dbo.P1Clear @Star = 3, @Type = 1", Run.Sql("P1Clear"));

            // Two seconds pass before the next round of clicks.
            Run.Do("wait 2");
            Run.Do("call ScrBag.equip");
            Run.Do("click " + Equip);
            Run.Do("click " + Equip + "/cellAction/btnDetailQuick");
            Assert.Contains("EXECUTE dbo.P2Detail @Detail = 503, @Type = 2", Run.Sql("P2Detail"));
            Run.Do("click ScrBag/panelEquip/sell2");
            // Sell-all on the equipment tab sends Type 2. A Result of 0 gives the failure notice.
            using (Run.Procedure("P1Clear", "[[{\"Result\":0}]]")) Run.Do("click ScrBag/panelSell/btnSell1");
            Assert.Contains("EXECUTE dbo.P1Clear @Star = 1, @Type = 2", Run.Sql("P1Clear"));
            Assert.Contains(notice("ScrBag", "Sell Failed!"), Run.Do("show"));
        }

        [Fact]
        public void ExtractTakesOnlyUnequippedUnascendedFourAndFiveStars()
        {
            Run.Open("SceneBag");
            Run.Do("call ScrBag.ninja");
            Run.Do("click ScrBag/panelNinja/extractAll1");
            // Extract needs a selected cell first.
            Assert.Contains(notice("ScrBag", "Select a ninja first!"), Run.Do("show"));
            Run.Do("click " + Ninja);
            Run.Do("click ScrBag/panelNinja/extractAll1");
            // The question gives the soul range, 2 to 4.
            Assert.Contains("text ScrBag/panelDisassembleYesNo/txtDisassembleYesNo: \"" + Lang.T("Extract, receive ") + "2-4" + Lang.T(" Ninja Soul?") + "\"", Run.Do("show"));
            Run.Do("click ScrBag/panelDisassembleYesNo/btnDisassembleConfirm");
            Assert.Contains("EXECUTE dbo.P1Disassemble @Id = 31, @Type = 1", Run.Sql("P1Disassemble"));
            // The reveal shows the souls this extract gave, 3 here.
            Assert.Contains("text ScrBag/panelReveal/txtRevealLabel: \"" + Lang.Ninja("Ninja Soul") + " +3\"", Run.Do("show"));
            Run.Do("call ScrBag.item");
            Assert.Equal(2, count("P4BagItem"));   // souls land in the items: that tab loads again

            // One row per rule the extract enforces: an equipped 4-star (IsEquip given as the
            // string "True"), an ascended 5-star, and a 3-star. Each row alone must draw the same
            // refusal.
            string[] refused = {
                "{\"Star\":4,\"Ascend\":0,\"Id\":21,\"Name\":\"Naruto\",\"IsEquip\":\"True\",\"Img\":\"ninja/21\",\"Lv\":20,\"Cnt\":1}",
                "{\"Star\":5,\"Ascend\":2,\"Id\":30,\"Name\":\"Itachi\",\"IsEquip\":false,\"Img\":\"ninja/30\",\"Lv\":60,\"Cnt\":1}",
                "{\"Star\":3,\"Ascend\":0,\"Id\":22,\"Name\":\"Sasuke\",\"IsEquip\":false,\"Img\":\"ninja/22\",\"Lv\":15,\"Cnt\":1}" };
            foreach (string row in refused)
                using (Run.Procedure("P4BagNinjaStack", "[[{\"Gold\":1,\"Diamond\":2,\"Energy\":3,\"BP\":4}],[" + row + "]]"))
                {
                    Run.Open("SceneBag");
                    Run.Do("call ScrBag.ninja");
                    Run.Do("click " + Ninja);
                    Run.Do("click ScrBag/panelNinja/extractAll1");
                    Assert.Contains(notice("ScrBag", "Only unequipped, non-ascended 4-5 star ninja can be extracted!"), Run.Do("show"));
                }
            // The detail panel's own extract button goes to the same question. Here the server
            // refuses with Result 0.
            Run.Open("SceneBag");
            ninjaDetail();
            Run.Do("click ScrBag/panelDetail/btnDisassemble");
            using (Run.Procedure("P1Disassemble", "[[{\"Result\":0}]]")) Run.Do("click ScrBag/panelDisassembleYesNo/btnDisassembleConfirm");
            Assert.Contains(notice("ScrBag", "Ninja cannot be extracted!"), Run.Do("show"));
        }

        [Fact]
        public void DetailGoesToUpgradeAndBackOrToAscend()
        {
            Run.Open("SceneBag");
            ninjaDetail();
            // Upgrade opens on the ninja shown in the detail, and Back returns to the bag.
            Run.Do("click ScrBag/panelDetail/btnUpgradeGoto");
            Assert.Equal("SceneNinjaUpgrade", Run.Scene);
            Assert.Contains("text ScrNinjaUpgrade/txtSelectedName: \"Kakashi\"", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/btnBack");
            Assert.Equal("SceneBag", Run.Scene);

            // A 5-star ninja at level 60 whose detail allows ascending.
            using (Run.Procedure("P4BagNinjaStack", "[[{\"Gold\":1,\"Diamond\":2,\"Energy\":3,\"BP\":4}],"
                + "[{\"Star\":5,\"Ascend\":0,\"Id\":40,\"Name\":\"Minato\",\"IsEquip\":false,\"Img\":\"ninja/40\",\"Lv\":60,\"Cnt\":1}]]"))
            using (Run.Procedure("P2Detail", "[[{\"Name\":\"Minato\",\"Lv\":60,\"Atk\":1,\"Def\":1,\"Skill1Info\":null,\"Skill2Info\":null,\"Skill1InfoVi\":null,"
                + "\"Skill2InfoVi\":null,\"Ascend\":0,\"Img\":\"ninja/40\",\"Star\":5,\"Attribute\":4,\"IsEquip\":false,\"Sell\":9000,"
                + "\"CanUpgrade\":1,\"CanDisassemble\":1,\"CanAscend\":1}]]"))
            {
                // The bag is reloaded inside the overrides so its cell and detail come from these
                // answers.
                Run.Do("call ToScene.LoadScene SceneBag");
                ninjaDetail();
            }
            // For this ninja the detail offers Ascend and hides Upgrade.
            Assert.DoesNotContain("btnUpgradeGoto", Run.Do("show"));
            Run.Do("click ScrBag/panelDetail/btnAscendGoto");
            Assert.Equal("SceneNinjaAscend", Run.Scene);
            Assert.Contains("text ScrNinjaAscend/StageGroup/txtSelectedName: \"Minato\"", Run.Do("show"));
            Run.Do("click ScrNinjaAscend/btnBack");
            Assert.Equal("SceneBag", Run.Scene);
        }

        // ========== team ==========

        const string Card = "ScrTeam/content/rootAvatar(Clone)";

        /// <summary>
        /// Opens the team from main through a bar card. The bar index is zero-based, so team(1)
        /// opens slot 2.
        /// </summary>
        static void team(int bar)
        {
            Run.ToMain();
            Run.Do("click ScrMain/btnNinjaBar[" + bar + "]");
            Assert.Equal("SceneTeam", Run.Scene);
        }

        [Fact]
        public void TeamOpensOnTheCardsSlotAndBrowsesBySwipeOrStrip()
        {
            team(1);
            string screen = Run.Do("show");
            Assert.Contains("text ScrTeam/txtSlot: \"2/10\"", screen);
            // The name line carries the level in a smaller size tag.
            Assert.Contains("text ScrTeam/txtName: \"Gaara <size=55%>" + Lang.T("Lv ") + "18</size>\"", screen);
            Assert.Contains("text ScrTeam/panelStats/DefRow/txtDef: \"1,480\"", screen);
            Assert.Contains("text ScrTeam/txtPower: \"3,500\"", screen);
            Assert.Contains("text ScrTeam/txtTotalPower: \"9,870\"", screen);
            Assert.Contains("text ScrTeam/txtEquipDefLv: \"" + Lang.T("Lv ") + "8\"", screen);
            // All ten slots have a card on the strip, locked or not.
            Assert.Equal(10, screen.Split('\n').Count(l => l == "button " + Card));
            Assert.Contains("EXECUTE dbo.P1GetTeam", Run.Sql("P1GetTeam"));

            // A 200-unit swipe to the left goes to the next slot once the 0.5 s move has run.
            Run.Do("drag ScrTeam/panelDetail -200 0");
            Run.Do("wait 0.5");
            Assert.Contains("text ScrTeam/txtSlot: \"3/10\"", Run.Do("show"));
            Run.Do("drag ScrTeam/panelDetail 50 0");   // short of the threshold: snaps back
            Run.Do("wait 0.5");
            Assert.Contains("text ScrTeam/txtSlot: \"3/10\"", Run.Do("show"));
            // Clicking the first card on the strip jumps to slot 1.
            Run.Do("click " + Card);
            Assert.Contains("text ScrTeam/txtSlot: \"1/10\"", Run.Do("show"));
            Run.Do("drag ScrTeam/panelDetail 200 0");   // back past slot 1 wraps to 10, locked
            Run.Do("wait 0.5");
            screen = Run.Do("show");
            Assert.Contains("text ScrTeam/txtSlot: \"10/10\"", screen);
            // Slot 10 is locked and shows the level that unlocks it, 70.
            Assert.Contains(Run.Text("ScrTeam/txtName", "Unlock at Level ").TrimEnd('"') + "70\"", screen);
        }

        [Fact]
        public void SwitchingTeamReloadsOnlyWhenTheServerTakesIt()
        {
            team(0);
            // Picking B in the dropdown sends P1SetTeam, and its success reloads the power, making
            // two P3TeamPower requests.
            Run.Do("type ScrTeam/ddTeam B");
            Assert.Contains("EXECUTE dbo.P1SetTeam @Team = 'B'", Run.Sql("P1SetTeam"));
            Assert.Equal(2, count("P3TeamPower"));
            // With the switch refused (Result 0), the power is not reloaded.
            using (Run.Procedure("P1SetTeam", "[[{\"Result\":0}]]")) Run.Do("type ScrTeam/ddTeam C");
            Assert.Equal(2, count("P3TeamPower"));
            Assert.Contains("dropdown ScrTeam/ddTeam: 2 \"C\"", Run.Do("show"));   // the dropdown stays where it was put
        }

        // A picked cell bounces before its request goes.
        static void pick(string cell) { Run.Do("click " + cell); Run.Do("wait 0.5"); }

        /// <summary>
        /// The list shown for an empty slot, and the picker used to replace a slot's ninja.
        /// </summary>
        const string EmptyList = "ScrTeam/panelEmptyNinja/contentEmptyNinja/rootNinjaItem(Clone)";
        const string Picker = "ScrTeam/panelNinjaPicker/contentNinja/rootNinjaItem(Clone)";

        [Fact]
        public void PutReplaceAndRemoveTheSlotsNinja()
        {
            // Slot 4 is empty, so its list of ninja not yet in the team shows at once.
            team(3);
            string screen = Run.Do("show");
            Assert.Contains("text " + EmptyList + "/TextName: \"Kakashi\"", screen);
            Assert.Contains("text " + EmptyList + "/CountBadge/Text: \"x2\"", screen);
            Assert.DoesNotContain("/TextName: \"Naruto\"", screen);   // ninja already in a team are left out
            // Picking from that list puts ninja 31 into slot 4.
            pick(EmptyList);
            Assert.Contains("EXECUTE dbo.P1TeamSetNinja @Slot = 4, @NinjaId = 31", Run.Sql("P1TeamSetNinja"));

            Run.Do("click " + Card);
            // A portrait tap on the slot opens its actions, and Switch opens the picker.
            Run.Do("call ScrTeam.OnPortraitTap");
            Assert.Contains(Run.Text("ScrTeam/panelSlotAction/btnGotoUpgrade/Text (TMP)", "Upgrade"), Run.Do("show"));
            Run.Do("click ScrTeam/panelSlotAction/btnSwitch");
            Assert.Contains("text " + Picker + "/TextName: \"Hinata\"", Run.Do("show"));
            pick(Picker);
            Assert.Contains("EXECUTE dbo.P1TeamSetNinja @Slot = 1, @NinjaId = 31", Run.Sql("P1TeamSetNinja"));
            Assert.DoesNotContain("object ScrTeam/panelNinjaPicker", Run.Do("show"));

            Run.Do("call ScrTeam.OnPortraitTap");
            Run.Do("click ScrTeam/panelSlotAction/btnSwitch");
            // Removing sends NinjaId 0 for the slot.
            Run.Do("click ScrTeam/panelNinjaPicker/btnRemoveNinjaCurrent");
            Assert.Contains("EXECUTE dbo.P1TeamSetNinja @Slot = 1, @NinjaId = 0", Run.Sql("P1TeamSetNinja"));
        }

        [Fact]
        public void SlotRulesLockedSlotsRefusedNinjaAndSwaps()
        {
            team(0);
            // Each case is a P1TeamSetNinja Result and the English notice it brings. The picker is
            // closed and given time to settle before the next round.
            foreach (var c in new[] { new[] { "2", "Already in another slot!" }, new[] { "4", "Slot locked!" }, new[] { "9", "Failed!" } })
            {
                Run.Do("call ScrTeam.OnPortraitTap");
                Run.Do("click ScrTeam/panelSlotAction/btnSwitch");
                using (Run.Procedure("P1TeamSetNinja", "[[{\"Result\":" + c[0] + "}]]")) pick(Picker);
                Assert.Contains(notice("ScrTeam", c[1]), Run.Do("show"));
                Run.Do("click ScrTeam/panelNinjaPicker/btnCloseNinjaPicker");
                Run.Do("wait 0.5");
            }
            // Kept so the locked-slot checks below can show that no further set was sent.
            int sets = count("P1TeamSetNinja");

            // Cards sit about 139 units apart: 139 lands on card 2, 278 on card 3 and 418 on card
            // 4.
            Run.Do("drag " + Card + " 139 0");   // card 1 onto card 2
            Assert.Contains("EXECUTE dbo.P1TeamSwap @SlotA = 1, @SlotB = 2", Run.Sql("P1TeamSwap"));
            Run.Do("drag " + Card + " 418 0");   // onto the empty card 4: nothing
            // Dropping onto an empty card sends no swap, so only the first one is counted.
            Assert.Equal(1, count("P1TeamSwap"));
            using (Run.Procedure("P1TeamSwap", "[[{\"Result\":4}]]")) Run.Do("drag " + Card + " 278 0");
            Assert.Contains(notice("ScrTeam", "Slot locked!"), Run.Do("show"));

            Run.Do("wait 2");
            Run.Do("click " + Card);
            // Starting from slot 1, five swipes reach slot 6, the first locked slot.
            for (int i = 0; i < 5; i++) { Run.Do("drag ScrTeam/panelDetail -200 0"); Run.Do("wait 0.4"); }
            Assert.Contains("text ScrTeam/txtSlot: \"6/10\"", Run.Do("show"));   // past the 5 open slots
            // Tapping a locked slot gives a notice and sends no request.
            Run.Do("call ScrTeam.OnPortraitTap");
            Assert.Contains(notice("ScrTeam", "Slot locked!"), Run.Do("show"));
            Assert.Equal(sets, count("P1TeamSetNinja"));
            Assert.DoesNotContain("panelEmptyNinja/contentEmptyNinja", Run.Do("show"));

            // The only ninja listed is already equipped, so slot 4's list says none are available.
            using (Run.Procedure("P3TeamNinjaList", "[[{\"Id\":21,\"Img\":\"ninja/21\",\"Name\":\"Naruto\",\"Star\":4,\"Tier\":0,\"Lv\":20,\"Ascend\":0,\"Attribute\":2,\"IsEquip\":true}]]"))
                team(3);
            Assert.Contains(Run.Text("ScrTeam/panelEmptyNinja/txtEmptyNinjaNone", "No ninja available"), Run.Do("show"));
        }

        [Fact]
        public void EquipAndUnequipWeaponAndArmor()
        {
            team(0);
            // EquipType 2 is armour, and the picker's one cell carries a count of 2.
            Run.Do("click ScrTeam/btnEquipDef");   // no armor yet: the picker
            string screen = Run.Do("show");
            Assert.Contains("EXECUTE dbo.P3TeamEquipList @EquipType = 2", Run.Sql("P3TeamEquipList"));
            Assert.Contains("text ScrTeam/panelEquipPicker/contentEquip/rootEquipItem(Clone)/CountBadge/Text: \"x2\"", screen);
            Assert.Equal(1, screen.Split('\n').Count(l => l == "button ScrTeam/panelEquipPicker/contentEquip/rootEquipItem(Clone)"));   // the equipped blade is left out
            Run.Do("click ScrTeam/panelEquipPicker/contentEquip/rootEquipItem(Clone)");
            // Picking puts equipment 502 into equipment slot 2, the armour, on team slot 1.
            Assert.Contains("EXECUTE dbo.P1TeamSetEquip @Slot = 1, @EquipSlot = 2, @EquipId = 502", Run.Sql("P1TeamSetEquip"));
            Assert.DoesNotContain("object ScrTeam/panelEquipPicker", Run.Do("show"));

            Run.Do("click ScrTeam/btnEquipAtk");   // a weapon on: the slot actions
            Assert.Contains("button ScrTeam/panelSlotAction/btnUnequip", Run.Do("show"));
            Run.Do("click ScrTeam/panelSlotAction/btnUnequip");
            // Equipment slot 1 is the weapon. Unequipping sends id 0.
            Assert.Contains("EXECUTE dbo.P1TeamSetEquip @Slot = 1, @EquipSlot = 1, @EquipId = 0", Run.Sql("P1TeamSetEquip"));

            Run.Do("click ScrTeam/btnEquipAtk");
            Run.Do("click ScrTeam/panelSlotAction/btnSwitch");
            Assert.Contains("EXECUTE dbo.P3TeamEquipList @EquipType = 1", Run.Sql("P3TeamEquipList"));
            // A Result of 3 brings the wrong-type notice and leaves the picker open.
            using (Run.Procedure("P1TeamSetEquip", "[[{\"Result\":3}]]")) Run.Do("click ScrTeam/panelEquipPicker/contentEquip/rootEquipItem(Clone)");
            Assert.Contains(notice("ScrTeam", "Wrong equip type!"), Run.Do("show"));
            Assert.Contains("object ScrTeam/panelEquipPicker", Run.Do("show"));
        }

        [Fact]
        public void TeamLeadsToTheUpgradePotentialStoneAndFormationScreens()
        {
            // Slot 3 holds Sasuke, and its defence add button goes to the potential screen.
            team(2);
            Run.Do("click ScrTeam/imgDefAdd");
            Assert.Equal("ScenePotential", Run.Scene);
            Assert.Contains("text ScrPotential/txtSelectedName: \"Sasuke\"", Run.Do("show"));
            Run.Do("click ScrPotential/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);
            Assert.Contains("text ScrTeam/txtSlot: \"3/10\"", Run.Do("show"));   // back on the same slot

            Run.Do("call ScrTeam.OnPortraitTap");
            Run.Do("click ScrTeam/panelSlotAction/btnGotoUpgrade");
            Assert.Equal("SceneNinjaUpgrade", Run.Scene);
            Assert.Contains("text ScrNinjaUpgrade/txtSelectedName: \"Sasuke\"", Run.Do("show"));
            Run.Do("click ScrNinjaUpgrade/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);
            Assert.Contains("text ScrTeam/txtSlot: \"1/10\"", Run.Do("show"));   // this way back opens the first slot

            Run.Do("click ScrTeam/btnEquipAtk");
            Run.Do("click ScrTeam/panelSlotAction/btnGotoUpgrade");
            Assert.Equal("SceneEquipUpgrade", Run.Scene);
            Run.Do("click ScrEquipUpgrade/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);
            Run.Do("call ScrTeam.OnSwipeEnd -200 100");   // Gaara: armour
            Run.Do("wait 1");
            Run.Do("click ScrTeam/btnEquipDef");
            Run.Do("click ScrTeam/panelSlotAction/btnGotoUpgrade");
            Assert.Equal("SceneEquipUpgrade", Run.Scene);
            Run.Do("click ScrEquipUpgrade/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);

            team(0);
            // The stone scene opens alongside the team on slot 1, so its load is checked with
            // isLoaded, not Run.Scene.
            Run.Do("click ScrTeam/btnStone");
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneStone").isLoaded);
            Assert.Equal(1, ScrStone.InitialSlot);
            Run.Do("click ScrTeam/btnFormation");
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneTeam3x3").isLoaded);
        }

        [Fact]
        public void MaxLevelFiveStarsGoToAscendInstead()
        {
            // Slot 1 is given a 5-star at level 60 with nothing equipped.
            using (Run.Procedure("P3Team", "[[{\"Slot\":1,\"NinjaId\":40,\"NinjaImg\":\"ninja/40\",\"NinjaName\":\"Minato\",\"Star\":5,\"Tier\":0,\"Lv\":60,"
                + "\"Ascend\":0,\"TotalAtk\":5200,\"TotalDef\":4100,\"Attribute\":4,\"Skill1Name\":null,\"Skill1Img\":null,\"Skill1TierImg\":null,"
                + "\"Skill1Info\":null,\"Skill1InfoVi\":null,\"Skill2Name\":null,\"Skill2Img\":null,\"Skill2TierImg\":null,\"Skill2Info\":null,"
                + "\"Skill2InfoVi\":null,\"EquipAtkId\":null,\"EquipAtkImg\":null,\"EquipAtkLv\":null,\"EquipDefId\":null,\"EquipDefImg\":null,"
                + "\"EquipDefLv\":null,\"Bond1Name\":null,\"Bond1Info\":null,\"Bond1Active\":null,\"Bond2Name\":null,\"Bond2Info\":null,"
                + "\"Bond2Active\":null,\"Bond3Name\":null,\"Bond3Info\":null,\"Bond3Active\":null,\"Bond4Name\":null,\"Bond4Info\":null,\"Bond4Active\":null}]]"))
            {
                team(0);
                Run.Do("call ScrTeam.OnPortraitTap");
                // For this ninja the slot action's label reads Ascend, and the same button leads
                // to the ascend screen.
                Assert.Contains(Run.Text("ScrTeam/panelSlotAction/btnGotoUpgrade/Text (TMP)", "Ascend"), Run.Do("show"));
                Run.Do("click ScrTeam/panelSlotAction/btnGotoUpgrade");
            }
            Assert.Equal("SceneNinjaAscend", Run.Scene);
            Assert.Contains("text ScrNinjaAscend/StageGroup/txtSelectedName: \"Minato\"", Run.Do("show"));
            Run.Do("click ScrNinjaAscend/btnBack");
            Assert.Equal("SceneTeam", Run.Scene);
        }

        [Fact]
        public void SkillBondAndLoreReadFromTheSlot()
        {
            team(0);
            string screen = Run.Do("show");
            // The bond panel shows on arrival with its two group titles.
            Assert.Contains(Run.Text("ScrTeam/panelBond/TextBondGroup1", "Deploy together"), screen);
            Assert.Contains(Run.Text("ScrTeam/panelBond/TextBondGroup2", "Equipment"), screen);
            // Combo lines carry colour tags around the stat and the amount.
            Assert.Contains("txtComboInfo1Vi: \"With Sasuke: <color=#FF8FA3>ATK</color> <color=#FFC857>+10%</color>\"", screen);
            Run.Do("click ScrTeam/imgSkill1");
            Assert.Contains("text ScrTeam/panelSkillInfo/rectSkillInfoBox/txtSkillInfoVi: \"Gây 150% Công lên một kẻ địch.\"", Run.Do("show"));
            Run.Do("click ScrTeam/panelSkillInfo");
            Assert.DoesNotContain("object ScrTeam/panelSkillInfo", Run.Do("show"));
            // Tabs replace one another: Skill shows the coloured skill rows, and Lore hides the
            // bond panel.
            Run.Do("click ScrTeam/btnTabSkill");
            Assert.Contains("text ScrTeam/panelSkill/txtSkillRow1: \"Gây <color=#FFC857>150%</color> <color=#FF8FA3>Công</color> lên một kẻ địch.\"", Run.Do("show"));
            Run.Do("click ScrTeam/btnTabLore");
            screen = Run.Do("show");
            Assert.Contains("text ScrTeam/panelLore/txtLoreVi: \" A loud ninja who dreams of becoming Hokage.\"", screen);   // the <role> tag is cut
            Assert.DoesNotContain("object ScrTeam/panelBond", screen);
        }

        [Fact]
        public void VisitShowsAnotherPlayersTeamReadOnly()
        {
            Run.Open("SceneRelationship");
            // Opens another player's team by user id and name. The visit scene loads over the
            // relationship scene.
            Run.Do("call ScrRelationship.visit 1002 Sakura");
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneVisit").isLoaded);
            string screen = Run.Do("show");
            // In a visit the total power text shows the visited player's name.
            Assert.Contains("text ScrTeam/txtTotalPower: \"Sakura\"", screen);
            Assert.Contains("text ScrTeam/txtName: \"Minato <size=55%>" + Lang.T("Lv ") + "60</size>\"", screen);
            Assert.Contains("dropdown ScrTeam/ddTeam: 1 \"B\"", screen);   // the team the player fights with
            Assert.DoesNotContain("ScrTeam/btnStone", screen);
            Assert.DoesNotContain("ScrTeam/btnFormation", screen);
            // The first load sends an empty team, and the server's answer chooses it (B here).
            Assert.Contains("EXECUTE dbo.P3TeamVisit @TargetUserId = 1002, @Team = ''", Run.Sql("P3TeamVisit"));

            // Picking A loads that team's lore for the visited player.
            Run.Do("type ScrTeam/ddTeam A");
            Assert.Contains("EXECUTE dbo.P3TeamLoreVisit @TargetUserId = 1002, @Team = 'A'", Run.Sql("P3TeamLoreVisit"));
            // None of the editing actions below may send a request or open the picker.
            int before = Server.Requests.Count;
            Run.Do("call ScrTeam.OnPortraitTap");
            Run.Do("click ScrTeam/btnEquipAtk");
            Run.Do("click ScrTeam/imgAtkAdd");
            Run.Do("click ScrTeam/imgDefAdd");
            Assert.Equal(before, Server.Requests.Count);
            Assert.DoesNotContain("panelNinjaPicker", Run.Do("show"));
            // Close unloads the visit scene and leaves the relationship scene current.
            Run.Do("click ScrTeam/btnClose");
            Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneVisit").isLoaded);
            Assert.Equal("SceneRelationship", Run.Scene);
        }

        // ========== 3x3 formation ==========

        static void formation()
        {
            // Opens the 3x3 formation over team A's screen.
            team(0);
            Run.Do("click ScrTeam/btnFormation");
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneTeam3x3").isLoaded);
        }

        /// <summary>
        /// Path of the resting-slot cells in the list under the grid.
        /// </summary>
        const string Rest = "ScrTeam3x3/subArea/contentSub/rootFuelItem(Clone)";

        [Fact]
        public void FormationSavesEveryMoveSwapRestAndDeploy()
        {
            formation();
            string screen = Run.Do("show");
            // The formation loads for the current team, A.
            Assert.Contains("EXECUTE dbo.P3Team3x3 @Team = 'A'", Run.Sql("P3Team3x3"));
            Assert.Contains("text ScrTeam3x3/Ninja1/Lv: \"" + Lang.T("Lv.") + "20\"", screen);
            Assert.Contains("text ScrTeam3x3/PlayerName: \"LeafGenin " + Lang.T("Lv.") + "20\"", screen);
            Assert.Contains("button " + Rest, screen);

            Run.Do("drag ScrTeam3x3/Ninja1 0 0");   // onto cell 5, where slot 2 stands: they swap
            // @Cells lists each slot's cell in slot order, with 0 for a resting slot. Here slot 1
            // stands on cell 5 and slot 2 on cell 2.
            Assert.Contains("@Team = 'A', @Cells = '5,2,0,0,0,0,0,0,0,0'", Run.Sql("P1Team3x3Set"));
            Run.Do("drag " + Rest + " -210 -210");   // the resting slot 3 onto cell 1
            // Slot 3 leaves the rest list for cell 1.
            Assert.Contains("@Cells = '5,2,1,0,0,0,0,0,0,0'", Run.Sql("P1Team3x3Set"));
            Run.Do("drag ScrTeam3x3/Ninja2 0 -520");   // into the rest list
            // Slot 2 goes back to the rest list, so its entry becomes 0.
            Assert.Contains("@Cells = '5,0,1,0,0,0,0,0,0,0'", Run.Sql("P1Team3x3Set"));
            Run.Do("drag ScrTeam3x3/Ninja1 900 900");   // nowhere: snaps back, nothing saved
            // Three moves saved, with no reload of the formation.
            Assert.Equal(3, count("P1Team3x3Set"));
            Assert.Equal(1, count("P3Team3x3"));

            // A refused save reloads the formation from the server.
            using (Run.Procedure("P1Team3x3Set", "[[{\"Result\":0}]]")) Run.Do("drag ScrTeam3x3/Ninja1 210 210");
            Assert.Equal(2, count("P3Team3x3"));   // refused: the server's layout comes back
        }

        [Fact]
        public void FormationSwitchesTeamShowsHelpAndClosesOntoThatTeam()
        {
            formation();
            int sets = count("P1SetTeam");
            // The reload after the switch answers with a layout for team C.
            using (Run.Procedure("P3Team3x3", "[[{\"Slot\":1,\"Cell\":5,\"Img\":\"ninja/21\",\"Team\":\"c\",\"UserName\":\"LeafGenin\",\"UserLv\":20}]]"))
                Run.Do("type ScrTeam3x3/ddTeam C");
            // Switching the team here sends both the team change and a reload for C.
            Assert.Contains("EXECUTE dbo.P1SetTeam @Team = 'C'", Run.Sql("P1SetTeam"));
            Assert.Contains("EXECUTE dbo.P3Team3x3 @Team = 'C'", Run.Sql("P3Team3x3"));
            Run.Do("click ScrTeam3x3/btnInfo");
            Assert.Contains("text ScrTeam3x3/panelInfo/txtInfo:", Run.Do("show"));
            Run.Do("click ScrTeam3x3/panelInfo/btnCloseInfo");
            Assert.DoesNotContain("object ScrTeam3x3/panelInfo", Run.Do("show"));
            // Closing unloads the formation and leaves the team screen on C.
            Run.Do("click ScrTeam3x3/btnClose");
            Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneTeam3x3").isLoaded);
            Assert.Contains("dropdown ScrTeam/ddTeam: 2 \"C\"", Run.Do("show"));   // the team shows the one last seen
            // P1SetTeam is counted twice more across the switch and the close.
            Assert.Equal(sets + 2, count("P1SetTeam"));
        }
    }
}
