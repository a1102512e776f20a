/*
 * Checks that CustomTitleFileWatcher raises Changed for changes to one watched file and to its
 * folder, and for nothing else. Each Changed event releases a semaphore. RaisesChanged drains old
 * signals, runs an action and waits for a new signal, so each assertion counts only the event its
 * own action caused.
 */
using System;
using System.IO;
using System.Threading;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public sealed class CustomTitleFileWatcherTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("watcher-").FullName;
    /// <summary>
    /// Counts Changed events: the handler releases it once per event.
    /// </summary>
    private readonly SemaphoreSlim _changed = new(0);

    public void Dispose() => Directory.Delete(_root, true);

    private CustomTitleFileWatcher StartWatching(string path)
    {
        var watcher = new CustomTitleFileWatcher(path);
        watcher.Changed += (_, _) => _changed.Release();
        watcher.Start();
        return watcher;
    }

    /// <summary>
    /// Runs the action and tells whether Changed was raised within a few seconds.
    /// </summary>
    private bool RaisesChanged(Action action)
    {
        // Wait for 300 ms slices until no signal is left over, so an event from an earlier action
        // is not credited to the next one.
        while (_changed.Wait(300))
        {
        }
        action();
        // Gives up to five seconds for the event to arrive.
        return _changed.Wait(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ChangedIsRaisedForTheFileAndItsFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "rules")).FullName;
        var path = Path.Combine(folder, "rules.txt");
        var watcher = StartWatching(path);

        Assert.True(RaisesChanged(() => File.WriteAllText(path, "a")), "created");
        Assert.True(RaisesChanged(() => File.AppendAllText(path, "b")), "changed");
        Assert.True(RaisesChanged(() => File.Move(path, path + ".old")), "renamed away");
        Assert.True(RaisesChanged(() => File.Move(path + ".old", path)), "renamed back");
        // Renaming the folder away and back also raises Changed, so the watcher follows the folder
        // as well as the file.
        Assert.True(RaisesChanged(() => Directory.Move(folder, folder + "-moved")), "folder renamed away");
        Assert.True(RaisesChanged(() => Directory.Move(folder + "-moved", folder)), "folder renamed back");
        Assert.True(RaisesChanged(() => File.Delete(path)), "deleted");

        watcher.Stop();
        // Once stopped, creating the file raises nothing.
        Assert.False(RaisesChanged(() => File.WriteAllText(path, "c")), "after stop");
    }

    [Fact]
    public void ASameNamedFileInAnotherFolderIsIgnored()
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "rules")).FullName, "rules.txt");
        var other = Directory.CreateDirectory(Path.Combine(_root, "other")).FullName;
        var watcher = StartWatching(path);

        // Writing a file with the same name in a sibling folder must not raise Changed.
        Assert.False(RaisesChanged(() => File.WriteAllText(Path.Combine(other, "rules.txt"), "x")));
        watcher.Stop();
    }
}
