using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Threading;
using System.Timers;

namespace WebBinding
{
    /// <summary>
    /// Represents the asynchronous data of an async client-server change request.
    /// </summary>
    internal class ChangeRequestAsyncResult: IAsyncResult
    {
        #region Fields

        private bool _isCompleted;
        private bool _isCompletedSynchronously;

        private object _state;
        private AsyncCallback _callback;

        private HttpContext _context;
        private List<BindingsHandler> _bindingsHandlers;
        /// <summary>
        /// Null when ChangeRequestWaitInterval is 0 and after AsyncComplete releases it.
        /// OnWaitIntervalTimerElapsed treats null as "already completed".
        /// </summary>
        private System.Timers.Timer _waitIntervalTimer;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeRequestAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The async call-back.</param>
        /// <param name="context">The http context.</param>
        /// <param name="state">The state.</param>
        public ChangeRequestAsyncResult(AsyncCallback callback, HttpContext context, Object state)
        {
            _callback = callback;
            _context = context;
            _state = state;

            _isCompleted = false;
            _isCompletedSynchronously = false;
        }

        #endregion

        #region IAsyncResult Members

        /// <summary>
        /// Gets the queried data.
        /// </summary>
        /// <value>
        /// The actual async queried data.
        /// </value>
        public Object AsyncState
        {
            get { return _state; }
        }

        /// <summary>
        /// Gets an async wait handle.
        /// (Not used at this stage.)
        /// </summary>
        /// <value>
        /// The async wait handle.
        /// </value>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            // Always null, so callers must not block on this handle. Completion is signalled only
            // through the callback.
            get { return null; }
        }

        /// <summary>
        /// Gets a value indicating whether the request is completed
        /// synchronously.
        /// </summary>
        /// <value>
        /// <c>true</c> if the request is completed synchronously;
        /// otherwise, <c>false</c>.
        /// </value>
        public bool CompletedSynchronously
        {
            get { return _isCompletedSynchronously; }
        }

        /// <summary>
        /// Gets a value indicating whether the request is completed.
        /// </summary>
        /// <value>
        /// <c>true</c> if the request is completed;
        /// otherwise, <c>false</c>.
        /// </value>
        public bool IsCompleted
        {
            get { return _isCompleted; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Begins the async operation.
        /// </summary>
        public void BeginProcess()
        {
            // Returns at once and the work runs on a thread-pool thread, so CompletedSynchronously
            // always stays false.
            ThreadPool.QueueUserWorkItem(o => Process());
        }

        /// <summary>
        /// Processes the async request.
        /// </summary>
        protected void Process()
        {
            // Get the page id.
            string pageId = _context.Request.Params["pageId"];

            // Get the last changes response.
            string lastChangesResult = _context.Request.Params["lastChangesResult"];

            // De-serialize it.
            JavaScriptSerializer js = new JavaScriptSerializer();
            ServerBindingValuesRespose[] serverValuesResponses =
                js.Deserialize<ServerBindingValuesRespose[]>(lastChangesResult);

            // Update the client values.
            foreach (ServerBindingValuesRespose svr in serverValuesResponses)
            {
                // Bindings the context no longer knows for this page return null and are skipped,
                // so stale ids sent by the client don't fail the request.
                BindingsHandler bh = BinderContext.Instance.GetBindingsHandler(pageId, svr.BindingId);
                if (bh != null)
                {
                    // Client counters are applied before HasUpdatedValue is checked below, so that
                    // check reflects what the client reported it already has.
                    bh.UpdateClientCounters(svr.PropertiesValues);
                }
            }

            // Get the specific bindings to wait for their change.
            _bindingsHandlers = BinderContext.Instance.GetBindingsHandlers(pageId);

            // If there is at least one updated value, respond the server
            // changes right away, in order to request a new change request.
            if (_bindingsHandlers.Any(b => b.HasUpdatedValue))
            {
                // Pending changes are answered without waiting. No timer or event handlers exist
                // on this path, so AsyncComplete is not needed.
                Complete();
                return;
            }

            // Wait for values updates.
            // Create the wait-interval timer.
            uint waitInterval = BinderContext.Instance.ChangeRequestWaitInterval;
            // A value of 0 means no timer: the request waits only for a property change, with no
            // timeout. The interval is in milliseconds.
            if (waitInterval > 0)
            {
                _waitIntervalTimer = new System.Timers.Timer();
                // With AutoReset off, the timer fires at most once.
                _waitIntervalTimer.AutoReset = false;
                _waitIntervalTimer.Interval = waitInterval;
                _waitIntervalTimer.Elapsed += new ElapsedEventHandler(OnWaitIntervalTimerElapsed);
                _waitIntervalTimer.Start();
            }
            
            // Any watched binding's change completes the request. These subscriptions are removed
            // again in AsyncComplete.
            _bindingsHandlers.ForEach(b =>
                {
                    b.PropertyValueChanged += new EventHandler<PropertyValueChangedEventArgs>(OnPropertyValueChanged);
                });
        }

        /// <summary>
        /// Handles the wait-interval timer's Elapsed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The arguments.</param>
        private void OnWaitIntervalTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Avoid the preemptive behavior of the timer,
            // by requesting the action run in its own thread.
            BinderContext.Instance.Invoke(() =>
                {
                    // Skips completion when a property change already ran AsyncComplete and
                    // released the timer, so Complete is not run twice by this path.
                    if (_waitIntervalTimer != null)
                    {
                        AsyncComplete();
                    }
                });
        }

        /// <summary>
        /// Handles the PropertyValueChanged event of the <see cref="BindingsHandler"/>s.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="e">The <see cref="WebBinding.PropertyValueChangedEventArgs"/> instance containing the event data.</param>
        protected void OnPropertyValueChanged(Object source, PropertyValueChangedEventArgs e)
        {
            // A change on any one of the page's bindings completes the whole request.
            AsyncComplete();
        }

        /// <summary>
        /// Stops any async operations and unregister from events.
        /// </summary>
        private void AsyncComplete()
        {
            // Stop the wait-interval timer and release it.
            if (_waitIntervalTimer != null)
            {
                // Removing with a new delegate instance works because delegate removal matches on
                // target and method.
                _waitIntervalTimer.Elapsed -= new ElapsedEventHandler(OnWaitIntervalTimerElapsed);
                _waitIntervalTimer.Close();
                // Clearing the field tells a late Elapsed callback that the request already
                // completed.
                _waitIntervalTimer = null;
            }

            // Unregister from changed events.
            _bindingsHandlers.ForEach(b =>
                {
                    // Once detached, later changes can no longer reach this finished result, and
                    // the handlers stop holding a reference to it.
                    b.PropertyValueChanged -= new EventHandler<PropertyValueChangedEventArgs>(OnPropertyValueChanged);
                });

            Complete();
        }

        /// <summary>
        /// Renders the final data of the request to the client.
        /// </summary>
        protected void Complete()
        {
            // Get the bindings which their value has changed.
            // Perform the serialization using the binder synchronization context.
            BinderContext.Instance.BeginInvoke(() =>
                {
                    // Get the last updated values.
                    List<ServerBindingValuesRespose> updatedValuesResponses =
                    _bindingsHandlers.Where(b => b.HasUpdatedValue).
                        Select(b => new ServerBindingValuesRespose {
                            BindingId = b.BindingId,
                            PropertiesValues = b.GetUpdatedValuesResponses() }).ToList();

                    // Serialize it to return as the response.
                    ThreadPool.QueueUserWorkItem(o =>
                            {
                                // The updated-values list arrives as the work-item state "o".
                                // Serializing and writing run outside the binder context.
                                JavaScriptSerializer js = new JavaScriptSerializer();
                                string lastChanges = js.Serialize(o);
                                this._context.Response.Write(lastChanges);
                                // Marked completed before the callback runs, so the callback
                                // already sees IsCompleted as true.
                                _isCompleted = true;
                                _callback(this);
                            },
                            updatedValuesResponses);    
                });
        }

        #endregion
    }
}
