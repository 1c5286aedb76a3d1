// Part of the Android stand-in: the UI thread's looper. Work posted from any thread waits in a
// queue that the host runs on the thread that installed the device, as Android's main looper
// does; timers run on the host's clock (HostClock), which `wait` moves on at once.
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace AndroidStandIn
{
    /// <summary>
    /// Real time plus an offset that the host adds to; timers fall due against it.
    /// </summary>
    public sealed class HostClock : TimeProvider
    {
        private readonly DateTimeOffset _start = DateTimeOffset.UtcNow;
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();

        public TimeSpan Offset { get; private set; }

        public override DateTimeOffset GetUtcNow() => _start + _elapsed.Elapsed + Offset;

        public void MoveOn(TimeSpan by) => Offset += by;
    }

    public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
    {
        private readonly HostSynchronizationContext _context;
        private Thread _thread = Thread.CurrentThread;
        private readonly ConcurrentQueue<Action> _queue = new();
        private readonly AutoResetEvent _posted = new(false);
        private readonly List<HostTimer> _timers = new();
        private static int _httpInFlight;
        private int _handlersRunning;

        static HostDispatcher()
        {
            // HttpClient reports each request's start and stop here; a request in flight means the
            // app is not idle yet.
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref _httpInFlight);
                        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref _httpInFlight);
                    }), name => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }));
        }

        public HostDispatcher(HostClock clock)
        {
            Clock = clock;
            _context = new HostSynchronizationContext(this);
            Loop();
        }

        /// <summary>
        /// The thread that runs the queue is the UI thread, with the UI thread's context.
        /// </summary>
        private void Loop()
        {
            _thread = Thread.CurrentThread;
            if (SynchronizationContext.Current != _context)
                SynchronizationContext.SetSynchronizationContext(_context);
        }

        public HostClock Clock { get; }

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            _queue.Enqueue(action);
            _posted.Set();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            var timer = new HostTimer(this) { Interval = delay, IsRepeating = false };
            timer.Tick += (s, e) => action();
            timer.Start();
            return true;
        }

        public IDispatcherTimer CreateTimer() => new HostTimer(this);

        public IDispatcher GetForCurrentThread() => this;

        internal void HandlerStarted(int change) => Interlocked.Add(ref _handlersRunning, change);

        internal void Track(HostTimer timer, bool running)
        {
            lock (_timers)
            {
                _timers.Remove(timer);
                if (running) _timers.Add(timer);
            }
        }

        /// <summary>
        /// Runs what is queued now, and the ticks of timers that are due.
        /// </summary>
        public bool RunPending()
        {
            var ran = false;
            while (_queue.TryDequeue(out var action))
            {
                ran = true;
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine($"[android] unhandled on the UI thread: {ex}"); }
            }
            HostTimer due;
            lock (_timers)
                due = _timers.Where(t => t.DueAt <= Clock.GetUtcNow()).OrderBy(t => t.DueAt).FirstOrDefault();
            if (due != null)
            {
                due.Fire();
                ran = true;
            }
            return ran;
        }

        /// <summary>
        /// Does the action on the UI thread, then runs the queue until the app has been idle for
        /// a short while: nothing queued, no web request in flight, no work waiting in the thread
        /// pool, and no async handler of the UI thread still running, unless it waits for the
        /// user's answer to a dialog or has waited five seconds with nothing else going on.
        /// </summary>
        public void RunUntilIdle(Action action = null, TimeSpan? timeout = null)
        {
            Loop();
            action?.Invoke();
            var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
            var quietSince = DateTime.UtcNow;
            var activeSince = DateTime.UtcNow;
            while (DateTime.UtcNow < end)
            {
                var working = RunPending() || Volatile.Read(ref _httpInFlight) > 0 || ThreadPool.PendingWorkItemCount > 0;
                if (working) activeSince = DateTime.UtcNow;
                var handling = Volatile.Read(ref _handlersRunning) > 0 && AndroidDevice.Dialogs.Count == 0 && DateTime.UtcNow - activeSince < TimeSpan.FromSeconds(5);
                if (working || handling)
                    quietSince = DateTime.UtcNow;
                else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(150))
                    return;
                _posted.WaitOne(10);
            }
        }

        /// <summary>
        /// Runs the queue for the given real time, then until idle: what the app does in the
        /// background (threads of its own, delays off the UI thread) gets the time it takes.
        /// </summary>
        public void Settle(TimeSpan span)
        {
            RunUntil(() => false, span);
            RunUntilIdle();
        }

        /// <summary>
        /// Runs the queue until the condition holds or the timeout passes.
        /// </summary>
        public bool RunUntil(Func<bool> condition, TimeSpan? timeout = null)
        {
            Loop();
            var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
            while (DateTime.UtcNow < end)
            {
                RunPending();
                if (condition()) return true;
                _posted.WaitOne(10);
            }
            return condition();
        }

        /// <summary>
        /// Moves the clock on by the given time at once, running every timer tick that falls due
        /// on the way, each with the app left to settle after it.
        /// </summary>
        public void Wait(TimeSpan span)
        {
            var target = Clock.GetUtcNow() + span;
            while (true)
            {
                HostTimer next;
                lock (_timers)
                    next = _timers.Where(t => t.DueAt <= target).OrderBy(t => t.DueAt).FirstOrDefault();
                if (next == null) break;
                RunUntilIdle(() =>
                {
                    var gap = next.DueAt - Clock.GetUtcNow();
                    if (gap > TimeSpan.Zero) Clock.MoveOn(gap);
                    RunPending();
                });
            }
            var rest = target - Clock.GetUtcNow();
            if (rest > TimeSpan.Zero) Clock.MoveOn(rest);
            Settle(TimeSpan.FromSeconds(1.5));
        }

        private sealed class Observer<T>(Action<T> onNext) : IObserver<T>
        {
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => onNext(value);
        }
    }

    public sealed class HostTimer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        internal DateTimeOffset DueAt { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            IsRunning = true;
            DueAt = dispatcher.Clock.GetUtcNow() + Interval;
            dispatcher.Track(this, true);
        }

        public void Stop()
        {
            IsRunning = false;
            dispatcher.Track(this, false);
        }

        internal void Fire()
        {
            if (IsRepeating) DueAt += Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            else Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The UI thread's context: continuations go to the queue, and async void handlers started on
    /// it are counted while they run.
    /// </summary>
    internal sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
    {
        public override void OperationStarted() => dispatcher.HandlerStarted(+1);

        public override void OperationCompleted() => dispatcher.HandlerStarted(-1);

        public override void Post(SendOrPostCallback d, object state) => dispatcher.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (!dispatcher.IsDispatchRequired) { d(state); return; }
            using var done = new ManualResetEventSlim();
            dispatcher.Dispatch(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
