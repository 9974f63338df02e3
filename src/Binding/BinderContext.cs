/*
 * Keeps one process-wide registry of server-side binding handlers. They are keyed by page id and
 * then by binding id, and each page has a last-activity time. Handler construction, queued updates
 * and disposal run on a dedicated WPF Dispatcher thread, while callers on other threads share the
 * dictionaries under Locker. A repeating timer evicts pages that have been idle longer than
 * MaxInactivationMilliseconds, disposes their handlers on the dispatcher and raises PageRemoved.
 * The first successful RegisterBinding inserts the "webBindingHandler" route, and every
 * registration raises PageAdded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Web.Mvc;
using System.Web.Routing;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace WebBinding
{
    public class BinderContext : IDisposable
    {
        #region Fields and private properties

        /// <summary>
        /// Static, so the route is inserted at most once per process; it is set by the first
        /// RegisterBinding that passes argument checks.
        /// </summary>
        private static bool _isBinderHandlerRegistered = false;
        /// <summary>
        /// Outer key is the page id and inner key is the binding id; it is read and written only
        /// under Locker.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, BindingsHandler>> _pagesBindings;
        /// <summary>
        /// Holds the last registration or lookup time per page; CollectNotInUsePagesData compares
        /// it with DateTime.Now to pick pages to evict.
        /// </summary>
        private readonly Dictionary<string, DateTime> _pagesLastActionTime;
        /// <summary>
        /// Created at type initialization, so first use of the class already starts the dispatcher
        /// thread and the eviction timer.
        /// </summary>
        private static readonly BinderContext _instance = new BinderContext();
        private Dispatcher _binderDispatcher;
        private Thread _binderDispatcherThread;
        private Timer _gcTimer;
        private uint _garbageCollectionInterval;

        #endregion // Fields and private properties

        #region Construction and management

        /// <summary>
        /// Private contructor
        /// </summary>
        private BinderContext()
        {
            _pagesBindings = new Dictionary<string, Dictionary<string, BindingsHandler>>();
            _pagesLastActionTime = new Dictionary<string, DateTime>();
            Locker = new object();
            this.MaxInactivationMilliseconds = 5 * 60 * 1000; // 5 minutes by default
            // At this point _gcTimer is still null, so the setter only stores the value, which
            // StartGarbageCollectionTimer reads below.
            GarbageCollectionInterval = 10 * 60 * 1000; // 10 minutes by default
            ChangeRequestWaitInterval = 1000; // 1 second by default
            // Blocks until the dispatcher exists, so Invoke and BeginInvoke work as soon as the
            // constructor returns.
            InitializeBinderDispatcher();
            StartGarbageCollectionTimer();
        }

        /// <summary>
        /// Instance. 
        /// </summary>
        public static BinderContext Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Lock object for multithreaded sync
        /// </summary>
        public object Locker { get; private set; }

        /// <summary>
        /// Maximum inactivation time interval for page in milliseconds
        /// </summary>
        public uint MaxInactivationMilliseconds { get; set; }

        /// <summary>
        /// Memory garbage collection timer interval
        /// </summary>
        public uint GarbageCollectionInterval
        {
            get { return _garbageCollectionInterval; }
            set
            {
                _garbageCollectionInterval = value;
                // Keeps a running timer in step with the property; before the timer exists the
                // value is only stored.
                if (_gcTimer != null) _gcTimer.Interval = value;
            }
        }

        /// <summary>
        /// Maximum time interval to wait until change request will be send to client
        /// </summary>
        public uint ChangeRequestWaitInterval { get; set; }

        private void InitializeBinderDispatcher()
        {
            // Hands the Dispatcher from the new thread back to the constructor; without it
            // _binderDispatcher could still be null when the constructor returns.
            AutoResetEvent threadCreateEvent = new AutoResetEvent(false);
            _binderDispatcherThread = new Thread(() =>
                                                    {
                                                        _binderDispatcher = Dispatcher.CurrentDispatcher;
                                                        threadCreateEvent.Set();
                                                        // Blocks this thread processing queued work until
                                                        // InvokeShutdown ends the loop.
                                                        Dispatcher.Run();
                                                    });

            _binderDispatcherThread.Start();
            threadCreateEvent.WaitOne();
        }

        private void ShutdownBinderDispatcher()
        {
            if (_binderDispatcherThread != null && _binderDispatcher != null)
            {
                _binderDispatcher.InvokeShutdown();
                // Waits for the loop to finish before clearing the fields, so a later Invoke or
                // BeginInvoke sees null and does nothing.
                _binderDispatcherThread.Join();
                _binderDispatcher = null;
                _binderDispatcherThread = null;
            }
        }

        public void Invoke(Action a)
        {
            // Runs the action synchronously on the dispatcher thread and does nothing once the
            // dispatcher has been shut down.
            if (_binderDispatcher != null) _binderDispatcher.Invoke(a);
        }

        public void BeginInvoke(Action a)
        {
            // Queues the action and returns at once, so the caller cannot tell when or whether it
            // ran.
            if (_binderDispatcher != null) _binderDispatcher.BeginInvoke(a);
        }

        public event EventHandler<PageEventArgs> PageRemoved;

        private void StartGarbageCollectionTimer()
        {
            _gcTimer = new Timer();
            // Fires every interval rather than once; Elapsed runs on a thread-pool thread, which
            // is why eviction takes Locker.
            _gcTimer.AutoReset = true;
            _gcTimer.Interval = GarbageCollectionInterval;
            _gcTimer.Elapsed += OnGcTimerElapsed;
            _gcTimer.Start();
        }

        private void OnGcTimerElapsed(object sender, ElapsedEventArgs e)
        {
            CollectNotInUsePagesData();
       }

        private void StopGarbageCollectionTimer()
        {
            if (_gcTimer != null)
            {
                _gcTimer.Stop();
                _gcTimer = null;
            }
        }

        private void CollectNotInUsePagesData()
        {
            lock (Locker)
            {
                // ToArray takes a snapshot so entries can be removed while looping. For example,
                // with the default of 300000 ms, a page last touched 360000 ms ago is selected and
                // a page touched 200000 ms ago is kept.
                string[] keysToRemove = _pagesLastActionTime.Where(p => (DateTime.Now - p.Value).TotalMilliseconds > MaxInactivationMilliseconds).Select(p => p.Key).ToArray();
                foreach (string pageKey in keysToRemove)
                {
                    _pagesLastActionTime.Remove(pageKey);
                    if (_pagesBindings.ContainsKey(pageKey))
                    {
                        var bindingsContext = _pagesBindings[pageKey];
                        foreach (var p in bindingsContext)
                        {
                            var h = p.Value;
                            // Disposal is queued to the dispatcher thread that built the handler
                            // and runs after this lock is released; h is a local so each queued
                            // lambda holds its own handler.
                            BeginInvoke(() => h.Dispose());
                        }
                        _pagesBindings.Remove(pageKey);
                    }

                    // Raised inside the lock on the timer thread, once per evicted page, even when
                    // the page had no bindings.
                    EventHandler<PageEventArgs> pageRemoved = PageRemoved;
                    if (pageRemoved != null)
                    {
                        var ea = new PageEventArgs { PageId = pageKey };
                        pageRemoved(this, ea);
                    }
                }
            }
        }

        #endregion // Construction and management

        #region Public methods and events

        public event EventHandler<PageEventArgs> PageAdded;

        public bool RegisterBinding(string pageId, string bindingId, object serverObject, BindingMapping objectBindingMapping, bool overrideIfExist)
        {
            // Invalid arguments register nothing and return false.
            if (string.IsNullOrEmpty(pageId) || string.IsNullOrEmpty(bindingId) || serverObject == null || objectBindingMapping == null) return false;

            if (!_isBinderHandlerRegistered)
            {
                var routeHandler = new Route("webBindingHandler", new BinderRouteHandler());
                // Index 0 puts the route ahead of routes registered earlier, so it is matched
                // first.
                RouteTable.Routes.Insert(0, routeHandler);
                _isBinderHandlerRegistered = true;
            }

            BindingsHandler bindingsHandler = null;

            // The handler is constructed synchronously on the dispatcher thread before any lock is
            // taken.
            Invoke(() => { bindingsHandler = new BindingsHandler(serverObject, objectBindingMapping); });

            bindingsHandler.BindingId = bindingId;

            lock (Locker)
            {
                // Registration counts as activity and restarts the page's idle time.
                _pagesLastActionTime[pageId] = DateTime.Now;

                Dictionary<string, BindingsHandler> bindingsContext;

                if (_pagesBindings.ContainsKey(pageId))
                {
                    bindingsContext = _pagesBindings[pageId];
                }
                else
                {
                    bindingsContext = new Dictionary<string, BindingsHandler>();
                    _pagesBindings[pageId] = bindingsContext;
                }

                // With overrideIfExist false, an existing entry is kept and the new handler is not
                // stored, yet the method still returns true and raises PageAdded.
                if (!bindingsContext.ContainsKey(bindingId) || overrideIfExist)
                {
                    bindingsContext[bindingId] = bindingsHandler;
                }
            }

            // Raised outside the lock for every successful registration, not only when the page is
            // new.
            EventHandler<PageEventArgs> pageAdded = PageAdded;
            if (pageAdded != null)
            {
                var ea = new PageEventArgs { PageId = pageId };
                pageAdded(this, ea);
            }
            return true;
        }

        public BindingsHandler GetBindingsHandler(string pageId, string bindingId)
        {
            // Returns null for empty ids, an unknown page or an unknown binding.
            if (string.IsNullOrEmpty(pageId) || string.IsNullOrEmpty(bindingId)) return null;

            BindingsHandler bindingsHandler = null;

            lock (Locker)
            {
                if (_pagesBindings.ContainsKey(pageId))
                {

                    // Only a lookup on a known page refreshes its activity time, and a miss on the
                    // binding id still counts.
                    _pagesLastActionTime[pageId] = DateTime.Now;

                    var bindingsContext = _pagesBindings[pageId];
                    if (bindingsContext.ContainsKey(bindingId))
                    {
                        bindingsHandler = bindingsContext[bindingId];
                    }
                }
            }

            return bindingsHandler;
        }

        public List<BindingsHandler> GetBindingsHandlers(string pageId)
        {
            // Returns null for an empty id but an empty list for an unknown page; otherwise a new
            // list copied under the lock.
            if (string.IsNullOrEmpty(pageId)) return null;

            List<BindingsHandler> res;

            lock (Locker)
            {
                if (_pagesBindings.ContainsKey(pageId))
                {

                    _pagesLastActionTime[pageId] = DateTime.Now;

                    res = _pagesBindings[pageId].Select(p => p.Value).ToList();
                }
                else
                {
                    res = new List<BindingsHandler>();
                }
            }

            return res;
        }

        public void UpdateProperties(string pageId, PropertiesValuesNotificationData[] propertiesNotification)
        {
            foreach (var pn in propertiesNotification)
            {

                // Each lookup takes Locker and refreshes the page's activity; bindings not found
                // are skipped silently.
                var handler = GetBindingsHandler(pageId, pn.BindingId); 

                if (handler != null)
                {
                    foreach (var p in pn.PropertiesNotifications)
                    {
                        handler.SetCurrentValue(p.PropertyPath, p.NewValue);
                    }
                }
            }
        }

        public void PostPropertiesUpdate(string pageId, PropertiesValuesNotificationData[] propertiesNotification)
        {
            // The update runs later on the dispatcher thread; the array is captured by reference,
            // so later changes by the caller are seen.
            BeginInvoke(() => UpdateProperties(pageId, propertiesNotification));
        }

        public void UpdateCollections(string pageId, CollectionsValuesNotificationData[] collectionsNotification)
        {
            foreach (var cn in collectionsNotification)
            {
                var handler = GetBindingsHandler(pageId, cn.BindingId);
                if (handler != null)
                {
                    foreach (var c in cn.CollectionsNotifications)
                    {
                        // Within each collection notification, the element count is applied before
                        // the property values that follow it.
                        handler.SetCurrentCollectionElementsCount(c.PropertyPath, c.NewCount);

                        foreach (var pcn in c.PropertiesNotifications)
                        {
                            handler.SetCurrentValue(pcn.PropertyPath, pcn.NewValue);
                        }
                    }
                }
            }           
        }

        public void PostCollectionsUpdate(string pageId, CollectionsValuesNotificationData[] collectionsNotification)
        {
           BeginInvoke(() => UpdateCollections(pageId, collectionsNotification));
        }

        #endregion // Public methods and events

        #region IDisposable interface implementation

        public void Dispose()
        {
             // Stopping the timer first keeps eviction from queuing more disposals while the
             // dispatcher shuts down.
             StopGarbageCollectionTimer();
             ShutdownBinderDispatcher();
        }

        ~BinderContext()
        {
            // The static _instance keeps the singleton reachable, so this finalizer does not run
            // while the type is still in use.
            Dispose();
        }

        #endregion // IDisposable interface implementation
    }
}
