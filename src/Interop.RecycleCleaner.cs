/*
 * Wraps a COM component that scans for items and cleans them, exposing it to .NET as the creatable
 * CRecycleCleaner, which maps to CRecycleCleanerClass. Callers start or abort scanning and
 * cleaning through four dispatch methods, and the component reports back through the
 * _IRecycleCleanerEvents callbacks. Adding a .NET handler goes through
 * _IRecycleCleanerEvents_EventProvider, which looks up the component's connection point once,
 * advises a new sink helper for each handler and keeps it with its cookie. The component then
 * calls the sink's methods, and each sink forwards only to the one delegate it holds. Removing a
 * handler, or disposing the provider, unadvises the matching sinks.
 */
namespace RecycleCleaner
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// The members have no bodies here: the extern InternalCall declarations are carried out by the
    /// runtime, which forwards each call to the underlying COM object. ComSourceInterfaces names
    /// _IRecycleCleanerEvents as the interface whose events this class raises.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate), ComSourceInterfaces("RecycleCleaner._IRecycleCleanerEvents\0\0"), ClassInterface(ClassInterfaceType.None), Guid("39EEC235-3E42-4FE3-A1BD-9E71B07E1B07")]
    public class CRecycleCleanerClass : IRecycleCleaner, CRecycleCleaner, _IRecycleCleanerEvents_Event
    {
        // Events
        public virtual extern event _IRecycleCleanerEvents_OnCleaningFinishEventHandler OnCleaningFinish;

        public virtual extern event _IRecycleCleanerEvents_OnCleaningStartEventHandler OnCleaningStart;

        public virtual extern event _IRecycleCleanerEvents_OnErrorEventHandler OnError;

        public virtual extern event _IRecycleCleanerEvents_OnItemChangedEventHandler OnItemChanged;

        public virtual extern event _IRecycleCleanerEvents_OnProgressEventHandler OnProgress;

        public virtual extern event _IRecycleCleanerEvents_OnScaningFinishEventHandler OnScaningFinish;

        public virtual extern event _IRecycleCleanerEvents_OnScaningStartEventHandler OnScaningStart;

        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void ScaningStart();
        /// <summary>
        /// The class's dispatch ids 1 to 4 match those on IRecycleCleaner; calls are resolved by
        /// these ids, so the two must stay in step.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern void ScaningAbort();
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void CleaningStart();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void CleaningAbort();
    }

    /// <summary>
    /// What callers create with new: a CRecycleCleanerClass.
    /// </summary>
    [ComImport, Guid("345987BB-61F5-4E94-92DE-B6E2A9A7617B"), CoClass(typeof(CRecycleCleanerClass))]
    public interface CRecycleCleaner : IRecycleCleaner, _IRecycleCleanerEvents_Event
    {
    }

    /// <summary>
    /// Carries the same GUID as CRecycleCleaner, so the coclass interface and this dispatch
    /// interface name the same COM interface.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable), Guid("345987BB-61F5-4E94-92DE-B6E2A9A7617B")]
    public interface IRecycleCleaner
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void ScaningStart();
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void ScaningAbort();
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        void CleaningStart();
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        void CleaningAbort();
    }

    /// <summary>
    /// Marked InterfaceIsIDispatch, so the component invokes these callbacks by dispatch id (10
    /// through 70). The ids must match the ones the component fires, or its calls will not reach
    /// the sink helper's methods.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FDispatchable), ComImport, Guid("8602D3EF-0E4C-4B9A-8C9F-97CC6632DF1E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IRecycleCleanerEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        void OnError([In] int error);
        /// <summary>
        /// itemName arrives as a BSTR and is marshaled to a .NET string before the sink sees it.
        /// </summary>
        [DispId(20), MethodImpl(MethodImplOptions.InternalCall)]
        void OnProgress([In, MarshalAs(UnmanagedType.BStr)] string itemName, [In] int Progress);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(30)]
        void OnItemChanged([In] int index, [In, MarshalAs(UnmanagedType.BStr)] string itemName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(40)]
        void OnScaningStart();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(50)]
        void OnScaningFinish([In] bool Abort);
        [DispId(60), MethodImpl(MethodImplOptions.InternalCall)]
        void OnCleaningStart();
        [DispId(70), MethodImpl(MethodImplOptions.InternalCall)]
        void OnCleaningFinish([In] bool Abort);
    }

    /// <summary>
    /// The events of _IRecycleCleanerEvents, bound through the provider in ComEventInterface.
    /// </summary>
    [ComEventInterface(typeof(_IRecycleCleanerEvents), typeof(_IRecycleCleanerEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
    public interface _IRecycleCleanerEvents_Event
    {
        /// <summary>
        /// Adding or removing a handler on any of these events is routed by the runtime to the
        /// provider named in ComEventInterface.
        /// </summary>
        event _IRecycleCleanerEvents_OnErrorEventHandler OnError;
        event _IRecycleCleanerEvents_OnProgressEventHandler OnProgress;
        event _IRecycleCleanerEvents_OnItemChangedEventHandler OnItemChanged;
        event _IRecycleCleanerEvents_OnScaningStartEventHandler OnScaningStart;
        event _IRecycleCleanerEvents_OnScaningFinishEventHandler OnScaningFinish;
        event _IRecycleCleanerEvents_OnCleaningStartEventHandler OnCleaningStart;
        event _IRecycleCleanerEvents_OnCleaningFinishEventHandler OnCleaningFinish;
    }

    /// <summary>
    /// Advises a sink helper on the component's connection point for each handler added.
    /// </summary>
    internal sealed class _IRecycleCleanerEvents_EventProvider : _IRecycleCleanerEvents_Event, IDisposable
    {
        // Fields
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Null until the first Advise, which looks the connection point up and then reuses it for
        /// later subscriptions.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Holds one sink per added handler, in order of addition; it is also the lock object for
        /// Advise and Unadvise.
        /// </summary>
        private List<_IRecycleCleanerEvents_SinkHelper> m_aEventSinkHelpers = new List<_IRecycleCleanerEvents_SinkHelper>();

        // Methods
        public _IRecycleCleanerEvents_EventProvider(object pointContainer)
        {
            // The cast throws InvalidCastException if the supplied object does not implement
            // IConnectionPointContainer.
            this.m_ConnectionPointContainer = (IConnectionPointContainer)pointContainer;
        }

        public event _IRecycleCleanerEvents_OnErrorEventHandler OnError
        {
            // Each add builds a new sink with only this delegate set, so a sink serves a single
            // event; adding the same handler twice advises two separate sinks.
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnErrorDelegate = value }); }
            // Removes only the first sink whose delegate equals value, so a handler added twice
            // needs two removes; if nothing matches, nothing happens.
            remove { this.Unadvise(sink => sink.m_OnErrorDelegate == value); }
        }

        public event _IRecycleCleanerEvents_OnProgressEventHandler OnProgress
        {
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnProgressDelegate = value }); }
            remove { this.Unadvise(sink => sink.m_OnProgressDelegate == value); }
        }

        public event _IRecycleCleanerEvents_OnItemChangedEventHandler OnItemChanged
        {
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnItemChangedDelegate = value }); }
            remove { this.Unadvise(sink => sink.m_OnItemChangedDelegate == value); }
        }

        public event _IRecycleCleanerEvents_OnScaningStartEventHandler OnScaningStart
        {
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnScaningStartDelegate = value }); }
            remove { this.Unadvise(sink => sink.m_OnScaningStartDelegate == value); }
        }

        public event _IRecycleCleanerEvents_OnScaningFinishEventHandler OnScaningFinish
        {
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnScaningFinishDelegate = value }); }
            remove { this.Unadvise(sink => sink.m_OnScaningFinishDelegate == value); }
        }

        public event _IRecycleCleanerEvents_OnCleaningStartEventHandler OnCleaningStart
        {
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnCleaningStartDelegate = value }); }
            remove { this.Unadvise(sink => sink.m_OnCleaningStartDelegate == value); }
        }

        public event _IRecycleCleanerEvents_OnCleaningFinishEventHandler OnCleaningFinish
        {
            add { this.Advise(new _IRecycleCleanerEvents_SinkHelper { m_OnCleaningFinishDelegate = value }); }
            remove { this.Unadvise(sink => sink.m_OnCleaningFinishDelegate == value); }
        }

        private void Advise(_IRecycleCleanerEvents_SinkHelper sink)
        {
            lock (this.m_aEventSinkHelpers)
            {
                if (this.m_ConnectionPoint == null)
                {
                    // The connection point is requested by the event interface's GUID;
                    // FindConnectionPoint throws if the component does not expose one for it.
                    Guid riid = typeof(_IRecycleCleanerEvents).GUID;
                    this.m_ConnectionPointContainer.FindConnectionPoint(ref riid, out this.m_ConnectionPoint);
                }
                // Advise runs before the sink is listed, so if it throws the sink is never added;
                // the returned cookie is kept on the sink for the later Unadvise.
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                this.m_aEventSinkHelpers.Add(sink);
            }
        }

        private void Unadvise(Predicate<_IRecycleCleanerEvents_SinkHelper> match)
        {
            lock (this.m_aEventSinkHelpers)
            {
                // Find returns the first match in list order, or null when no sink matches.
                _IRecycleCleanerEvents_SinkHelper sink = this.m_aEventSinkHelpers.Find(match);
                if (sink != null)
                {
                    // The cookie is unadvised before the sink leaves the list; if Unadvise throws,
                    // the sink stays listed.
                    this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                    this.m_aEventSinkHelpers.Remove(sink);
                }
            }
        }

        public void Dispose()
        {
            // The always-true predicate matches the first listed sink, so each pass unadvises and
            // removes one sink until the list is empty; m_ConnectionPoint stays set afterward.
            while (this.m_aEventSinkHelpers.Count > 0)
            {
                this.Unadvise(sink => true);
            }
        }
    }

    /// <summary>
    /// One instance is advised per added handler, and the component calls its methods through
    /// IDispatch. Because every advised sink receives every event but only one delegate is set,
    /// each sink ignores all events except the one it was created for.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
    public sealed class _IRecycleCleanerEvents_SinkHelper : _IRecycleCleanerEvents
    {
        // Fields
        public _IRecycleCleanerEvents_OnErrorEventHandler m_OnErrorDelegate;
        public _IRecycleCleanerEvents_OnProgressEventHandler m_OnProgressDelegate;
        public _IRecycleCleanerEvents_OnItemChangedEventHandler m_OnItemChangedDelegate;
        public _IRecycleCleanerEvents_OnScaningStartEventHandler m_OnScaningStartDelegate;
        public _IRecycleCleanerEvents_OnScaningFinishEventHandler m_OnScaningFinishDelegate;
        public _IRecycleCleanerEvents_OnCleaningStartEventHandler m_OnCleaningStartDelegate;
        public _IRecycleCleanerEvents_OnCleaningFinishEventHandler m_OnCleaningFinishDelegate;
        /// <summary>
        /// Set by IConnectionPoint.Advise and passed back to Unadvise; 0 until the sink has been
        /// advised.
        /// </summary>
        public int m_dwCookie;

        // Methods
        internal _IRecycleCleanerEvents_SinkHelper()
        {
            // Every field starts cleared; the provider then sets exactly one delegate through its
            // object initializer.
            this.m_dwCookie = 0;
            this.m_OnErrorDelegate = null;
            this.m_OnProgressDelegate = null;
            this.m_OnItemChangedDelegate = null;
            this.m_OnScaningStartDelegate = null;
            this.m_OnScaningFinishDelegate = null;
            this.m_OnCleaningStartDelegate = null;
            this.m_OnCleaningFinishDelegate = null;
        }

        public void OnError(int error)
        {
            // A null delegate means this sink belongs to another event, and the call is ignored.
            if (this.m_OnErrorDelegate != null)
            {
                this.m_OnErrorDelegate(error);
                return;
            }
        }

        public void OnProgress(string itemName, int Progress)
        {
            // Forwards itemName and Progress unchanged, and only when this sink was created for
            // OnProgress.
            if (this.m_OnProgressDelegate != null)
            {
                this.m_OnProgressDelegate(itemName, Progress);
                return;
            }
        }

        public void OnItemChanged(int index, string itemName)
        {
            // Forwards index and itemName unchanged to the OnItemChanged handler, if this sink
            // holds one.
            if (this.m_OnItemChangedDelegate != null)
            {
                this.m_OnItemChangedDelegate(index, itemName);
                return;
            }
        }

        public void OnScaningStart()
        {
            if (this.m_OnScaningStartDelegate != null)
            {
                this.m_OnScaningStartDelegate();
                return;
            }
        }

        public void OnScaningFinish(bool Abort)
        {
            // The Abort flag from the component is passed through unchanged.
            if (this.m_OnScaningFinishDelegate != null)
            {
                this.m_OnScaningFinishDelegate(Abort);
                return;
            }
        }

        public void OnCleaningStart()
        {
            if (this.m_OnCleaningStartDelegate != null)
            {
                this.m_OnCleaningStartDelegate();
                return;
            }
        }

        public void OnCleaningFinish(bool Abort)
        {
            // The Abort flag is passed through unchanged to the cleaning-finish handler, if set.
            if (this.m_OnCleaningFinishDelegate != null)
            {
                this.m_OnCleaningFinishDelegate(Abort);
                return;
            }
        }
    }

    /// <summary>
    /// These delegates are hidden from COM, and their signatures mirror the matching
    /// _IRecycleCleanerEvents methods, including the BSTR marshaling on string parameters.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnCleaningFinishEventHandler([In] bool Abort);

    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnCleaningStartEventHandler();

    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnErrorEventHandler([In] int error);

    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnItemChangedEventHandler([In] int index, [In, MarshalAs(UnmanagedType.BStr)] string itemName);

    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnProgressEventHandler([In, MarshalAs(UnmanagedType.BStr)] string itemName, [In] int Progress);

    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnScaningFinishEventHandler([In] bool Abort);

    [ComVisible(false)]
    public delegate void _IRecycleCleanerEvents_OnScaningStartEventHandler();
}
