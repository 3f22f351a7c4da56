/*
 * Builds a modal friend card over a full-screen dimmed backdrop. It reads the rank, name, level,
 * VIP and three portrait slots from a DataRow and wires the card's buttons to the caller's Actions
 * delegates. Layout reuses the UiFriendRow helpers, so positions are top-left pixel offsets inside
 * a fixed 620x690 card. Closing destroys the returned root together with everything under it. The
 * pop-in animation runs as a coroutine on owner, so owner must be active when Show is called.
 */
using System;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class UiFriendCard
{
    /// <summary>
    /// Callbacks for the card's buttons. The handlers invoke them directly, so each one must be
    /// non-null before its button can be pressed.
    /// </summary>
    public class Actions
    {
        public Action battle;
        public Action chat;
        public Action mail;
        public Action visit;
        public Action remove;
    }

    public static GameObject Show(MonoBehaviour owner, Transform parent, int siblingIndex, TMP_FontAsset fontUI, TMP_FontAsset fontTitle, DataRow data, Actions act)
    {
        // The root stretches over the whole parent with zero offsets. siblingIndex sets its draw
        // order, and later siblings draw on top.
        GameObject root = new GameObject("PanelFriendCard", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        root.transform.SetSiblingIndex(siblingIndex);
        RectTransform rt = (RectTransform)root.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        // Destroying root also removes the backdrop and the card, because both are its children.
        Action close = delegate() { UnityEngine.Object.Destroy(root); };

        // The backdrop is a click target with no tint transition, so a click outside the card
        // closes it. The card is created after the backdrop, so it draws above it and receives its
        // own clicks first.
        Image veil = UiFriendRow.NewImage("Backdrop", rt, null, new Color(0f, 0f, 0f, 0.62f), false);
        UiFriendRow.Stretch(veil.rectTransform, 0f);
        Button dim = veil.gameObject.AddComponent<Button>();
        dim.targetGraphic = veil;
        dim.transition = Selectable.Transition.None;
        dim.onClick.AddListener(delegate() { close(); });

        // When SprTip is unassigned, the card falls back to a generated rounded sprite.
        Image card = UiFriendRow.NewImage("Card", rt, UiFriendRow.SprTip != null ? UiFriendRow.SprTip : UiShapes.Round(), Color.white, true);
        RectTransform cardRt = card.rectTransform;
        cardRt.anchorMin = cardRt.anchorMax = new Vector2(0.5f, 0.5f);
        cardRt.pivot = new Vector2(0.5f, 0.5f);
        cardRt.sizeDelta = new Vector2(620f, 690f);
        cardRt.anchoredPosition = Vector2.zero;

        // A DBNull rank becomes 0, which Badge shows as a dim "-". Non-numeric text makes
        // int.Parse throw.
        int rankNo = data["RankNo"] == DBNull.Value ? 0 : int.Parse(data["RankNo"].ToString());
        UiFriendRow.Badge(cardRt, fontTitle, rankNo, new Vector2(34f, -40f));

        TextMeshProUGUI nm = UiFriendRow.NewText("TextName", cardRt, fontUI, 40f, UiPalette.CardFill, TextAlignmentOptions.Left, data["Name"].ToString());
        nm.fontStyle = FontStyles.Bold;
        nm.textWrappingMode = TextWrappingModes.NoWrap;
        nm.overflowMode = TextOverflowModes.Ellipsis;
        UiFriendRow.TopLeft(nm.rectTransform, new Vector2(132f, -16f), new Vector2(380f, 80f));

        UiFriendRow.Chip(cardRt, fontUI, new Vector2(132f, -100f), new Vector2(96f, 38f), UiPalette.Wood, UiPalette.TextOnDark, Lang.T("Lv.") + data["Lv"]);
        // The VIP chip appears only for a VIP level above 0. A DBNull value counts as 0.
        int vip = data["Vip"] == DBNull.Value ? 0 : int.Parse(data["Vip"].ToString());
        if (vip > 0)
        {
            UiFriendRow.Chip(cardRt, fontUI, new Vector2(236f, -100f), new Vector2(92f, 38f), UiPalette.Gold, UiPalette.Ink, "VIP " + vip);
        }

        // The close button has an empty label, so its GameObject is named just "Button".
        UiFriendRow.ActionButton(cardRt, fontUI, "", UiFriendRow.SprClose, new Vector2(536f, -22f), new Vector2(60f, 60f), delegate() { close(); }, 26f);

        float slotPitch = 168f;
        // Centers three 150-wide slots with 18-pixel gaps: (620 - 450 - 36) / 2 = 67. With a pitch
        // of 168 the slots start at x 67, 235 and 403, and the last one ends at 553.
        float slotStart = (620f - (3f * 150f) - (2f * 18f)) / 2f;
        for (int k = 1; k <= 3; k++)
        {
            Button slot = UiFriendRow.Slot(cardRt, new Vector2(slotStart + (k - 1) * slotPitch, -170f), data, k, 150f, true);
            // Every slot runs the same visit action, whichever k it shows.
            slot.onClick.AddListener(delegate() { act.visit(); });
        }

        UiFriendRow.ActionButton(cardRt, fontUI, Lang.T("Battle"), UiFriendRow.SprOrange, new Vector2(50f, -350f), new Vector2(520f, 96f), delegate() { act.battle(); }, 38f);

        Vector2 half = new Vector2(160f, 76f);
        // Only Chat closes the card before calling back. Mail, Visit and Delete leave it open, and
        // the caller can destroy the returned root.
        UiFriendRow.ActionButton(cardRt, fontUI, Lang.T("Chat"), UiFriendRow.SprYellow, new Vector2(50f, -476f), half, delegate() { close(); act.chat(); }, 26f);
        UiFriendRow.ActionButton(cardRt, fontUI, Lang.T("Mail"), UiFriendRow.SprYellow, new Vector2(230f, -476f), half, delegate() { act.mail(); }, 26f);
        UiFriendRow.ActionButton(cardRt, fontUI, Lang.T("Visit"), UiFriendRow.SprGreen, new Vector2(410f, -476f), half, delegate() { act.visit(); }, 26f);
        UiFriendRow.ActionButton(cardRt, fontUI, Lang.T("Delete"), UiFriendRow.SprRed, new Vector2(210f, -590f), new Vector2(200f, 60f), delegate() { act.remove(); }, 22f);

        // The coroutine belongs to owner, so disabling or destroying owner stops the pop-in
        // partway.
        owner.StartCoroutine(ScrCommon.PopIn(cardRt));
        return root;
    }
}
