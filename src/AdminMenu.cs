using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Ox1;
using Trash;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace AdminMenu;


/// <summary>
/// Owns the admin overlay's open state and the input, cursor and menu suppression that go with it;
/// only this class clears the suppression it set.
/// </summary>
internal sealed class AdminMenuController : MonoBehaviour
{
    private UIDocument? _document;
    private AdminMenuPanel? _panel;
    private bool _open;

    // Set when this menu turned on the game's menu suppression, so only it clears it again; see
    // ReleaseSuppression.
    private bool _suppressedMenus;

    // After closing with Escape, suppression is kept until the key is released, so the same press
    // doesn't open the menus that were behind this one.
    private bool _holdSuppressionUntilEscReleased;

    // A broken panel shouldn't spam the log every frame.
    private bool _loggedTickError;

    /// <summary>
    /// Any failure in Tick closes the menu, so a broken panel can't leave game input disabled, but
    /// it is logged only once.
    /// </summary>
    private void Update()
    {
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            if (!_loggedTickError)
            {
                _loggedTickError = true;
                Plugin.Log.LogError($"Admin menu update failed; closing the menu. {ex}");
            }

            if (_open) Close(CloseReason.Lost);
        }
    }

    /// <summary>
    /// Releases suppression even when an Escape close is still waiting for the key to come up,
    /// since no later Tick will do it.
    /// </summary>
    private void OnDestroy()
    {
        if (_open) Close(CloseReason.Lost);
        ReleaseSuppression();
    }

    private void Tick()
    {
        // When the suppression has to outlive a close, wait for Escape to come back up before letting go of it.
        if (_holdSuppressionUntilEscReleased && !Hotkey.EscapeHeld())
        {
            ReleaseSuppression();
        }

        if (_open)
        {
            // A panel detached from its root, or a state MenuGate rejects, closes the menu without
            // writing cursor state, and the return keeps the toggle key from reopening it in the
            // same frame.
            if (_panel!.Root.panel == null || MenuGate.ShouldAutoClose(
                    GameActions.IsServer, GameActions.LocalPlayer()))
            {
                Close(CloseReason.Lost);
                return;
            }
            else if (Plugin.CloseOnEscape.Value && Hotkey.EscapePressed())
            {
                Close(CloseReason.Escape);
                return;
            }
            else
            {
                KeepInputLocked();
            }
        }

        // Checked only after the open branch, so an Escape close never falls through to a toggle
        // in the same frame.
        if (Hotkey.WasPressed(Plugin.ToggleKey.Value))
        {
            Toggle();
        }
    }

    private void Toggle()
    {
        var decision = MenuGate.Decide(
            _open,
            GameActions.IsServer,
            GameActions.LocalPlayer(),
            MenuSceneManager.IsMenuOpen,
            ConsoleOpen());

        switch (decision)
        {
            case ToggleDecision.Open:
                Open();
                break;

            case ToggleDecision.Close:
                Close(CloseReason.User);
                break;

            // Decisions other than Open and Close only show MenuGate's message, and that is
            // skipped when it has none.
            default:
                var message = MenuGate.Message(decision);
                if (message != null) GameActions.Toast(message);
                break;
        }
    }

    private void Open()
    {
        if (!EnsurePanel())
        {
            Plugin.Log.LogWarning("No game UI to borrow panel settings from yet; the admin menu can't open here.");
            return;
        }

        _open = true;
        // After an Escape close, _suppressedMenus still holds ownership, so clearing the hold
        // keeps Tick from dropping suppression while the menu is open again.
        _holdSuppressionUntilEscReleased = false;

        // Suppress the game's own menus while this one is up, unless something else already does.
        if (!MenuSceneManager.MenusSuppressed)
        {
            MenuSceneManager.MenusSuppressed = true;
            _suppressedMenus = true;
        }

        PlayerCamera.LookInputBlocks.SetRequest(this, true);
        KeepInputLocked();
        _panel!.Open();
    }

    private void Close(CloseReason reason)
    {
        // Close runs from several paths (user, Escape, auto-close, exceptions, OnDestroy), so a
        // second call does nothing.
        if (!_open) return;
        _open = false;

        _panel?.Close();
        PlayerCamera.LookInputBlocks.SetRequest(this, false);

        // Game input comes back only when no game menu or console still needs it off.
        if (MenuGate.ShouldEnableGameInput(MenuSceneManager.AnyMenuVisible.Value, ConsoleOpen()))
        {
            InputSystem.actions?.Enable();
        }

        // When the game was already tearing down we shouldn't be writing lock state over its own cleanup.
        if (reason != CloseReason.Lost && MenuGate.ShouldLockCursor(MenuSceneManager.IsMenuOpen))
        {
            UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        }

        if (reason == CloseReason.Escape)
        {
            _holdSuppressionUntilEscReleased = true;
        }
        else
        {
            ReleaseSuppression();
        }
    }

    // The gameplay action map can be switched back on by other things while we have input blocked, so hold
    // it off for as long as we're open.
    private static void KeepInputLocked()
    {
        var actions = InputSystem.actions;
        if (actions != null && actions.enabled) actions.Disable();

        if (UnityEngine.Cursor.lockState != CursorLockMode.None) UnityEngine.Cursor.lockState = CursorLockMode.None;
    }

    private void ReleaseSuppression()
    {
        _holdSuppressionUntilEscReleased = false;

        if (MenuGate.ShouldClearMenuSuppression(_suppressedMenus, ConsoleOpen()))
        {
            MenuSceneManager.MenusSuppressed = false;
        }

        _suppressedMenus = false;
    }

    // QC is optional like everything else here, so a missing or differently-shaped console means "closed".
    private static bool ConsoleOpen()
    {
        try
        {
            return ConsoleOpenCore();
        }
        catch (Exception)
        {
            return false;
        }
    }

    // The MethodImpl keeps QC's types in their own method, so even if a newer version loses one of them
    // the JIT only fails this call, where ConsoleOpen catches it.
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ConsoleOpenCore()
    {
        var console = QFSW.QC.QuantumConsole.Instance;
        return console != null && console.IsActive;
    }

    private bool EnsurePanel()
    {
        if (_document == null)
        {
            var settings = CreatePanelSettings();
            if (settings == null) return false;

            var go = new GameObject("AdminMenuUI");
            // Kept inactive until panelSettings is assigned, so the UIDocument is never enabled
            // without them.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            _document = go.AddComponent<UIDocument>();
            _document.panelSettings = settings;
            go.SetActive(true);
        }

        if (_panel == null)
        {
            _panel = new AdminMenuPanel();
            _panel.CloseRequested += () => Close(CloseReason.User);

            _panel.AddTab("Players", PlayersTab.Build(_panel, out var refreshPlayers), refreshPlayers);
            _panel.AddTab("Items", ItemsTab.Build(_panel, out var refreshItems), refreshItems);
            _panel.AddTab("Cart", CartTab.Build(_panel, out var refreshCart), refreshCart);
            _panel.AddTab("Level", LevelTab.Build(_panel, out var refreshLevel), refreshLevel);
        }

        var parent = _document.rootVisualElement;
        if (parent == null) return false;

        // The root can be recreated (for instance if the UIDocument is toggled off and on).
        if (_panel.Root.parent != parent)
        {
            _panel.Root.RemoveFromHierarchy();
            parent.Add(_panel.Root);
        }

        // False until the root is attached to a live panel, so Open doesn't go ahead without a
        // visible panel.
        return _panel.Root.panel != null;
    }

    // Copies the theme and scaling rules from one of the game's UI documents into fresh panel settings;
    // PanelSource.Pick chooses which document to borrow from.
    private static PanelSettings? CreatePanelSettings()
    {
        var documents = new List<UIDocument>();
        UIDocument? toast = null;

        // The toast document is added first and skipped in the scan below, so it is listed once;
        // candidates keep the same indices as documents, and Pick's index is used on documents.
        if (ToastUI.Instance.TryGet(out var injected) && injected != null)
        {
            toast = injected.GetComponentInChildren<UIDocument>(true);
            if (toast != null) documents.Add(toast);
        }

        foreach (var doc in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            if (doc != null && doc != toast) documents.Add(doc);
        }

        var candidates = new List<PanelCandidate>();
        foreach (var doc in documents)
        {
            var current = doc.panelSettings;
            candidates.Add(new PanelCandidate
            {
                IsToast = doc == toast,
                HasTheme = current != null && current.themeStyleSheet != null,
                HasTargetTexture = current != null && current.targetTexture != null,
            });
        }

        var pick = PanelSource.Pick(candidates);
        if (pick < 0) return null;

        var source = documents[pick].panelSettings!;
        var settings = ScriptableObject.CreateInstance<PanelSettings>();
        settings.name = "AdminMenuPanelSettings";
        settings.themeStyleSheet = source.themeStyleSheet;
        settings.textSettings = source.textSettings;
        settings.scaleMode = source.scaleMode;
        settings.referenceResolution = source.referenceResolution;
        settings.screenMatchMode = source.screenMatchMode;
        settings.match = source.match;
        settings.scale = source.scale;
        settings.referenceDpi = source.referenceDpi;
        settings.fallbackDpi = source.fallbackDpi;
        settings.clearColor = false;  // transparent backdrop over the game
        // Leaves the game's depth and stencil alone, like the colour, so the overlay draws over
        // the game's frame.
        settings.clearDepthStencil = false;
        settings.sortingOrder = 10000f;  // above the game's own UI
        return settings;
    }

    private enum CloseReason
    {
        User,
        Escape,
        Lost,
    }
}

internal static class Amounts
{
    public const float MaxMoney = 1000000f;

    // Accepts what an admin would type ("250", "$250", "250.5") and rejects the rest: no
    // culture-dependent separators, and no money below 1 or absurdly large money.
    public static bool TryParseMoney(string? text, out float amount)
    {
        amount = 0f;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // "$1,250.5" becomes "1250.5" and parses to 1250.5. Only a leading "$" after trimming is
        // removed, and every comma is dropped whatever its position.
        var cleaned = text.Trim().TrimStart('$').Replace(",", string.Empty);
        if (!float.TryParse(cleaned, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        // The invariant culture also accepts "NaN" and "Infinity", so those are rejected here.
        // Below 1 is refused, MaxMoney itself is accepted and anything above it is refused; on
        // failure amount stays 0.
        if (float.IsNaN(parsed) || float.IsInfinity(parsed) || parsed < 1f || parsed > MaxMoney)
        {
            return false;
        }

        amount = parsed;
        return true;
    }
}

internal static class CartTab
{
    public static VisualElement Build(AdminMenuPanel panel, out Action refresh)
    {
        var root = new VisualElement();

        var invincible = Ui.InvincibleToggle(
            panel,
            "Invincible cart",
            Plugin.InvincibleCart,
            "The cart is invincible",
            "The cart takes damage again");
        root.Add(invincible);

        var summary = Ui.Muted(string.Empty);
        root.Add(summary);

        var buttons = Ui.Row();
        // Each action refreshes the summary afterwards so the cart's new state shows at once.
        buttons.Add(Ui.ActionButton(panel, "Bring cart to me", GameActions.BringCart, RefreshSummary));
        buttons.Add(Ui.ActionButton(panel, "Flip upright", GameActions.FlipCart, RefreshSummary));
        buttons.Add(Ui.ActionButton(panel, "Repair", GameActions.RepairCart, RefreshSummary));
        root.Add(buttons);

        root.Add(Ui.Muted(
            "Repair puts every broken panel back at tier 1 and clears cart damage. It doesn't tighten wheel bolts."));

        refresh = Refresh;
        return root;

        void RefreshSummary() => summary.text = GameActions.CartSummary();

        void Refresh()
        {
            // Syncs the toggle without firing its change handler, so refreshing the tab doesn't
            // run its change handling again.
            invincible.SetValueWithoutNotify(Plugin.InvincibleCart.Value);
            RefreshSummary();
        }
    }
}

internal sealed class ConfigurationManagerAttributes
{
    public string? DispName;
    public int? Order;
}

internal sealed class PlayerInfo
{
    public ulong ClientId;
    public string Name;
    public bool HasBody;
    public bool IsDead;
    public bool IsLocal;
}
