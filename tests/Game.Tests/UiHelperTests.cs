/*
 * Tests for the game's UI helpers, run against a headless engine host. Each test calls Run.Engine
 * first, then builds objects by name and parent, and drives them with Run.Do commands ("type",
 * "key", "click") and frame steps. It then checks the helpers' state through hierarchy paths from
 * EngineHost.Find. The helpers covered are the broadcast ticker, input chaining, the input mirror,
 * the quantity popup, the star filter toggles and the card frame.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class UiHelperTests
    {
        /// <summary>
        /// Returns the text component on the object at a slash-separated hierarchy path, such as
        /// "panelMainContent/BroadcastTicker/Area/Text".
        /// </summary>
        static TextMeshProUGUI textAt(string path) { return EngineHost.Find(path).GetComponent<TextMeshProUGUI>(); }

        /// <summary>
        /// Counts direct children by their own activeSelf flag, so the count ignores whether the
        /// row or its parents are active.
        /// </summary>
        static int shown(Transform row)
        {
            int n = 0;
            for (int i = 0; i < row.childCount; i++) if (row.GetChild(i).gameObject.activeSelf) n++;
            return n;
        }

        [Fact]
        public void BroadcastTickerScrollsEachMessageThenHides()
        {
            Run.Engine();
            var content = Run.New<RectTransform>("panelMainContent");
            content.sizeDelta = new Vector2(720f, 1280f);
            // As ScrMain builds it; no icon, so the text area is 720 - 8 - 6 = 706 px wide.
            var ticker = UiBroadcastTicker.Create(content, null, null, new Vector2(0f, 344f), new Vector2(720f, 32f));
            // The ticker is created hidden and shows itself only when a message is queued.
            Assert.False(ticker.gameObject.activeSelf);
            ticker.Enqueue("<noparse>Hello</noparse>");
            ticker.Enqueue("<noparse>Bye</noparse>");
            var text = textAt("panelMainContent/BroadcastTicker/Area/Text");
            Assert.True(ticker.gameObject.activeSelf);
            Assert.Equal("<noparse>Hello</noparse>", text.text);
            Assert.Equal(706f, text.rectTransform.anchoredPosition.x, 1);   // starts off the right edge
            // The assertions treat 60 frames as one second of scrolling, so the text moves from
            // 706 to 596.
            Run.Frames(60);
            Assert.Equal(706f - 110f, text.rectTransform.anchoredPosition.x, 1);   // 110 px a second
            // Stepping continues one frame at a time from frame 60 until the first message is
            // replaced; the 1000 cap stops a stuck ticker from hanging the test.
            int frames = 60;
            for (; text.text.Contains("Hello") && frames < 1000; frames++) EngineHost.Frame();
            // "Hello" is 55 px wide here; it has gone once it is 40 px past the left edge.
            Assert.InRange(frames, (706 + 55 + 40) * 60 / 110, (706 + 55 + 40) * 60 / 110 + 2);
            Assert.Equal("<noparse>Bye</noparse>", text.text);
            // The next queued message restarts off the right edge rather than following on from
            // where the first one ended.
            Assert.True(text.rectTransform.anchoredPosition.x > 700f);
            // Once the last message has scrolled away and the queue is empty, the ticker hides
            // itself.
            Run.Frames(500);
            Assert.False(ticker.gameObject.activeSelf);
        }

        [Fact]
        public void InputChainEnterMovesOnThenClicksSubmit()
        {
            Run.Engine();
            var form = Run.New<RectTransform>("panelLogin");
            var name = Run.New<TMP_InputField>("ipfName", form);
            var pass = Run.New<TMP_InputField>("ipfPassword", form);
            var login = Run.New<Button>("btnLogin", form);
            int clicks = 0;
            login.onClick.AddListener(() => clicks++);
            // The submit button comes first, then the fields in the order that Return steps
            // through them.
            UiInputChain.Link(login, name, pass);
            Run.Do("type panelLogin/ipfName ninja");
            // Return in a field that is not last only moves focus to the next field; it does not
            // click.
            Run.Do("key Return");
            Assert.True(pass.isFocused);
            Assert.Equal(0, clicks);
            Run.Do("type panelLogin/ipfPassword secret");
            // Return in the last field clicks the button.
            Run.Do("key Return");
            Assert.Equal(1, clicks);
            // A non-interactable button is not clicked, even from the last field.
            login.interactable = false;
            Run.Do("type panelLogin/ipfPassword secret");
            Run.Do("key Return");
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void InputMirrorCopiesTheFocusedFieldThenHides()
        {
            Run.Engine();
            var field = Run.New<TMP_InputField>("ipfGiftCode");
            // The mirror reads the field's placeholder, so the test wires up both a text component
            // and a placeholder label.
            field.textComponent = Run.New<TextMeshProUGUI>("Text", field.transform);
            var label = Run.New<TextMeshProUGUI>("Placeholder", field.transform);
            label.text = "Gift code";
            field.placeholder = label;
            UiInputMirror.Attach(field);
            Run.Do("type ipfGiftCode AB<C");
            // The mirror card is a separate root canvas, looked up by name.
            GameObject card = EngineHost.Find("InputMirrorCanvas");
            Assert.True(card.activeSelf);
            Assert.Equal("Gift code", textAt("InputMirrorCanvas/Panel/Label").text);
            // The caret went to the end on focus; noparse keeps the typed "<" as text.
            Assert.Matches("^<noparse>AB<C</noparse>.*\\|.*<noparse></noparse>$", textAt("InputMirrorCanvas/Panel/Value").text);
            Run.Do("type ipfGiftCode AB<CD");
            // Stripping the noparse tags and both caret forms (the coloured bar and the
            // transparent one) leaves exactly the typed text.
            Assert.Equal("AB<CD", Regex.Replace(textAt("InputMirrorCanvas/Panel/Value").text, "<noparse>|</noparse>|<color=#f3c14a>\\|</color>|<alpha=#00>\\|<alpha=#FF>", ""));
            // Return ends editing; 15 frames later the card is hidden.
            Run.Do("key Return");
            Run.Frames(15);
            Assert.False(card.activeSelf);
        }

        [Fact]
        public void QuantityPopupKeepsTheNumberWithinOneAndMax()
        {
            Run.Engine();
            // The popup object is created inactive, and its references are filled in by hand
            // before Open is called.
            var go = new GameObject("popupQuantity", typeof(RectTransform));
            go.SetActive(false);
            var p = go.AddComponent<UiQuantityPopup>();
            Transform t = go.transform;
            p.imgIcon = Run.New<Image>("imgIcon", t);
            p.txtName = Run.New<TextMeshProUGUI>("txtName", t);
            p.txtInfo = Run.New<TextMeshProUGUI>("txtInfo", t);
            p.txtConfirm = Run.New<TextMeshProUGUI>("txtConfirm", t);
            p.ipfQuantity = Run.New<TMP_InputField>("ipfQuantity", t);
            p.btnMinus = Run.New<Button>("btnMinus", t);
            p.btnPlus = Run.New<Button>("btnPlus", t);
            p.btnMax = Run.New<Button>("btnMax", t);
            p.btnConfirm = Run.New<Button>("btnConfirm", t);
            p.btnClose = Run.New<Button>("btnClose", t);
            int used = 0;
            // Open takes an icon, a name, the maximum, an info formatter, a confirm label and a
            // callback. The value starts at 1, so minus is disabled.
            p.Open(null, "Gem", 5, n => "+" + n * 10, "Use", v => used = v);
            Assert.Equal("1", p.ipfQuantity.text);
            Assert.False(p.btnMinus.interactable);
            // Typing 99 clamps to the maximum of 5, which gives info "+50" (5 * 10) and disables
            // plus.
            Run.Do("type popupQuantity/ipfQuantity 99");
            Assert.Equal("5", p.ipfQuantity.text);
            Assert.Equal("+50", p.txtInfo.text);
            Assert.False(p.btnPlus.interactable);
            Run.Do("type popupQuantity/ipfQuantity 0");
            Run.Do("click popupQuantity/btnConfirm");   // leaving the field snaps 0 up to 1
            Assert.Equal(1, used);
            // Confirming hands the value to the callback and closes the popup.
            Assert.False(go.activeSelf);

            // With a maximum of 0 the field still shows 1, but confirm is disabled.
            p.Open(null, "Gem", 0, null, "Use", v => used = v);
            Assert.Equal("1", p.ipfQuantity.text);
            Assert.False(p.btnConfirm.interactable);
            p.Open(null, "Gem", 20000, null, "Use", v => used = v);
            // With a maximum of 20000, Max still stops at 9999.
            Run.Do("click popupQuantity/btnMax");
            Assert.Equal("9999", p.ipfQuantity.text);
        }

        [Fact]
        public void StarFilterTogglesReadAndSaveTheirState()
        {
            Run.Engine();
            var bar = Run.New<RectTransform>("panelAuto");
            var all = Run.New<Button>("btnAll", bar);
            // The stored key is the prefix plus the star count, so a saved 0 for 5 stars makes
            // Include5 read 0.
            PlayerPrefs.SetInt("NinjaUpgradeAuto5", 0);
            var filter = UiStarFilterToggles.Build(all, "NinjaUpgradeAuto", null, null);
            Assert.Equal(1, filter.Include4);   // on by default
            Assert.Equal(0, filter.Include5);
            int changed = 0;
            filter.Changed = () => changed++;
            // One click flips Include4, saves it under "NinjaUpgradeAuto4" and fires Changed once.
            Run.Do("click panelAuto/Toggle4Star");
            Assert.Equal(0, filter.Include4);
            Assert.Equal(0, PlayerPrefs.GetInt("NinjaUpgradeAuto4", 1));
            Assert.Equal(1, changed);
            // A fresh Build reads the saved 0 back.
            Assert.Equal(0, UiStarFilterToggles.Build(all, "NinjaUpgradeAuto", null, null).Include4);
        }

        [Fact]
        public void CardFrameFollowsStarAndTierAndStarZeroTakesItOff()
        {
            Run.Engine();
            var icon = Run.New<Image>("ImageNinja");
            icon.rectTransform.sizeDelta = new Vector2(136f, 136f);
            // Called without a tier, for a 2-star card.
            UiCardSparks.ApplyFrame(icon, 2);
            Image frame = icon.transform.Find("CardFrame").GetComponent<Image>();
            Transform stars = icon.transform.Find("FrameStars");
            Assert.Equal(UiRarityGlow.StarColor(2), frame.color);   // 1-3 stars: a plain outline in the star colour
            Assert.Equal(Image.Type.Sliced, frame.type);
            Assert.True(icon.transform.Find("PlainShade").gameObject.activeSelf);
            // Two stars are shown, and low-star cards get no sparks component.
            Assert.Equal(2, shown(stars));
            Assert.Null(icon.GetComponent<UiCardSparks>());

            // The sprite name carries the tier, then the star count. The colour is white so the
            // sprite is not tinted, and the shade used for the plain outline is hidden.
            UiCardSparks.ApplyFrame(icon, 5, 1);
            Assert.Equal("card_1_5", frame.sprite.name);
            Assert.Equal(Color.white, frame.color);
            Assert.Equal(Image.Type.Simple, frame.type);
            Assert.False(icon.transform.Find("PlainShade").gameObject.activeSelf);
            Assert.Equal(5, shown(stars));
            // From 5 stars the sparks component is added and enabled.
            Assert.True(icon.GetComponent<UiCardSparks>().enabled);

            // Star 0 hides the frame and the star row, and disables the sparks without removing
            // them.
            UiCardSparks.ApplyFrame(icon, 0);
            Assert.False(frame.gameObject.activeSelf);
            Assert.False(stars.gameObject.activeSelf);
            Assert.False(icon.GetComponent<UiCardSparks>().enabled);
        }
    }
}
