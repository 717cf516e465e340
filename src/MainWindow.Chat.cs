/*
 * Keeps each chat's message history and draws it into the message panel with day chips and grouped
 * rows, turning links in message text into clickable inline text. It also runs the add-contact
 * dialog and the settings overlay: theme, accent colour, font size, notification sound and
 * wallpapers with a dimming layer and a live preview. AppendMessage stores a message in _history
 * and through LocalStore, then either adds rows for it or rebuilds the whole panel once the cap
 * trims old messages. A chat's own entry in ChatWallpapers takes precedence over the global
 * WallpaperFile; picked images are copied into the wallpaper folder, and loaded bitmaps are cached
 * by path in a static dictionary. Each settings handler saves through LocalStore.SaveSettings and
 * then redraws the parts that show that setting.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WeldeVex.Models;
using WeldeVex.Services;

namespace WeldeVex;

public partial class MainWindow : Window
{
    // Links with or without a scheme: "https://x.com/a", "www.x.com", "x.com".
    private static readonly Regex UrlRegex =
        new(@"\b(?:https?://)?(?:[\w-]+\.)+[a-z]{2,}(?:[/?#]\S*)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Swatches offered in the accent panel; each is compared case-insensitively with
    /// ThemeManager.CurrentAccent to decide which one gets the selection border.
    /// </summary>
    private static readonly string[] AccentPresets =
        { "#5865F2", "#EB459E", "#F23F43", "#F0B232", "#23A55A", "#00A8FC", "#9B59B6", "#E67E22" };

    /// <summary>
    /// Static, so it is shared by every window instance; keyed by the resolved wallpaper path, and
    /// this code only adds entries to it.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> WallpaperCache = new();

    // ---------------- сообщения / история (+ дата-чипы) ----------------

    private void AppendMessage(ChatMessage m)
    {
        // Without an open chat the message is dropped: it goes neither into _history nor to
        // LocalStore.
        if (_currentChat == null) return;

        // The list for a chat is created on its first message.
        if (!_history.TryGetValue(_currentChat, out var list))
            _history[_currentChat] = list = new List<ChatMessage>();
        list.Add(m);
        // The history keeps at most HistoryCap messages, so the oldest ones are removed first and
        // the panel is rebuilt, so its rows and date chips match the list again.
        bool trimmed = false;
        while (list.Count > HistoryCap)
        {
            list.RemoveAt(0);
            trimmed = true;
        }
        // Called for every appended message, trimmed or not, after the in-memory trim; _username
        // is taken as set whenever a chat is open.
        LocalStore.AppendHistory(_username!, _currentChat, m);
        if (trimmed) { RebuildMessages(); return; }

        // list[^2] is the message just before the new one, or null when the new one is the only
        // message, which always gets a date chip.
        ChatMessage? prev = list.Count > 1 ? list[^2] : null;
        // A chip marks a change of calendar day: a previous message at 23:58 followed by one at
        // 00:01 the next day puts a new chip between them.
        if (prev == null || MessageDate(prev).Date != MessageDate(m).Date)
            MessagesPanel.Children.Add(BuildDateChip(m));
        MessagesPanel.Children.Add(BuildMessageRow(m, !SameGroup(prev, m)));
        ScrollToEnd();
    }

    /// <summary>
    /// Ts is parsed as an invariant, round-trip timestamp; an unparseable or missing value becomes
    /// DateTime.MinValue, so such messages share one day and compare as zero minutes apart.
    /// </summary>
    private static DateTime MessageDate(ChatMessage m) =>
        DateTime.TryParse(m.Ts, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt) ? dt : DateTime.MinValue;

    /// <summary>
    /// Returns "today" or "yesterday" relative to the local clock; any other day is written as day,
    /// full month name and year in Russian culture.
    /// </summary>
    private static string DayLabel(DateTime d)
    {
        DateTime today = DateTime.Today;
        if (d.Date == today) return "Сегодня";
        if (d.Date == today.AddDays(-1)) return "Вчера";
        return d.Date.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
    }

    /// <summary>
    /// Rows group when author, side, and calendar day match and the gap is at most five minutes in
    /// either direction: 10:00 then 10:04 join one group, 10:00 then 10:06 do not. The same-day
    /// check keeps a group from spanning a date chip.
    /// </summary>
    private static bool SameGroup(ChatMessage? prev, ChatMessage cur) =>
        prev != null && prev.Author == cur.Author && prev.IsSelf == cur.IsSelf
        && MessageDate(prev).Date == MessageDate(cur).Date
        && (MessageDate(cur) - MessageDate(prev)).Duration() <= TimeSpan.FromMinutes(5);

    private Control BuildDateChip(ChatMessage m)
    {
        var pill = new Border { Classes = { "dateChip" }, Child = new TextBlock
            { Text = DayLabel(MessageDate(m)), FontSize = 11, FontWeight = FontWeight.SemiBold } };
        pill.Child.Classes.Add("dimText");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 2),
            Children = { pill },
        };
    }

    /// <summary>
    /// Builds either a full row with avatar, name and time, or a continuation row with only the
    /// text.
    /// </summary>
    private Control BuildMessageRow(ChatMessage m, bool showHeader)
    {
        Control content = BuildMessageText(m.Text);
        if (!showHeader)
        {
            // The 42-pixel left margin is the 32-pixel avatar plus the 10-pixel text-column
            // margin, so continuation text lines up under the header row's text.
            var grp = new StackPanel { Margin = new Thickness(42, 1, 0, 0) };
            grp.Children.Add(content);
            return grp;
        }

        // The user's own avatar is coloured by a style class; others get a brush from NameColors
        // for the author's name, and the name text below is coloured the same way.
        var avatar = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16) };
        if (m.IsSelf) avatar.Classes.Add("msgAvatarSelf");
        else avatar.Background = NameColors.Brush(m.Author);
        avatar.Child = new TextBlock
        {
            Text = ChatEntry.InitialsOf(m.Author), Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var nameTb = new TextBlock { Text = m.Author, FontSize = 13, FontWeight = FontWeight.SemiBold };
        if (m.IsSelf) nameTb.Classes.Add("msgNameSelf");
        else nameTb.Foreground = NameColors.Brush(m.Author);
        var timeTb = new TextBlock { Text = m.Time, Margin = new Thickness(7, 2, 0, 0) };
        timeTb.Classes.Add("msgTime");
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { nameTb, timeTb } };

        var textCol = new StackPanel { Spacing = 1, Margin = new Thickness(10, 0, 0, 0),
            Children = { nameRow, content } };

        // The avatar is docked left and the text column, as the last child, fills the remaining
        // width.
        var row = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);
        row.Children.Add(textCol);
        return row;
    }

    /// <summary>
    /// Posted at Background priority so the rows just added are laid out first and the scroll
    /// extent already includes them.
    /// </summary>
    private void ScrollToEnd() =>
        Dispatcher.UIThread.Post(() => MessagesScroll.ScrollToEnd(), DispatcherPriority.Background);

    /// <summary>
    /// Plain text with no link match stays a single TextBlock; otherwise the text is split into
    /// plain Runs and clickable link TextBlocks in order.
    /// </summary>
    private Control BuildMessageText(string text)
    {
        var tb = new TextBlock();
        tb.Classes.Add("msgText");
        var matches = UrlRegex.Matches(text);
        if (matches.Count == 0) { tb.Text = text; return tb; }

        int pos = 0;
        foreach (Match m in matches)
        {
            // Trailing punctuation is cut from the link but not from the text: for "(see x.com)."
            // the link is "x.com" and ")." stays in the following plain run, because pos advances
            // only by the trimmed length.
            string url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '"');
            if (url.Length == 0) continue;
            if (m.Index > pos) tb.Inlines!.Add(new Avalonia.Controls.Documents.Run(text[pos..m.Index]));
            var link = new TextBlock { Text = url, Cursor = new Cursor(StandardCursorType.Hand),
                TextDecorations = TextDecorations.Underline };
            link.Classes.Add("msgLink");
            // Marking the press handled keeps it from bubbling past the link to its parent
            // controls.
            link.PointerPressed += (_, e) => { e.Handled = true; OpenUrl(url); };
            tb.Inlines!.Add(new Avalonia.Controls.Documents.InlineUIContainer { Child = link });
            pos = m.Index + url.Length;
        }
        // Any text after the last link becomes a final plain run.
        if (pos < text.Length) tb.Inlines!.Add(new Avalonia.Controls.Documents.Run(text[pos..]));
        return tb;
    }

    private void OpenUrl(string url)
    {
        // Links open only on Windows; elsewhere a click does nothing.
        if (!OperatingSystem.IsWindows()) return;
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ---------------- Add Friend ----------------

    private void OnAddContactClick(object? sender, RoutedEventArgs e)
    {
        // The dialog is reset on each open so an earlier name or error does not carry over.
        AddContactError.Text = "";
        AddContactBox.Text = "";
        AddContactOverlay.IsVisible = true;
        AddContactBox.Focus();
    }

    private void OnAddContactCancel(object? sender, RoutedEventArgs e) => AddContactOverlay.IsVisible = false;

    private void OnAddContactKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter goes through the same handler as the OK button, including its guard against a
        // second request.
        if (e.Key == Key.Enter) { e.Handled = true; OnAddContactConfirm(this, new RoutedEventArgs()); }
    }

    private async void OnAddContactConfirm(object? sender, RoutedEventArgs e)
    {
        // A disabled OK means a request is under way, so Enter does not send it again.
        if (_client == null || !AddContactOk.IsEnabled) return;
        string target = AddContactBox.Text?.Trim() ?? "";
        // An empty or all-blank name is refused before any request is sent.
        if (target.Length == 0) { AddContactError.Text = "Введите имя пользователя."; return; }
        // OK stays disabled for the whole request and is re-enabled in finally whether it
        // succeeded or failed.
        AddContactOk.IsEnabled = false;
        AddContactError.Text = "";
        try
        {
            // The overlay closes only after the contact is added; an exception from
            // RefreshChatsAsync also lands in the catch blocks, after the overlay is already
            // hidden.
            await _client.AddContactAsync(target);
            AddContactOverlay.IsVisible = false;
            await RefreshChatsAsync();
        }
        catch (InvalidDataException ex) { AddContactError.Text = ex.Message; }
        catch (Exception ex) { AddContactError.Text = "Ошибка соединения: " + FriendlyError(ex); }
        finally { AddContactOk.IsEnabled = true; }
    }

    // ---------------- настройки ----------------

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        // Without a logged-in name the card shows a dash and a question-mark avatar.
        string user = _username ?? "—";
        SettingsAvatarText.Text = _username != null ? ChatEntry.InitialsOf(_username) : "?";
        SettingsDisplayName.Text = user;
        SettingsHandle.Text = "@" + user;
        BuildThemeList();
        ShowSettingsPage("account");
        SettingsOverlay.IsVisible = true;
    }

    private void OnCloseSettingsClick(object? sender, RoutedEventArgs e) => SettingsOverlay.IsVisible = false;

    /// <summary>
    /// Shows exactly one page and marks its nav button active; an unknown name hides all three. The
    /// appearance page is rebuilt on each visit so every control shows the current settings.
    /// </summary>
    private void ShowSettingsPage(string page)
    {
        SettingsAccountPage.IsVisible = page == "account";
        SettingsAppearancePage.IsVisible = page == "appearance";
        SettingsAboutPage.IsVisible = page == "about";
        NavAccount.Classes.Set("active", page == "account");
        NavAppearance.Classes.Set("active", page == "appearance");
        NavAbout.Classes.Set("active", page == "about");
        if (page == "appearance")
        {
            BuildThemeList();
            BuildAccentPanel();
            UpdateFontRow();
            UpdateSoundRow();
            UpdateWallpaperSection();
            BuildAppearancePreview();
        }
    }

    private void OnNavAccount(object? sender, RoutedEventArgs e) => ShowSettingsPage("account");
    private void OnNavAppearance(object? sender, RoutedEventArgs e) => ShowSettingsPage("appearance");
    private void OnNavAbout(object? sender, RoutedEventArgs e) => ShowSettingsPage("about");

    // --- темы ---
    private void BuildThemeList()
    {
        // The list is rebuilt from scratch, including after a theme click, which is how the check
        // mark moves to the new theme.
        ThemeListPanel.Children.Clear();
        foreach (ThemeDef theme in ThemeManager.Themes)
        {
            var card = new Button { Classes = { "themeRow" } };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var col = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            var nameTb = new TextBlock { Text = theme.Title, FontSize = 14, FontWeight = FontWeight.SemiBold };
            nameTb.Classes.Add("uiPrimary");
            col.Children.Add(nameTb);
            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // Each theme must define all four colour keys as parseable colours; the indexer and
            // Color.Parse throw otherwise.
            foreach (string key in new[] { "Brush.Panel", "Brush.Chat", "Brush.Deep", "Brush.Input" })
                swatches.Children.Add(new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(5),
                    Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse(theme.Colors[key])) });
            col.Children.Add(swatches);
            grid.Children.Add(col);

            // Only columns 0 and 2 are filled; the star column between them pushes the check mark
            // to the right edge.
            var check = new TextBlock { Text = ThemeManager.CurrentId == theme.Id ? "✓" : "", Foreground = BrushGreen,
                FontSize = 15, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);

            card.Content = grid;
            card.Click += (_, _) => { ThemeManager.SetTheme(this, theme.Id); BuildThemeList(); BuildAppearancePreview(); };
            ThemeListPanel.Children.Add(card);
        }
    }

    private void BuildAccentPanel()
    {
        AccentPanel.Children.Clear();
        string current = ThemeManager.CurrentAccent;
        foreach (string hex in AccentPresets)
        {
            var sw = new Button
            {
                Classes = { "swatch" },
                Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse(hex)),
                Margin = new Thickness(0, 0, 8, 8),
            };
            // The saved accent gets a 3-pixel white border; after a reset to "" no preset matches
            // and none is bordered.
            bool selected = string.Equals(current, hex, StringComparison.OrdinalIgnoreCase);
            sw.BorderThickness = new Thickness(selected ? 3 : 0);
            sw.BorderBrush = Brushes.White;
            ToolTip.SetTip(sw, hex);
            // The user-bar avatar is assigned Brush.Blurple again after the accent changes so it
            // picks up the new value.
            sw.Click += (_, _) => { ThemeManager.SetAccent(this, hex); BuildAccentPanel();
                UserBarAvatar.Background = ResBrush("Brush.Blurple"); };
            AccentPanel.Children.Add(sw);
        }
        var reset = new Button { Content = "✕", Margin = new Thickness(0, 0, 8, 8) };
        reset.Classes.Add("ghost");
        ToolTip.SetTip(reset, "Вернуть стандартный blurple");
        reset.Click += (_, _) => { ThemeManager.SetAccent(this, ""); BuildAccentPanel();
            UserBarAvatar.Background = ResBrush("Brush.Blurple"); };
        AccentPanel.Children.Add(reset);
    }

    private void UpdateFontRow() =>
        FontValueText.Text = LocalStore.Settings.MsgFontSize + " px";

    private void OnFontMinusClick(object? sender, RoutedEventArgs e)
    {
        // The new size is passed to ThemeManager.SetFontSize; this code applies no bounds of its
        // own before showing the stored value.
        ThemeManager.SetFontSize(this, LocalStore.Settings.MsgFontSize - 1);
        UpdateFontRow(); BuildAppearancePreview();
    }
    private void OnFontPlusClick(object? sender, RoutedEventArgs e)
    {
        ThemeManager.SetFontSize(this, LocalStore.Settings.MsgFontSize + 1);
        UpdateFontRow(); BuildAppearancePreview();
    }

    private void UpdateSoundRow()
    {
        // An empty SoundFile means the built-in sound.
        string file = LocalStore.Settings.SoundFile;
        SoundLabelText.Text = string.IsNullOrEmpty(file) ? "Встроенный (discord-notification.wav)"
            : "Свой: " + Path.GetFileName(file);
    }

    private async void OnChooseSoundClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Выберите звук уведомления (.wav)", AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("WAV-звук")
                { Patterns = new[] { "*.wav" } } },
        });
        // A cancelled picker returns no files and leaves the setting unchanged.
        if (files == null || files.Count == 0) return;
        // Stores the absolute path of the chosen file itself, unlike wallpapers, which are copied
        // into the app's folder.
        LocalStore.Settings.SoundFile = files[0].Path.LocalPath;
        LocalStore.SaveSettings();
        UpdateSoundRow();
    }

    private void OnResetSoundClick(object? sender, RoutedEventArgs e)
    {
        LocalStore.Settings.SoundFile = "";
        LocalStore.SaveSettings();
        UpdateSoundRow();
    }

    // --- обои ---

    private Bitmap? GetWallpaperBitmap(string file)
    {
        // Existence is checked before the cache, so a deleted file yields null even if its bitmap
        // is cached; a failed load is not cached and is retried on the next call.
        string path = LocalStore.WallpaperPath(file);
        if (!File.Exists(path)) return null;
        if (WallpaperCache.TryGetValue(path, out var cached)) return cached;
        try
        {
            var bmp = new Bitmap(path);
            WallpaperCache[path] = bmp;
            return bmp;
        }
        catch { return null; }
    }

    // Изображение + затемняющий слой в панели host.
    private void SetWallpaperLayer(Panel host, string file)
    {
        // The host is cleared first, so an empty name, missing file or failed load leaves no
        // wallpaper at all.
        host.Children.Clear();
        if (string.IsNullOrEmpty(file)) return;
        Bitmap? bmp = GetWallpaperBitmap(file);
        if (bmp == null) return;
        host.Children.Add(new Border
        {
            Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill },
        });
        // The dim overlay uses the chat background colour with alpha dim × 255, with dim clamped
        // to 0–0.8: 0.5 gives alpha 127. Values up to 0.01 add no overlay, and black is used when
        // Brush.Chat is not a SolidColorBrush.
        double dim = Math.Clamp(LocalStore.Settings.WallpaperDim, 0, 0.8);
        if (dim > 0.01)
        {
            Color panelColor = (ResBrush("Brush.Chat") as SolidColorBrush)?.Color ?? Colors.Black;
            host.Children.Add(new Border
            {
                Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromArgb(
                    (byte)(dim * 255), panelColor.R, panelColor.G, panelColor.B)),
            });
        }
    }

    private void OpenWallpaperDialog(string chat)
    {
        // Remembers which chat the dialog edits, apart from _currentChat; changes repaint the
        // background only when the two are the same chat.
        _wallpaperChat = chat;
        UpdateChatWallpaperDialog();
        WallpaperOverlay.IsVisible = true;
    }

    private void UpdateChatWallpaperDialog()
    {
        // Reads only the chat's own entry; the global wallpaper is not shown here.
        string own = _wallpaperChat != null
            && LocalStore.Settings.ChatWallpapers.TryGetValue(_wallpaperChat, out string? f) ? f : "";
        ChatWallpaperFileText.Text = string.IsNullOrEmpty(own)
            ? "Своих обоев у диалога нет — используются глобальные."
            : "Свои обои: " + own;
    }

    private async void OnChooseChatWallpaperClick(object? sender, RoutedEventArgs e)
    {
        if (_wallpaperChat == null) return;
        string? file = await PickWallpaperFileAsync();
        if (string.IsNullOrEmpty(file)) return;
        // Stores the name of the copied file, not the original path.
        LocalStore.Settings.ChatWallpapers[_wallpaperChat] = file;
        LocalStore.SaveSettings();
        UpdateChatWallpaperDialog();
        if (_wallpaperChat == _currentChat) ApplyWallpaper(_wallpaperChat);
    }

    private void OnRemoveWallpaperClick(object? sender, RoutedEventArgs e)
    {
        if (_wallpaperChat != null)
        {
            // After removal ApplyWallpaper falls back to the global wallpaper for the open chat.
            LocalStore.Settings.ChatWallpapers.Remove(_wallpaperChat);
            LocalStore.SaveSettings();
            if (_wallpaperChat == _currentChat) ApplyWallpaper(_wallpaperChat);
        }
        WallpaperOverlay.IsVisible = false;
    }

    private void OnWallpaperCloseClick(object? sender, RoutedEventArgs e) => WallpaperOverlay.IsVisible = false;

    // Обои чата, а без них — глобальные; режим без чата всегда глобальные
    private void ApplyWallpaper(string? chat)
    {
        // Uses the chat's own wallpaper when it is set and non-empty, else the global one; an
        // empty result clears the layer.
        string? file = null;
        if (chat != null && LocalStore.Settings.ChatWallpapers.TryGetValue(chat, out string? own)) file = own;
        if (string.IsNullOrEmpty(file)) file = LocalStore.Settings.WallpaperFile;
        SetWallpaperLayer(WallpaperLayer, file);
    }

    // --- общие обои ---

    /// <summary>
    /// Lets the user pick an image and copies it into the wallpaper folder under a new name, which
    /// it returns; null when the picker is cancelled.
    /// </summary>
    private async Task<string?> PickWallpaperFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Выберите изображение", AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
        });
        // The picker returns no files when cancelled.
        if (files.Count == 0) return null;
        // A fresh GUID name keeps picks from overwriting each other: "photo.png" is stored as 32
        // hex digits followed by ".png".
        string name = Guid.NewGuid().ToString("N") + Path.GetExtension(files[0].Name);
        // The wallpaper folder is created on demand before the copy.
        Directory.CreateDirectory(Path.GetDirectoryName(LocalStore.WallpaperPath(name))!);
        await using var source = await files[0].OpenReadAsync();
        await using var target = File.Create(LocalStore.WallpaperPath(name));
        await source.CopyToAsync(target);
        return name;
    }

    private void UpdateWallpaperSection()
    {
        string file = LocalStore.Settings.WallpaperFile;
        WallpaperFileText.Text = string.IsNullOrEmpty(file) ? "Общих обоев нет." : "Общие обои: " + file;
        // Moving the slider here raises OnWallpaperDimChanged, which ignores a value equal to the
        // saved one.
        WallpaperDimSlider.Value = LocalStore.Settings.WallpaperDim;
    }

    private async void OnChooseWallpaperClick(object? sender, RoutedEventArgs e)
    {
        string? file = await PickWallpaperFileAsync();
        if (!string.IsNullOrEmpty(file)) SetGlobalWallpaper(file);
    }

    private void OnRemoveGlobalWallpaperClick(object? sender, RoutedEventArgs e) => SetGlobalWallpaper("");

    /// <summary>
    /// Takes a copied file name, or "" to remove the global wallpaper.
    /// </summary>
    private void SetGlobalWallpaper(string file)
    {
        LocalStore.Settings.WallpaperFile = file;
        UpdateWallpaperSection();
        SaveAndShowGlobalWallpaper();
    }

    private void OnWallpaperDimChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // UpdateWallpaperSection moves the slider to the saved value; that is not a change.
        if (e.NewValue == LocalStore.Settings.WallpaperDim) return;
        // The new dim value is saved immediately on each slider change.
        LocalStore.Settings.WallpaperDim = e.NewValue;
        SaveAndShowGlobalWallpaper();
    }

    private void SaveAndShowGlobalWallpaper()
    {
        // Saved before redrawing, so the chat background and the preview read the same settings.
        LocalStore.SaveSettings();
        // The open chat keeps its own wallpaper if it has one.
        ApplyWallpaper(_currentChat);
        BuildAppearancePreview();
    }

    /// <summary>
    /// A few sample rows in the current theme and font size, over the global wallpaper.
    /// </summary>
    private void BuildAppearancePreview()
    {
        // The preview shows only the global wallpaper, never a chat's own one.
        SetWallpaperLayer(PreviewWallpaperLayer, LocalStore.Settings.WallpaperFile);
        PreviewMessagesPanel.Children.Clear();
        // All samples share one timestamp, so SameGroup puts the two messages from the same author
        // in one group: the first gets a header, the second does not, and the user's own message
        // gets a header because its side differs.
        string ts = DateTime.Now.ToString("o"), time = DateTime.Now.ToString("HH:mm");
        ChatMessage? prev = null;
        foreach (var m in new[]
        {
            new ChatMessage { Author = "Аня", Text = "Привет! Как тебе новые обои?", Ts = ts, Time = time },
            new ChatMessage { Author = "Аня", Text = "Вот подборка: example.com", Ts = ts, Time = time },
            new ChatMessage { Author = _username ?? "Вы", Text = "Отлично смотрятся!", Ts = ts, Time = time, IsSelf = true },
        })
        {
            PreviewMessagesPanel.Children.Add(BuildMessageRow(m, !SameGroup(prev, m)));
            prev = m;
        }
    }
}
