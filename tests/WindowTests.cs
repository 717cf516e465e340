/*
 * Drives the main window headlessly through folder tabs, chat filtering, appearance settings,
 * history rendering and per-chat wallpapers. Each test checks both the visible controls and what
 * reached settings.json. Most tests start a server, sign in, wait for the chat list to fill, act
 * on named controls, and stop the server at the end. Saved re-reads the settings file from disk,
 * so its assertions prove that values were persisted, not just held in LocalStore.Settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using WeldeVex.Models;
using WeldeVex.Services;
using Xunit;

namespace WeldeVex.Tests;

public class WindowTests
{
    /// <summary>
    /// Deserializes a fresh copy from LocalStore.BaseDir on every call, so each assertion sees what
    /// is on disk at that moment.
    /// </summary>
    private static AppSettings Saved() =>
        System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(LocalStore.BaseDir, "settings.json")))!;

    [AvaloniaFact]
    public async Task FoldersAreCreatedRefusedToggledAndDeleted()
    {
        var (server, port) = await Harness.ServerWithContacts("bob");
        var w = await Harness.NewWindow(port).SignIn();
        await Harness.Until(() => w.Names().Length == 1);
        var tabs = w.Get<WrapPanel>("FolderTabsPanel");
        var overlay = w.Get<Control>("CreateFolderOverlay");
        var box = w.Get<TextBox>("CreateFolderBox");
        var error = w.Get<TextBlock>("CreateFolderError");

        tabs.Button("+").RaiseClick();
        Assert.True(overlay.IsVisible);
        // Pressing Enter with an empty name must be refused, leaving the overlay open and showing
        // an error.
        box.PressEnter();
        Assert.Equal("Введите название.", error.Text);
        box.Text = "Работа";
        overlay.Button("Создать").RaiseClick();
        Assert.False(overlay.IsVisible);
        // The new folder becomes the active tab, and since it holds no chats yet the list is
        // empty.
        Assert.Contains("active", tabs.Button("Работа").Classes);
        Assert.Empty(w.Names());

        tabs.Button("Все").RaiseClick();
        w.OpenChatMenu(0)[1].Press(); // "Создать папку…"
        // This name differs from the existing folder only in case, and it is still rejected, so
        // the duplicate check ignores case.
        box.Text = "работа";
        box.PressEnter();
        Assert.Equal("Папка с таким названием уже есть.", error.Text);
        overlay.Button("Отмена").RaiseClick();

        // Item 0 toggles bob's membership in the folder; the first press adds him, saves the
        // folder and marks the item with a check.
        w.OpenChatMenu(0)[0].Press(); // the folder "Работа"
        Assert.Equal(new[] { "bob" }, Saved().Folders.Single().Chats);
        Assert.Contains(w.OpenChatMenu(0)[0].GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "✓");
        tabs.Button("Работа").RaiseClick();
        Assert.Equal(new[] { "bob" }, w.Names());
        // A second press while the folder tab is active removes bob, and the filtered list empties
        // at once.
        w.OpenChatMenu(0)[0].Press();
        Assert.Empty(w.Names());

        // A right click on a folder tab deletes the folder, saves the empty list and falls back to
        // the all-chats tab.
        tabs.Button("Работа").Press(right: true);
        Assert.Empty(Saved().Folders);
        Assert.Contains("active", tabs.Button("Все").Classes);
        Assert.Equal(new[] { "bob" }, w.Names());
        server.Stop();
    }

    [AvaloniaFact]
    public async Task TabsAndSearchFilterTheServerAndRememberedChats()
    {
        var (server, port) = await Harness.ServerWithContacts("bob");
        // Carol is not a contact but has already messaged anna, and dave exists only in the
        // remembered chats added before sign-in.
        await (await Harness.Connect(port, "carol")).SendMessageAsync("anna", "привет");
        var w = Harness.NewWindow(port);
        LocalStore.Settings.KnownChats.Add("dave");
        await w.SignIn();
        var tabs = w.Get<WrapPanel>("FolderTabsPanel");
        // Contacts, senders and remembered chats merge into one list, and all three are saved back
        // as KnownChats.
        Assert.Equal(new[] { "bob", "carol", "dave" }, w.Names());
        Assert.Equal(new[] { "bob", "carol", "dave" }, Saved().KnownChats);

        tabs.Button("Контакты").RaiseClick();
        Assert.Equal(new[] { "bob" }, w.Names());
        tabs.Button("Прочие").RaiseClick();
        Assert.Equal(new[] { "carol", "dave" }, w.Names());
        // Padding and upper case still match dave, so the query is matched after trimming and
        // without regard to case; the test waits because the filter is not applied synchronously.
        w.Get<TextBox>("SearchBox").Text = " DA ";
        await Harness.Until(() => w.Names().SequenceEqual(new[] { "dave" }));
        // Switching back to the all tab keeps the search filter in force.
        tabs.Button("Все").RaiseClick();
        Assert.Equal(new[] { "dave" }, w.Names());
        server.Stop();
    }

    [AvaloniaFact]
    public void AppearanceAppliesAtOnceAndIsSaved()
    {
        // No server is started; this test only uses the settings pages.
        var w = Harness.NewWindow(1);
        w.Get<Button>("NavAppearance").RaiseClick();
        var themes = w.Get<StackPanel>("ThemeListPanel");
        ((Button)themes.Children[1]).RaiseClick();
        Brush Res(string key) => (Brush)w.Resources[key]!;
        // Picking the theme at index 1 copies its Brush.Panel colour into the window resources
        // straight away and marks it with a check.
        Assert.Equal(Color.Parse(ThemeManager.Themes[1].Colors["Brush.Panel"]), ((SolidColorBrush)Res("Brush.Panel")).Color);
        Assert.Contains(themes.Children[1].GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "✓");

        var accents = w.Get<WrapPanel>("AccentPanel");
        ((Button)accents.Children[1]).RaiseClick();
        Assert.Equal(Color.Parse("#EB459E"), ((SolidColorBrush)Res("Brush.Blurple")).Color);
        // The ✕ button clears the accent, restoring the default Brush.Blurple colour; the saved
        // Accent becomes empty.
        accents.Button("✕").RaiseClick();
        Assert.Equal(Color.Parse("#5865F2"), ((SolidColorBrush)Res("Brush.Blurple")).Color);

        var page = w.Get<Control>("SettingsAppearancePage");
        page.Button("+").RaiseClick();
        Assert.Equal(16.0, w.Resources["MsgFontSize"]);
        Assert.Equal("16 px", w.Get<TextBlock>("FontValueText").Text);
        // After the size is set to 24 directly, pressing + leaves it at 24, so the button does not
        // go past that value.
        LocalStore.Settings.MsgFontSize = 24;
        page.Button("+").RaiseClick();
        Assert.Equal(24.0, w.Resources["MsgFontSize"]);

        w.Get<Slider>("WallpaperDimSlider").Value = 0.5;
        // Any non-empty sound path works here; pressing the built-in button resets it to an empty
        // string.
        LocalStore.Settings.SoundFile = "/nowhere/old.wav";
        page.Button("Встроенный").RaiseClick();
        Assert.Equal("Встроенный (discord-notification.wav)", w.Get<TextBlock>("SoundLabelText").Text);

        var saved = Saved();
        // All five changes reached disk: the theme id, the cleared accent, the capped font size, a
        // dim of 0.5 and the cleared sound file.
        Assert.Equal((ThemeManager.Themes[1].Id, "", 24, 0.5, ""), (saved.Theme, saved.Accent, saved.MsgFontSize, saved.WallpaperDim, saved.SoundFile));
    }

    [AvaloniaFact]
    public async Task HistoryIsReadBackWithDateChipsGroupsAndLinks()
    {
        var (server, port) = await Harness.ServerWithContacts("bob");
        var w = await Harness.NewWindow(port).SignIn();
        await Harness.Until(() => w.Names().Length == 1);
        // Put writes straight into anna's local history with bob, stamping Ts in round-trip format
        // and Time as HH:mm. IsSelf is set only for anna.
        void Put(string author, DateTime at, string text) => LocalStore.AppendHistory("anna", "bob", new ChatMessage
            { Author = author, Text = text, Ts = at.ToString("o"), Time = at.ToString("HH:mm"), IsSelf = author == "anna" });
        DateTime today = DateTime.Today;
        // Two minutes before midnight falls on yesterday, which produces the first date chip; the
        // other messages are today.
        Put("bob", today.AddMinutes(-2), "поздно");
        Put("bob", today.AddMinutes(1), "see x.com).");
        Put("bob", today.AddMinutes(6), "https://a.io/p?q=1, ok");
        Put("bob", today.AddMinutes(12), "ещё");
        Put("anna", today.AddMinutes(13), "ответ");

        w.Select("bob");
        var rows = w.Get<StackPanel>("MessagesPanel").Children;
        // Kind labels a DockPanel as row, any child holding a dateChip border as chip, and every
        // other child as grp.
        string Kind(Control c) => c is DockPanel ? "row" : c.GetLogicalDescendants().OfType<Border>().Any(b => b.Classes.Contains("dateChip")) ? "chip" : "grp";
        Assert.Equal("chip row chip row grp row row", string.Join(" ", rows.Select(Kind)));
        Assert.Equal(new[] { "Вчера", "Сегодня" }, rows.Where(r => Kind(r) == "chip")
            .Select(r => r.GetLogicalDescendants().OfType<TextBlock>().Single().Text));

        string Parts(Control row)
        {
            var text = row.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("msgText"));
            // Parts joins plain runs as they are and wraps each link's TextBlock text in brackets.
            return string.Join("|", text.Inlines!.Select(i => i is Run r ? r.Text : "[" + ((TextBlock)((InlineUIContainer)i).Child).Text + "]"));
        }
        // A bare domain is linked without a scheme, while the closing bracket and full stop stay
        // outside the link.
        Assert.Equal("see |[x.com]|).", Parts(rows[3]));
        // For a full URL the query string stays inside the link, but the trailing comma does not.
        Assert.Equal("[https://a.io/p?q=1]|, ok", Parts(rows[4]));
        server.Stop();
    }

    [AvaloniaFact]
    public async Task ChatWallpaperAppliesAndFallsBackToTheGlobalOne()
    {
        var (server, port) = await Harness.ServerWithContacts("bob", "carol");
        var w = await Harness.NewWindow(port).SignIn();
        await Harness.Until(() => w.Names().Length == 2);
        // A 1x1 PNG.
        Directory.CreateDirectory(Path.GetDirectoryName(LocalStore.WallpaperPath("w.png"))!);
        File.WriteAllBytes(LocalStore.WallpaperPath("w.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        // Both chats get their own wallpaper before bob is opened.
        LocalStore.Settings.ChatWallpapers["bob"] = "w.png";
        LocalStore.Settings.ChatWallpapers["carol"] = "w.png";
        var layer = w.Get<Panel>("WallpaperLayer");
        var dialog = w.Get<Control>("WallpaperOverlay");

        w.Select("bob");
        Assert.Equal(2, layer.Children.Count); // the image and its dim
        w.OpenChatMenu(1)[1].Press(); // carol's "Обои диалога…"
        Assert.True(dialog.IsVisible);
        Assert.Equal("Свои обои: w.png", w.Get<TextBlock>("ChatWallpaperFileText").Text);
        // Removing carol's wallpaper closes the dialog and leaves only bob's entry saved; bob's
        // layer is untouched because bob is the open chat.
        dialog.Button("Убрать").RaiseClick();
        Assert.False(dialog.IsVisible);
        Assert.Equal(new[] { "bob" }, Saved().ChatWallpapers.Keys);
        Assert.Equal(2, layer.Children.Count);

        // With a global wallpaper set, removing bob's own wallpaper still leaves an image and its
        // dim, because the global one takes over.
        LocalStore.Settings.WallpaperFile = "w.png";
        w.OpenChatMenu(0)[1].Press();
        dialog.Button("Убрать").RaiseClick();
        Assert.Equal(2, layer.Children.Count);
        // Removing the global wallpaper as well leaves the layer empty.
        w.Get<Control>("SettingsAppearancePage").Button("Убрать").RaiseClick();
        Assert.Empty(layer.Children);
        server.Stop();
    }
}
