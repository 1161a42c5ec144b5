/*
 * Drives the recycle cleaner against a throwaway trash folder and checks the order of its events
 * through one log string. The constructor builds a two-item bin, points XDG_DATA_HOME at it and
 * hooks every event through the COM event provider, so each handler appends a token. Each test
 * then starts a scan or clean, sometimes aborting from inside a handler, and compares the log.
 * Dispose unhooks the provider.
 */
namespace RecycleCleaner.Tests;

using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// Each test has its own trash under XDG_DATA_HOME, which is process-wide: they stay in one class.
/// </summary>
public class RecycleCleanerTests : IDisposable
{
    // Fields
    private readonly string trash = Path.GetTempPath() + Path.GetRandomFileName() + "/Trash/";
    private readonly CRecycleCleaner cleaner = new CRecycleCleaner();
    private readonly _IRecycleCleanerEvents_Event events;
    private string log = string.Empty;

    // Methods
    public RecycleCleanerTests()
    {
        foreach (string name in new[] { "files/a", "files/b/x", "info/a.trashinfo", "info/b.trashinfo" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.trash + name));
            File.WriteAllText(this.trash + name, name);
        }
        // The path ends in Trash/, so adding .. makes the random temp folder the data home whose
        // Trash subfolder the cleaner reads.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.trash + "..");
        Type provider = typeof(_IRecycleCleanerEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
        // Created by hand as in the example; disposing it in Dispose unhooks the handlers.
        this.events = (_IRecycleCleanerEvents_Event)Activator.CreateInstance(provider, this.cleaner);
        this.events.OnScaningStart += () => this.log += "scan,";
        this.events.OnCleaningStart += () => this.log += "clean,";
        this.events.OnItemChanged += (index, itemName) => this.log += index + itemName + ",";
        this.events.OnProgress += (itemName, progress) => this.log += progress + ",";
        this.events.OnError += error => this.log += "error" + error + ",";
        this.events.OnScaningFinish += abort => this.log += abort;
        this.events.OnCleaningFinish += abort => this.log += "cleaned" + abort;
    }

    public void Dispose()
    {
        ((IDisposable)this.events).Dispose();
    }

    [Fact]
    public void ScanReportsEachItem()
    {
        this.cleaner.ScaningStart();
        // Progress is items done over two, times 100: 50 after a, 100 after b.
        Assert.Equal("scan,0a,50,1b,100,False", this.log);
    }

    [Fact]
    public void ScaningAbortStopsAfterThatItem()
    {
        // Aborting inside the first item still lets its progress of 50 through before the finish
        // reports True.
        this.events.OnItemChanged += (index, itemName) => this.cleaner.ScaningAbort();
        this.cleaner.ScaningStart();
        Assert.Equal("scan,0a,50,True", this.log);
    }

    [Fact]
    public void CleaningEmptiesTheBin()
    {
        this.cleaner.CleaningStart();
        Assert.Equal("clean,0a,50,1b,100,cleanedFalse", this.log);
        // This count includes directories, so only two entries remain under the trash.
        Assert.Equal(2, Directory.GetFileSystemEntries(this.trash, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void CleaningAbortLeavesTheRest()
    {
        this.events.OnProgress += (itemName, progress) => this.cleaner.CleaningAbort();
        this.cleaner.CleaningStart();
        Assert.Equal("clean,0a,50,cleanedTrue", this.log);
        // Of the four files written, two remain.
        Assert.Equal(2, Directory.GetFiles(this.trash, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void MissingBinRaisesOnError()
    {
        Directory.Delete(this.trash, true);
        this.cleaner.ScaningStart();
        Assert.Equal("scan,error2,False", this.log);
    }

    [Fact]
    public void RemovedHandlersAreCalledNoMore()
    {
        _IRecycleCleanerEvents_OnScaningStartEventHandler handler = () => this.log += "removed,";
        // Disposing first unhooks the constructor's handlers, so nothing at all reaches the log.
        this.Dispose();
        this.events.OnScaningStart += handler;
        this.events.OnScaningStart -= handler;
        this.cleaner.ScaningStart();
        Assert.Empty(this.log);
    }
}
