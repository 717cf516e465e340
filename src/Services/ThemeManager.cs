using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using WeldeVex.Models;

namespace WeldeVex.Services;

/// <summary>
/// Themes, the accent colour and the message font size. Each is put into the window's Resources,
/// which the XAML reads as DynamicResource, and is saved in the settings.
/// </summary>
public static class ThemeManager
{
    private const int MinFontSize = 10, MaxFontSize = 24;

    public static readonly IReadOnlyList<ThemeDef> Themes = new[]
    {
        Theme("dark", "Тёмная", "#2B2D31", "#313338", "#1E1F22", "#383A40", "#404249", "#3F4147", "#F2F3F5", "#949BA4"),
        Theme("midnight", "Полночь", "#111214", "#000000", "#0B0B0D", "#1A1B1E", "#26272B", "#2A2B30", "#E6E7EA", "#8C929C"),
        Theme("light", "Светлая", "#F2F3F5", "#FFFFFF", "#E3E5E8", "#EBEDEF", "#D4D7DC", "#D6D8DC", "#060607", "#5C5E66"),
    };

    private static ThemeDef Theme(string id, string title, string panel, string chat, string deep, string input,
        string selected, string divider, string text, string dim) => new()
    {
        Id = id, Title = title,
        Colors = new()
        {
            ["Brush.Panel"] = panel, ["Brush.Chat"] = chat, ["Brush.Deep"] = deep, ["Brush.Input"] = input,
            ["Brush.Selected"] = selected, ["Brush.Divider"] = divider, ["Brush.Text"] = text,
            ["Brush.TextDim"] = dim, ["Brush.Blurple"] = "#5865F2",
        },
    };

    /// <summary>The saved theme, or the first one when the saved id is unknown.</summary>
    public static string CurrentId =>
        Themes.Any(t => t.Id == LocalStore.Settings.Theme) ? LocalStore.Settings.Theme : Themes[0].Id;

    public static string CurrentAccent => LocalStore.Settings.Accent;

    public static void ApplyStartup(Window window)
    {
        ApplyColors(window);
        window.Resources["MsgFontSize"] = (double)LocalStore.Settings.MsgFontSize;
    }

    public static void SetTheme(Window window, string id)
    {
        LocalStore.Settings.Theme = id;
        LocalStore.SaveSettings();
        ApplyColors(window);
    }

    /// <summary>An empty accent goes back to the theme's own blurple.</summary>
    public static void SetAccent(Window window, string hex)
    {
        LocalStore.Settings.Accent = hex;
        LocalStore.SaveSettings();
        ApplyColors(window);
    }

    /// <summary>The size is held to 10–24 px.</summary>
    public static void SetFontSize(Window window, int size)
    {
        LocalStore.Settings.MsgFontSize = Math.Clamp(size, MinFontSize, MaxFontSize);
        LocalStore.SaveSettings();
        window.Resources["MsgFontSize"] = (double)LocalStore.Settings.MsgFontSize;
    }

    private static void ApplyColors(Window window)
    {
        ThemeDef theme = Themes.First(t => t.Id == CurrentId);
        foreach (var (key, hex) in theme.Colors)
            window.Resources[key] = new SolidColorBrush(Color.Parse(hex));
        if (!string.IsNullOrEmpty(CurrentAccent))
            window.Resources["Brush.Blurple"] = new SolidColorBrush(Color.Parse(CurrentAccent));
    }
}
