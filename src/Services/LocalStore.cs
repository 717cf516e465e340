using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WeldeVex.Models;

namespace WeldeVex.Services;

/// <summary>
/// Everything kept on disk: settings.json, each user's chat history and the wallpaper folder, all
/// under BaseDir (the user's application data folder, on Linux $XDG_CONFIG_HOME or ~/.config).
/// </summary>
public static class LocalStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string BaseDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeldeVex");

    private static string SettingsFile => Path.Combine(BaseDir, "settings.json");

    public static AppSettings Settings { get; set; } = LoadSettings();

    private static AppSettings LoadSettings()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public static void SaveSettings()
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Settings, Json));
    }

    // One file per user and chat, one JSON message per line.
    private static string HistoryFile(string user, string chat) =>
        Path.Combine(BaseDir, "history", SafeName(user), SafeName(chat) + ".jsonl");

    private static string SafeName(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    public static void AppendHistory(string user, string chat, ChatMessage msg)
    {
        string file = HistoryFile(user, chat);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.AppendAllText(file, JsonSerializer.Serialize(msg) + "\n");
    }

    /// <summary>
    /// The latest <paramref name="max"/> messages of a chat; none without a user or a file.
    /// </summary>
    public static List<ChatMessage> LoadHistory(string? user, string chat, int max)
    {
        string? file = user == null ? null : HistoryFile(user, chat);
        if (file == null || !File.Exists(file)) return new List<ChatMessage>();
        return File.ReadLines(file).Where(l => l.Length > 0).TakeLast(max)
            .Select(l => JsonSerializer.Deserialize<ChatMessage>(l)!).ToList();
    }

    public static string WallpaperPath(string file) => Path.Combine(BaseDir, "wallpapers", file);
}

/// <summary>
/// The contents of settings.json.
/// </summary>
public class AppSettings
{
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 3290;
    public bool Greeted { get; set; }
    public string Theme { get; set; } = "";
    public string Accent { get; set; } = "";
    public int MsgFontSize { get; set; } = 15;
    public string SoundFile { get; set; } = "";
    public string WallpaperFile { get; set; } = "";
    public double WallpaperDim { get; set; } = 0.3;
    public Dictionary<string, string> ChatWallpapers { get; set; } = new();
    public List<FolderDef> Folders { get; set; } = new();
    public List<string> KnownChats { get; set; } = new();
}
