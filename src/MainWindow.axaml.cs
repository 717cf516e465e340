/*
 * Code-behind for the main window that handles sign-in, loss of the server connection, sign-out
 * and the timed refresh of the chat list. A successful login keeps the connected client and the
 * credentials, then starts a one-second dispatcher timer and loads the chats. Each tick refreshes
 * the chat list and polls the open chat, and every second tick it also polls one background chat.
 * Any exception in a tick goes to MarkDisconnected, which drops the client and shows a blocking
 * overlay. From that overlay the kept credentials can reconnect, or Logout clears all session
 * state; a non-null _client is what marks a session as open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WeldeVex.Models;
using WeldeVex.Net;
using WeldeVex.Services;

namespace WeldeVex;

public partial class MainWindow : Window
{
    private const int HistoryCap = 300;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Null whenever no session is open; the login, reconnect and tick handlers test it before
    /// doing anything.
    /// </summary>
    private LorvoraClient? _client;
    private string? _username;
    private string? _currentChat;
    /// <summary>
    /// Kept in memory after sign-in so OnReconnectClick can reconnect without the form; Logout
    /// clears them.
    /// </summary>
    private string? _lastUser, _lastPass;
    /// <summary>
    /// Set for the whole of a tick, so ticks that arrive while an earlier tick is still awaiting
    /// return at once instead of overlapping.
    /// </summary>
    private bool _pollBusy;
    private DispatcherTimer? _pollTimer;
    private bool _sending;
    /// <summary>
    /// Flipped on every tick; the background chat is polled only on ticks where it becomes true.
    /// </summary>
    private bool _bgTick;
    private int _bgCursor;
    private Popup? _folderPopup;
    private string? _wallpaperChat;

    private readonly ObservableCollection<ChatEntry> _allChats = new();
    private readonly Dictionary<string, List<ChatMessage>> _history = new();
    /// <summary>
    /// Keyed by chat name; it supplies Unread whenever RefreshChatsAsync recreates a ChatEntry.
    /// </summary>
    private readonly Dictionary<string, int> _unread = new();
    private readonly Dictionary<string, string> _drafts = new();
    private (string Name, TabKind Kind, FolderDef? Folder) _activeTab = ("Все", TabKind.All, null);

    public MainWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyStartup(this);
        ChatList.ItemsSource = _allChats;
        SettingsStoragePath.Text = $"Данные: {LocalStore.BaseDir}";

        // A light-dismiss popup placed at the pointer over the chat list.
        _folderPopup = new Popup
        {
            Placement = PlacementMode.Pointer,
            PlacementTarget = ChatList,
            IsLightDismissEnabled = true,
        };
        // The popup joins the visual tree only when the window content is a Panel.
        if (Content is Panel root) root.Children.Add(_folderPopup);
        ChatList.ContextRequested += OnChatContextRequested;

        RebuildTabs();
        ApplyGreeting();
        Closing += (_, _) => SystemNotifier.Shutdown();
        Opened += (_, _) => LoginUserBox.Focus();
    }

    /// <summary>
    /// A missing key or a resource that is not a brush falls back to gray.
    /// </summary>
    private IBrush ResBrush(string key) =>
        Resources.TryGetValue(key, out var v) && v is IBrush b ? b : Brushes.Gray;

    private void ApplyGreeting()
    {
        // Greeted is false until the first successful sign-in, which sets and saves it.
        bool first = !LocalStore.Settings.Greeted;
        LoginTitle.Text = first ? "Здравствуйте!" : "С возвращением!";
        LoginSubtitle.Text = first ? "Рады знакомству!" : "Как хорошо, что ты снова с нами!";
    }

    private async void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        // A non-null client means a session is already open, and a disabled button means a sign-in
        // is under way, so repeated clicks or Enter presses do nothing.
        if (_client != null || !LoginButton.IsEnabled) return;
        // The user name is trimmed but the password is not, so spaces in the password count.
        string user = LoginUserBox.Text?.Trim() ?? "";
        string pass = LoginPassBox.Text ?? "";
        if (user.Length == 0 || pass.Length == 0)
        {
            LoginError.Text = "Введите имя пользователя и пароль.";
            return;
        }

        // The disabled button also acts as the in-progress guard tested above; finally re-enables
        // it after success or failure.
        LoginButton.IsEnabled = false;
        LoginError.Text = "Подключаемся к серверу…";
        try
        {
            // The client is assigned before any other state; on failure the catch resets it.
            _client = await LorvoraClient.ConnectAsync(LocalStore.Settings.ServerHost, LocalStore.Settings.ServerPort, user, pass);
            _username = user;
            _lastUser = user;
            _lastPass = pass;
            // Drops any message histories cached by an earlier session.
            _history.Clear();

            UserBarAvatarText.Text = ChatEntry.InitialsOf(user);
            UserBarAvatar.Background = ResBrush("Brush.Blurple");
            UserBarName.Text = user;
            // The notifier gets the native window handle, or zero when the platform gives none.
            SystemNotifier.Initialize(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);

            LoginOverlay.IsVisible = false;
            LoginError.Text = "";
            LoginPassBox.Clear();

            if (!LocalStore.Settings.Greeted)
            {
                LocalStore.Settings.Greeted = true;
                LocalStore.SaveSettings();
            }

            // The timer's first tick comes a second later, so the chat list is also loaded once
            // right away.
            StartPolling();
            await RefreshChatsAsync();
            UpdateTitle();
        }
        catch (Exception ex)
        {
            // A failure after the connect also stops polling, closes the connection and shows the
            // sign-in again.
            _pollTimer?.Stop();
            try { _client?.Close(); } catch { }
            _client = null;
            LoginOverlay.IsVisible = true;
            LoginError.Text = FriendlyError(ex);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Enter in the sign-in fields runs the same handler as the button and is marked handled.
    /// </summary>
    private void OnLoginKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            OnLoginClick(this, new RoutedEventArgs());
        }
    }

    private void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        SettingsOverlay.IsVisible = false;
        Logout("Вы вышли из аккаунта.");
    }

    /// <summary>
    /// Polling is stopped before the client is closed, so no tick works on a closing connection;
    /// errors from Close are ignored. Every per-session field, cache and header is then reset to
    /// its placeholder and the sign-in overlay returns.
    /// </summary>
    private void Logout(string message)
    {
        _pollTimer?.Stop();
        try { _client?.Close(); } catch { }
        SystemNotifier.Shutdown();
        _client = null;
        _username = null;
        _currentChat = null;
        _lastUser = null;
        _lastPass = null;

        _allChats.Clear();
        _history.Clear();
        _unread.Clear();
        _drafts.Clear();
        MessagesPanel.Children.Clear();
        ChatHeaderText.Text = "Выберите диалог";
        ChatHeaderHandle.Text = "личные сообщения";
        ChatHeaderInitials.Text = "?";
        ChatHeaderAvatar.Background = ResBrush("Brush.Selected");
        InputBox.Clear();
        InputBox.IsEnabled = false;
        EmptyState.IsVisible = true;
        UserBarAvatarText.Text = "?";
        UserBarAvatar.Background = ResBrush("Brush.Selected");
        UserBarName.Text = "не подключён";

        LoginPassBox.Clear();
        LoginError.Text = message;
        ServerDownOverlay.IsVisible = false;
        WallpaperLayer.Children.Clear();
        UpdateTitle();
        LoginOverlay.IsVisible = true;
        LoginUserBox.Focus();
    }

    /// <summary>
    /// Unlike Logout, this keeps _username, the saved credentials and the chat caches, so a
    /// reconnect can resume. The overlay appears at once and blocks the window, while the card
    /// inside it appears 500 ms later through a one-shot timer that stops itself on its first tick.
    /// </summary>
    private void MarkDisconnected(Exception ex)
    {
        _pollTimer?.Stop();
        try { _client?.Close(); } catch { }
        _client = null;
        ServerDownText.Text = $"Связь с сервером потеряна: {FriendlyError(ex)} " +
                              "Приложение заблокировано, пока сервера нет.";
        ServerDownStatus.Text = "";
        ReconnectButton.IsEnabled = true;
        ServerDownCard.IsVisible = false;
        ServerDownOverlay.IsVisible = true;
        var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        delay.Tick += (_, _) =>
        {
            delay.Stop();
            ServerDownCard.IsVisible = true;
        };
        delay.Start();
    }

    /// <summary>
    /// If a client already exists, the overlay is only hidden; without saved credentials the user
    /// is signed out. A failed attempt leaves the overlay up with the error in the status line.
    /// </summary>
    private async void OnReconnectClick(object? sender, RoutedEventArgs e)
    {
        if (_client != null) { ServerDownOverlay.IsVisible = false; return; }
        if (string.IsNullOrEmpty(_lastUser) || string.IsNullOrEmpty(_lastPass))
        {
            ServerDownOverlay.IsVisible = false;
            Logout("Сессия истекла, войдите заново.");
            return;
        }

        ReconnectButton.IsEnabled = false;
        ServerDownStatus.Text = "Подключаемся…";
        try
        {
            _client = await LorvoraClient.ConnectAsync(LocalStore.Settings.ServerHost, LocalStore.Settings.ServerPort,
                _lastUser, _lastPass);
            _username = _lastUser;
            ServerDownOverlay.IsVisible = false;
            // A new timer is created here; MarkDisconnected stopped the old one.
            StartPolling();
            await RefreshChatsAsync();
        }
        catch (Exception ex)
        {
            ServerDownStatus.Text = $"Пока не вышло: {FriendlyError(ex)} Попробуйте ещё раз позже.";
        }
        finally
        {
            ReconnectButton.IsEnabled = true;
        }
    }

    private void OnServerDownLogoutClick(object? sender, RoutedEventArgs e)
    {
        ServerDownOverlay.IsVisible = false;
        Logout("Вы вышли из аккаунта.");
    }

    /// <summary>
    /// For example, an IOException whose message is 200 characters long gets the dropped-connection
    /// text, while one of 50 characters is shown as is.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        SocketException => "не удалось подключиться к серверу.",
        IOException io when io.Message?.Length > 120 => "сервер разорвал соединение или не отвечает.",
        _ => ex.Message,
    };

    private void StartPolling()
    {
        _pollTimer = new DispatcherTimer { Interval = PollInterval };
        _pollTimer.Tick += PollTimerTick;
        _pollTimer.Start();
    }

    /// <summary>
    /// Ticks that fire while no client exists do nothing.
    /// </summary>
    private async void PollTimerTick(object? sender, EventArgs e)
    {
        if (_pollBusy || _client == null) return;
        _pollBusy = true;
        try
        {
            await RefreshChatsAsync();
            if (_currentChat != null) await PollCurrentChatAsync();

            // Over ticks 1 to 4, _bgTick becomes true, false, true, false, so the background chat
            // is polled on ticks 1 and 3.
            _bgTick = !_bgTick;
            if (_bgTick) await PollOneBackgroundChatAsync();
        }
        catch (Exception ex)
        {
            // Any exception, including one from the background poll, is treated as a lost
            // connection.
            MarkDisconnected(ex);
        }
        finally
        {
            _pollBusy = false;
        }
    }

    /// <summary>
    /// Builds the chat list from the server's "cn" list (added as contacts), its "ot" list and the
    /// locally known chats, merging names that differ only in case.
    /// </summary>
    private async Task RefreshChatsAsync()
    {
        // Callers run this only after connecting or after the tick's null check, hence the
        // null-forgiving operator.
        Dictionary<string, List<string>> lists = await _client!.GetChatListAsync();
        string? selected = (ChatList.SelectedItem as ChatEntry)?.Name;

        var seen = new List<string>();
        // Entries are recreated on every refresh, so their unread counts always come back from
        // _unread.
        _allChats.Clear();

        if (lists.TryGetValue("cn", out var contacts))
        {
            foreach (string contact in contacts)
            {
                AddOrUpdateChat(contact, true);
                // For example, cn ["Ann"], ot ["ann","Bob"] and known ["Bob","Cy"] give the
                // entries Ann (a contact), Bob and Cy, and seen becomes [Ann, Bob, Cy].
                if (!seen.Contains(contact, StringComparer.OrdinalIgnoreCase)) seen.Add(contact);
            }
        }
        if (lists.TryGetValue("ot", out var others))
        {
            foreach (string other in others)
            {
                AddOrUpdateChat(other, false);
                if (!seen.Contains(other, StringComparer.OrdinalIgnoreCase)) seen.Add(other);
            }
        }
        foreach (string known in LocalStore.Settings.KnownChats)
        {
            AddOrUpdateChat(known, false);
            if (!seen.Contains(known, StringComparer.OrdinalIgnoreCase)) seen.Add(known);
        }

        // сохраняем список чатов только когда он изменился
        if (!seen.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).SequenceEqual(LocalStore.Settings.KnownChats.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)))
        {
            LocalStore.Settings.KnownChats = seen;
            LocalStore.SaveSettings();
        }

        ApplyChatFilter();
        // The selection is restored by an exact, case-sensitive name match after filtering; with
        // no match, nothing stays selected.
        if (selected != null)
            ChatList.SelectedItem = ChatList.Items.OfType<ChatEntry>().FirstOrDefault(c => c.Name == selected);
    }

    /// <summary>
    /// One entry per name: a chat stays a contact once any list says so, and its unread count
    /// comes from _unread.
    /// </summary>
    private void AddOrUpdateChat(string name, bool isContact)
    {
        // A linear, case-insensitive search, so the first spelling added is the one kept as Name.
        var entry = _allChats.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry != null)
            entry.IsContact |= isContact;
        else
            _allChats.Add(new ChatEntry { Name = name, IsContact = isContact, Unread = _unread.GetValueOrDefault(name) });
    }
}
