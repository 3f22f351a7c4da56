/*
 * Describes every scene the player can load, each as a SceneSpec built by a chain of calls keyed
 * by scene name, plus setup actions for loaded prefabs keyed by their path. Commands.Start passes
 * All, FirstScene and Prefabs to EngineHost. Paths in the chains are slash-separated from the
 * scene root, such as "panelLogin/ipfPassL", and an array element is written name[i]. Set
 * callbacks receive the scene's script and work on its fields through the password, music and
 * label helpers. endPanel, oldReplaySpec and teamSpec build the chains that several scenes share.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>What the Unity project's scenes would hold: the scripts on each scene's roots, the length
    /// of each array field and the data files handed to fields. A screen reached only through a ToScene
    /// button is named "Scene" + its script name without "Scr".</summary>
    public static class SceneTable
    {
        /// <summary>
        /// Must stay a key of All, since Start hands both to EngineHost.
        /// </summary>
        public const string FirstScene = "SceneCheckUpdate";

        /// <summary>
        /// Each call builds a new dictionary, so every spec and callback is a fresh object. A scene
        /// name used twice would make the collection initializer's Add throw ArgumentException when
        /// All runs.
        /// </summary>
        public static Dictionary<string, SceneSpec> All()
        {
            // Indexed names line up with the Array counts. For example, Array("cardDonate", 3)
            // pairs with the paths cardDonate[0] to cardDonate[2]. At gives a field's element a
            // path, such as imgDetailNinja[0] under panelDetail/ImageNinja1. A path given to Under
            // with no names after it, such as "content/Row", names only that chain of objects. In
            // Place, 5 * 720f makes the carousel content 3600 wide, five widths of 720.
            return new Dictionary<string, SceneSpec>
            {
                { "SceneCheckUpdate", new SceneSpec(typeof(ScrCheckUpdate), typeof(AudioPlayerManager)).Inactive("panelNotice")
                    .Set<AudioPlayerManager>(m => { music(m.bgSound); music(m.bgSound2); }) },
                { "SceneLogin", new SceneSpec(typeof(ScrLogin)).Inactive("panelFogot", "panelRegister", "panelNotice")
                    .Under("panelLogin", "ipfUNameL", "ipfPassL", "tglRememberL", "btnLoginL", "btnRegisterL", "btnFogotL")
                    .Under("panelLogin/ipfPassL", "eyeToggleL").Under("panelFogot", "btnLoginF").Under("panelNotice", "txtNotice")
                    .Under("panelRegister", "ipfUNameR", "ipfPassR", "ipfPass2R", "btnRegisterR", "btnLoginR")
                    .Set<ScrLogin>(s => { password(s.ipfPassL, s.ipfPassR, s.ipfPass2R); s.ddLanguage.AddOptions(new List<string> { "English", "Tiếng Việt" }); }) },
                { "SceneSelectSv", new SceneSpec(typeof(ScrSelectSv)).Inactive("panelChangePass", "panelNotice").Under("panelNotice", "txtNotice")
                    .Under("panelSv", "drdServer", "btnSelect", "btnToChangePass", "btnBack2")
                    .Under("panelChangePass", "ipfOldPass", "ipfNewPass", "ipfNewPass2", "btnChangePass", "btnBack")
                    .Set<ScrSelectSv>(s => password(s.ipfOldPass, s.ipfNewPass, s.ipfNewPass2)) },
                { "SceneNewUser", new SceneSpec(typeof(ScrNewUser)).Inactive("panelNotice").Under("panelNotice", "txtNotice") },
                { "SceneNewbie", new SceneSpec(typeof(ScrNewbie)) },
                { "SceneMain", new SceneSpec(typeof(ScrMain), typeof(UiChatTicker), typeof(HouseCarousel)).Holds("", typeof(ToScene))
                    .Array("imgNinjaBar", 10).Array("imgNinjaBarBorder", 10).Array("btnNinjaBar", 10).Array("imgNinjaBarLock", 10)
                    .Under("panelHouse2", "btnClosePanel2Stone1", "btnClosePanel2Stone2", "btnClosePanel2Stone3", "btnClosePanel2")
                    .Under("panelHouse3", "btnClosePanel3Stone1", "btnClosePanel3Stone2", "btnClosePanel3Stone3", "btnClosePanel3")
                    .Under("panelNoticeNo3", "txtNo3").Under("panelNoticeNo8", "txtNo8").Under("panelNoticeNoTotal", "txtNoTotal")
                    .Under("panelNoticeNoTool", "txtNoTool").Under("panelNoticeNoFriend", "txtNoFriend").Under("panelNotice", "txtNotice")
                    .Under("panelEvent", "scrollViewEnglish", "scrollViewVietnam")
                    .Under("panelEvent/scrollViewEnglish", "txtNoticeEvent").Under("panelEvent/scrollViewVietnam", "txtNoticeEventVietnam")
                    .Inactive("panelHouse2", "panelHouse3", "panelHouse4", "panelHouse5", "panelNotice", "panelTool",
                        "panelActivity", "panelEvent", "panelEventCatcher", "panelHideTool", "panelHideActivity",
                        "btnEnter1", "btnEnter2", "btnEnter3", "btnEnter4", "btnEnter5")
                    .Place("HouseCarousel/Viewport/Content", 0f, 0f, 5 * 720f, 100f) },
                { "SceneChat", new SceneSpec(typeof(ScrChat)).Inactive("panelNotice", "panelThread").Under("panelDm/panelList/contentList/Row")
                    .Under("panelSv", "scrollSv", "txtSv").Under("panelGuild", "scrollGuild", "txtGuild").Under("panelDm", "panelList", "panelThread")
                    .Under("panelDm/panelList", "contentList", "txtEmptyList")
                    .Under("panelDm/panelThread", "scrollThread", "txtThread", "txtPeer", "btnBack", "btnBlockPeer", "txtBlockPeer")
                    .Under("panelUser", "txtUserName", "btnUserMessage", "btnUserBlock", "txtUserBlock", "btnUserClose")
                    .Under("panelNotice", "txtNotice").Under("badgeGuild", "txtBadgeGuild").Under("badgeDm", "txtBadgeDm") },
                { "SceneSetting", new SceneSpec(typeof(ScrSetting)).Inactive("panelNotice").Under("panelNotice", "txtNotice") },
                { "SceneInfo", new SceneSpec(typeof(ScrInfo)).Inactive("panelRename", "panelYesNo", "panelNotice")
                    .Under("Panel/RecordAtk", "barAtk").Under("Panel/RecordDef", "barDef").Under("panelNotice", "txtNotice")
                    .Under("panelRename", "ipfRename", "txtError", "btnRenameConfirm", "btnCloseRename")
                    .Under("panelYesNo", "txtYesNo", "btnYesNoConfirm", "btnYesNoReject") },
                { "SceneTutorial", new SceneSpec(typeof(ScrTutorial)).Array("sectionIcons", 11)
                    .Under("scrollViewEnglish/Viewport/Content/Card").Holds("scrollViewEnglish", typeof(ScrollRect))
                    .Under("scrollViewVietnam/Viewport/Content/Card").Holds("scrollViewVietnam", typeof(ScrollRect)) },
                { "SceneMail", new SceneSpec(typeof(ScrMail)).Inactive("panelDelete", "panelMail", "panelNotice", "panelDetail")
                    .Holds("btnSystem", typeof(Button))
                    .Under("tabSystem", "panelSystem").Under("tabSystem/panelSystem", "itemSystem")
                    .Under("tabSystem/panelSystem/itemSystem", "idSystem", "createdAtSystem", "contentSystem", "contentSystem2")
                    .Under("tabBattle", "panelBattle").Under("tabBattle/panelBattle", "itemBattle")
                    .Under("tabBattle/panelBattle/itemBattle", "idBattle", "nameBattle", "atBattle", "contentBattle")
                    .Under("tabChat", "panelChat").Under("tabChat/panelChat", "itemChat")
                    .Under("tabChat/panelChat/itemChat", "idChat", "idS1", "nameS1", "createdAt", "contentChat")
                    .Under("tabWorldWar", "panelWorldWar").Under("tabWorldWar/panelWorldWar", "itemWorldWar")
                    .Under("tabWorldWar/panelWorldWar/itemWorldWar", "idWorldWar", "contentWorldWar", "contentWorldWar2")
                    .Under("panelDelete", "btnConfirm", "btnReject").Under("panelMail", "btnSendMail", "btnCloseMail", "content")
                    .Under("panelNotice", "txtNotice").Under("panelDetail", "btnCloseDetail")
                    .Under("panelDetail/Body", "btnShowDelete", "btnShowMail", "btnClaim", "scrollViewGift")
                    .Under("panelDetail/Body/scrollViewGift", "contentGift").Under("panelDetail/Body/scrollViewGift/contentGift", "rootGift")
                    .Set<ScrMail>(s => label(s.panelDelete, "TextQuestion", "Delete?")) },
                { "SceneGuild", new SceneSpec(typeof(ScrGuild))
                    .Array("cardDonate", 3).Array("txtDonateTitle", 3).Array("txtDonateSub", 3).Array("txtDonateLeft", 3)
                    .Inactive("panelEmblem", "panelInfo", "panelCreateGuild", "panelYesNoGuild", "panelDetail", "panelMail",
                        "imageLoading", "panelNotice", "panelRenameGuild")
                    .Under("tabBoss", "imgBossBeast", "imgBossHpFill", "objBossLv", "txtBossName", "txtBossLv", "txtBossHp", "txtBossInfo",
                        "txtBossHits", "txtBossDame", "txtBossRankNo", "btnBossAttack", "contentBossRank", "textEmptyBoss")
                    .Under("tabBoss/contentBossRank", "itemBossRank")
                    .Under("panelHeader", "imgHeaderIcon", "btnHeaderEmblem", "objHeaderEmblemEdit", "objHeaderExp", "objHeaderLv",
                        "txtHeaderName", "txtHeaderMeta", "btnHeaderCreate")
                    .Under("panelHeader/objHeaderExp", "imgHeaderExpFill", "txtHeaderExp").Under("panelHeader/objHeaderLv", "txtHeaderLv")
                    .Under("panelEmblem", "contentEmblem", "textEmptyEmblem", "imgEmblemPreview", "txtEmblemName", "txtEmblemInfo",
                        "btnEmblemAction", "btnEmblemClose", "btnEmblemAll", "btnEmblemOwned")
                    .Under("panelEmblem/contentEmblem", "itemEmblem").Under("panelInfo", "txtInfo", "btnCloseInfo")
                    .Under("tabMember", "textEmptyMember", "contentMemberList").Under("tabMember/contentMemberList", "itemMember")
                    .Under("tabRequest", "textEmptyRequest", "contentRequestList").Under("tabRequest/contentRequestList", "itemRequest")
                    .Under("tabGuild", "textEmptyGuild", "inputFieldName", "btnEnter", "btnCreateGuild", "contentGuildList")
                    .Under("tabGuild/contentGuildList", "itemGuild")
                    .Under("tabSetting", "btnRenameGuild", "btnDeleteGuild", "btnLeaveGuild", "cardDonate[0]", "cardDonate[1]", "cardDonate[2]",
                        "txtDonateHeading")
                    .Under("tabSetting/cardDonate[0]", "btnDonate1", "txtDonateTitle[0]", "txtDonateSub[0]", "txtDonateLeft[0]")
                    .Under("tabSetting/cardDonate[1]", "btnDonate2", "txtDonateTitle[1]", "txtDonateSub[1]", "txtDonateLeft[1]")
                    .Under("tabSetting/cardDonate[2]", "btnDonate3", "txtDonateTitle[2]", "txtDonateSub[2]", "txtDonateLeft[2]")
                    .Under("panelCreateGuild", "imageClose", "inputFieldGuildName", "btnCreateConfirm", "textErrorCreateGuild")
                    .Under("panelYesNoGuild", "txtYesNoGuild", "btnYesNoConfirm", "btnYesNoReject")
                    .Under("panelDetail", "btnDetailClose", "btnDetailMail", "btnDetailBattle", "btnDetailDelete", "btnDetailAddFriend",
                        "btnDetailRole", "btnDetailTransfer", "btnDetailChat", "imgDetailAvatar", "txtDetailName", "txtDetailRole")
                    .Under("panelMail", "btnMailClose", "btnMailSend", "inputFieldMailContent").Under("panelNotice", "txtNotice")
                    .Under("panelRenameGuild", "imageCloseRename", "inputFieldRenameGuild", "btnRenameConfirm", "textErrorRenameGuild") },
                { "SceneRelationship", new SceneSpec(typeof(ScrRelationship)).Holds("", typeof(Canvas))
                    .Inactive("panelInfo", "panelDetail", "panelUnFriend", "panelUnRival", "panelNotice", "panelMail", "imageLoading")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("tabSearch", "btnSearchEnter", "ipfSearch")
                    .Under("panelDetail", "btnCloseDetail", "btnShowMail", "btnShowUn", "btnBattle", "btnShowChat")
                    .Under("panelMail", "btnSendMail", "btnCloseMail", "content").Under("panelUnFriend", "btnUnFriend1", "btnUnFriend2")
                    .Under("panelUnRival", "btnUnRival1", "btnUnRival2").Under("panelNotice", "txtNotice")
                    .Under("tabFriend", "panelFriend").Under("tabFriend/panelFriend", "itemFriend")
                    .Under("tabRequest", "panelRequest").Under("tabRequest/panelRequest", "itemRequest")
                    .Under("tabRival", "panelRival").Under("tabRival/panelRival", "itemRival")
                    .Under("tabSearch", "panelSearch").Under("tabSearch/panelSearch", "itemSearch")
                    .Under("tabFriend/panelFriend/itemFriend", "nameFriend", "lvFriend", "vipFriend", "rankFriend", "idFriend",
                        "imgNinja1Friend", "imgNinja2Friend", "imgNinja3Friend")
                    .Under("tabRequest/panelRequest/itemRequest", "nameRequest", "lvRequest", "vipRequest", "rankRequest", "idRequest")
                    .Under("tabRival/panelRival/itemRival", "nameRival", "lvRival", "vipRival", "rankRival", "idRival",
                        "imgNinja1Rival", "imgNinja2Rival", "imgNinja3Rival")
                    .Under("tabSearch/panelSearch/itemSearch", "nameSearch", "lvSearch", "vipSearch", "rankSearch", "idUserSearch")
                    .Holds("btnRequest/Badge/Text", typeof(TextMeshProUGUI)) },
                { "SceneShop", new SceneSpec(typeof(ScrShop)).Inactive("panelNotice", "popupQuantity")
                    .Under("tabItem", "panel", "txtGold", "txtDiamond").Under("tabItem/panel", "rootItem")
                    .Under("tabItem/panel/rootItem", "txtId", "txtName", "txtNameVi", "txtQuantity", "txtPrice", "imagePrice")
                    .Under("tabBattle", "panelBattle", "txtFame").Under("tabBattle/panelBattle", "rootItemBattle")
                    .Under("tabBattle/panelBattle/rootItemBattle", "txtIdBattle", "txtNameBattle", "txtNameBattleVi", "txtQuantityBattle",
                        "txtPriceBattle", "imagePriceBattle")
                    .Under("tabVip", "contentVip", "txtDiamondVip", "imgVipBadge").Under("tabVip/contentVip", "rootVipItem")
                    .Under("cellAction", "btnBuyQuick").Under("panelNotice", "txtNotice").Under("panelInfo", "btnCloseInfo", "txtInfo")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneDiamond", new SceneSpec(typeof(ScrDiamond)).Inactive("panelReveal")
                    .Under("GiftScroll/Viewport", "contentGift").Under("GiftScroll/Viewport/contentGift/Gift")
                    .Under("panelNotice", "txtNotice").Under("panelInfo", "btnClosePanelInfo", "txtInfo") },
                { "SceneRecharge", new SceneSpec(typeof(ScrRecharge))
                    .Inactive("panelNotice", "panelYesNo", "btnIndo", "btnTL0", "btnVN0", "btnVNCard0", "tabTL", "tabVN", "tabVNCard")
                    .Under("tabIndo", "ddBankIndo", "ipfNameIndo", "ipfNumberIndo", "ipfPriceIndo", "btnSubmitIndo", "bankRow1Indo", "bankRow2Indo", "bankRow3Indo")
                    .Under("tabTL", "ddBankTL", "ipfNameTL", "ipfNumberTL", "ipfPriceTL", "btnSubmitTL", "bankRow1TL", "bankRow2TL", "bankRow3TL")
                    .Under("tabVN", "ddBankVN", "ipfNameVN", "ipfNumberVN", "ipfPriceVN", "btnSubmitVN", "bankRow1VN", "bankRow2VN", "bankRow3VN")
                    .Under("tabVNCard", "ddCardType", "ddCardPrice", "ipfSeri", "ipfPin", "btnSubmitCard")
                    .Under("panelNotice", "txtNotice").Under("panelYesNo", "txtYesNo", "btnYesNoConfirm", "btnYesNoReject")
                    .Under("panelInfo", "txtInfo", "btnCloseInfoPanel").Under("panelMenuClose", "btnCloseMenu") },
                { "SceneFirstRecharge", new SceneSpec(typeof(ScrFirstRecharge)).Inactive("panelNotice", "panelReveal")
                    .Under("panelNotice", "txtNotice").Under("panelInfo", "btnClosePanelInfo", "txtInfo") },
                { "SceneVip", new SceneSpec(typeof(ScrVip)).Under("ScrollView/Viewport", "content")
                    .Under("ScrollView/Viewport/content", "panelVipDetailTemplate").Under("panelInfo", "btnCloseInfo", "txtInfo") },
                { "SceneEquipUpgrade", new SceneSpec(typeof(ScrEquipUpgrade))
                    .Under("panelPicker", "contentPicker", "btnClosePicker").Under("panelPicker/contentPicker", "rootPickerItem")
                    .Under("contentFuel", "rootFuelItem").Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelUpgradeYesNo", "txtUpgradeYesNo", "btnUpgradeConfirm", "btnUpgradeReject")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel")
                    .Inactive("panelPicker", "panelInfo", "panelUpgradeYesNo", "panelReveal", "panelNotice") },
                // The stone screen with its recast and fusion panels (they share its gear and gem picker prefab) and its way back.
                { "SceneStone", new SceneSpec(typeof(ScrStone), typeof(ScrEquipRecasting), typeof(ScrStoneUpgrade), typeof(UiStoneNav))
                    .Array("imgEquipAtkGem", 4).Array("imgEquipAtkGemBoder", 4).Array("btnEquipAtkGem", 4).Array("imgEquipAtkGemHint", 4)
                    .Array("imgEquipDefGem", 4).Array("imgEquipDefGemBoder", 4).Array("btnEquipDefGem", 4).Array("imgEquipDefGemHint", 4)
                    .Array("spLvDigits", 10).Array("objAtkEmpty", 2).Array("btnTeam", 3).Array("imgTeamSel", 3).Array("imgGemBoder", 4)
                    .Under("content", "rootAvatar").Under("panelGemPicker", "contentGem", "btnCloseGemPicker").Under("panelGemPicker/contentGem", "rootGemItem")
                    .Under("panelGemAction", "btnGemChange", "btnGemRemove")
                    .Under("panelPicker", "contentPicker", "btnClosePicker").Under("panelPicker/contentPicker", "rootPickerItem")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice").Under("panelNoticeClose", "txtNoticeClose", "btnNoticeClose")
                    .Under("panelUpgradeYesNo", "txtUpgradeYesNo", "btnUpgradeConfirm", "btnUpgradeReject")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel")
                    .Inactive("panelNotice").Holds("panelDetail", typeof(UiSwipeSlot)) },
                { "SceneLegendary", new SceneSpec(typeof(ScrLegendary)).Under("content/Row")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice").Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel")
                    .Inactive("panelInfo", "panelNotice", "panelReveal", "panelYesNo") },
                { "SceneHouse1", new SceneSpec(typeof(ScrHouse1)).Holds("", typeof(Canvas)).Holds("btnStop", typeof(Button))
                    .Inactive("btn2", "btn3", "btn4", "btnStop", "panelNotice", "panelInfo", "panelYesNo")
                    .Under("panelNotice", "txtNotice").Under("panelInfo", "txtInfo", "btnCloseInfo")
                    .Under("panelYesNo", "txtYesNo", "btnYesNoConfirm", "btnYesNoReject") },
                { "SceneKey", new SceneSpec(typeof(ScrKey))
                    .Holds("btnBronze", typeof(Button)).Holds("btnSilver", typeof(Button)).Holds("btnGold", typeof(Button))
                    .Inactive("panelInfo", "panelListTreasure", "panelReveal", "panelNotice")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelListTreasure", "btnCloseTreasure")
                    .Under("panelListTreasure/Scroll View/Viewport", "contentTreasure")
                    .Under("panelListTreasure/Scroll View/Viewport/contentTreasure/Row/TextTreasure_vi")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel").Under("panelNotice", "txtNotice") },
                { "SceneScratch", new SceneSpec(typeof(ScrScratch)).Array("cellImages", 9).Array("cellTexts", 9)
                    .Inactive("panelInfo", "panelScratchYesNo", "panelNotice", "panelReveal")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelScratchYesNo", "txtScratchYesNo", "btnScratchConfirm", "btnScratchReject") },
                { "SceneTurnplate", new SceneSpec(typeof(ScrTurnplate)).Array("imageItem", 12).Array("imageBorder", 12)
                    .Holds("btn1Time", typeof(Button)).Holds("btn10Time", typeof(Button))
                    .Inactive("panelInfo", "panelRank", "panelReveal", "panelRevealKeep", "panelNotice", "panelYesNo")
                    .Under("ScrollLog/Viewport", "contentLog").Under("ScrollLog/Viewport/contentLog/Row")
                    .Under("panelRank", "btnCloseRank").Under("panelRank/ScrollRank/Viewport", "contentRank")
                    .Under("panelRank/ScrollRank/Viewport/contentRank/Row")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel")
                    .Under("panelRevealKeep", "imgRevealKeepIcon", "txtRevealKeepLabel", "btnRevealKeep") },
                { "SceneCulture", new SceneSpec(typeof(ScrCulture)).Array("giftRows", 4)
                    .Inactive("panelInfo", "panelNotice", "panelReveal")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneGift", new SceneSpec(typeof(ScrGift))
                    .Inactive("panelInfo", "panelNotice", "panelReveal")
                    .Under("ScrollGift/Viewport", "content").Under("ScrollGift/Viewport/content/Row")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice") },
                { "SceneGiftDay", new SceneSpec(typeof(ScrGiftDay)).Array("dayImages", 7)
                    .Inactive("panelInfo", "panelYesNo", "panelNotice", "panelReveal")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelYesNo", "txtYesNo", "btnYesConfirm", "btnYesReject") },
                { "SceneMission", new SceneSpec(typeof(ScrMission)).Array("btnTabs", 4).Array("dotTabs", 4)
                    .Inactive("panelInfo", "panelNotice", "panelReveal")
                    .Under("PanelTop/BarTab", "txtTabPct", "barTabFill")
                    .Under("ScrollMission/Viewport", "content").Under("ScrollMission/Viewport/content", "rowTemplate")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneStory", new SceneSpec(typeof(ScrTaskDetail)).Holds("", typeof(Canvas)).File("taskXml", "Resources/TaskSheet.xml")
                    .Inactive("panelTaskDetail", "panelNotice", "panelReveal")
                    .Under("panelTask", "story", "contentTask").Holds("panelTask/story", typeof(UiSwipeSlot))
                    .Under("panelTaskDetail", "btnBack", "tglAutoSkip")
                    .Under("panelTaskDetail/ScrollHeader/Viewport", "contentChapterHeader")
                    .Under("panelTaskDetail/ScrollHeader/Viewport/contentChapterHeader/ButtonChapter")
                    .Holds("panelTaskDetail/ScrollHeader/Viewport/contentChapterHeader/ButtonChapter", typeof(Button))
                    .Under("panelTaskDetail/ScrollList/Viewport", "contentChapterList")
                    .Under("panelTaskDetail/ScrollList/Viewport/contentChapterList/PanelChildChapter")
                    .Under("panelNotice", "txtNotice").Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneCat", new SceneSpec(typeof(ScrCat))
                    .Inactive("panelReturn", "panelInfo", "panelNotice", "panelYesNo")
                    .Under("panelReturn", "btnKeep", "textDiamond1").Under("panelInfo", "txtInfo", "btnCloseInfo")
                    .Under("panelNotice", "txtNotice") },
                { "SceneGallery", new SceneSpec(typeof(ScrGallery)).Inactive("btnNinja", "panelEquip")
                    .Under("panelNinja/ScrollNinja/Viewport", "panel").Under("panelNinja/ScrollNinja/Viewport/panel", "item")
                    .Under("panelNinja/ScrollNinja/Viewport/panel/item/TextName")
                    .Under("panelEquip/ScrollEquip/Viewport", "panel2").Under("panelEquip/ScrollEquip/Viewport/panel2", "item2")
                    .Under("panelEquip/ScrollEquip/Viewport/panel2/item2/TextName")
                    .Holds("panelNinja/ScrollNinja", typeof(ScrollRect)).Holds("panelEquip/ScrollEquip", typeof(ScrollRect)) },
                { "SceneBattle", new SceneSpec(typeof(ScrBattle)).Holds("", typeof(Canvas), typeof(ToScene)).Array("imgDetailNinja", 3)
                    .Under("panelBattleMode", "buttonBack", "buttonRankBattle", "buttonPlunderBattle", "buttonGuildBattle")
                    .Under("panelRank", "buttonBackRank", "contentRank").Under("panelRank/contentRank/RowRank")
                    .Under("panelPlunder", "buttonBackPlunder", "contentPlunder")
                    .Holds("panelPlunder/contentPlunder/RowPlunder/TagRichest/Text", typeof(TMPro.TextMeshProUGUI))
                    .Under("panelGuildBattle", "buttonBackGuild", "contentGuildBattle", "txtGuildName", "imgMyGuildEmblem")
                    .Under("panelGuildBattle/contentGuildBattle/RowGuild").Under("panelMyCard", "imgMyBadge", "txtMyLabel", "txtMyValue", "txtMyBP")
                    // The card's objects, at the names its UiBattleDetail looks them up by.
                    .Holds("panelDetail", typeof(UiBattleDetail)).At("panelDetail/TextName", "txtDetailName").At("panelDetail/TextLv", "txtDetailLv")
                    .At("panelDetail/TextHint", "txtDetailHint").At("panelDetail/ImageBadge", "imgDetailBadge").At("panelDetail/ImageBurst", "imgDetailBurst")
                    .At("panelDetail/ButtonVisit", "btnDetailVisit").At("panelDetail/BarValue/TextValue", "txtDetailValue")
                    .At("panelDetail/ImageNinja1", "imgDetailNinja[0]").At("panelDetail/ImageNinja2", "imgDetailNinja[1]")
                    .At("panelDetail/ImageNinja3", "imgDetailNinja[2]").Under("panelNotice", "txtNotice") },
                { "SceneRank", new SceneSpec(typeof(ScrRank)).Inactive("btnRank", "panelPlunder")
                    .Under("panelRank", "txtMyRank", "contentRank").Under("panelRank/contentRank/RowRank")
                    .Under("panelPlunder", "txtMyRank2", "contentPlunder").Under("panelPlunder/contentPlunder/RowPlunder") },
                { "SceneTraining", new SceneSpec(typeof(ScrTraining)).Holds("", typeof(ToScene))
                    .Under("panelCave", "btnCave1", "btnCave2", "btnCave3", "txtCaveName1", "txtCaveStatus1", "txtCaveName2", "txtCaveStatus2",
                        "txtCaveName3", "txtCaveStatus3", "txtTitleCave")
                    .Under("panelTier", "txtTierCaveName", "txtTierRuns", "btnBackTier", "btnAtk", "btnDef", "btnTier1", "btnTier2", "btnTier3",
                        "btnTier4", "btnTier5", "btnTier6", "txtTier1", "txtTier2", "txtTier3", "txtTier4", "txtTier5", "txtTier6")
                    .Under("panelStage", "txtStageTitle", "txtStageRuns", "btnBackStage", "imgStageMap", "btnStage1", "btnStage2", "btnStage3",
                        "btnStage4", "btnStage5", "btnStage6", "btnStage7", "btnStage8", "btnStage9", "btnStage10", "txtStage1", "txtStage2",
                        "txtStage3", "txtStage4", "txtStage5", "txtStage6", "txtStage7", "txtStage8", "txtStage9", "txtStage10")
                    .Under("panelNotice", "txtNotice").Under("panelInfo", "txtInfo", "btnCloseInfo") },
                { "SceneUltimate", new SceneSpec(typeof(ScrUltimate)).Holds("", typeof(ToScene))
                    .Under("panelChooseMode", "btnEnterAtk", "btnEnterDef").Under("panelBuff", "colBuff1", "colBuff2", "colBuff3", "btnCloseBuff")
                    .Under("panelBuff/colBuff1", "imgBuff1", "txtBuffName1", "txtBuffPct1", "txtBuffCost1", "btnBuyBuff1")
                    .Under("panelBuff/colBuff2", "imgBuff2", "txtBuffName2", "txtBuffPct2", "txtBuffCost2", "btnBuyBuff2")
                    .Under("panelBuff/colBuff3", "imgBuff3", "txtBuffName3", "txtBuffPct3", "txtBuffCost3", "btnBuyBuff3")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel")
                    .Under("panelRank", "contentRank", "btnCloseRank").Under("panelRank/contentRank/RowRank")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice") },
                { "SceneTails", new SceneSpec(typeof(ScrTails)).Holds("", typeof(Canvas), typeof(ToScene))
                    .Under("panelBeastDetail", "imgBeastPortrait", "imgPortraitLock", "txtBeastName", "chipContainer")
                    .Under("panelBeastDetail/chipContainer", "rootChip").Under("contentMini", "rootAvatar")
                    .Under("panelYesNo", "txtYesNo", "btnYesConfirm", "btnYesReject").Under("panelNotice", "txtNotice")
                    .Under("panelNoticeClose", "txtNoticeClose", "btnNoticeClose")
                    .Under("panelSummon", "panelSlotDetail", "txtSlotIndex", "btnAssignBeast", "btnRemoveBeast", "btnCloseSummon",
                        "btnNextDetail", "btnPreviousDetail")
                    .Under("panelSummon/panelSlotDetail", "imgSlotBeast", "imgSlotLock", "txtSlotBeast", "btnSlotBeast")
                    .Holds("panelBeastDetail", typeof(UiSwipeSlot)).Holds("panelSummon/panelSlotDetail", typeof(UiSwipeSlot))
                    .Under("panelBeastPicker", "contentBeastPicker", "btnCloseBeastPicker")
                    .Under("panelBeastPicker/contentBeastPicker", "rootBeastPickerItem")
                    .Under("panelChipBattle", "contentChipBattle", "txtChipBattleTitle", "imgChipBattleIcon", "btnCloseChipBattle",
                        "txtChipBattleBeast", "txtChipBattleOwned", "txtChipBattleCost", "txtChipBattleEmpty")
                    .Under("panelChipBattle/contentChipBattle", "rootRowChipBattle")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo", "btnTabBeast", "btnTabGuide") },
                { "SceneBoss", new SceneSpec(typeof(ScrBoss)).Holds("", typeof(ToScene)).Holds("btnViewRank", typeof(Button))
                    .Under("panelRank", "content", "btnCloseRank", "txtMyRank").Under("panelRank/content/Row")
                    .Under("panelInfo", "txtInfo", "btnCloseInfoPanel").Under("panelNotice", "txtNotice")
                    .Under("panelReward", "btnCloseReward", "txtRewardTitle", "txtRewardDame", "txtRewardFame", "txtRewardLastHit",
                        "imgGiftBox", "txtGiftMail")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneWorldWar", new SceneSpec(typeof(ScrWorldWar)).Holds("", typeof(ToScene)).Under("contentListPlayer/Row")
                    .Under("MyCard", "txtMyRank", "txtMyName", "txtMyServer", "imgMyNinja1", "imgMyNinja2", "imgMyNinja3")
                    .Under("panelNotice", "txtNotice").Under("panelInfo", "txtInfo", "btnCloseInfo") },
                // Ninja screens: bag, team (and the visit of another player's team), 3x3 formation, upgrade, ascend,
                // attribute, potential, senjutsu.
                { "SceneBag", new SceneSpec(typeof(ScrBag)).Inactive("panelSell", "panelNotice", "popupQuantity")
                    .Under("panelItem", "panel1").Under("panelNinja", "panel2", "sell1", "extractAll1")
                    .Under("panelEquip", "panel3", "sell2", "extractAll2").Under("panelGem", "panel4")
                    .Under("panelItem/panel1", "rootItem1").Under("panelNinja/panel2", "imgStar2", "rootItem2")
                    .Under("panelEquip/panel3", "imgStar3", "rootItem3").Under("panelGem/panel4", "rootItem4")
                    .Under("panelNinja/panel2/imgStar2", "imgStar2Detail").Under("panelEquip/panel3/imgStar3", "imgStar3Detail")
                    .At("panelItem/panel1/rootItem1/TextId", "txtId1").At("panelItem/panel1/rootItem1/TextName", "txtName1")
                    .At("panelItem/panel1/rootItem1/TextNameVi", "txtName1Vi").At("panelItem/panel1/rootItem1/TextQuantity", "txtQuantity1")
                    .At("panelNinja/panel2/rootItem2/TextId", "txtId2").At("panelNinja/panel2/rootItem2/TextName", "txtName2")
                    .At("panelNinja/panel2/rootItem2/TextQuantity", "txtQuantity2")
                    .At("panelEquip/panel3/rootItem3/TextId", "txtId3").At("panelEquip/panel3/rootItem3/TextName", "txtName3")
                    .At("panelEquip/panel3/rootItem3/TextQuantity", "txtQuantity3")
                    .At("panelGem/panel4/rootItem4/TextId", "txtId4").At("panelGem/panel4/rootItem4/TextName", "txtName4")
                    .At("panelGem/panel4/rootItem4/TextNameVi", "txtName4Vi").At("panelGem/panel4/rootItem4/TextQuantity", "txtQuantity4")
                    .Under("cellAction", "btnDetailQuick", "btnUseQuick")
                    .Under("panelDetail", "imgDetailImg", "imgDetailFrame", "imgDetailAttribute", "imgDetailStar", "txtDetailName",
                        "txtDetailLv", "txtDetailAtk", "txtDetailDef", "txtAscendDetail", "imageBgIfno", "txtInfoShowDetail", "txtSkill2",
                        "txtSkillVi", "txtSkill2Vi", "imgBgBond", "txtComboInfo1", "txtComboInfo2", "txtComboInfo3", "txtComboInfo4",
                        "txtComboInfo1Vi", "txtComboInfo2Vi", "txtComboInfo3Vi", "txtComboInfo4Vi", "btnCloseDetail", "btnSellDetail",
                        "btnDisassemble", "btnUpgradeGoto", "btnAscendGoto")
                    .Under("panelSell", "txtSell", "btnSell1", "btnSell2", "btnSell3", "btnSellClose")
                    .Under("panelSellYesNo", "txtSellYesNo", "btnSellConfirm", "btnSellReject")
                    .Under("panelDisassembleYesNo", "txtDisassembleYesNo", "btnDisassembleConfirm", "btnDisassembleReject")
                    .Under("panelRevealKeep", "imgRevealKeepIcon", "txtRevealKeepLabel", "btnRevealKeep")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice") },
                { "SceneTeam", teamSpec() },
                // Another player's team, read-only, loaded over the screen that opens it (ScrTeam.OpenVisit).
                { "SceneVisit", teamSpec() },
                { "SceneTeam3x3", new SceneSpec(typeof(ScrTeam3x3)).Under("subArea", "contentSub")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Place("subArea", 0f, -520f, 700f, 260f) },
                { "SceneNinjaUpgrade", new SceneSpec(typeof(ScrNinjaUpgrade))
                    .Under("panelPicker", "contentPicker", "btnClosePicker").Under("panelPicker/contentPicker", "rootPickerItem")
                    .Under("contentFuel", "rootFuelItem").Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelUpgradeYesNo", "txtUpgradeYesNo", "btnUpgradeConfirm", "btnUpgradeReject")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneNinjaAscend", new SceneSpec(typeof(ScrNinjaAscend))
                    .Under("panelPicker", "contentPicker", "btnClosePicker").Under("panelPicker/contentPicker", "rootPickerItem")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelNoticeClose", "txtNoticeClose", "btnNoticeClose")
                    .Under("panelAscendYesNo", "txtAscendYesNo", "btnAscendConfirm", "btnAscendReject")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneNinjaAttribute", new SceneSpec(typeof(ScrNinjaAttribute)).Inactive("rootFuelItem")
                    .Under("panelPicker", "contentPicker", "btnClosePicker").Under("panelPicker/contentPicker", "rootPickerItem")
                    .Under("scrollFuel", "contentFuel").Under("scrollFuel/contentFuel", "rootFuelItem")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelConversionYesNo", "txtConversionYesNo", "btnConversionConfirm", "btnConversionReject")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "ScenePotential", new SceneSpec(typeof(ScrPotential)).Under("contentTeam", "rootFuelItem")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelRestoreYesNo", "txtRestoreYesNo", "btnRestoreConfirm", "btnRestoreReject") },
                { "SceneSenjutsu", new SceneSpec(typeof(ScrSenjutsu))
                    .Under("panelPicker", "contentPicker", "btnClosePicker").Under("panelPicker/contentPicker", "rootPickerItem")
                    .Under("panelInfo", "txtInfo", "btnCloseInfo").Under("panelNotice", "txtNotice")
                    .Under("panelUpgradeYesNo", "txtUpgradeYesNo", "btnUpgradeConfirm", "btnUpgradeReject")
                    .Under("panelReveal", "imgRevealBg", "imgRevealIcon", "txtRevealLabel") },
                { "SceneReplay_9vs9", endPanel(new SceneSpec(typeof(ScrReplay_9vs9)).Array("skillClips", 10)) },
                { "SceneReplay", oldReplaySpec(typeof(ScrReplay)) },
                { "SceneReplayWorldWar", oldReplaySpec(typeof(ScrReplayWorldWar)) },
                { "SceneDemo", new SceneSpec(typeof(ScrDemo)) },
            };
        }

        /// <summary>What the prefabs that the scripts load hold beyond placeholders, where a job needs it.</summary>
        public static Dictionary<string, System.Action<GameObject>> Prefabs()
        {
            // Each action gets the loaded prefab's GameObject. GetComponent gives null if
            // UiStaminaPopup is not on it, and the assignment would then throw a
            // NullReferenceException.
            return new Dictionary<string, System.Action<GameObject>>
            {
                // The Energy popup: the stamina popup with isBp off.
                { "Prefabs/PrefabBeforePlot", p => p.GetComponent<UiStaminaPopup>().isBp = false },
            };
        }

        // Password fields, as the scenes set them: what is typed shows as stars.
        static void password(params TMP_InputField[] fields) { foreach (TMP_InputField f in fields) f.contentType = TMP_InputField.ContentType.Password; }

        // A music source with its track (a blank clip: the sound is not here).
        static void music(GameObject source) { source.GetComponent<AudioSource>().clip = new AudioClip { name = source.name }; }

        // A panel's own label, first among its children, with the English that the scene gives it.
        static void label(GameObject panel, string name, string english)
        {
            // Transform.Find matches a child name or a slash path below the panel and gives null
            // when nothing matches, which would make the next line throw.
            Transform t = panel.transform.Find(name);
            t.SetAsFirstSibling();
            // The same English string goes both to the new text component and to LocalizedText's
            // english field. For ScrMail's panelDelete, both hold "Delete?".
            t.gameObject.AddComponent<TextMeshProUGUI>().text = english;
            t.gameObject.AddComponent<LocalizedText>().english = english;
        }

        // The replays' end panel: the result, the tabs with the stats list's row template and the MVP, and the
        // level digits and beast icons of both sides.
        static SceneSpec endPanel(SceneSpec spec)
        {
            // Adds three level digits and five beast tab icons for each side, and the end panel's
            // objects under panelEnd. SceneReplay_9vs9 uses it directly, and oldReplaySpec builds
            // on it.
            return spec.Array("imgLvDigitsMe", 3).Array("imgLvDigitsEnemy", 3).Array("imgTabBeastMe", 5).Array("imgTabBeastEnemy", 5)
                .Under("panelEnd", "textWinLose", "textIdGame", "txtSumMe", "txtSumEnemy", "txtLeftMe", "txtLeftEnemy", "txtLvMe", "txtLvEnemy",
                    "txtNameMe", "txtNameEnemy", "txtTurns", "imageWin", "imageLose", "imgBannerGlow", "imgPowerRing", "imgBannerWin",
                    "imgBannerLose", "imgVsEnd", "buttonReplay", "buttonClose", "btnTabSummary", "btnTabNinja", "btnTabBeast", "btnStronger",
                    "btnSummon", "panelTabSummary", "panelTabNinja", "panelTabBeast")
                .Under("panelEnd/panelTabSummary", "contentStats").Under("panelEnd/panelTabSummary/contentStats/Row")
                .Under("panelEnd/panelTabNinja", "txtResultTitle", "imgBestNinja", "goMvp")
                .Under("panelEnd/panelTabNinja/goMvp", "txtMvpName", "txtMvpDmg", "txtMvpKills");
        }

        // The old-format replays (also the World War one): the battle panel with its two sides and the clash animator.
        static SceneSpec oldReplaySpec(System.Type script)
        {
            // Unlike SceneReplay_9vs9, panelEnd is marked inactive here. The two battle views get
            // matching Place values that differ only in sign: 320 for viewTop and -320 for
            // viewBottom, each with 600 and 360.
            return endPanel(new SceneSpec(script)).Inactive("panelEnd").Array("spSpeed", 3).Array("imgLvDigits", 3).Array("slotElem", 3)
                .Array("slotHead", 3).Array("slotFrame", 3).Array("slotGlow", 3).Array("slotLv", 3).Array("imgBeast", 5).Array("fightFrames", 6)
                .Under("panelBattle", "viewTop", "viewBottom", "clashAnimator", "buttonSkip", "buttonSpeed", "txtPopupTemplate", "imgVs", "imgBg",
                    "imgIntroVs", "imgIntroStart", "imgClashAtk", "imgClashDef", "imgClashKunai", "imgFlash", "txtCounter")
                .Under("panelBattle/buttonSpeed", "txtSpeed")
                .Place("panelBattle/viewTop/rect", 0f, 320f, 600f, 360f).Place("panelBattle/viewBottom/rect", 0f, -320f, 600f, 360f);
        }

        // The team screen, also loaded as SceneVisit: its strip of ten cards, the detail panel with its tabs, the
        // pickers and the small slot-action panel.
        static SceneSpec teamSpec()
        {
            // SceneTeam and SceneVisit each call this, so the two scenes get separate specs built
            // by the same chain.
            return new SceneSpec(typeof(ScrTeam)).Inactive("panelNotice")
                .Under("content", "rootAvatar").Under("panelStats/AtkRow", "txtAtk").Under("panelStats/DefRow", "txtDef")
                .Under("TagSkill1", "txtTagSkill1").Under("TagSkill2", "txtTagSkill2")
                .Under("panelEquipPicker", "contentEquip", "btnCloseEquipPicker").Under("panelEquipPicker/contentEquip", "rootEquipItem")
                .Under("panelNinjaPicker", "contentNinja", "btnCloseNinjaPicker", "btnRemoveNinjaCurrent")
                .Under("panelNinjaPicker/contentNinja", "rootNinjaItem").Under("panelEmptyNinja", "contentEmptyNinja", "txtEmptyNinjaNone")
                .Under("panelSlotAction", "btnSwitch", "btnGotoUpgrade", "btnUnequip")
                .Under("panelSkillInfo", "rectSkillInfoBox").Under("panelSkillInfo/rectSkillInfoBox", "txtSkillInfo", "txtSkillInfoVi")
                .Under("panelBond", "txtCombo1", "txtCombo2", "txtCombo3", "txtCombo4", "txtComboInfo1", "txtComboInfo2", "txtComboInfo3",
                    "txtComboInfo4", "txtComboInfo1Vi", "txtComboInfo2Vi", "txtComboInfo3Vi", "txtComboInfo4Vi")
                .Under("panelSkill", "txtSkillTitle1", "txtSkillRow1", "txtSkillTitle2", "txtSkillRow2")
                .Under("panelLore", "txtLore", "txtLoreVi").Under("panelNotice", "txtNotice").Holds("panelDetail", typeof(UiSwipeSlot));
        }
    }
}
