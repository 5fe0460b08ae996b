using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using QFSW.QC;
using Trash;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace AdminMenu {
internal static class Ui {
  // A button that runs the work through the panel, then the optional follow-up.
  public static Button ActionButton(AdminMenuPanel panel, string text, Func<string> work, Action after = null) {
    // The follow-up runs right after panel.Run returns, whatever the work reported.
    var b = new Button(() => { panel.Run(text, work); after?.Invoke(); }) { text = text };
    Theme.StyleButton(b, accent: true);
    b.style.marginRight = 6f;
    return b;
  }

  public static readonly Color Error = new(1f, 0.45f, 0.4f);

  // Like ActionButton but requires a second click within three seconds to run.
  public static Button ConfirmButton(AdminMenuPanel panel, string text, Func<string> work) {
    // Declared before construction so the click handler can capture it and change its own label.
    Button button = null;
    var armed = false;
    IVisualElementScheduledItem disarm = null;
    button = new Button(() => {
      // Only the latest arming's timer may disarm, so an earlier one is stopped first.
      disarm?.Pause();
      if (!armed) {
        armed = true;
        button.text = "Click again: " + text;
        // With no second click, this puts the label back and disarms after 3000 ms.
        disarm = button.schedule.Execute(() => { armed = false; button.text = text; }).ExecuteLater(3000);
      } else {
        armed = false;
        button.text = text;
        panel.Run(text, work);
      }
    }) { text = text };
    Theme.StyleButton(button, accent: true);
    button.style.marginRight = 6f;
    return button;
  }

  // A toggle bound to a config entry, disabled when the patches failed to install.
  public static Toggle InvincibleToggle(AdminMenuPanel panel, string label,
                                          ConfigEntry<bool> entry, string onText, string offText) {
    var toggle = new Toggle(label) { value = entry.Value };
    toggle.style.marginBottom = 12f;
    // If patching failed, the toggle still shows the stored value but is disabled and has no
    // callback, so it can never change the setting.
    if (!Plugin.PatchesApplied) {
      toggle.label = label + " (unavailable: patching failed, see the BepInEx log)";
      toggle.SetEnabled(false);
      return toggle;
    }
    toggle.RegisterValueChangedCallback(evt => {
      // The patches read this entry on every damage call, so the change applies from the next hit.
      entry.Value = evt.newValue;
      panel.SetStatus(evt.newValue ? onText : offText);
    });
    return toggle;
  }

  public static VisualElement Row() => new() { style = {
    flexDirection = FlexDirection.Row, alignItems = Align.Center, flexWrap = Wrap.Wrap, marginBottom = 10 } };
  public static Label Heading(string text) => new(text) { style = {
    fontSize = 20, unityFontStyleAndWeight = FontStyle.Bold, color = Theme.Gold, marginTop = 8, marginBottom = 8 } };
  public static Label Muted(string text) => new(text) { style = { color = Theme.Muted, marginBottom = 8 } };
}
}
