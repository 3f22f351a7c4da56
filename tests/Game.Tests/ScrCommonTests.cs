/*
 * Exercises the shared screen helpers in ScrCommon by driving engine frames directly. The notice,
 * shake and guard coroutines run on a bare Host component in an empty scene, and their state is
 * checked after counted frames. The guard steps share ScrCommon's static Busy flag, so each step
 * relies on the one before releasing it. The other tests check number and quantity formatting,
 * sprite loading and the attribute-key and experience tables as plain inputs and outputs.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>Runs the helpers' coroutines, as a screen's own script would.</summary>
    public class Host : MonoBehaviour { }

    public class ScrCommonTests
    {
        /// <summary>
        /// Inner routines for Guarded: one stays busy for a set time, one runs its action on its
        /// first step, and one yields a frame and then throws.
        /// </summary>
        static IEnumerator wait(float seconds) { yield return new WaitForSeconds(seconds); }
        static IEnumerator act(Action a) { a(); yield break; }
        static IEnumerator boom() { yield return null; throw new InvalidOperationException("boom"); }

        [Fact]
        public void NoticeShowsTextThenFadesToastAndHidesPanel()
        {
            Run.Engine();
            var host = Run.New<Host>("Host");
            GameObject panel = Run.New<RectTransform>("panelNotice").gameObject;
            panel.SetActive(false);
            var txt = Run.New<TextMeshProUGUI>("txtNotice", panel.transform);
            var toast = Run.New<UiToast>("Toast", panel.transform);
            // StartCoroutine runs the routine up to its first yield at once, so the text and panel
            // state can be checked before any frame.
            host.StartCoroutine(ScrCommon.Notice(panel, txt, "Saved!", 1f));
            Assert.Equal("Saved!", txt.text);
            Assert.True(panel.activeSelf);
            // The frame counts bracket the 1 s duration: after 59 frames no fade has begun, after
            // 67 the toast is mid-fade, and after 87 the panel is hidden.
            Run.Frames(59);
            Assert.True(panel.activeSelf);
            Assert.Null(toast.GetComponent<CanvasGroup>());   // no fade before the time is up
            Run.Frames(8);
            Assert.True(panel.activeSelf);
            Assert.InRange(toast.GetComponent<CanvasGroup>().alpha, 0.01f, 0.99f);
            Run.Frames(20);
            Assert.False(panel.activeSelf);
            Assert.Equal(1f, toast.GetComponent<CanvasGroup>().alpha);   // the next notice shows at full alpha
        }

        [Fact]
        public void ShakeEndsWhereItStarted()
        {
            Run.Engine();
            var host = Run.New<Host>("Host");
            var rt = Run.New<RectTransform>("ButtonFight");
            rt.anchoredPosition = new Vector2(5f, 7f);
            host.StartCoroutine(ScrCommon.Shake(rt));
            Run.Frames(3);
            Assert.NotEqual(5f, rt.anchoredPosition.x);
            Run.Frames(30);
            Assert.Equal(new Vector2(5f, 7f), rt.anchoredPosition);
        }

        [Fact]
        public void GuardedRunsOneActionUntilItEndsOrTheSceneLoads()
        {
            Run.Engine();
            var host = Run.New<Host>("Host");
            bool second = false;
            host.StartCoroutine(ScrCommon.Guarded(host, wait(0.5f)));
            Assert.True(ScrCommon.Busy);
            // While Busy is set, a second Guarded call does not run its routine, so second is
            // still false right after it starts.
            host.StartCoroutine(ScrCommon.Guarded(host, act(() => second = true)));
            Assert.False(second);
            // 31 frames are enough for the 0.5 s wait to finish and release the lock.
            Run.Frames(31);
            Assert.False(ScrCommon.Busy);
            host.StartCoroutine(ScrCommon.Guarded(host, act(() => second = true)));
            Assert.True(second);

            host.StartCoroutine(ScrCommon.Guarded(host, boom()));
            Assert.True(ScrCommon.Busy);
            Run.Frames(1);
            Assert.False(ScrCommon.Busy);   // an inner routine that throws frees the lock too

            // The owner lives on, so only the scene load clears the lock.
            UnityEngine.Object.DontDestroyOnLoad(host.gameObject);
            host.StartCoroutine(ScrCommon.Guarded(host, wait(5f)));
            // SceneManager.LoadScene takes effect on the next frame, which is why Busy is still
            // set right after the call and clear after one frame.
            SceneManager.LoadScene("Test");
            Assert.True(ScrCommon.Busy);
            Run.Frames(1);
            Assert.False(ScrCommon.Busy);
        }

        [Fact]
        public void NumbersShortenAtTheirThresholds()
        {
            // Values below a million are only grouped with the current culture's separator, so the
            // expected text is built with N0 rather than written out.
            Assert.Equal(999999L.ToString("N0"), ScrCommon.ShortNumber(999999));
            Assert.Equal("1.2M", ScrCommon.ShortNumber(1299999));     // truncated, not rounded
            Assert.Equal("3M", ScrCommon.ShortNumber(3000000));
            Assert.Equal("2.5B", ScrCommon.ShortNumber(2500000000));
            Assert.Equal("1.5M", ScrCommon.ShortNumber("1500000"));
            Assert.Equal("12a", ScrCommon.ShortNumber("12a"));
            Assert.Equal("999", ScrCommon.FormatK(999));
            Assert.Equal("1.2K", ScrCommon.FormatK(1240));
            Assert.Equal("1M", ScrCommon.FormatK(1000000));
            // WithQty leaves off the suffix only for a quantity of exactly one; zero still gets
            // x0, and larger counts are grouped.
            Assert.Equal("Gem", ScrCommon.WithQty("Gem", 1));
            Assert.Equal("Gem x" + 1500L.ToString("N0"), ScrCommon.WithQty("Gem", 1500));
            Assert.Equal("Gem x0", ScrCommon.WithQty("Gem", 0));
            // Just under a unit the truncation must not round up into the next one.
            Assert.Equal("999.9M", ScrCommon.ShortNumber(999999999));
            Assert.Equal("1.9B", ScrCommon.ShortNumber(1999999999));
        }

        [Fact]
        public void LoadSpriteCachesAndFallsBackToResources()
        {
            Run.Engine();
            Sprite badge = ScrCommon.LoadSprite("Images/frame/lv_badge");
            Assert.NotNull(ScrCommon.GetAtlas("frame"));   // the atlas is there but holds no such sprite
            Assert.Equal("lv_badge", badge.name);
            Assert.Same(badge, ScrCommon.LoadSprite("Images/frame/lv_badge"));
            var dt = new DataTable();
            dt.Columns.Add("Attribute");
            dt.Rows.Add("4");
            Assert.Equal("4", ScrCommon.LoadAttributeSprite(dt.Rows[0]).name);   // no Tier column reads as tier 0
            dt.Columns.Add("Tier");
            dt.Rows[0]["Tier"] = "1";
            Assert.Equal("4s", ScrCommon.LoadAttributeSprite(dt.Rows[0]).name);
        }

        [Fact]
        public void AttributeKeyAndExpPerLevelFollowStarAndTier()
        {
            // The key depends on both values: star 3 gives 7 at tier 2, 3s at tier 1 and plain 3
            // at tier 0, while star 6 stays 6 at tier 1.
            Assert.Equal("7", ScrCommon.AttributeKey(3, 2));
            Assert.Equal("3s", ScrCommon.AttributeKey(3, 1));
            Assert.Equal("6", ScrCommon.AttributeKey(6, 1));
            Assert.Equal("3", ScrCommon.AttributeKey(3, 0));
            // Experience per level doubles from 1 through level 5 and drops back to 1 at level 6.
            Assert.Equal(new[] { 1, 2, 4, 8, 16, 1 }, new[] { 1, 2, 3, 4, 5, 6 }.Select(ScrCommon.LvExpPerLevel).ToArray());
        }
    }
}
