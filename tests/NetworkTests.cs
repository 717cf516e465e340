/*
 * Integration tests that run MainWindow headless against an in-memory LorvoraServer on loopback,
 * plus direct checks of Packet framing and LorvoraClient. Each test starts its own server on a
 * free port and signs anna in through the login overlay. Other users are played by separate
 * LorvoraClient connections. The tests then read back the window's named controls, the history
 * files through LocalStore, and the settings file. Several cases switch chats while a send or poll
 * is still awaited, to check that drafts, messages and unread counts stay with the chat they
 * belong to.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WeldeVex.Net;
using WeldeVex.Services;
using Xunit;

namespace WeldeVex.Tests;

public class NetworkTests
{
    /// <summary>
    /// Message bodies are TextBlocks with the msgText class; they are collected in logical tree
    /// order, which is the order shown.
    /// </summary>
    private static string[] Texts(Panel messages) =>
        messages.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("msgText")).Select(t => t.Text!).ToArray();

    [AvaloniaFact]
    public async Task SignInRefusesEmptyWrongAndMissingServerThenOpensTheSession()
    {
        // The contact added here lives only in this server's memory, which is stopped at once; the
        // test keeps the port, now with no listener, and adds bob again after restarting.
        var (server, port) = await Harness.ServerWithContacts("bob");
        server.Stop();
        var w = Harness.NewWindow(port);
        // The data folder is empty, so Greeted is false and the first-time greeting is shown.
        Assert.Equal("Здравствуйте!", w.Get<TextBlock>("LoginTitle").Text);
        Assert.Equal("Рады знакомству!", w.Get<TextBlock>("LoginSubtitle").Text);
        var pass = w.Get<TextBox>("LoginPassBox");
        var error = w.Get<TextBlock>("LoginError");

        w.Get<TextBox>("LoginUserBox").Text = "anna";
        // An empty password is refused before any connection is tried.
        pass.PressEnter();
        Assert.Equal("Введите имя пользователя и пароль.", error.Text);

        pass.Text = "pw";
        pass.PressEnter();
        // Nothing listens on the port yet, so the connect fails and the window shows its
        // connection error.
        await Harness.Until(() => error.Text == "не удалось подключиться к серверу.");

        // A server that takes the sign-in and drops the line before the chat list.
        var dropping = new TcpListener(IPAddress.Loopback, port);
        dropping.Start();
        // The fake server echoes the login op with no data, which LorvoraClient accepts as a
        // successful sign-in, then disposes the socket before the chat list request is answered.
        var drop = Task.Run(async () =>
        {
            using var tcp = await dropping.AcceptTcpClientAsync();
            await new Packet { Op = (await Packet.ReadFromAsync(tcp.GetStream())).Op }.WriteToAsync(tcp.GetStream());
        });
        pass.PressEnter();
        // Waits for both the fake server to finish and the sign-in to give up and re-enable the
        // button.
        await Harness.Until(() => drop.IsCompleted && w.Get<Button>("LoginButton").IsEnabled);
        dropping.Stop();
        // A sign-in that never gets its chat list leaves the login overlay up.
        Assert.True(w.Get<Control>("LoginOverlay").IsVisible);

        // The new server has the accounts but no contacts.
        server = Harness.StartServer(port);
        pass.Text = "wrong";
        w.Get<Button>("LoginButton").RaiseClick();
        // The server's wrong-password refusal reaches the login error text.
        await Harness.Until(() => error.Text == "Неверный пароль.");

        // This connection is left open; it only restores bob as anna's contact on the new server.
        await (await Harness.Connect(port, "anna")).AddContactAsync("bob");
        await w.SignIn();
        Assert.Equal("anna", w.Get<TextBlock>("UserBarName").Text);
        // InitialsOf("anna") has one word, so its first two letters are upper-cased: "AN".
        Assert.Equal("AN", w.Get<TextBlock>("UserBarAvatarText").Text);
        await Harness.Until(() => w.Names().SequenceEqual(new[] { "bob" }));
        // A successful sign-in saves Greeted as true in settings.json.
        Assert.Contains("\"Greeted\": true", File.ReadAllText(Path.Combine(LocalStore.BaseDir, "settings.json")));
        // A second window over the kept data reads Greeted and shows the returning-user title.
        Assert.Equal("С возвращением!", Harness.NewWindow(port, keepData: true).Get<TextBlock>("LoginTitle").Text);
        server.Stop();
    }

    [AvaloniaFact]
    public async Task AddContactRefusesEmptyAndUnknownNamesThenListsTheContact()
    {
        // No contacts are given, so anna's list starts empty.
        var (server, port) = await Harness.ServerWithContacts();
        var w = await Harness.NewWindow(port).SignIn();
        w.Button("+ Добавить друга").RaiseClick();
        var overlay = w.Get<Control>("AddContactOverlay");
        var box = w.Get<TextBox>("AddContactBox");
        var error = w.Get<TextBlock>("AddContactError");
        Assert.True(overlay.IsVisible);

        // An empty name is refused locally, with no request sent.
        w.Get<Button>("AddContactOk").RaiseClick();
        Assert.Equal("Введите имя пользователя.", error.Text);
        box.Text = "nobody";
        box.PressEnter();
        // The server's refusal text is shown and the overlay stays open for another try.
        await Harness.Until(() => error.Text == "Пользователь не найден.");
        Assert.True(overlay.IsVisible);

        box.Text = "bob";
        w.Get<Button>("AddContactOk").RaiseClick();
        // The overlay closes only after the server accepts the contact.
        await Harness.Until(() => !overlay.IsVisible);
        // The Contacts tab is opened to see bob in the contacts list.
        w.Get<WrapPanel>("FolderTabsPanel").Button("Контакты").RaiseClick();
        await Harness.Until(() => w.Names().SequenceEqual(new[] { "bob" }));
        server.Stop();
    }

    [AvaloniaFact]
    public async Task SendReachesTheOtherClientAndARefusedSendKeepsTheText()
    {
        var (server, port) = await Harness.ServerWithContacts("bob");
        var w = Harness.NewWindow(port);
        // ghost is added to KnownChats before sign-in, so the list shows bob and ghost, although
        // the server has no such user.
        LocalStore.Settings.KnownChats.Add("ghost");
        await w.SignIn();
        await Harness.Until(() => w.Names().Length == 2);
        var input = w.Get<TextBox>("InputBox");
        var messages = w.Get<StackPanel>("MessagesPanel");

        w.Select("bob");
        // The leading and trailing spaces are expected to be trimmed before sending.
        input.Text = " привет, bob ";
        input.PressEnter();
        // The input being cleared is taken as the sign that the send finished.
        await Harness.Until(() => input.Text == "");
        // bob's own poll returns exactly the trimmed text, which proves it went through the
        // server.
        Assert.Equal(new[] { "привет, bob" }, await (await Harness.Connect(port, "bob")).PollMessagesAsync("anna"));
        Assert.Equal(new[] { "привет, bob" }, Texts(messages));
        // The sent message is written to anna's history for bob as her own message.
        var saved = LocalStore.LoadHistory("anna", "bob", 10).Single();
        Assert.True(saved.IsSelf);
        Assert.Equal("anna", saved.Author);

        // Switching chats while a send is awaited keeps the other chat's draft; the text goes to bob.
        w.Select("ghost");
        // The ghost draft is typed before switching, so it must be kept for ghost.
        input.Text = "черновик";
        w.Select("bob");
        input.Text = "ещё";
        input.PressEnter();
        // Switching to ghost right after Enter happens while bob's send may still be awaited.
        w.Select("ghost");
        // The second line in bob's history shows that the pending send finished while ghost was
        // open.
        await Harness.Until(() => LocalStore.LoadHistory("anna", "bob", 10).Count == 2);
        Assert.Equal("черновик", input.Text);
        // ghost has no history, so its message panel is empty.
        Assert.Empty(messages.Children);
        w.Select("bob");
        Assert.Equal(new[] { "привет, bob", "ещё" }, Texts(messages));
        Assert.Equal("", input.Text);

        // The server knows no "ghost": the text stays and nothing is shown.
        w.Select("ghost");
        input.Text = "эй";
        // The send button, found by its caption, goes through the same path as Enter.
        w.Button("➤").RaiseClick();
        // A refusal changes nothing visible, so a fixed wait lets the reply arrive before the
        // checks.
        await Task.Delay(300);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("эй", input.Text);
        Assert.Empty(messages.Children);
        // A refused send is not treated as a lost server.
        Assert.False(w.Get<Control>("ServerDownOverlay").IsVisible);
        server.Stop();
    }

    [AvaloniaFact]
    public async Task ReceiveShowsTheOpenChatAndCountsBackgroundUnreadUntilOpened()
    {
        var (server, port) = await Harness.ServerWithContacts("bob", "carol");
        var w = await Harness.NewWindow(port).SignIn();
        await Harness.Until(() => w.Names().Length == 2);
        // An earlier message is put straight into carol's history so it is shown ahead of the
        // newly polled texts.
        LocalStore.AppendHistory("anna", "carol", new() { Author = "carol", Text = "раньше", Ts = "2026-01-01T10:00:00" });
        var messages = w.Get<StackPanel>("MessagesPanel");
        var input = w.Get<TextBox>("InputBox");
        w.Select("bob");
        // A draft left in bob should come back when bob is reopened.
        input.Text = "черновик";

        var bob = await Harness.Connect(port, "bob");
        // bob writes to the open chat; carol writes twice while in the background.
        await bob.SendMessageAsync("anna", "привет от bob");
        var carol = await Harness.Connect(port, "carol");
        await carol.SendMessageAsync("anna", "раз");
        await carol.SendMessageAsync("anna", "два");
        await Harness.Until(() => Texts(messages).Contains("привет от bob"));
        // Only carol's two texts count as unread, because bob's chat is open: 0 + 2 gives "(2)" in
        // the title.
        await Harness.Until(() => w.Title == "dralevik (2)");
        Assert.Equal("dralevik (2)", w.Get<TextBlock>("TitleBarText").Text);
        Assert.Equal(2, w.Get<ListBox>("ChatList").Items.OfType<Models.ChatEntry>().Single(c => c.Name == "carol").Unread);
        // The first folder tab is the unread tab, and it carries the same count.
        Assert.Equal("Непрочитанные (2)", ((Button)w.Get<WrapPanel>("FolderTabsPanel").Children[0]).Content);

        var entry = w.Select("carol");
        // Opening carol clears its count, and with it the title suffix.
        Assert.Equal(0, entry.Unread);
        Assert.Equal("dralevik", w.Title);
        Assert.Equal("carol", w.Get<TextBlock>("ChatHeaderText").Text);
        Assert.Equal("@carol", w.Get<TextBlock>("ChatHeaderHandle").Text);
        Assert.Equal("CA", w.Get<TextBlock>("ChatHeaderInitials").Text);
        // Stored history comes first, then the polled texts in the order sent.
        Assert.Equal(new[] { "раньше", "раз", "два" }, Texts(messages));
        // carol has no draft, so the input is empty; bob's draft returns on switching back.
        Assert.Equal("", input.Text);
        w.Select("bob");
        Assert.Equal("черновик", input.Text);

        // Leaving bob while its poll is awaited files the text under bob, not under carol.
        w.Select("carol");
        // bob writes while carol is open; the quick bob-then-carol switch can leave a poll for bob
        // awaited while carol is selected.
        await bob.SendMessageAsync("anna", "пока");
        w.Select("bob");
        w.Select("carol");
        // The title reaching (1) shows that the text was counted as unread for bob.
        await Harness.Until(() => w.Title == "dralevik (1)");
        Assert.DoesNotContain("пока", Texts(messages));
        // The text is filed as bob's message in bob's history, not shown in carol.
        Assert.Equal("bob", LocalStore.LoadHistory("anna", "bob", 10).Last().Author);
        server.Stop();
    }

    [AvaloniaFact]
    public async Task LostServerLocksTheWindowAndReconnectRestoresIt()
    {
        // No contacts are needed; only the connection matters here.
        var (server, port) = await Harness.ServerWithContacts();
        var w = await Harness.NewWindow(port).SignIn();
        var overlay = w.Get<Control>("ServerDownOverlay");
        var card = w.Get<Control>("ServerDownCard");
        var status = w.Get<TextBlock>("ServerDownStatus");

        // Stop closes anna's connection along with the listener.
        server.Stop();
        await Harness.Until(() => overlay.IsVisible);
        // The overlay is expected to appear before its card, which shows up only on a later check.
        Assert.False(card.IsVisible);
        await Harness.Until(() => card.IsVisible);
        Assert.StartsWith("Связь с сервером потеряна:", w.Get<TextBlock>("ServerDownText").Text);
        w.Get<Button>("ReconnectButton").RaiseClick();
        // A reconnect while the server is down reports a failure and keeps the window locked.
        await Harness.Until(() => status.Text == "Пока не вышло: не удалось подключиться к серверу. Попробуйте ещё раз позже.");

        server = Harness.StartServer(port);
        w.Get<Button>("ReconnectButton").RaiseClick();
        // Once a new server is listening, reconnect signs in again and lifts the overlay.
        await Harness.Until(() => !overlay.IsVisible);
        // Polling runs again: a contact added elsewhere shows up.
        await (await Harness.Connect(port, "anna")).AddContactAsync("bob");
        await Harness.Until(() => w.Names().SequenceEqual(new[] { "bob" }));

        server.Stop();
        await Harness.Until(() => card.IsVisible);
        // The log-out button on the server-down overlay returns to the login screen with the
        // logged-out message.
        overlay.Button("Выйти").RaiseClick();
        Assert.True(w.Get<Control>("LoginOverlay").IsVisible);
        Assert.Equal("Вы вышли из аккаунта.", w.Get<TextBlock>("LoginError").Text);
    }

    [AvaloniaFact]
    public async Task SettingsShowTheAccountAndLogOutClearsTheSession()
    {
        var (server, port) = await Harness.ServerWithContacts("bob");
        var w = await Harness.NewWindow(port).SignIn();
        await Harness.Until(() => w.Names().Length == 1);
        w.Select("bob");
        // The gear button opens settings on the account page.
        w.Button("⚙").RaiseClick();
        Assert.True(w.Get<Control>("SettingsAccountPage").IsVisible);
        Assert.Equal("AN", w.Get<TextBlock>("SettingsAvatarText").Text);
        Assert.Equal("anna", w.Get<TextBlock>("SettingsDisplayName").Text);
        Assert.Equal("@anna", w.Get<TextBlock>("SettingsHandle").Text);
        // The storage path shown is LocalStore.BaseDir, which here points into the test's
        // temporary folder.
        Assert.Equal($"Данные: {LocalStore.BaseDir}", w.Get<TextBlock>("SettingsStoragePath").Text);
        w.Get<Button>("NavAbout").RaiseClick();
        Assert.True(w.Get<Control>("SettingsAboutPage").IsVisible);
        Assert.False(w.Get<Control>("SettingsAccountPage").IsVisible);

        // Logging out from settings closes the settings overlay and clears the list, the user bar,
        // the chat header and the input.
        w.Get<Control>("SettingsOverlay").Button("Выйти").RaiseClick();
        Assert.False(w.Get<Control>("SettingsOverlay").IsVisible);
        Assert.True(w.Get<Control>("LoginOverlay").IsVisible);
        Assert.Equal("Вы вышли из аккаунта.", w.Get<TextBlock>("LoginError").Text);
        Assert.Empty(w.Names());
        Assert.Equal("не подключён", w.Get<TextBlock>("UserBarName").Text);
        Assert.Equal("Выберите диалог", w.Get<TextBlock>("ChatHeaderText").Text);
        Assert.False(w.Get<TextBox>("InputBox").IsEnabled);
        // The session is gone, so signing in again opens a new one.
        await w.SignIn();
        server.Stop();
    }

    [AvaloniaFact]
    public async Task PacketFramesRoundTripAndTheClientKeepsRequestsApartAndReportsRefusals()
    {
        var stream = new MemoryStream();
        // Op 7 with three data bytes and Op 8 with no data are written back to back, and the
        // expected array fixes every byte of both frames.
        await new Packet { Op = 7, Data = new byte[] { 1, 2, 3 } }.WriteToAsync(stream);
        await new Packet { Op = 8 }.WriteToAsync(stream);
        Assert.Equal(new byte[] { 7, 0, 3, 0, 0, 0, 1, 2, 3, 8, 0, 0, 0, 0, 0 }, stream.ToArray());
        stream.Position = 0;
        Assert.Equal(new byte[] { 1, 2, 3 }, (await Packet.ReadFromAsync(stream)).Data);
        Assert.Equal(8, (await Packet.ReadFromAsync(stream)).Op);
        // Reading this seven-byte stream must throw IOException rather than return a packet.
        await Assert.ThrowsAsync<IOException>(() => Packet.ReadFromAsync(new MemoryStream(new byte[] { 1, 0, 9, 0, 0, 0, 1 })));

        var (server, port) = await Harness.ServerWithContacts();
        // A refused login comes back from ConnectAsync as InvalidDataException carrying the
        // server's text.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Harness.Connect(port, "nobody"));
        Assert.Equal("Пользователь не найден.", refused.Message);
        var anna = await Harness.Connect(port, "anna");
        // Any refusal other than one to a send surfaces as InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => anna.AddContactAsync("nobody"));
        // bob writing to anna makes bob one of anna's writers and queues the text.
        await (await Harness.Connect(port, "bob")).SendMessageAsync("anna", "hi");
        // Requests started together each get their own reply.
        var list = anna.GetChatListAsync();
        // Both requests start before either is awaited; the client's gate sends them one after
        // another, so each reply matches its op.
        var poll = anna.PollMessagesAsync("bob");
        await Task.WhenAll(list, poll);
        // bob is not anna's contact, so bob appears under "ot".
        Assert.Equal(new[] { "bob" }, list.Result["ot"]);
        Assert.Equal(new[] { "hi" }, poll.Result);
        // Queued texts are handed out only once, so a second poll is empty.
        Assert.Empty(await anna.PollMessagesAsync("bob"));

        server.Stop();
        // Stop drops anna's open connection, so the next request fails with an IOException or a
        // subtype; ThrowsAnyAsync accepts either.
        await Assert.ThrowsAnyAsync<IOException>(() => anna.GetChatListAsync());
    }
}
