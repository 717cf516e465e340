using System;
using System.Diagnostics;
using System.IO;

namespace WeldeVex.Services;

/// <summary>
/// Desktop notifications and the notification sound. On Linux they are handed to `notify-send`
/// (Debian's libnotify-bin) and `aplay` (alsa-utils); a missing tool or a failure is ignored.
/// </summary>
public static class SystemNotifier
{
    private static bool _enabled;

    /// <summary>Notifications are on from here until Shutdown; the window handle is not needed on Linux.</summary>
    public static void Initialize(IntPtr handle) => _enabled = true;

    public static void Shutdown() => _enabled = false;

    public static void Show(string title, string text)
    {
        if (_enabled) Run("notify-send", "-a", "dralevik", title, text);
    }

    /// <summary>
    /// Plays the chosen .wav, or the built-in one beside the program when none is chosen or the
    /// file is gone.
    /// </summary>
    public static void PlayNotificationSound(string file) =>
        Run("aplay", "-q", File.Exists(file) ? file : Path.Combine(AppContext.BaseDirectory, "discord-notification.wav"));

    private static void Run(string program, params string[] args)
    {
        try
        {
            var info = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            Process.Start(info)?.Dispose();
        }
        catch { }
    }
}
