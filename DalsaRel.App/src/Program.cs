using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// P/Invoke kept in one place.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Lets another process take the foreground. Without this, the running window only ever
    /// flashes on the taskbar when a second process activates it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    public static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>
    /// Passed to AllowSetForegroundWindow so that any process may take the foreground.
    /// </summary>
    public const int ASFW_ANY = -1;

    /// <summary>Sent with no item data — "rediscover everything".</summary>
    public const int SHCNE_ASSOCCHANGED = 0x08000000;

    /// <summary>The items are ID lists; with no items, nothing is passed.</summary>
    public const uint SHCNF_IDLIST = 0;

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    public static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// Flashes the taskbar button until the window comes to the foreground.
    /// </summary>
    public static void Flash(System.Windows.Window window)
    {
        // The handle is zero until the window has been shown, so flashing before that does
        // nothing.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return; // not shown yet
        }

        // cbSize must match the marshalled struct size, or FlashWindowEx rejects the call. uCount
        // at uint.MaxValue with TIMERNOFG keeps flashing until the window comes to the foreground.
        var fi = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = 15, // FLASHW_ALL | FLASHW_TIMERNOFG
            uCount = uint.MaxValue,
            dwTimeout = 0,
        };
        FlashWindowEx(ref fi);
    }

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>
    /// Field order and types must stay exactly as they are, because the layout is read by user32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}

/// <summary>
/// Single process, single window.
///
/// A forwarded launch can arrive at any moment, so <b>receiving, queueing, and
/// acknowledging happen on a background thread immediately</b>, and the window is built
/// later on the UI thread.
/// </summary>
public static class Program
{
    /// <summary>
    /// OLE drag-and-drop requires Apartment STA, so the entry point itself is marked STAThread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var cmd = LaunchCommand.Parse(args);

        // Installer commands deliberately do not forward to a running window or block behind a
        // mutex. A fresh install or an old uninstaller can therefore update the machine state
        // even when this copy of the app is hung.
        if (cmd.Register || cmd.Unregister)
        {
            return RunShellCommand(cmd);
        }

        if (cmd.Uninstall)
        {
            return RunUninstall(cmd.Quiet);
        }

        // While an update is being applied, this launch is handed over to it instead of
        // starting a window.
        if (UpdateChecker.DeferLaunchIfUpdating(cmd.ToArgs()))
        {
            return 0;
        }

        // The mutex is created unowned. It is only held once TryAcquire returns true.
        using var mutex = new Mutex(false, SingleInstance.MutexName);

        // A zero timeout only tests the mutex. Any existing owner sends this launch down the
        // forward path.
        var first = TryAcquire(mutex, TimeSpan.Zero);
        if (!first)
        {
            // Let the running instance bring its window to the foreground.
            NativeMethods.AllowSetForegroundWindow(NativeMethods.ASFW_ANY);

            // The same argument shape is used that a queued message later relaunches with.
            if (SingleInstance.TrySend(cmd.ToArgs(), TimeSpan.FromSeconds(10)))
            {
                return 0;
            }

            // The running process never answered within the timeout. Wait a little longer for
            // it to release the mutex, so this launch can take over as the single instance.
            first = TryAcquire(mutex, TimeSpan.FromSeconds(5));
        }

        // Only the mutex owner listens on the pipe. A process that never gets the mutex still
        // opens a window, but it has no server.
        var server = first ? new SingleInstance.Server() : null;
        server?.Start();

        var code = RunWindow(cmd, server, out var restart, out var update);

        // Launches that arrived while the window was closing are still queued; each one is
        // started again as a fresh process.
        var forwarded = new List<string[]>();
        if (server is not null)
        {
            // The server is stopped before the mutex is released. A newcomer that finds the mutex
            // free starts its own window instead of writing to a pipe nobody will read.
            server.Stop();                // stop accepting from the goodbye on
            mutex.ReleaseMutex();         // and only then free the singleton slot
            // The queue is drained only after Stop, which waits up to 2 seconds for any relay
            // already in flight.
            while (server.TryDequeue(out var queued))
            {
                forwarded.Add(queued);
            }
        }

        // The update only runs when no launch is waiting. If launches are queued, they are
        // relaunched instead and the update is not applied by this process.
        if (update is not null && forwarded.Count is 0)
        {
            // No window is open and the mutex is free, so this process alone performs the
            // update. OnClosed has already saved the settings.
            if (UpdateChecker.Launch(update.Value.Update, restart || update.Value.Restart))
            {
                return code;
            }
        }

        foreach (var queued in forwarded)
        {
            Relaunch(queued);
        }
        // This runs when the update was skipped or UpdateChecker.Launch returned false, and a
        // restart was asked for by the app or by the update.
        if (restart || update is not null && update.GetValueOrDefault().Restart)
        {
            Relaunch([]);
        }
        return code;
    }

    /// <summary>
    /// Kept out of line so the WPF assemblies load only when a window is actually shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunWindow(
        LaunchCommand cmd, SingleInstance.Server? server, out bool restart, out (PreparedUpdate Update, bool Restart)? update)
    {
        var app = new App();
        app.InitializeComponent();
        var window = new MainWindow(cmd);

        if (server is not null)
        {
            // Each message is handed to the UI thread with BeginInvoke, so the pipe thread never
            // waits on the window.
            server.MessageArrived += () => app.Dispatcher.BeginInvoke(() => window.ReceiveForwarded(server));
            // Picks up whatever arrived before the handler was attached.
            app.Dispatcher.BeginInvoke(() => window.ReceiveForwarded(server));
        }

        // Run blocks until the window closes. The out values are read only after that.
        var code = app.Run(window);
        restart = App.RestartRequested;
        update = window.UpdateToInstall is { } prepared ? (prepared, window.RestartForUpdate) : null;
        return code;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunUninstall(bool quiet) => Installation.Uninstall(quiet);

    /// <summary>
    /// A dead owner answers with AbandonedMutexException — which still means the slot is ours.
    /// </summary>
    private static bool TryAcquire(Mutex mutex, TimeSpan timeout)
    {
        try
        {
            // WaitOne on a held mutex blocks for up to the timeout and returns false if it
            // expires.
            return mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            return true;
        }
    }

    /// <summary>
    /// Starts a fresh copy of the app with the given arguments.
    /// </summary>
    private static void Relaunch(string[] args)
    {
        try
        {
            // Each argument goes through ArgumentList, so paths with spaces or quotes reach the
            // new process unsplit.
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            Process.Start(start);
        }
        catch (Exception e)
        {
            App.LogError(e);
        }
    }

    private static int RunShellCommand(LaunchCommand cmd)
    {
        try
        {
            if (cmd.Register)
            {
                // Registers the menu entries for the current executable path and the saved
                // presets. Moving the exe needs a new registration.
                ShellIntegration.Register(Environment.ProcessPath!, SettingsStore.Load().Presets);
                return 0;
            }

            ShellIntegration.Unregister();
            return 0;
        }
        catch (Exception e)
        {
            App.LogError(e);
            return 1;
        }
    }
}

/// <summary>
/// Single-instance and window activation across processes.
/// </summary>
internal static class SingleInstance
{
    /// <summary>
    /// Per-user, per-session name, so another account or session on the same machine still
    /// gets its own slot.
    /// </summary>
    private static readonly string Id = $"DalsaRel-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}".Replace('\\', '_');

    /// <summary>
    /// Local\ scopes the mutex to the session. The pipe uses the bare Id.
    /// </summary>
    public static string MutexName => @"Local\" + Id;

    /// <summary>
    /// Hands the forwarded arguments to the running process. False when nobody answers in
    /// time (either nobody is there or it is hung) — the caller falls back to the mutex.
    /// </summary>
    public static bool TrySend(string[] args, TimeSpan timeout)
    {
        try
        {
            // CurrentUserOnly on both ends means the pipe only connects within the same account.
            using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // A timeout over about 24 days would overflow the cast to int. The calls here pass 10
            // seconds.
            pipe.Connect((int)timeout.TotalMilliseconds);

            // The whole message is one JSON string array, and the server reads until the client
            // closes.
            pipe.Write(JsonSerializer.SerializeToUtf8Bytes(args));
            pipe.Flush();
            pipe.WaitForPipeDrain();   // do not leave scope before the server has read
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Receiving, queueing, and acknowledging happen on a background thread. That way even
    /// the next launch — which could arrive during the startup handshake — is not missed.
    /// </summary>
    public sealed class Server
    {
        private readonly CancellationTokenSource _cts = new();
        private readonly System.Collections.Concurrent.ConcurrentQueue<string[]> _queue = new();

        /// <summary>
        /// Accepts and relays under way, each counted from before its accept. Without this, Stop()
        /// would see an empty queue while an already-accepted final message is still in flight.
        /// </summary>
        private int _inFlight;

        public event Action? MessageArrived;

        public bool TryDequeue(out string[] args) => _queue.TryDequeue(out args!);

        public void Start() => Task.Run(ListenAsync);

        public void Stop()
        {
            _cts.Cancel();
            // A message whose relay was already running reaches the event and the queue even
            // with the server stopped. A client disconnecting during that window cannot block
            // shutdown for long — the bound keeps that guarantee.
            SpinWait.SpinUntil(() => Volatile.Read(ref _inFlight) is 0, TimeSpan.FromSeconds(2));
        }

        private async Task ListenAsync()
        {
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream? connection = null;
                // Counted before the accept, so Stop also waits for a client that has just
                // connected but whose relay has not started yet.
                Interlocked.Increment(ref _inFlight);
                try
                {
                    // The maximum number of instances lets a new instance be created while earlier
                    // connections are still being read on their own tasks.
                    connection = new NamedPipeServerStream(
                        Id,
                        PipeDirection.In,
                        maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                    // Cancellation from Stop ends the loop here, and no more clients are accepted.
                    await connection.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    Interlocked.Decrement(ref _inFlight);
                    connection?.Dispose();
                    return;
                }
                catch (Exception)
                {
                    // Typically a failure to create the pipe instance in the gap between
                    // dispose and the next call — back off and re-create.
                    Interlocked.Decrement(ref _inFlight);
                    connection?.Dispose();
                    await Task.Delay(250, CancellationToken.None);
                    continue;
                }

                // Each connection is read on its own task, so the loop can wait for the next
                // client right away.
                _ = Task.Run(
                        async () =>
                        {
                            try
                            {
                                await using var pipe = connection;
                                using var buffer = new MemoryStream();
                                // CancellationToken.None is used so a message that has already
                                // been accepted is read to the end even after Stop.
                                await pipe.CopyToAsync(buffer, CancellationToken.None);

                                var args = JsonSerializer.Deserialize<string[]>(buffer.ToArray());
                                // Only null is dropped. An empty launch carries no files but
                                // still brings the running window forward.
                                if (args is not null)
                                {
                                    _queue.Enqueue(args);
                                    MessageArrived?.Invoke();
                                }
                            }
                            catch (Exception)
                            {
                                // A broken pipe has to end only that one connection.
                            }
                            finally
                            {
                                // This runs on every path, including a bad JSON read, so Stop's
                                // wait can reach zero.
                                Interlocked.Decrement(ref _inFlight);
                            }
                        },
                        CancellationToken.None);
            }
        }
    }
}
