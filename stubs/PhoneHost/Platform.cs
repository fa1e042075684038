// Stand-in for the Android head / Xamarin.Forms Android platform: the UI thread (a work queue with its own
// SynchronizationContext) and the platform services Xamarin.Forms asks the platform for.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    /// <summary>The phone's UI thread: runs posted work in order; async void handlers and awaits continue on it.</summary>
    sealed class UiLoop : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<(SendOrPostCallback Cb, object State)> queue = new Queue<(SendOrPostCallback, object)>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread thread;
        bool stopped, busy;
        long lastWork;
        int asyncOps;

        /// <summary>Runs on the UI thread each time the queue has just become empty.</summary>
        public Action OnIdle;
        /// <summary>Exceptions thrown by posted work (the phone would crash); the host shows them.</summary>
        public readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Async void methods started on this thread and not finished yet.</summary>
        public int AsyncOps => Volatile.Read(ref asyncOps);

        public UiLoop()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsUiThread => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (gate) { queue.Enqueue((d, state)); Monitor.PulseAll(gate); }
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref asyncOps);
        public override void OperationCompleted() => Interlocked.Decrement(ref asyncOps);

        /// <summary>Runs f on the UI thread and waits for its result (exceptions are rethrown here).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsUiThread) return f();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } }, null);
            if (!done.Task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("the UI thread did not answer within 2 minutes");
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Waits until nothing has run on the UI thread for a while: 150 ms, or 1 s while async handlers are
        /// still running (e.g. waiting on a short delay or on background work) and <paramref name="quick"/> is false.</summary>
        public void Settle(Func<bool> quick, int maxMs = 30000)
        {
            var end = clock.ElapsedMilliseconds + maxMs;
            while (clock.ElapsedMilliseconds < end)
            {
                long need = AsyncOps > 0 && !quick() ? 1000 : 150;
                lock (gate)
                    if (queue.Count == 0 && !busy && clock.ElapsedMilliseconds - lastWork >= need) return;
                Thread.Sleep(10);
            }
        }

        public void Stop()
        {
            lock (gate) { stopped = true; Monitor.PulseAll(gate); }
            if (!IsUiThread) thread.Join(5000);
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                (SendOrPostCallback Cb, object State) item;
                lock (gate)
                {
                    while (queue.Count == 0 && !stopped) Monitor.Wait(gate);
                    if (stopped) return;
                    item = queue.Dequeue();
                    busy = true;
                }
                Run(() => item.Cb(item.State));
                bool idle;
                lock (gate) idle = queue.Count == 0;
                if (idle && OnIdle != null) Run(OnIdle);
                lock (gate) { busy = false; lastWork = clock.ElapsedMilliseconds; }
            }
        }

        void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { lock (Errors) Errors.Add(e); }
        }
    }

    /// <summary>Xamarin.Forms' platform services, as the Android platform would give them.</summary>
    sealed class PlatformServices : IPlatformServices
    {
        readonly UiLoop ui;
        public PlatformServices(UiLoop ui) => this.ui = ui;

        public bool IsInvokeRequired => !ui.IsUiThread;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);

        public Ticker CreateTicker() => new UiTicker(ui);

        /// <summary>DependencyService scans these for [assembly: Dependency].</summary>
        public Assembly[] GetAssemblies()
        {
            _ = typeof(BelbeNia.App).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            var sb = new StringBuilder();
            foreach (var b in MD5.HashData(Encoding.UTF8.GetBytes(input))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Subtitle: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Title: return 22;
                case NamedSize.Header: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            new HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on the phone host");

        /// <summary>What the phone would open (browser, maps).</summary>
        public void OpenUriAction(Uri uri) => DevicePlugins.PhoneLog.Write("open " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ =>
            {
                if (!callback()) timer.Dispose();
                else timer.Change(interval, Timeout.InfiniteTimeSpan);
            }, null), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() { }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>Animation ticker: signals about every 16 ms on the UI thread while animations run.</summary>
    sealed class UiTicker : Ticker
    {
        readonly UiLoop ui;
        Timer timer;
        public UiTicker(UiLoop ui) => this.ui = ui;
        protected override void EnableTimer() => timer = new Timer(_ => ui.Post(__ => SendSignals(), null), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    /// <summary>A phone-sized screen.</summary>
    sealed class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>The platform's system styles: none.</summary>
    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
