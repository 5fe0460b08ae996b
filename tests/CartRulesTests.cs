/*
 * Checks the small rules the cart menu is built on, calling each helper directly where it can: the
 * order of MenuGate's open and close decision, the money range in Amounts, ItemSearch filtering
 * and sorting, Hotkey key matching and PanelSource's choice of panel. Two tests go through
 * CartHost instead, one for a kill made while everyone is invincible and one that makes Harmony
 * patching fail partway to see the plugin roll back and mark its toggles unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdminMenu;
using BepInEx.Configuration;
using HarmonyLib;
using Trash;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// The rules the cart menu's jobs rest on.
    public class CartRulesTests
    {
        [Fact]
        public void MenuGateDecidesInOrder()
        {
            // A true first argument gives Close even though the last two are also true; the last
            // two rows differ only in their fifth argument, which turns Open into GameMenuOpen.
            Assert.Equal(ToggleDecision.Close, MenuGate.Decide(true, false, false, true, true));
            Assert.Equal(ToggleDecision.NotInLevel, MenuGate.Decide(false, false, false, false, false));
            Assert.Equal(ToggleDecision.HostOnly, MenuGate.Decide(false, false, true, true, false));
            Assert.Equal(ToggleDecision.GameMenuOpen, MenuGate.Decide(false, true, true, false, true));
            Assert.Equal(ToggleDecision.Open, MenuGate.Decide(false, true, true, false, false));
            // GameMenuOpen has no message, so refusing the toggle for that reason shows nothing.
            Assert.Null(MenuGate.Message(ToggleDecision.GameMenuOpen));
            Assert.False(MenuGate.ShouldClearMenuSuppression(true, consoleOpen: true));
        }

        [Theory]
        [InlineData(" $1,250.5 ", 1250.5f)]
        [InlineData("1000000", 1000000f)]
        [InlineData("1", 1f)]
        [InlineData("0.4", 0f)]
        [InlineData("1000000.5", 0f)]
        [InlineData("NaN", 0f)]
        [InlineData("", 0f)]
        public void TryParseMoneyTakesOneToAMillion(string text, float expected)
        {
            // The expected success is "expected > 0", so every refused text must also leave the
            // amount at 0, not at the partly parsed value: " $1,250.5 " is trimmed and read
            // without its $ and comma, while 0.4 and 1000000.5 fall outside 1 to 1,000,000 and are
            // refused.
            Assert.Equal(expected > 0, Amounts.TryParseMoney(text, out var amount));
            Assert.Equal(expected, amount);
        }

        [Fact]
        public void ItemSearchFiltersAndSorts()
        {
            var items = new[]
            {
                new ItemEntry { Name = "beans", PrefabName = "B2" }, null,
                new ItemEntry { Name = "Apple", PrefabName = "A" },
                new ItemEntry { Name = "Beans", PrefabName = "B1" },
            };
            // A blank query keeps every non-null entry and drops the null, ordering them Apple,
            // Beans, beans; "EAN" matches both beans entries regardless of case, and a null list
            // gives an empty result instead of throwing.
            Assert.Equal(new[] { "A", "B1", "B2" }, ItemSearch.Filter(items, "  ").Select(i => i.PrefabName));
            Assert.Equal(new[] { "B1", "B2" }, ItemSearch.Filter(items, "EAN").Select(i => i.PrefabName));
            Assert.Empty(ItemSearch.Filter(null, "x"));
        }

        [Fact]
        public void HotkeyMapsKeyCodesAndNeedsModifiersHeld()
        {
            var host = new CartHost();
            // Presses the given keys, then runs one frame in which a probe component asks Hotkey
            // whether the shortcut fired; the |= keeps a true seen in that frame, and the probe is
            // destroyed so the next check starts with none.
            bool Fires(KeyboardShortcut shortcut, string keys)
            {
                bool fired = false;
                Stubs.Keys.Press(keys.Split('+').Select(k => Enum.Parse<KeyCode>(k)));
                Stubs.Host.GameVerbs.Clear();
                var probe = new GameObject("probe").AddComponent<Probe>();
                probe.Check = () => fired |= Hotkey.WasPressed(shortcut);
                host.Run("frames 1");
                UnityEngine.Object.Destroy(probe.gameObject);
                return fired;
            }
            // The modifier must be held: Return alone does not fire a Ctrl+Return shortcut, and
            // Mouse0 is expected never to fire even while pressed.
            Assert.True(Fires(new KeyboardShortcut(KeyCode.Return, KeyCode.LeftControl), "LeftControl+Return"));
            Assert.False(Fires(new KeyboardShortcut(KeyCode.Return, KeyCode.LeftControl), "Return"));
            Assert.True(Fires(new KeyboardShortcut(KeyCode.Alpha1), "Alpha1"));
            Assert.True(Fires(new KeyboardShortcut(KeyCode.Keypad5, KeyCode.RightCommand), "RightCommand+Keypad5"));
            Assert.False(Fires(new KeyboardShortcut(KeyCode.Mouse0), "Mouse0"));
        }

        /// <summary>
        /// A component whose Update runs the given check once each frame.
        /// </summary>
        private sealed class Probe : MonoBehaviour
        {
            public Action Check;
            private void Update() => Check();
        }

        [Fact]
        public void PanelSourcePrefersTheToastThenTheFirstThemedScreenDocument()
        {
            var plain = new PanelCandidate { HasTheme = true };
            var offscreen = new PanelCandidate { HasTheme = true, HasTargetTexture = true, IsToast = true };
            var toast = new PanelCandidate { HasTheme = true, IsToast = true };
            // Pick returns an index: a toast without a target texture wins (2); otherwise it takes
            // the first themed panel without a target texture (1); with no such panel, or with a
            // null list, it gives -1.
            Assert.Equal(2, PanelSource.Pick(new List<PanelCandidate> { offscreen, plain, toast }));
            Assert.Equal(1, PanelSource.Pick(new List<PanelCandidate> { offscreen, plain, plain }));
            Assert.Equal(-1, PanelSource.Pick(new List<PanelCandidate> { offscreen, new PanelCandidate() }));
            Assert.Equal(-1, PanelSource.Pick(null));
        }

        [Fact]
        public void KillGoesThroughInvincibilityButOnlyForThatHit()
        {
            var host = new CartHost();
            // #17 is alice's Kill: it goes through while everyone is invincible, and 70 frames
            // after #22 revives Bob, a 10-point hit on him still does nothing.
            host.Run("key F1", "click Invincible (everyone)", "screen", "click #17");
            Assert.Equal("Killed alice", host.Status());
            host.Run("screen", "click #22", "frames 70");
            Assert.Contains("Bob health 100 -> 100", host.Run("game hurt-player Bob 10"));
        }

        [Fact]
        public void FailedPatchingIsRolledBackAndTheTogglesSayTheyAreUnavailable()
        {
            // A second Harmony instance puts a prefix on Harmony's own PatchClassProcessor.Patch,
            // so that patching one of the plugin's patch classes throws while the plugin loads.
            var breaker = new Harmony("tests.breaker");
            breaker.Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                prefix: new HarmonyMethod(typeof(CartRulesTests), nameof(FailOnWheelImpact)));
            try
            {
                // As in a fresh process, where the flag starts false.
                AccessTools.Property(typeof(Plugin), nameof(Plugin.PatchesApplied)).SetValue(null, false);
                var host = new CartHost();
                Assert.False(Plugin.PatchesApplied);
                Assert.Contains("Patching failed", string.Join("\n", Stubs.Host.Output));
                // After the failure none of the plugin's patches may stay, so TakeDamage must have
                // no prefix left; when GetPatchInfo returns null, that counts as empty.
                Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.TakeDamage)))?.Prefixes ?? new List<Patch>().AsReadOnly());
                host.Run("key F1");
                Assert.Contains("toggle disabled off \"Invincible (everyone) (unavailable: patching failed, see the BepInEx log)\"", host.Screen());
            }
            finally
            {
                // Removes the breaking prefix even when an assert fails, so later tests in the
                // process patch normally.
                breaker.UnpatchAll(breaker.Id);
            }
        }

        /// <summary>
        /// Reads Harmony's private containerType field to learn which class is being patched and
        /// throws only for InvincibleWheelImpactPatch, so the classes patched before it succeed and
        /// have to be rolled back.
        /// </summary>
        private static void FailOnWheelImpact(PatchClassProcessor __instance)
        {
            if (Traverse.Create(__instance).Field<Type>("containerType").Value.Name == "InvincibleWheelImpactPatch")
                throw new InvalidOperationException("the game changed");
        }
    }
}
