namespace RecycleCleaner.Example;

using System;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Scans the Recycle Bin, printing each item and the progress, then empties it.
/// </summary>
public static class Program
{
    // Methods
    public static void Main()
    {
        CRecycleCleaner cleaner = new CRecycleCleaner();
        // Mono binds no COM events: this does the runtime's part.
        Type provider = typeof(_IRecycleCleanerEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
        _IRecycleCleanerEvents_Event events = (_IRecycleCleanerEvents_Event)Activator.CreateInstance(provider, cleaner);
        events.OnProgress += (itemName, progress) => Console.WriteLine(progress + "% " + itemName);
        events.OnScaningFinish += abort => Console.WriteLine("Scanned, aborted: " + abort);
        events.OnCleaningFinish += abort => Console.WriteLine("Emptied, aborted: " + abort);
        events.OnError += error => Console.WriteLine("Error " + error);
        cleaner.ScaningStart();
        cleaner.CleaningStart();
    }
}
