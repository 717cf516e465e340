using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WeldeVex.Models;
using WeldeVex.Services;

namespace WeldeVex;

public partial class MainWindow
{
    /// <summary>Shows a chat row's unread badge only while its count is above zero.</summary>
    public static readonly IValueConverter UnreadVisible = new FuncValueConverter<int, bool>(n => n > 0);

    private static readonly IBrush BrushGreen = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#23A55A"));

    private void RebuildTabs()
    {
        FolderTabsPanel.Children.Clear();
        int total = _unread.Values.Sum();
        var tabs = new List<(string Name, TabKind Kind, FolderDef? Folder)>
        {
            ($"Непрочитанные ({total})", TabKind.Unread, null),
            ("Все", TabKind.All, null),
            ("Контакты", TabKind.Contacts, null),
            ("Прочие", TabKind.Others, null),
        };
        tabs.AddRange(LocalStore.Settings.Folders.Select(f => (f.Name, TabKind.Custom, (FolderDef?)f)));

        foreach (var tab in tabs)
        {
            var btn = new Button { Content = tab.Name };
            btn.Classes.Add("tabPill");
            // Built-in tabs match the active tab by kind alone, since the Unread label carries a
            // changing count. Custom tabs share one kind, so they must also match by name.
            if (_activeTab.Kind == tab.Kind && (tab.Kind != TabKind.Custom || _activeTab.Name == tab.Name))
                btn.Classes.Add("active");
            btn.Click += (_, _) => ActivateTab(tab);
            if (tab.Kind == TabKind.Custom)
            {
                ToolTip.SetTip(btn, "ПКМ — удалить папку");
                btn.PointerPressed += (_, e) =>
                {
                    if (e.GetCurrentPoint(btn).Properties.IsRightButtonPressed)
                    {
                        e.Handled = true;
                        DeleteTab(tab.Folder!);
                    }
                };
            }
            FolderTabsPanel.Children.Add(btn);
        }

        var add = new Button { Content = "+" };
        add.Classes.Add("tabPill");
        add.Classes.Add("tabAdd");
        ToolTip.SetTip(add, "Создать папку");
        add.Click += (_, _) => OpenCreateFolderDialog();
        FolderTabsPanel.Children.Add(add);
    }

    private void ActivateTab((string Name, TabKind Kind, FolderDef? Folder) tab)
    {
        _activeTab = tab;
        RebuildTabs();
        ApplyChatFilter();
    }

    private void DeleteTab(FolderDef folder)
    {
        LocalStore.Settings.Folders.Remove(folder);
        LocalStore.SaveSettings();
        // Folders are compared by reference. If the deleted folder was the one showing, the view
        // falls back to All.
        if (ReferenceEquals(_activeTab.Folder, folder))
            _activeTab = ("Все", TabKind.All, null);
        RebuildTabs();
        ApplyChatFilter();
    }

    private void ToggleFolderChat(FolderDef folder, string chatName)
    {
        // Remove returns false when the chat is not in the folder, so this one call toggles
        // membership both ways.
        if (!folder.Chats.Remove(chatName))
            folder.Chats.Add(chatName);
        LocalStore.SaveSettings();
        // The list only needs refiltering when the changed folder is the one being shown.
        if (_activeTab.Kind == TabKind.Custom && ReferenceEquals(_activeTab.Folder, folder))
            ApplyChatFilter();
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e) => ApplyChatFilter();

    private void ApplyChatFilter()
    {
        IEnumerable<ChatEntry> filtered = _activeTab.Kind switch
        {
            TabKind.Unread => _allChats.Where(c => c.Unread > 0),
            TabKind.Contacts => _allChats.Where(c => c.IsContact),
            TabKind.Others => _allChats.Where(c => !c.IsContact),
            TabKind.Custom => _allChats.Where(c => _activeTab.Folder != null && _activeTab.Folder.Chats.Contains(c.Name)),
            _ => _allChats,
        };
        // The search is trimmed, case-insensitive and applied on top of the tab filter.
        var query = SearchBox.Text?.Trim() ?? "";
        if (query.Length > 0)
            filtered = filtered.Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        // When the All tab shows with no search, the list binds to _allChats itself and follows
        // its changes. Any other view is a copy, so it stays stale until ApplyChatFilter runs
        // again.
        ChatList.ItemsSource = _activeTab.Kind == TabKind.All && query.Length == 0
            ? _allChats
            : new ObservableCollection<ChatEntry>(filtered);
    }

    // -- Context menu --------------------------------------------------------

    private void OnChatContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_client == null) return;
        ChatEntry? entry = null;
        if (e.Source is Control start)
        {
            // The event source may be a child inside the item template, so walk up the parents
            // until one carries a ChatEntry.
            for (Control? cur = start; cur != null && entry == null; cur = cur.Parent as Control)
                if (cur.DataContext is ChatEntry ce) entry = ce;
        }
        if (entry == null) return;
        e.Handled = true;
        ShowFolderMenu(entry);
    }

    private void ShowFolderMenu(ChatEntry entry)
    {
        var panel = new StackPanel { Spacing = 2 };
        var header = new TextBlock { Text = "ПАПКИ", Margin = new Thickness(12, 6, 12, 4) };
        header.Classes.Add("sectionLabel");
        panel.Children.Add(header);

        if (LocalStore.Settings.Folders.Count == 0)
        {
            var empty = new TextBlock { Text = "Папок ещё нет", FontSize = 13, Margin = new Thickness(12, 6) };
            empty.Classes.Add("dimText");
            panel.Children.Add(empty);
        }
        else
        {
            foreach (var folder in LocalStore.Settings.Folders.ToList())
            {
                var check = new TextBlock
                {
                    Text = folder.Chats.Contains(entry.Name) ? "✓" : "",
                    Foreground = BrushGreen, FontSize = 12, Width = 14,
                };
                var label = new TextBlock { Text = folder.Name, FontSize = 13 };
                label.Classes.Add("uiPrimary");
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(check);
                row.Children.Add(label);

                var border = new Border
                {
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = row,
                };
                border.Classes.Add("menuRow");
                border.PointerPressed += (_, _) =>
                {
                    ToggleFolderChat(folder, entry.Name);
                    _folderPopup.IsOpen = false;
                };
                panel.Children.Add(border);
            }
        }

        // Separator + create + wallpaper.
        panel.Children.Add(new Border { Height = 1, Margin = new Thickness(8, 6), Background = ResBrush("Brush.Divider") });

        var createRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var plus = new TextBlock { Text = "+", Foreground = BrushGreen, FontSize = 13, FontWeight = FontWeight.Bold, Width = 14 };
        createRow.Children.Add(plus);
        var createLabel = new TextBlock { Text = "Создать папку…", FontSize = 13 };
        createLabel.Classes.Add("uiPrimary");
        createRow.Children.Add(createLabel);
        var createBorder = new Border { Cursor = new Cursor(StandardCursorType.Hand), Child = createRow };
        createBorder.Classes.Add("menuRow");
        createBorder.PointerPressed += (_, _) =>
        {
            _folderPopup.IsOpen = false;
            OpenCreateFolderDialog();
        };
        panel.Children.Add(createBorder);

        panel.Children.Add(new Border { Height = 1, Margin = new Thickness(8, 6), Background = ResBrush("Brush.Divider") });

        var wallpaperRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var wallpaperIcon = new TextBlock { Text = "🖼", FontSize = 13, Width = 14 };
        wallpaperRow.Children.Add(wallpaperIcon);
        var wallpaperLabel = new TextBlock { Text = "Обои диалога…", FontSize = 13 };
        wallpaperLabel.Classes.Add("uiPrimary");
        wallpaperRow.Children.Add(wallpaperLabel);
        var wallpaperBorder = new Border { Cursor = new Cursor(StandardCursorType.Hand), Child = wallpaperRow };
        wallpaperBorder.Classes.Add("menuRow");
        wallpaperBorder.PointerPressed += (_, _) =>
        {
            _folderPopup.IsOpen = false;
            OpenWallpaperDialog(entry.Name);
        };
        panel.Children.Add(wallpaperBorder);

        var container = new Border
        {
            Background = ResBrush("Brush.Panel"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            MinWidth = 200,
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 6, Blur = 20, Color = Color.Parse("#80000000") }),
            Child = panel,
        };
        _folderPopup.Child = container;
        _folderPopup.IsOpen = true;
    }

    private void OpenCreateFolderDialog()
    {
        CreateFolderError.Text = "";
        CreateFolderBox.Text = "";
        CreateFolderOverlay.IsVisible = true;
        CreateFolderBox.Focus();
    }

    private void OnCreateFolderCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => CreateFolderOverlay.IsVisible = false;

    private void OnCreateFolderKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            OnCreateFolderConfirm(this, new Avalonia.Interactivity.RoutedEventArgs());
        }
    }

    private void OnCreateFolderConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var name = CreateFolderBox.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            CreateFolderError.Text = "Введите название.";
            return;
        }
        // Folder names are unique regardless of case, so no two custom tabs can share a name.
        if (LocalStore.Settings.Folders.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            CreateFolderError.Text = "Папка с таким названием уже есть.";
            return;
        }
        var folder = new FolderDef { Name = name };
        LocalStore.Settings.Folders.Add(folder);
        LocalStore.SaveSettings();
        CreateFolderOverlay.IsVisible = false;
        // A newly created folder becomes the active tab at once.
        _activeTab = (name, TabKind.Custom, folder);
        RebuildTabs();
        ApplyChatFilter();
    }

    // -- Chat selection ------------------------------------------------------

    private void OnChatSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (ChatList.SelectedItem is not ChatEntry entry) return;
        // Reselecting the open chat keeps the typed text and skips the reload and poll.
        if (entry.Name == _currentChat) return;

        // Save the draft of the chat being left before _currentChat is overwritten below.
        // Otherwise that text is lost.
        if (_currentChat != null)
            _drafts[_currentChat] = InputBox.Text ?? "";

        _currentChat = entry.Name;
        // History is read from disk only the first time a chat opens in this session; after that
        // it lives in _history.
        if (!_history.ContainsKey(entry.Name))
            _history[entry.Name] = LocalStore.LoadHistory(_username, entry.Name, 400);

        ChatHeaderText.Text = entry.Name;
        ChatHeaderHandle.Text = "@" + entry.Name;
        ChatHeaderInitials.Text = entry.Initials;
        ChatHeaderAvatar.Background = entry.AvatarBrush;
        InputBox.Watermark = "Написать сообщение…";
        InputBox.IsEnabled = true;
        EmptyState.IsVisible = false;

        // Only reset when there is something to clear, to avoid rebuilding the title and tabs
        // needlessly.
        if (_unread.ContainsKey(entry.Name) && _unread[entry.Name] > 0)
        {
            _unread[entry.Name] = 0;
            entry.Unread = 0;
            UpdateTitle();
            RebuildTabs();
        }

        ApplyWallpaper(entry.Name);
        InputBox.Text = _drafts.GetValueOrDefault(entry.Name) ?? "";
        // Put the caret after the restored draft so typing continues at its end.
        InputBox.CaretIndex = InputBox.Text?.Length ?? 0;
        RebuildMessages();
        // The task is discarded, so the Safe wrapper is what turns a poll failure into
        // MarkDisconnected instead of losing it.
        _ = PollCurrentChatSafeAsync();
    }

    // -- Polling -------------------------------------------------------------

    private async Task PollCurrentChatSafeAsync()
    {
        try { await PollCurrentChatAsync(); }
        catch (Exception ex) { MarkDisconnected(ex); }
    }

    private async Task PollCurrentChatAsync()
    {
        // The chat is read before the await, so a switch meanwhile cannot take over its messages.
        var chat = _currentChat;
        if (chat == null) return;
        var msgs = await _client!.PollMessagesAsync(chat);
        // After a sign-out meanwhile there is no user to keep them for.
        if (_username == null) return;
        foreach (var text in msgs)
        {
            var msg = new ChatMessage
            {
                Author = chat,
                Text = text,
                Ts = DateTime.Now.ToString("o"),
                Time = DateTime.Now.ToString("HH:mm"),
                IsSelf = false,
            };
            // A chat left during the await keeps them as a background chat does.
            if (chat == _currentChat) AppendMessage(msg);
            else StoreIncoming(chat, msg);
            // For the open chat, the notification and sound only happen while the window is not
            // focused.
            if (!IsActive)
            {
                SystemNotifier.Show(msg.Author, $"{msg.Text}\n{DateTime.Now:dd.MM.yyyy HH:mm}");
                PlayIncomingSound();
            }
        }
        if (chat != _currentChat && msgs.Count > 0) AddUnread(chat, msgs.Count);
    }

    private async Task PollOneBackgroundChatAsync()
    {
        if (_client == null || _allChats.Count == 0) return;
        var names = _allChats.Select(c => c.Name).ToList();
        if (names.Count == 0) return;
        string? chat = null;
        for (int i = 0; i < names.Count; i++)
        {
            // Round-robin over a fresh snapshot of names: at most one full pass, skipping the open
            // chat. If the open chat is the only one, nothing is polled.
            var n = names[_bgCursor % names.Count];
            _bgCursor++;
            if (n != _currentChat) { chat = n; break; }
        }
        if (chat == null) return;

        List<string> texts;
        try { texts = await _client.PollMessagesAsync(chat); }
        catch { return; }
        if (texts.Count == 0) return;

        foreach (var text in texts)
        {
            var msg = new ChatMessage
            {
                Author = chat,
                Text = text,
                Ts = DateTime.Now.ToString("o"),
                Time = DateTime.Now.ToString("HH:mm"),
                IsSelf = false,
            };
            // A chat opened during the await shows them at once.
            if (chat == _currentChat) AppendMessage(msg);
            else StoreIncoming(chat, msg);
            if (!IsActive)
                SystemNotifier.Show(msg.Author, $"{msg.Text}\n{DateTime.Now:dd.MM.yyyy HH:mm}");
        }
        // Unless the chat was opened meanwhile, the unread count grows by the whole batch at once.
        // The sound plays once per batch even while the window is active. Notifications are still
        // raised per message.
        if (chat != _currentChat) AddUnread(chat, texts.Count);
        PlayIncomingSound();
    }

    private void StoreIncoming(string chat, ChatMessage msg)
    {
        // A chat not opened yet starts from its history on disk, so opening it later shows both.
        if (!_history.TryGetValue(chat, out var list))
            _history[chat] = list = LocalStore.LoadHistory(_username, chat, 400);
        list.Add(msg);
        while (list.Count > HistoryCap) list.RemoveAt(0);
        LocalStore.AppendHistory(_username!, chat, msg);
    }

    private void AddUnread(string chat, int count)
    {
        // A chat with no entry yet starts from 0.
        _unread[chat] = _unread.GetValueOrDefault(chat) + count;
        var entry = _allChats.FirstOrDefault(c => c.Name == chat);
        // The count is kept in _unread even if no list entry exists for this chat.
        if (entry != null) entry.Unread = _unread[chat];
        UpdateTitle();
        RebuildTabs();
        // The Unread tab holds a filtered copy, so it must be rebuilt to show this chat.
        if (_activeTab.Kind == TabKind.Unread) ApplyChatFilter();
    }

    private void UpdateTitle()
    {
        int total = _unread.Values.Sum();
        // For example, 3 unread in total gives "dralevik (3)"; zero gives the bare name.
        var title = total > 0 ? $"dralevik ({total})" : "dralevik";
        Title = title;
        TitleBarText.Text = title;
    }

    private void PlayIncomingSound()
        => SystemNotifier.PlayNotificationSound(LocalStore.Settings.SoundFile);

    // -- Sending -------------------------------------------------------------

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            DoSend();
        }
    }

    private void OnSendClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => DoSend();

    private async void DoSend()
    {
        // _sending stops a second send, such as a repeated Enter, while the previous one is still
        // awaited.
        if (_sending || _client == null || _currentChat == null) return;
        var text = InputBox.Text?.Trim() ?? "";
        if (text.Length == 0) return;
        _sending = true;
        // The chat is read before the await, so a switch meanwhile keeps the other chat's draft.
        var chat = _currentChat;
        try
        {
            // On a false result the text stays in the box and nothing is appended.
            if (await _client.SendMessageAsync(chat, text))
            {
                if (chat == _currentChat) InputBox.Clear();
                // Drop the stored draft so returning to this chat does not bring back text already
                // sent.
                _drafts.Remove(chat);
                var msg = new ChatMessage
                {
                    Author = _username!,
                    Text = text,
                    Ts = DateTime.Now.ToString("o"),
                    Time = DateTime.Now.ToString("HH:mm"),
                    IsSelf = true,
                };
                // A chat left during the await gets the message in its own history.
                if (chat == _currentChat) AppendMessage(msg);
                else if (_username != null) StoreIncoming(chat, msg);
            }
        }
        catch (Exception ex)
        {
            MarkDisconnected(ex);
        }
        finally
        {
            _sending = false;
        }
    }

    // -- Message list rendering ---------------------------------------------

    private void RebuildMessages()
    {
        MessagesPanel.Children.Clear();
        if (_currentChat != null && _history.TryGetValue(_currentChat, out var list))
        {
            ChatMessage? prev = null;
            foreach (var m in list)
            {
                // A date chip goes before the first message and wherever the calendar day changes
                // between neighbours.
                if (prev == null || MessageDate(prev).Date != MessageDate(m).Date)
                    MessagesPanel.Children.Add(BuildDateChip(m));
                // The second argument is true when this message does not continue the previous
                // one's group.
                MessagesPanel.Children.Add(BuildMessageRow(m, !SameGroup(prev, m)));
                prev = m;
            }
        }
        ScrollToEnd();
    }
}
