/*
 * Shared test plumbing. Before the app is built, it points the data folder and PATH into a fresh
 * temporary folder, where fake notify-send and aplay scripts append their arguments to log files,
 * and then it configures the program's App headless. Tests start an in-memory LorvoraServer on a
 * free loopback port and open MainWindow against it. They drive the window through extension
 * methods that find controls by name and raise clicks, key presses and context requests directly.
 * Until pumps the UI dispatcher while timers and awaited replies catch up. LocalStore, the
 * environment and the log files are shared by the whole process, so tests run one at a time.
 */
extern alias stub;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WeldeVex.Models;
using WeldeVex.Net;
using WeldeVex.Services;
using Xunit;
using LorvoraServer = stub::LorvoraServer;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(WeldeVex.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeVex.Tests;

/// <summary>
/// Runs the program's own App headless, with the data folder and the notifier's tools in a
/// temporary folder, and drives MainWindow by the names of its controls.
/// </summary>
public static class Harness
{
    public static readonly string Root = Directory.CreateTempSubdirectory("weldevex-tests").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Read by LocalStore.BaseDir; the recording tools stand first on PATH.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // The environment variable has to be set before anything touches LocalStore, because
        // BaseDir and Settings are static and fixed on first use.
        string bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        foreach (string tool in new[] { "notify-send", "aplay" })
        {
            // Each fake tool appends its arguments as one line to <tool>.log under Root, so Log
            // can show what the program tried to notify or play.
            File.WriteAllText(Path.Combine(bin, tool), $"#!/bin/sh\necho \"$*\" >> '{Root}/{tool}.log'\n");
            // Without the execute bit, Process.Start could not run the script, and SystemNotifier
            // would silently swallow the failure.
            File.SetUnixFileMode(Path.Combine(bin, tool), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Putting bin first means these scripts are found ahead of any real notify-send or aplay
        // on the machine.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Gives an empty string when the tool was never run, so tests can assert on an absent log
    /// without a file check.
    /// </summary>
    public static string Log(string tool) =>
        File.Exists(Path.Combine(Root, tool + ".log")) ? File.ReadAllText(Path.Combine(Root, tool + ".log")) : "";

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused loopback port; its number is read back
        // and the listener is released for the server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static LorvoraServer StartServer(int port)
    {
        // Every account has the same password that Connect and SignIn send, so any of the three
        // names can sign in.
        var server = new LorvoraServer(port, new[] { "anna:pw", "bob:pw", "carol:pw" });
        server.Start();
        return server;
    }

    /// <summary>A main window over an empty data folder (unless kept), dialling 127.0.0.1:port.</summary>
    public static MainWindow NewWindow(int port, bool keepData = false, bool show = true)
    {
        // Removes settings, history and wallpapers left by an earlier test, so each window starts
        // as a first run.
        if (!keepData && Directory.Exists(LocalStore.BaseDir)) Directory.Delete(LocalStore.BaseDir, true);
        // Settings was loaded once at startup and still holds earlier tests' values, so a fresh
        // object is needed even after the folder is deleted.
        if (!keepData) LocalStore.Settings = new AppSettings();
        // The host and port are overwritten even when data is kept, so the window always dials
        // this test's server.
        LocalStore.Settings.ServerHost = "127.0.0.1";
        LocalStore.Settings.ServerPort = port;
        var window = new MainWindow();
        if (show) window.Show();
        return window;
    }

    /// <summary>A stand-in server on a free port, where anna already has the given contacts.</summary>
    public static async Task<(LorvoraServer Server, int Port)> ServerWithContacts(params string[] contacts)
    {
        int port = FreePort();
        var server = StartServer(port);
        // A separate client signs in as anna and adds the contacts on the server, then closes, so
        // the window's own sign-in later receives them in its chat list.
        var anna = await Connect(port, "anna");
        foreach (string name in contacts) await anna.AddContactAsync(name);
        anna.Close();
        return (server, port);
    }

    public static Task<LorvoraClient> Connect(int port, string user) => LorvoraClient.ConnectAsync("127.0.0.1", port, user, "pw");

    public static async Task<MainWindow> SignIn(this MainWindow w, string user = "anna")
    {
        w.Get<TextBox>("LoginUserBox").Text = user;
        w.Get<TextBox>("LoginPassBox").Text = "pw";
        // The click is raised directly on the button; the fields must be filled first, because the
        // handler reads them.
        w.Get<Button>("LoginButton").RaiseClick();
        // The sign-in ends with its first chat list, when the button is enabled again.
        await Until(() => !w.Get<Control>("LoginOverlay").IsVisible && w.Get<Button>("LoginButton").IsEnabled);
        return w;
    }

    public static ChatEntry Select(this MainWindow w, string chat)
    {
        // First throws when the chat is not listed, which fails the test at the call.
        var list = w.Get<ListBox>("ChatList");
        var entry = list.Items.OfType<ChatEntry>().First(c => c.Name == chat);
        // Setting SelectedItem stands for the user picking the row; the window reacts to the
        // selection change.
        list.SelectedItem = entry;
        return entry;
    }

    public static string[] Names(this MainWindow w) =>
        w.Get<ListBox>("ChatList").Items.OfType<ChatEntry>().Select(c => c.Name).ToArray();

    /// <summary>Opens the chat menu of a row of the list, as a right click does, and returns its rows.</summary>
    public static List<Border> OpenChatMenu(this MainWindow w, int index)
    {
        // Runs pending UI jobs first so the list's containers reflect the latest items before one
        // is looked up by index.
        Dispatcher.UIThread.RunJobs();
        w.Get<ListBox>("ChatList").ContainerFromIndex(index)!.RaiseEvent(new ContextRequestedEventArgs());
        // Exactly one Popup is expected among the children of the window's root panel; Single
        // throws otherwise.
        var popup = ((Panel)w.Content!).Children.OfType<Popup>().Single();
        Assert.True(popup.IsOpen);
        // Menu rows are told apart from other borders by the menuRow class.
        return popup.Child!.GetLogicalDescendants().OfType<Border>().Where(b => b.Classes.Contains("menuRow")).ToList();
    }

    /// <summary>
    /// FindControl gives null for an unknown name, and the null-forgiving operator passes that on,
    /// so a misspelt name fails at first use rather than here.
    /// </summary>
    public static T Get<T>(this Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Only buttons whose Content is a plain string can match; a button with other content is never
    /// found by its caption.
    /// </summary>
    public static Button Button(this Control parent, string content) =>
        parent.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    public static void RaiseClick(this Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static void PressEnter(this Control c) =>
        c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });

    /// <summary>
    /// Builds a synthetic mouse press on the control itself, with the left or right button state
    /// and no modifier keys.
    /// </summary>
    public static void Press(this Control c, bool right = false) =>
        c.RaiseEvent(new PointerPressedEventArgs(c, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), c,
            default, 0, new PointerPointProperties(right ? RawInputModifiers.RightMouseButton : RawInputModifiers.LeftMouseButton,
                right ? PointerUpdateKind.RightButtonPressed : PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

    /// <summary>Lets timers and awaited replies run until the condition holds, for up to 10 s.</summary>
    public static async Task Until(Func<bool> done)
    {
        // The condition is checked before every wait, so a condition that is already true returns
        // at once. Otherwise there are 500 rounds of 20 ms each, roughly 10 s plus the time spent
        // running jobs.
        for (int i = 0; i < 500 && !done(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        // A condition still false after the last round fails here as an ordinary assertion.
        Assert.True(done());
    }
}
