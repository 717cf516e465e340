/*
 * Checks that a message arriving while the window is inactive raises a desktop notification and
 * plays a sound. The first message should use the chosen sound file. Once that file is deleted,
 * the second message should fall back to the built-in one.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using WeldeVex.Services;
using Xunit;

namespace WeldeVex.Tests;

public class NotifierTests
{
    [AvaloniaFact]
    public async Task MessageWhileUnfocusedNotifiesAndPlaysTheChosenOrBuiltInSound()
    {
        // Deleting the log first keeps lines from earlier runs from satisfying the waits below.
        File.Delete(Path.Combine(Harness.Root, "aplay.log"));
        var (server, port) = await Harness.ServerWithContacts("bob");
        var w = await Harness.NewWindow(port, show: false).SignIn();
        await Harness.Until(() => w.Names().Length == 1);
        // The window is created with show: false, so it stays inactive, which is the case this
        // test is about.
        Assert.False(w.IsActive);
        w.Select("bob");
        string mine = Path.Combine(Harness.Root, "mine.wav");
        // The sound file only has to exist; it is left empty.
        File.WriteAllText(mine, "");
        LocalStore.Settings.SoundFile = mine;
        var bob = await Harness.Connect(port, "bob");

        await bob.SendMessageAsync("anna", "первое");
        // The wait checks that the aplay log names the chosen file; the notify-send log should
        // then hold the sender and the text.
        await Harness.Until(() => Harness.Log("aplay").Contains("-q " + mine));
        Assert.Contains("-a dralevik bob первое", Harness.Log("notify-send"));

        // With the chosen file gone, the second message has to fall back to the built-in sound in
        // the test's base directory.
        File.Delete(mine);
        await bob.SendMessageAsync("anna", "второе");
        await Harness.Until(() => Harness.Log("aplay").Contains("-q " + Path.Combine(System.AppContext.BaseDirectory, "discord-notification.wav")));
        server.Stop();
    }
}
