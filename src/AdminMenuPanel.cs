using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace AdminMenu;

/// <summary>
/// The admin menu's window: a header with the tab buttons and a close button, the active tab's
/// content and a status line. Closing hides the root but keeps it attached.
/// </summary>
internal sealed class AdminMenuPanel
{
    private readonly VisualElement _tabBar;
    private readonly VisualElement _content;
    private readonly Label _status;
    private readonly List<(Button Button, VisualElement Content, Action Refresh)> _tabs = new();
    private int _active = -1;

    public AdminMenuPanel()
    {
        Root = new VisualElement { name = "AdminMenu" };
        Root.style.position = Position.Absolute;
        Root.style.left = 80;
        Root.style.right = 80;
        Root.style.top = 60;
        Root.style.bottom = 60;
        Root.style.paddingLeft = 16;
        Root.style.paddingRight = 16;
        Root.style.paddingTop = 12;
        Root.style.paddingBottom = 12;
        Root.style.backgroundColor = Theme.Background;
        Root.style.display = DisplayStyle.None;

        var header = Ui.Row();
        _tabBar = Ui.Row();
        _tabBar.style.flexGrow = 1;
        _tabBar.style.marginBottom = 0;
        header.Add(_tabBar);
        var close = new Button(() => CloseRequested?.Invoke()) { text = "Close" };
        Theme.StyleButton(close, accent: false);
        header.Add(close);
        Root.Add(header);

        _content = new VisualElement();
        _content.style.flexGrow = 1;
        Root.Add(_content);

        _status = Ui.Muted(string.Empty);
        _status.style.borderTopWidth = 1f;
        _status.style.borderTopColor = Theme.Line;
        _status.style.paddingTop = 6;
        Root.Add(_status);
    }

    public VisualElement Root { get; }

    public bool IsOpen { get; private set; }

    /// <summary>
    /// Raised by the close button; the owner decides how to close.
    /// </summary>
    public event Action? CloseRequested;

    public void AddTab(string title, VisualElement content, Action refresh)
    {
        var index = _tabs.Count;
        var button = new Button(() => Select(index)) { text = title };
        Theme.StyleButton(button, accent: false);
        _tabBar.Add(button);

        Theme.StyleControls(content);
        content.style.display = DisplayStyle.None;
        _content.Add(content);
        _tabs.Add((button, content, refresh));

        // The first tab is the active one until another is picked.
        if (_active < 0) Show(index);
    }

    public void Open()
    {
        IsOpen = true;
        Root.style.display = DisplayStyle.Flex;
        if (_active >= 0) _tabs[_active].Refresh();
    }

    public void Close()
    {
        IsOpen = false;
        Root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Runs one action and shows its result, or why it failed, on the status line; never throws.
    /// </summary>
    public void Run(string label, Func<string> work)
    {
        try
        {
            SetStatus(work());
        }
        catch (Exception e)
        {
            SetStatus($"{label}: {e.Message}");
        }
    }

    public void SetStatus(string text)
    {
        _status.text = text;
    }

    private void Select(int index)
    {
        Show(index);
        if (IsOpen) _tabs[index].Refresh();
    }

    private void Show(int index)
    {
        _active = index;
        for (var i = 0; i < _tabs.Count; i++)
        {
            _tabs[i].Content.style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
            Theme.StyleButton(_tabs[i].Button, accent: i == index);
        }
    }
}

/// <summary>
/// The menu's colours and control styles. Styling never changes whether a control is enabled.
/// </summary>
internal static class Theme
{
    public static readonly Color Gold = new(1f, 0.8f, 0.3f);
    public static readonly Color Muted = new(0.68f, 0.68f, 0.7f);
    public static readonly Color Text = new(0.94f, 0.94f, 0.92f);
    public static readonly Color Line = new(1f, 1f, 1f, 0.15f);
    public static readonly Color Background = new(0.08f, 0.08f, 0.1f, 0.94f);
    private static readonly Color Control = new(0.18f, 0.18f, 0.22f);

    public static void StyleButton(Button button, bool accent)
    {
        button.style.backgroundColor = accent ? Gold : Control;
        button.style.color = accent ? Background : Text;
        button.style.unityFontStyleAndWeight = accent ? FontStyle.Bold : FontStyle.Normal;
        button.style.borderTopLeftRadius = 4;
        button.style.borderTopRightRadius = 4;
        button.style.borderBottomLeftRadius = 4;
        button.style.borderBottomRightRadius = 4;
    }

    /// <summary>
    /// Gives fields and toggles under root the menu's colours; buttons keep their own style.
    /// </summary>
    public static void StyleControls(VisualElement root)
    {
        foreach (var field in root.Query<TextField>())
        {
            field.style.color = Text;
            field.style.backgroundColor = Control;
        }
        foreach (var toggle in root.Query<Toggle>())
            toggle.style.color = Text;
    }
}
