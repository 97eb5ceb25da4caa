/*
 * STAND-IN for the MAUI platform's main thread: one thread with a work queue that is the app's
 * SynchronizationContext, IDispatcher and IDispatcherProvider, with real delayed work, dispatcher
 * timers and an animation ticker. It counts the delayed work still pending, so the host can wait
 * for what is due.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace CyberShield.Host;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly Action<string> _print;
    private int _pendingDelayed;

    public UiThread(Action<string> print)
    {
        _print = print;
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception ex) { _print("error: " + ex); }
        }
    }

    public void Post(Action work)
    {
        if (!_queue.IsAddingCompleted) _queue.TryAdd(work);
    }

    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke(() => { work(); return 0; });

    /// <summary>True while work given to DispatchDelayed has not yet run.</summary>
    public bool DelayedWorkPending => _pendingDelayed > 0;

    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { Post(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref _pendingDelayed);
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            timer!.Dispose();
            Post(() => { Interlocked.Decrement(ref _pendingDelayed); action(); });
        });
        timer.Change(delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher GetForCurrentThread() => this;

    public void Dispose() => _queue.CompleteAdding();

    /// <summary>A repeating or one-shot timer whose ticks run on the UI thread, never piling up.</summary>
    private sealed class UiTimer : IDispatcherTimer
    {
        private readonly UiThread _ui;
        private Timer? _timer;
        private int _queued;

        public UiTimer(UiThread ui) => _ui = ui;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref _queued, 1) == 1) return;
                _ui.Post(() =>
                {
                    _queued = 0;
                    if (!IsRunning) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                });
            }, null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>The animation ticker: about 60 frames a second on the UI thread while animations run.</summary>
    public sealed class UiTicker : ITicker
    {
        private readonly IDispatcherTimer _timer;

        public UiTicker(UiThread ui)
        {
            _timer = ui.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(16);
            _timer.Tick += (_, _) => Fire?.Invoke();
        }

        public bool IsRunning => _timer.IsRunning;
        public bool SystemEnabled => true;
        public int MaxFps { get; set; } = 60;
        public Action? Fire { get; set; }
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }
}
