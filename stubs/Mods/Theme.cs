// Stand-in for a theme mod: it lends the panel its look through UiLook (textures by name, colours by
// role, a regular and a bold font) and bumps UiLook.Version so that the panel restyles; F8 switches
// the theme on and off, and unloading it gives the panel its own look back.
using System.Collections.Generic;
using System.Linq;
using AdminMenu;
using BepInEx;
using UnityEngine;

namespace Theme
{
    [BepInPlugin("example.darktheme", "Dark theme", "1.0.0")]
    public class ThemePlugin : BaseUnityPlugin
    {
        private bool on;
        private Dictionary<string, Texture2D> textures;
        private Font regular, bold;

        private void Awake()
        {
            textures = new[] { "panel", "button", "button_hover", "tab_active", "field" }
                .ToDictionary(n => n, n => new Texture2D(48, 30, TextureFormat.RGBA32, false) { name = "theme_" + n });
            regular = new Font { name = "Theme Serif" };
            bold = new Font { name = "Theme Serif Bold" };
        }

        private void Update()
        {
            if (ZInput.GetKeyDown(KeyCode.F8, false)) Set(!on);
        }

        private void OnDestroy()
        {
            if (on) Set(false);
        }

        private void Set(bool value)
        {
            on = value;
            UiLook.Texture = on ? name => textures.TryGetValue(name, out var texture) ? texture : null : (System.Func<string, Texture2D>)null;
            UiLook.Color = on ? Colour : (System.Func<string, Color>)null;
            UiLook.Font = on ? regular : null;
            UiLook.BoldFont = on ? bold : null;
            UiLook.Version++;
            Logger.LogInfo(on ? "theme on" : "theme off");
        }

        /// A clear colour keeps the panel's own.
        private static Color Colour(string role)
        {
            switch (role)
            {
                case "title": return new Color(0.95f, 0.8f, 0.45f);
                case "label": return new Color(0.85f, 0.85f, 0.8f);
                case "text": return new Color(1f, 1f, 0.9f);
                default: return Color.clear;
            }
        }
    }
}
