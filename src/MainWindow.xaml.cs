/*
 * Runs the kiosk player window. It is a borderless, topmost, always-maximised WPF window that
 * hosts a WebView2 control, which loads a web bundle from a local folder mapped to a virtual host.
 * The constructor sets up power, input, close-message and focus-yield handling, and the Loaded
 * event starts InitAsync. InitAsync creates or reuses the browser environment, wires the
 * navigation and process events, builds the native bridge, registers a boot script that carries
 * the per-process token and the BridgeShim JavaScript, then maps the active bundle folder and
 * navigates. Process crashes, failed navigations and init timeouts go through one RecoveryPolicy,
 * which either retries after a backoff or escalates to a relaunch, sometimes with a profile
 * quarantine and bundle rollback. The boot script is swapped under its own gate whenever the
 * bundle folder is remapped or the page's device token changes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace Solmerex.Player;

public partial class MainWindow : Window
{
    // Ceiling on each async WebView2 init phase (environment creation and
    // control init). A phase that never completes would leave the window
    // blank while the process stays alive, so a timeout relaunches instead.
    private static readonly TimeSpan InitTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// The current native bridge, bound to the current WebView. It is null between
    /// RebuildWebViewControl and the next bridge construction, and OnWebMessageReceived drops
    /// messages during that gap.
    /// </summary>
    private SolmerexBridge? _bridge;
    /// <summary>
    /// Cancelled from the window's Closing event. This stops the UsbReset watcher that was started
    /// with its token in the constructor.
    /// </summary>
    private CancellationTokenSource _resetCts;
    /// <summary>
    /// InitAsyncCore asks this with the current CoreWebView2 whether to register the boot script.
    /// Later swaps after a token change or a remap bypass it and go through ReplaceBootScriptAsync.
    /// </summary>
    private readonly OncePerTarget _bootScriptOnce = new();
    /// <summary>
    /// Bundle slot manager. It counts launches, supplies the folder to serve and the active core
    /// version, and arms a rollback when an unconfirmed bundle misbehaves.
    /// </summary>
    private readonly WindowsBundleManager _bundles = new();
    // Per-process capability token. The boot script hands it to the page and
    // the bridge drops messages that don't carry it.
    private readonly string _bridgeToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    // Id of the CURRENTLY registered boot script. Remembered
    // so a bundle promote can swap the shim before a later guest navigation.
    private string? _bootScriptId;
    // The content folder the virtual host is ALREADY mapped to. See
    // ReloadOntoActiveSlot.
    private string? _mappedAssetsDir = null;
    // LAN neighbour mesh — UDP-multicast discovery, started on the first
    // WebView2 init and handed to the bridge (getNeighbors).
    private NeighborDiscovery? _neighbors;
    /// <summary>
    /// Set by the first InitAsyncCore run. Because it is never cleared, every later init in the
    /// same process is treated as a rebuild: the control is replaced and the bundle manager is told
    /// about an unconfirmed rebuild.
    /// </summary>
    private bool _bundleLaunchCounted;
    /// <summary>
    /// Serialises InitAsync. A ProcessFailed-triggered re-init therefore cannot interleave with the
    /// Loaded init or another re-init on the same control.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    /// <summary>
    /// Serialises boot-script swaps. The token mirror, the remap path and the bridge callback can
    /// each call ReplaceBootScriptAsync, and without the gate two remove/add pairs could interleave
    /// and leave two scripts registered.
    /// </summary>
    private readonly SemaphoreSlim _bootScriptGate = new(1, 1);
    // Every ProcessFailed / failed-navigation recovery goes through this
    // policy, which bounds the retries before escalating to a relaunch.
    private readonly RecoveryPolicy _recovery = new();
    /// <summary>
    /// Values read from assets/config.json. ReadConfig returns empty strings for all three when the
    /// file cannot be read.
    /// </summary>
    private record Config(string ApiBase, string SentryDsn, string SentryRelease);
    /// <summary>
    /// Cached config. Readers fall back to ReadConfig when it is still null, so they work even
    /// before InitAsyncCore has run.
    /// </summary>
    private Config? _config;
    // file:// URI of index.html, used when the virtual-host mapping fails;
    // NavGuard allows it. Null until then.
    private string? _fallbackFileUri;
    // Reused across control rebuilds; cleared after a profile quarantine.
    private Microsoft.Web.WebView2.Core.CoreWebView2Environment? _env;

    // Focus yield: while an operator is using another window the player
    // drops Topmost and rechecks on a timer.
    private bool _yielding;
    /// <summary>
    /// Environment.TickCount64 in milliseconds when the current yield began. It is monotonic, so
    /// the yield timer's elapsed time is unaffected by clock changes.
    /// </summary>
    private long _yieldStartedTick;
    /// <summary>
    /// Created lazily on the first yield and reused afterwards, so its Tick handler is attached
    /// exactly once. EndYield stops it and BeginYield restarts it.
    /// </summary>
    private DispatcherTimer? _yieldTimer;

    /// <summary>
    /// Aliases NavGuard's host name. The folder mapping, the navigation URL and the navigation
    /// allow-list therefore agree on one host.
    /// </summary>
    private const string VirtualHost = NavGuard.VirtualHost;

    /// <summary>
    /// The order in the constructor matters. XAML parts must exist before anything touches the
    /// window, and power and cursor settings are applied before the window is shown. Every
    /// lifecycle handler is attached here, so they are in place before Loaded fires InitAsync.
    /// </summary>
    public MainWindow()
    {
        // Builds the XAML tree, including WebView and WebViewHost, which InitAsyncCore and
        // RebuildWebViewControl use later.
        InitializeComponent();
        Title = Brand.Current.ProductName;
        UsbReset.ScanAndApply();
        // ES_CONTINUOUS keeps the system-required and display-required flags in force on this
        // thread until they are changed again. This stops Windows from sleeping or blanking the
        // display while the player runs.
        NativePower.SetThreadExecutionState(
            NativePower.EXECUTION_STATE.ES_CONTINUOUS
            | NativePower.EXECUTION_STATE.ES_SYSTEM_REQUIRED
            | NativePower.EXECUTION_STATE.ES_DISPLAY_REQUIRED);
        // A signage screen shows no pointer. The cursor is hidden for this window only.
        Cursor = Cursors.None;
        _resetCts = new CancellationTokenSource();
        // The watcher runs for the life of the window and stops when _resetCts is cancelled on
        // Closing.
        UsbReset.WatchAsync(_resetCts.Token);
        Closing += (_, _) => _resetCts.Cancel();
        // Each Closing handler wraps its own work in a try. A throwing Stop in one handler then
        // cannot keep the later handlers from running or abort the close.
        Closing += (_, _) =>
        {
            try { _neighbors?.Stop(); } catch { }
        };
        Closing += (_, _) =>
        {
            try { LanEndpoint.Shared.Stop(); } catch { }
        };
        // Deferred to Loaded because WebView2 initialisation needs the control to be in a live,
        // rendered window.
        Loaded += async (_, _) => await InitAsync();
        // Swallow system keys (Alt combinations, Alt+F4).
        PreviewKeyDown += (_, e) =>
        {
            // WPF reports any key pressed with Alt held as Key.System, with the real key in
            // SystemKey. Marking these handled stops Alt+F4 and Alt menus from reaching the
            // window.
            if (e.Key == Key.System || e.SystemKey == Key.F4)
            {
                e.Handled = true;
            }
        };
        // Losing activation either re-pins the window at once or starts a focus yield, depending
        // on FocusYieldPolicy.
        Deactivated += (_, _) => OnDeactivated();
        // Regaining activation ends any yield. EndYield is a no-op when no yield is in progress,
        // so the frequent activations from ReassertFullscreen cost nothing.
        Activated += (_, _) => EndYield();
        // Runs one forced re-maximise after first render, so the maximised size is applied on the
        // monitor the window actually landed on.
        ContentRendered += (_, _) => ReassertFullscreen(true);
        // Any move away from Maximized, such as a minimise or restore, snaps back at once. The
        // exception is during a yield, when the operator may legitimately shrink or hide the
        // player.
        StateChanged += (_, _) =>
        {
            if (WindowState != System.Windows.WindowState.Maximized && !_yielding)
            {
                ReassertFullscreen(false);
            }
        };
        // Started from the constructor, so the first liveness mark lands before any WebView2 work.
        StartLivenessBeacon();
    }

    /// <summary>
    /// The window handle exists only from this point, which is why the message hook is attached
    /// here and not in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            // A failure to hook is ignored. The window then simply runs without close-message
            // filtering.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProcHook);
        }
        catch { }
    }

    /// <summary>
    /// The hook always returns IntPtr.Zero and signals its decision only through handled. Messages
    /// that IsCloseMessage rejects pass straight through. For close messages, setting handled stops
    /// WPF from processing them, which is how a close is swallowed. The decision also takes
    /// CloseAllowed and whether maintenance mode is active at this moment into account.
    /// </summary>
    private static IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (!KioskCloseGuard.IsCloseMessage(msg, wParam))
        {
            return IntPtr.Zero;
        }
        if (KioskCloseGuard.ShouldSwallow(msg, wParam, KioskCloseGuard.CloseAllowed, MaintenanceMode.IsActive(DateTimeOffset.UtcNow)))
        {
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The first mark is written immediately, then one every 30 seconds. DispatcherTimer ticks run
    /// on the UI thread, so a wedged UI thread also stops the marks, and anything reading them can
    /// tell the window is no longer servicing its dispatcher.
    /// </summary>
    private void StartLivenessBeacon()
    {
        KioskLiveness.MarkAlive(null);
        var timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => KioskLiveness.MarkAlive(null);
        timer.Start();
    }

    /// <summary>
    /// The policy sees how long ago the last user input happened. Its Reassert answer pulls the
    /// window back to the front at once; any other answer starts a yield. If the policy or the
    /// input query throws, the catch falls back to reasserting, so a failure never leaves the
    /// player hidden.
    /// </summary>
    private void OnDeactivated()
    {
        try
        {
            if (FocusYieldPolicy.OnDeactivated(NativeInput.LastInputAge()) == FocusYieldPolicy.Action.Reassert)
            {
                ReassertFullscreen(false);
                return;
            }
            BeginYield();
        }
        catch
        {
            try { ReassertFullscreen(false); } catch { }
        }
    }

    /// <summary>
    /// While yielding, Topmost is off so the operator's window can sit above the player. The
    /// recheck timer asks the policy, on each tick, whether input has gone quiet or the yield has
    /// lasted long enough to reclaim the screen.
    /// </summary>
    private void BeginYield()
    {
        _yielding = true;
        _yieldStartedTick = Environment.TickCount64;
        try { Topmost = false; } catch { }
        if (_yieldTimer == null)
        {
            _yieldTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = FocusYieldPolicy.RecheckInterval };
            _yieldTimer.Tick += (_, _) =>
            {
                // For example, a yield started at tick 1,000,000 and checked at tick 1,045,000
                // gives 45 seconds elapsed, which the policy weighs together with the last input
                // age.
                TimeSpan elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - _yieldStartedTick);
                if (FocusYieldPolicy.WhileYielding(NativeInput.LastInputAge(), elapsed) == FocusYieldPolicy.Action.Reassert)
                {
                    // EndYield runs first so _yielding is already false when ReassertFullscreen
                    // changes WindowState. The StateChanged handler then treats that change as a
                    // normal kiosk correction.
                    EndYield();
                    ReassertFullscreen(false);
                }
            };
        }
        _yieldTimer.Start();
    }

    private void EndYield()
    {
        // Activated fires on every activation, including the one ReassertFullscreen causes, so the
        // method only does work when a yield is actually in progress.
        if (!_yielding) return;
        _yielding = false;
        try { _yieldTimer?.Stop(); } catch { }
        // Restores the pin dropped in BeginYield. A window the operator left restored or minimised
        // is then brought back to full screen.
        try { Topmost = true; } catch { }
        if (WindowState != System.Windows.WindowState.Maximized)
        {
            ReassertFullscreen(false);
        }
    }

    // Re-assert fullscreen: bounce Topmost so the window is re-pinned above
    // others, re-maximise (through Normal when forced, so WPF re-applies it to
    // the monitor the window is on) and take activation.
    private void ReassertFullscreen(bool force = false)
    {
        // Setting Topmost false and then true moves the window back to the top of the topmost
        // band, even when it was already flagged topmost.
        try
        {
            Topmost = false;
            Topmost = true;
            // With force on an already maximised window, the state goes Normal and then Maximized
            // again. For example, ContentRendered on a window that opened maximised on the wrong
            // bounds ends up maximised on its current monitor.
            if (force && WindowState == System.Windows.WindowState.Maximized)
            {
                WindowState = System.Windows.WindowState.Normal;
            }
            if (WindowState != System.Windows.WindowState.Maximized)
            {
                WindowState = System.Windows.WindowState.Maximized;
            }
            Activate();
        }
        catch { /* best-effort — never kill the host for a window-state tweak */ }
    }

    /// <summary>
    /// Every init, whether the first from Loaded or a recovery from OnProcessFailed, enters through
    /// this gate. The release in finally keeps the gate usable even if InitAsyncCore throws.
    /// </summary>
    private async Task InitAsync()
    {
        await _initGate.WaitAsync();
        try
        {
            await InitAsyncCore();
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>
    /// Races the task against a 90-second delay. If the delay wins, it throws a TimeoutException
    /// with a message such as "WebView2 control init did not complete within 90s", and the original
    /// task is left running. ConfigureAwait(true) keeps the continuation on the UI thread, which
    /// WebView2 calls require.
    /// </summary>
    private static async Task<T> WithInitTimeout<T>(Task<T> task, string what)
    {
        if (await Task.WhenAny(task, Task.Delay(InitTimeout)).ConfigureAwait(true) != task)
        {
            throw new TimeoutException($"WebView2 {what} did not complete within {InitTimeout.TotalSeconds}s");
        }
        return await task.ConfigureAwait(true);
    }

    /// <summary>
    /// Same race as the generic overload, for tasks that return no value, such as
    /// EnsureCoreWebView2Async.
    /// </summary>
    private static async Task WithInitTimeout(Task task, string what)
    {
        if (await Task.WhenAny(task, Task.Delay(InitTimeout)).ConfigureAwait(true) != task)
        {
            throw new TimeoutException($"WebView2 {what} did not complete within {InitTimeout.TotalSeconds}s");
        }
        await task.ConfigureAwait(true);
    }

    /// <summary>
    /// These Chromium switches stop the browser from throttling timers and rendering when the
    /// window is occluded or backgrounded. They also let media autoplay without a user gesture,
    /// which an unattended screen never supplies.
    /// </summary>
    private static CoreWebView2EnvironmentOptions BuildEnvironmentOptions()
    {
        string args = "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows --disable-background-timer-throttling --autoplay-policy=no-user-gesture-required";
        return new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = args };
    }

    // Replaces the WebView2 control with a fresh one (the old one's core is
    // dead after a browser-process exit) and drops everything bound to it.
    private void RebuildWebViewControl()
    {
        // The old control is taken off the visual tree before the fresh one is added, so only one
        // WebView2 is ever hosted.
        WebView2 old = WebView;
        try { WebViewHost.Children.Remove(old); } catch { }
        var fresh = new WebView2();
        WebView = fresh;
        WebViewHost.Children.Add(fresh);
        // The bridge and boot-script id belonged to the dead core. They are cleared so the next
        // init builds a new bridge and OncePerTarget registers a fresh script.
        try { _bridge?.Detach(); } catch { }
        _bridge = null;
        _bootScriptId = null;
        // Disposed last, after nothing refers to it any more.
        try { old?.Dispose(); } catch { }
    }

    /// <summary>
    /// Init can run once at launch and again for each browser-process recovery. The second and
    /// later runs swap in a new control but reuse the environment. Timeouts are turned into a
    /// relaunch here, while other exceptions propagate to the caller.
    /// </summary>
    private async Task InitAsyncCore()
    {
        // A quarantine wiped the profile folder. The cached environment was created over the old
        // profile, so it is discarded and a fresh one is created below.
        if (WebViewQuarantine.ConsumeAndApply())
        {
            CrashReporter.Report("webview2-quarantine", new Exception("wiped WebView2 profile after a render-crash loop"));
            _env = null;
        }
        // False only on the first call in a process. See _bundleLaunchCounted.
        bool isRebuild = _bundleLaunchCounted;
        if (!isRebuild)
        {
            // Counted once per process, so browser-process recoveries do not inflate the launch
            // count.
            _bundles.OnLaunch();
            _bundleLaunchCounted = true;
        }
        string userDataFolder = Path.Combine(PlayerPaths.StateRoot, "webview-data");
        // CreateDirectory does nothing when the folder exists. It guarantees the user data folder
        // exists before the environment is created over it.
        Directory.CreateDirectory(userDataFolder);
        try
        {
            if (_env == null)
            {
                // Creation is skipped when an environment survived from an earlier init, unless it
                // was cleared by a quarantine.
                _env = await WithInitTimeout(CoreWebView2Environment.CreateAsync(null, userDataFolder, BuildEnvironmentOptions()), "environment creation");
            }
            if (isRebuild)
            {
                // The control is replaced before EnsureCoreWebView2Async, because the old
                // control's core cannot be initialised again after its browser process exited.
                RebuildWebViewControl();
            }
            await WithInitTimeout(WebView.EnsureCoreWebView2Async(_env), "control init");
        }
        catch (TimeoutException ex)
        {
            // A hung init would leave a blank window in a live process. Reporting and relaunching
            // restarts the whole player instead.
            CrashReporter.Report("webview2-init-timeout", ex);
            App.Relaunch();
            return;
        }
        if (isRebuild)
        {
            // Recorded only after the rebuilt control's core is up, so a rebuild that timed out
            // and relaunched is not counted here.
            _bundles.OnUnconfirmedRebuild();
        }

        bool devTools = FieldDiagnostics.DevToolsRequested;
        CoreWebView2Settings settings = WebView.CoreWebView2.Settings;
        // One diagnostics flag turns dev tools, context menus and browser accelerator keys on or
        // off together. In normal kiosk use all three are off.
        settings.AreDevToolsEnabled = devTools;
        settings.AreDefaultContextMenusEnabled = devTools;
        settings.AreBrowserAcceleratorKeysEnabled = devTools;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        // Marking the request handled without supplying a new window means no popup opens at all.
        WebView.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        if (devTools)
        {
            try { WebView.CoreWebView2.OpenDevToolsWindow(); } catch { }
        }

        // Each handler is unsubscribed before it is subscribed, so running init again on the same
        // core cannot attach it twice.
        WebView.CoreWebView2.ProcessFailed -= OnProcessFailed;
        WebView.CoreWebView2.ProcessFailed += OnProcessFailed;
        WebView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
        WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        WebView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
        WebView.CoreWebView2.NavigationStarting += OnNavigationStarting;

        // Created once per process and kept across control rebuilds. A Start failure is ignored,
        // and the object is still handed to the bridge.
        if (_neighbors == null)
        {
            // The mesh id and the discovery prefix both follow the white-label flag, so the two
            // device families do not see each other as neighbours.
            _neighbors = new NeighborDiscovery(DeviceMeshId(Brand.Current), Brand.Current.WhiteLabel ? "SGNP1 " : "SOLMEREX1 ");
            try { _neighbors.Start(); } catch { }
        }

        // A new bridge is made on every init, bound to the WebView that is current now. It checks
        // each incoming message for _bridgeToken.
        _bridge = new SolmerexBridge(WebView, _bridgeToken, _bundles, _neighbors);
        _bridge.BuildBrand = Brand.Current;
        // The page's reload request goes through ReloadOntoActiveSlot, so a reload can become a
        // remap or a relaunch when policy says so.
        _bridge.OnReloadPlayer = ReloadOntoActiveSlot;
        // When the bridge caches a device token, the boot script is rebuilt so the next document
        // starts with that token.
        _bridge.OnDeviceTokenCached = RefreshBootScriptAsync;
        WebView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
        WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

        // Config is re-read on every init, so a replaced config.json takes effect after a recovery
        // without a relaunch.
        _config = ReadConfig();
        if (_bootScriptOnce.ShouldRun(WebView.CoreWebView2))
        {
            string shellVersion = ShellVersion();
            // With no active bundle version, the boot script reports the shell's own assembly
            // version as the core version.
            string coreVersion = _bundles.ActiveCoreVersion() ?? shellVersion;
            _bootScriptId = await RegisterBootScriptAsync(coreVersion, shellVersion);
        }

        string assetsDir = _bundles.ServeActiveAssetsDir();
        // Recorded before the mapping attempt. ReloadPolicy compares this folder with the active
        // one to decide whether a reload needs a remap.
        _mappedAssetsDir = assetsDir;
        try
        {
            // DenyCors lets the page load its own files from the mapped folder but refuses
            // cross-origin requests into it.
            WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, assetsDir, CoreWebView2HostResourceAccessKind.DenyCors);
            WebView.CoreWebView2.Navigate("https://" + VirtualHost + "/index.html");
        }
        catch
        {
            string indexPath = Path.Combine(assetsDir, "index.html");
            _fallbackFileUri = new Uri(indexPath).AbsoluteUri;
            WebView.CoreWebView2.Navigate(_fallbackFileUri);
        }
    }

    /// <summary>
    /// AddScriptToExecuteOnDocumentCreatedAsync runs the script in every document created
    /// afterwards, not in the one already loaded. A new token or shim therefore reaches the page
    /// only on its next navigation. The returned id is what ReplaceBootScriptAsync removes later.
    /// </summary>
    private async Task<string> RegisterBootScriptAsync(string version, string shellVersion)
    {
        Config config = _config ?? ReadConfig();
        // The script carries the API base, the bridge token, the shim and the cached device token.
        // The shim sends each call as id, method, args, token and a per-document nonce, and
        // rejects any call not answered within 9000 ms unless the caller passes a longer limit.
        // Missing token values are passed as empty strings, never null.
        string script = BootScript.Build(
            config.ApiBase,
            version,
            _bridgeToken,
            config.SentryDsn,
            BridgeShim,
            config.SentryRelease,
            CrashReporter.ReadCachedToken() ?? "",
            UsbReset.ConsumePrePair() ?? "",
            MigrationProbe.BootGlobalJson(null),
            shellVersion,
            Brand.Current.WhiteLabel);
        // Must run on the UI thread, like every other CoreWebView2 call. Callers from other
        // threads go through RefreshBootScriptAsync.
        return await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
    }

    private async Task ReplaceBootScriptAsync()
    {
        // Waiting on the gate before touching the core means the remove and the add happen as one
        // step relative to other swaps.
        await _bootScriptGate.WaitAsync().ConfigureAwait(true);
        try
        {
            CoreWebView2? core = WebView.CoreWebView2;
            // A control that has no core yet, for example during a rebuild, has nothing to swap
            // into. The next init registers the script instead.
            if (core == null) return;
            if (_bootScriptId != null)
            {
                // A removal that fails is ignored. The id is still cleared so the new registration
                // replaces it in the field.
                try { core.RemoveScriptToExecuteOnDocumentCreated(_bootScriptId); } catch { }
                _bootScriptId = null;
            }
            string shellVersion = ShellVersion();
            // Any exception here is swallowed by the catch below, leaving _bootScriptId null. The
            // next swap then adds the script without removing anything.
            _bootScriptId = await RegisterBootScriptAsync(_bundles.ActiveCoreVersion() ?? shellVersion, shellVersion);
        }
        catch
        {
        }
        finally
        {
            _bootScriptGate.Release();
        }
    }

    /// <summary>
    /// The bridge may call this from another thread. InvokeAsync&lt;Task&gt; runs the swap on the
    /// dispatcher and yields a Task&lt;Task&gt;, which Unwrap turns into one task that completes
    /// when the swap itself finishes.
    /// </summary>
    private Task RefreshBootScriptAsync()
    {
        return Dispatcher.InvokeAsync<Task>(ReplaceBootScriptAsync).Task.Unwrap();
    }

    internal static string ShellVersion()
    {
        return typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.1.0";
    }

    /// <summary>
    /// ReloadPolicy weighs four inputs. The first is whether a staged shell installer has not yet
    /// been applied. The second and third are the folder currently mapped and the folder now
    /// active. The fourth is whether maintenance mode is active right now.
    /// </summary>
    internal void ReloadOntoActiveSlot()
    {
        ReloadPolicy.Action action;
        try
        {
            action = ReloadPolicy.Decide(
                ReloadPolicy.IsStagedNotApplied(ExeUpdater.ReadPending()),
                _mappedAssetsDir,
                _bundles.ActiveAssetsDir(),
                MaintenanceMode.IsActive(DateTimeOffset.UtcNow));
        }
        catch
        {
            // Any failure while gathering the inputs falls back to a plain reload, the least
            // disruptive action.
            action = ReloadPolicy.Action.Reload;
        }

        if (action == ReloadPolicy.Action.Remap)
        {
            // Not awaited. RemapAndNavigateAsync catches its own exceptions and falls back to a
            // reload.
            RemapAndNavigateAsync();
            return;
        }
        if (action == ReloadPolicy.Action.Relaunch)
        {
            try { CrashReporter.Report("windows-relaunch-for-shell-update", null); } catch { }
            // A relaunch lets the process pick up the staged shell update on its next start.
            App.Relaunch();
            return;
        }
        try { WebView.CoreWebView2.Reload(); } catch { }
    }

    /// <summary>
    /// Order matters. The new boot script is registered before the folder is remapped and
    /// navigated, so the document that loads the new bundle also receives the new shim and version.
    /// _mappedAssetsDir is updated only after the mapping call succeeds.
    /// </summary>
    private async Task RemapAndNavigateAsync()
    {
        try
        {
            string assetsDir = _bundles.ServeActiveAssetsDir();
            await ReplaceBootScriptAsync();
            WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, assetsDir, CoreWebView2HostResourceAccessKind.DenyCors);
            _mappedAssetsDir = assetsDir;
            WebView.CoreWebView2.Navigate("https://" + VirtualHost + "/index.html");
        }
        catch
        {
            // If any step throws, the current document is reloaded as-is, and _mappedAssetsDir
            // keeps the last folder successfully mapped.
            try { WebView.CoreWebView2.Reload(); } catch { }
        }
    }

    /// <summary>
    /// Used when recovery attempts have run out. An unconfirmed bundle is flagged for rollback
    /// first. The profile is then marked so that the next process's InitAsyncCore wipes it through
    /// ConsumeAndApply, and the process restarts.
    /// </summary>
    private void EscalateWithQuarantine()
    {
        if (_bundles.ActiveIsUnconfirmed())
        {
            _bundles.ArmRollbackForNextLaunch();
        }
        WebViewQuarantine.MarkForQuarantine();
        App.Relaunch();
    }

    /// <summary>
    /// Runs for every top-level navigation. A disallowed URI is cancelled and only its origin is
    /// reported, so paths and query strings stay out of crash reports.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            string apiBase = (_config ?? ReadConfig()).ApiBase;
            // Allowed targets are judged against the configured API base and the file URI
            // fallback, when one is set. An empty API base from an unreadable config is passed
            // through unchanged.
            if (!NavGuard.IsAllowed(e.Uri, apiBase, _fallbackFileUri))
            {
                e.Cancel = true;
                string origin = NavGuard.RedactToOrigin(e.Uri);
                CrashReporter.Report("nav-blocked", new Exception("blocked top-frame navigation to " + origin));
            }
        }
        catch { }
    }

    /// <summary>
    /// async void, so every exception has to be caught here or it would crash the dispatcher. The
    /// field is copied to a local so a rebuild that nulls _bridge mid-handling does not affect this
    /// message.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            SolmerexBridge? bridge = _bridge;
            if (bridge == null) return;
            // A message that is not a string is handed on as "{}".
            await bridge.HandleMessageAsync(e.TryGetWebMessageAsString() ?? "{}");
        }
        catch { }
    }

    /// <summary>
    /// A browser-process exit kills the whole control, so recovery re-runs InitAsync, which takes
    /// the rebuild path because _bundleLaunchCounted is set. Any other failure kind leaves the core
    /// alive, and a reload is enough. Both paths count against the same RecoveryPolicy, and both
    /// quarantine once it says to escalate.
    /// </summary>
    private async void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        try
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                CrashReporter.Report("webview2-browser-exit", new Exception("WebView2 " + e.ProcessFailedKind));
                if (_recovery.RecordRecovery(MaintenanceMode.IsActive(DateTimeOffset.UtcNow)))
                {
                    EscalateWithQuarantine();
                    return;
                }
                // The backoff length comes from the policy, which keeps consecutive re-inits from
                // hammering a failing browser.
                await Task.Delay(_recovery.NextBackoffMs(null));
                try
                {
                    // Waits on _initGate, so it cannot overlap an init that is still running.
                    await InitAsync();
                }
                catch
                {
                    // Any exception from the rebuilt init other than a timeout escalates to a full
                    // relaunch. Timeouts were already turned into a relaunch inside InitAsyncCore.
                    App.Relaunch();
                }
                return;
            }

            CrashReporter.Report("webview2-render-recovery", new Exception("WebView2 " + e.ProcessFailedKind));
            if (_recovery.RecordRecovery(MaintenanceMode.IsActive(DateTimeOffset.UtcNow)))
            {
                EscalateWithQuarantine();
                return;
            }
            // Reloads the same core after a renderer or other non-browser failure.
            WebView.CoreWebView2.Reload();
        }
        catch { }
    }

    /// <summary>
    /// A successful navigation ends a failure streak and refreshes the disk copy of the device
    /// token. A failed one counts as a recovery attempt. When the policy escalates, an unconfirmed
    /// bundle is armed for rollback and the process relaunches, without the profile quarantine that
    /// process failures get.
    /// </summary>
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            // Resetting on success means only consecutive failures move the policy towards
            // escalation.
            _recovery.Reset();
            await MirrorDeviceTokenAsync();
            return;
        }
        CrashReporter.Report("webview2-nav-failed", new Exception("navigation failed: " + e.WebErrorStatus));
        if (_recovery.RecordRecovery(MaintenanceMode.IsActive(DateTimeOffset.UtcNow)))
        {
            if (_bundles.ActiveIsUnconfirmed())
            {
                _bundles.ArmRollbackForNextLaunch();
            }
            App.Relaunch();
            return;
        }
        try
        {
            await Task.Delay(_recovery.NextBackoffMs(null));
            // The reload runs after the policy's backoff, so a host that keeps failing is not
            // retried in a tight loop.
            WebView.CoreWebView2.Reload();
        }
        catch { }
    }

    // Mirrors the page's device token to disk; a changed token re-bakes the
    // boot script so the next document starts with it.
    private async Task MirrorDeviceTokenAsync()
    {
        try
        {
            // ExecuteScriptAsync returns the script's result encoded as JSON. A stored token abc
            // comes back as "abc" with quotes, which the deserializer turns into abc, and a
            // missing item comes back as the text null.
            string raw = await WebView.CoreWebView2.ExecuteScriptAsync("(function(){try{return localStorage.getItem('solmerex.player.token');}catch(e){return null;}})()");
            string? token = null;
            if (!string.IsNullOrEmpty(raw) && raw != "null")
            {
                try
                {
                    // A result that is not a JSON string, such as an object, fails to deserialize
                    // and is treated as no token.
                    token = JsonSerializer.Deserialize<string>(raw);
                }
                catch
                {
                    token = null;
                }
            }
            // The previous value is read before the new one is cached, so the comparison sees the
            // change. Null and empty compare equal here. For example, a cached empty value
            // followed by a missing token causes no boot-script swap.
            string previous = CrashReporter.ReadCachedToken() ?? "";
            CrashReporter.CacheDeviceToken(token);
            if (!string.Equals(previous, token ?? "", StringComparison.Ordinal))
            {
                await ReplaceBootScriptAsync();
            }
        }
        catch { }
    }

    /// <summary>
    /// MachineGuid is read through the 64-bit registry view so a 32-bit process does not land in
    /// the redirected view. If the value is missing or blank the machine name is used, and
    /// "unknown" follows the same prefix only when both reads fail.
    /// </summary>
    private static string DeviceMeshId(Brand brand)
    {
        // The prefix follows the brand, so white-label and Solmerex devices form separate mesh id
        // spaces.
        string prefix = brand.WhiteLabel ? "sp-" : "solmerex-";
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
            {
                return prefix + guid;
            }
        }
        catch { }
        try
        {
            return prefix + Environment.MachineName;
        }
        catch
        {
            return prefix + "unknown";
        }
    }

    /// <summary>
    /// apiBase is required: GetProperty throws when it is absent, which sends the whole read to the
    /// catch. sentryDsn and sentryRelease are optional, and each becomes an empty string when
    /// absent or null.
    /// </summary>
    private static Config ReadConfig()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "assets", "config.json");
        try
        {
            using FileStream stream = File.OpenRead(path);
            using JsonDocument doc = JsonDocument.Parse(stream);
            JsonElement root = doc.RootElement;
            string apiBase = root.GetProperty("apiBase").GetString() ?? "";
            string sentryDsn = root.TryGetProperty("sentryDsn", out JsonElement dsn) ? dsn.GetString() ?? "" : "";
            string sentryRelease = root.TryGetProperty("sentryRelease", out JsonElement release) ? release.GetString() ?? "" : "";
            return new Config(apiBase, sentryDsn, sentryRelease);
        }
        catch (Exception ex)
        {
            try { CrashReporter.Report("config-unreadable", ex); } catch { }
            // An empty config still lets the player start. Every caller gets an empty API base,
            // and the failure is reported when possible.
            return new Config("", "", "");
        }
    }

    // Page-side half of the native bridge, handed to BootScript.Build.
    private const string BridgeShim = """
    (function(){
      // Capability token — injected into the top frame only by the boot
      // script. Move it into this closure and scrub it off window so not
      // even a same-origin subframe can lift it via window.top. Every
      // bridge message carries it; the C# side drops token-less messages
      // (a content iframe can reach chrome.webview but never this token).
      var tok = String(window.__SOLMEREX_BRIDGE_TOKEN || '');
      try { delete window.__SOLMEREX_BRIDGE_TOKEN; } catch(_) {}
      var pending = {};
      var nextId = 1;
      // PER-DOCUMENT REPLY NONCE. Call ids restart at 1 in every document,
      // and the C# side replies to whatever document is current when the
      // handler finishes — so a call still in flight when the page
      // navigated (a capture mid-3am-reload, an installExe download, the
      // cacheToken re-bake that Reset pairing itself awaits) delivered its
      // reply into the NEXT document, where the same small id was already
      // a different call. That resolved the wrong promise with the wrong
      // payload: getDisplay handed a screenshot, or installBundle handed a
      // truthy identity object and told the OTA path a bundle was staged
      // that never was. Every message carries this document's nonce and the
      // shell echoes it; a reply for another document is dropped here and
      // its caller times out honestly instead. Shim and shell ship in the
      // same installer, so there is no older shell to stay lenient for.
      var sid = Math.random().toString(36).slice(2) + Date.now().toString(36);
      window.chrome.webview.addEventListener('message', function(ev){
        try {
          var msg = typeof ev.data === 'string' ? JSON.parse(ev.data) : ev.data;
          if (msg.sid !== sid) return;
          var p = pending[msg.id];
          if (!p) return;
          delete pending[msg.id];
          p.resolve(msg.result);
        } catch (_) { }
      });
      // Reply deadline for EVERY call. A message the C# side never answers
      // (a token-gated drop, a parse failure, a dead CoreWebView2, a native
      // handler wedged on an awaited task) used to leave this promise
      // pending FOREVER — and the heartbeat loop awaits these calls, so one
      // lost reply silenced the screen's telemetry and froze command
      // draining for the life of the page while content kept playing.
      // On expiry the pending entry is dropped and the promise REJECTS with
      // a distinctive `bridge_timeout` error (NOT resolve-null: callers must
      // tell "no answer" apart from "the method legitimately returned
      // null") so an awaited heartbeat/command fails honestly and the next
      // tick proceeds. Default 9000 ms mirrors Android's SHOT_TIMEOUT_MS
      // (MainActivity.kt). Long-running native ops pass an explicit
      // override sized to OUTLIVE the native side's own bound (see the
      // installExe/installBundle call sites), so the native error reply —
      // not this backstop — wins the race wherever possible.
      var DEFAULT_CALL_TIMEOUT_MS = 9000;
      function call(method, args, timeoutMs){
        var id = nextId++;
        var limit = typeof timeoutMs === 'number' && timeoutMs > 0 ? timeoutMs : DEFAULT_CALL_TIMEOUT_MS;
        return new Promise(function(resolve, reject){
          var timer = setTimeout(function(){
            delete pending[id];
            var err = new Error(method + ': no bridge reply within ' + limit + 'ms');
            err.name = 'bridge_timeout';
            reject(err);
          }, limit);
          pending[id] = { resolve: function(v){
            clearTimeout(timer);
            resolve(v);
          } };
          window.chrome.webview.postMessage(JSON.stringify({ id: id, method: method, args: args || [], token: tok, sid: sid }));
        });
      }
      function b64ToBlob(b64){
        var bin = atob(b64);
        var arr = new Uint8Array(bin.length);
        for (var i = 0; i < bin.length; i++) arr[i] = bin.charCodeAt(i);
        return new Blob([arr], { type: 'image/jpeg' });
      }
      // Durable-identity write-through (UNVERIFIED — needs a Windows build).
      // storage.ts persists the device token to localStorage on Windows (the
      // async postMessage bridge can't expose the SYNCHRONOUS secureGet/
      // secureSet it needs), and the C# disk mirror (CrashReporter) was
      // otherwise refreshed ONLY on NavigationCompleted — so a mid-session
      // pair/rekey left the mirror empty or holding a dead token until the
      // next reload. A WebViewQuarantine wipe or a power-cut LevelDB
      // corruption in that gap boots token-less → 401 → pairing card → an
      // orphaned screen (SAFETY.md "screens broken"). Hook EVERY write of the
      // token key and route it to the native mirror so it's always current;
      // an empty value clears it (unpair). Mirrors Android SolmerexBridge.secureSet.
      // Key MUST match storage.ts exactly: `${NS}.token`, NS = "solmerex.player".
      function cacheToken(v){
        // Fire-and-forget from the localStorage hook below — swallow a
        // bridge_timeout rejection (the NavigationCompleted mirror still
        // runs) instead of raising an unhandledrejection on every write.
        try { return call('cacheToken', [v == null ? '' : String(v)]).catch(function(){}); }
        catch(_) { return Promise.resolve(); }
      }
      try {
        var TOKEN_KEY = 'solmerex.player.token';
        var ls = window.localStorage;
        // Assigning on the storage instance would store an item named setItem, so the
        // methods are hooked on Storage.prototype for this localStorage alone.
        var proto = Object.getPrototypeOf(ls);
        var origSet = proto.setItem;
        var origRemove = proto.removeItem;
        proto.setItem = function(key, value){ origSet.call(this, key, value); if (this === ls && key === TOKEN_KEY) cacheToken(value); };
        proto.removeItem = function(key){ origRemove.call(this, key); if (this === ls && key === TOKEN_KEY) cacheToken(''); };
      } catch(_) { /* localStorage unavailable — the NavigationCompleted mirror still runs */ }
      // The web core's SolmerexNative.get… methods are sync-looking but
      // tolerate Promises (the heartbeat awaits them). For pure sync sites
      // we resolve synchronously off a cached snapshot once it returns.
      //
      // SEEDED, NEVER null. These getters are declared non-nullable on
      // NativeBridge (bridge.ts) and the core reads them straight through:
      // buildHeartbeat does `const display = b.getDisplay(); display.windowAngle = …`
      // and the settings panel builds its markup from `getConnection().kind`
      // and `getIdentity().playerAppVersion`. A null there is not a missing
      // row, it is a TypeError — the heartbeat throws (so the CMS shows a
      // perfectly-networked box as OFFLINE) and renderSettingsPanel throws
      // before it ever emits the Reset pairing button. And null is exactly
      // what these held for the whole first bridge round-trip after EVERY
      // document load, including the reload that Reset pairing itself
      // triggers. pendingUpdates / captureCapability / neighbors were already
      // seeded for the same reason; identity / connection / display were
      // simply missed. `resources` stays null on purpose — every one of its
      // readers already guards it (`r && r.storageTotalMb > 0`), and a seeded
      // object there would only invite an unguarded read later.
      //
      // The seeds state nothing they do not know: every field is null and
      // `connection.kind` is 'unknown' — the same honest "we are reachable
      // but cannot classify how" the web fallback reports — so a heartbeat
      // sent inside that window carries no invented hardware fact.
      var cache = { identity: { dsn: null, model: null, osName: null, osVersion: null,
                                buildNumber: null, playerAppVersion: null, uptimeSec: null,
                                rebootCount: null, webViewVersion: null },
                    resources: null,
                    connection: { kind: 'unknown', signal: 0, ssid: null, bssid: null,
                                  validated: null, captivePortal: null, signalDbm: null,
                                  linkMbps: null, band: null, duplex: null, localIp: null,
                                  mac: null, reportedFields: [] },
                    display: { hdmiConnected: null, manufacturer: null, model: null,
                               nativeResolution: null, rotation: null, windowAngle: null,
                               cssRotation: null },
                    pendingUpdates: [],
                    captureCapability: { available: false, granted: false, mode: 'webview' },
                    neighbors: { peers: [], multicastAvailable: false } };
      // ON-DEMAND connection re-read, for the two moments where a
      // ten-second-old answer is the wrong answer.
      //
      // The cache below is refreshed on a ~10 s tick, which is right for the
      // heartbeat and wrong for everything a human is watching. The settings
      // panel repaints its network row every SECOND — its whole job is to be
      // the thing an installer watches to confirm what the screen is on — and
      // on Windows that row was repainting a value up to twelve seconds old,
      // so it read as stuck (Alex, 2026-09-03: "the WiFi seems sketchy as
      // well, not sure it was updating in real time"). The same staleness
      // reached the record: the shell pushes __solmerexNetworkChanged the instant
      // a link flips, and the core's handler journals the radio and fires an
      // expedited heartbeat off `getConnection()` — so the line that is meant
      // to say "Wi-Fi dropped at -82 dBm" described the radio as it had been
      // up to twelve seconds BEFORE the drop.
      //
      // Connection only. getIdentity does uncached registry reads and a
      // WebView2 environment probe, so refreshing everything at 1 Hz would be
      // real UI-thread work; getConnection is a NIC walk plus one WLAN query,
      // which is what Android does on every read anyway.
      //
      // In-flight calls COALESCE. The panel calls this once a second, forever,
      // while somebody stands in front of the screen; without this a slow
      // reply would stack a queue of identical reads it can never drain.
      var connInFlight = null;
      function refreshConnection(){
        if (connInFlight) return connInFlight;
        connInFlight = call('getConnection')
          .then(function(v){ if (v) cache.connection = v; return cache.connection; })
          .catch(function(){ return cache.connection; })
          .then(function(v){ connInFlight = null; return v; });
        return connInFlight;
      }
      // A null reply (a native getter that threw — the shell answers null
      // rather than nothing) must NOT un-seed the snapshot: the seeds above
      // exist precisely so these three are never null, and one bad tick
      // would otherwise put the heartbeat TypeError straight back.
      // `resources` may be null by contract, so it alone is written through.
      function refresh(){
        return Promise.all([
          call('getIdentity').then(function(v){ if (v) cache.identity = v; }),
          call('getResources').then(function(v){ cache.resources = v; }),
          call('getConnection').then(function(v){ if (v) cache.connection = v; }),
          call('getDisplay').then(function(v){ if (v) cache.display = v; }),
          call('getPendingUpdates').then(function(v){ cache.pendingUpdates = v || []; }),
          call('getCaptureCapability').then(function(v){ if (v) cache.captureCapability = v; }),
          call('getNeighbors').then(function(v){ if (v) cache.neighbors = v; })
        ]).catch(function(){
          // One or more reads hit their bridge_timeout deadline (a stalled
          // UI thread, a torn-down WebView2) — keep the last-good cache
          // values and try again next tick instead of raising an
          // unhandledrejection every tick.
        });
      }
      // Refresh the cache on a tick faster than the heartbeat so reads are
      // fresh. Cadence: 10 s base ±20% PER TICK. The shim is a standalone
      // string and can't import the web core's additive jitter(baseMs,
      // fraction) helper, so a tiny local one stands in; the band is
      // SYMMETRIC (×0.8…×1.2) rather than additive so the fleet-mean
      // cadence stays exactly 10 s while de-synchronizing ticks — without
      // it, every Windows kiosk posted the same 7-message burst in
      // lock-step every 10 s (a mini thundering herd against nothing).
      // PAUSED while document.hidden: a hidden/minimized tab needs no
      // fresh cache; visibilitychange fires ONE immediate refresh on
      // return so the first visible read isn't up to 12 s stale.
      var REFRESH_BASE_MS = 10000;
      var refreshTimer = null;
      function jitterRefreshDelay(){
        return Math.round(REFRESH_BASE_MS * (0.8 + Math.random() * 0.4));
      }
      function scheduleRefresh(){
        refreshTimer = setTimeout(function(){
          refreshTimer = null;
          if (!document.hidden) refresh();
          scheduleRefresh();
        }, jitterRefreshDelay());
      }
      document.addEventListener('visibilitychange', function(){
        if (!document.hidden) refresh();
      });
      refresh();
      scheduleRefresh();
      window.SolmerexNative = {
        getIdentity:       function(){ return cache.identity; },
        getResources:      function(){ return cache.resources; },
        getConnection:     function(){ return cache.connection; },
        // Ask the shell NOW rather than waiting for the next ~10 s tick.
        // Optional on NativeBridge: Android's getConnection is a synchronous
        // JS interface and is already live, so it publishes none and every
        // caller is written to no-op without it.
        refreshConnection: function(){ return refreshConnection(); },
        getDisplay:        function(){ return cache.display; },
        getPendingUpdates: function(){ return cache.pendingUpdates; },
        // LAN mesh gossip: sync cached snapshot (heartbeat reads it
        // synchronously). Peers discovered over UDP multicast; multicast-blocked
        // venues report multicastAvailable:false.
        getNeighbors:      function(){ return cache.neighbors; },
        // Full-screen capture: sync cached snapshot (the
        // async postMessage bridge can't return synchronously — same pattern
        // as getDisplay). requestFullScreenCapture arms the whole-desktop grab
        // (no consent dialog on Windows) and optimistically flips the cached
        // capability so the very NEXT capture/telemetry read reflects it.
        getCaptureCapability: function(){ return cache.captureCapability; },
        requestFullScreenCapture: function(){
          return call('requestFullScreenCapture').then(function(ok){
            if (ok) cache.captureCapability = { available: true, granted: true, mode: 'full-screen' };
            return !!ok;
          });
        },
        reboot:            function(){ return call('reboot'); },
        // Clean operator exit. The native side beacons the server BEFORE it
        // goes, so a deliberate quit is not reported as a screen going dark
        // — which is the whole difference between this and End task. The
        // process is gone before any reply lands, so a timeout here is the
        // SUCCESS path, not a failure: resolve either way.
        exitPlayer:        function(){ return call('exitPlayer', [], 8000).then(function(){ return true; }).catch(function(){ return true; }); },
        reloadPlayer:      function(){ call('reloadPlayer').catch(function(){}); },
        cecPower:          function(on){ return call('cecPower', [!!on]); },
        setDisplayPower:   function(on){ return call('setDisplayPower', [on]); },
        // Hardware control — set-volume/set-mute hit the OS mixer (CoreAudio,
        // honest bool); set-brightness/set-input/rs232/network-proxy have no
        // wired control path on a generic Windows box yet and resolve honest
        // `false` so the player ACKs `failed` instead of THROWING on a missing
        // shim method (the pre-fix behaviour that made the native shell strictly
        // worse than a plain browser tab). Mirrors Android's honest returns.
        setVolume:         function(level){ return call('setVolume', [level|0]).then(function(ok){ return !!ok; }); },
        setMute:           function(on){ return call('setMute', [!!on]).then(function(ok){ return !!ok; }); },
        setBrightness:     function(level){ return call('setBrightness', [level|0]).then(function(ok){ return !!ok; }); },
        setInput:          function(source){ return call('setInput', [String(source||'')]).then(function(ok){ return !!ok; }); },
        sendRs232:         function(data){ return call('sendRs232', [String(data||'')]).then(function(ok){ return !!ok; }); },
        setNetworkProxy:   function(host, port){ return call('setNetworkProxy', [String(host||''), port|0]).then(function(ok){ return !!ok; }); },
        clearCache:        function(){ return call('clearCache'); },
        captureScreenshot: function(){
          return call('captureScreenshot').then(function(r){
            return { blob: b64ToBlob(r.b64 || ''), width: r.width || 0, height: r.height || 0, empty: !r.b64 };
          });
        },
        // ── The three features this shell implements natively ───────────
        // Windows implements #1 (deep diagnostics), #2 (maintenance mode)
        // and #16 (LAN trigger + recovery) and DELIBERATELY NOTHING ELSE
        // from the native-bridge table. recoverPeer, setFallbackWifi,
        // serialOpen/serialClose, the videoPlane* family and printPage are
        // ABSENT here on purpose: bridge.ts treats a missing method as "this
        // shell cannot do it" and takes its honest web fallback, which is
        // the truth on a generic Windows box. Adding a stub that resolved
        // true would be a phantom success; adding one that resolved false
        // would merely be noise. Do not add either without the C# half.
        //
        // #1 — one JSON STRING (the bundle), or null when the shell could
        // not collect it. 15000 ms: the native side bounds itself at 12000
        // and replies an explicit {"error":"diagnostics-timeout"}, so the
        // honest native answer wins the race against this backstop.
        collectDiagnostics: function(){
          return call('collectDiagnostics', [], 15000)
            .then(function(s){ return typeof s === 'string' && s ? s : null; })
            .catch(function(){ return null; });
        },
        // #2 — epoch ms, 0 resumes now. Number(), NOT |0: an epoch in
        // milliseconds overflows a 32-bit coercion and every window would
        // land in 1970 (i.e. resume immediately, silently).
        setMaintenanceUntil: function(epochMs){
          return call('setMaintenanceUntil', [Number(epochMs) || 0])
            .then(function(ok){ return !!ok; })
            .catch(function(){ return false; });
        },
        // #16 — false when the port is privileged, the secret is missing, or
        // the socket would not bind (on Windows a wildcard prefix needs a URL
        // ACL; the reason is logged and surfaced in the diagnostic bundle).
        lanEndpointStart: function(port, secretHex){
          return call('lanEndpointStart', [port|0, String(secretHex || '')])
            .then(function(ok){ return !!ok; })
            .catch(function(){ return false; });
        },
        lanEndpointStop:   function(){
          return call('lanEndpointStop').then(function(ok){ return !!ok; }).catch(function(){ return false; });
        },
        markBootHealthy:   function(){ call('markBootHealthy').catch(function(){}); },
        // JS-render heartbeat: the web core's render-liveness
        // RAF loop calls this every ~15s WHILE IT ACTUALLY PAINTS. The native
        // shell stamps kiosk-rendered so the external watchdog can tell
        // "renderer process died" (ProcessFailed) from "renderer alive but
        // painting nothing" (parse-dead bundle / wedged compositor) — the
        // black screen that used to read Healthy on Windows.
        noteRendered:      function(){ call('noteRendered').catch(function(){}); },
        // Outage flight recorder: the shell's journal since `sinceMs` (a JSON
        // array string, or null) and the ack that trims it after a 2xx.
        //
        // This one is a PROMISE of the string, not the string — a shim call
        // is a postMessage round-trip and cannot be synchronous the way
        // Android's JS interface is. outage-journal.ts awaits a thenable and
        // only acks what it actually received; both shapes are declared on
        // NativeBridge (bridge.ts).
        //
        // AND IT REJECTS RATHER THAN RESOLVING null ON FAILURE. A swallowed
        // failure here is indistinguishable from "the shell had no lines",
        // which the core would ACK — trimming the NIC-loss / suspend /
        // session / boot-reason lines it never carried up. A rejection is
        // read as "could not read", and the shell keeps them for the next
        // reconnect. Nothing else calls this, so there is no unhandled
        // rejection to leak.
        getOutageJournal:  function(sinceMs){ return call('getOutageJournal', [Number(sinceMs) || 0]); },
        ackOutageJournal:  function(upToMs){ call('ackOutageJournal', [Number(upToMs) || 0]).catch(function(){}); },
        // Durable-identity write-through — also exposed on SolmerexNative so the
        // bridge-contract test can pin it; the real driver is the
        // localStorage hook above (storage.ts never calls this directly).
        cacheToken:        function(v){ return cacheToken(v); },
        // Shell self-update: apk-update.ts calls installApk for a
        // strictly-newer well-formed version. On Windows this STAGES a
        // SHA-256-verified installer (.msi/.exe); the swap happens on the next
        // process launch (crash recovery / nightly reboot). Resolves true once
        // staged (the Windows analogue of Android's "install session
        // committed"), false on any refusal (bad hash / download / disk).
        // The 3rd `version` argument is forwarded so the staged record and
        // any exe-update-suspect probation row carry the real version the
        // API auto-halt correlates on. apps/player/src/apk-update.ts DOES
        // send it (`b.installApk(apk.url, apk.sha256 ?? "", apk.version)`);
        // an older shell simply ignores the extra argument, so both sides
        // are safe either way.
        installApk:        function(url, sha256, version){
          try {
            if (!url) return Promise.resolve(false);
            // 310000 ms: ExeUpdater's own HttpClient caps the download at
            // 5 min (300 s), so on a slow link the NATIVE side replies its
            // honest false first and this shim deadline is only a backstop
            // for a reply lost AFTER staging decided. The old fixed 15 s
            // deadline resolved null mid-download and made every slow-link
            // shell update report failure while the bytes kept flowing.
            return call('installExe', [String(url), String(sha256 || ''), String(version || '')], 310000)
              .then(function(ok){ return !!ok; })
              .catch(function(){ return false; });
          } catch (_) { return Promise.resolve(false); }
        },
        installBundle:     function(bundle){
          // OTA A/B install — ota.ts hands a VERIFIED { version, base64,
          // sha256 }; the C# side re-checks the hash before promoting. Resolves
          // true once staged + promoted, false on any refusal (no manager /
          // bad hash / disk full) — including a bridge_timeout backstop, so a
          // slow disk stage reads as an honest false, not a thrown error.
          // Args order: base64, sha256, version. 60000 ms override: staging
          // writes multi-MB bundles to disk, which can legitimately exceed
          // the 9 s default on old flash.
          try {
            if (!bundle || !bundle.base64) return Promise.resolve(false);
            return call('installBundle', [bundle.base64, bundle.sha256 || '', bundle.version || ''], 60000)
              .then(function(ok){ return !!ok; })
              .catch(function(){ return false; });
          } catch (_) { return Promise.resolve(false); }
        },
        captureFrameHash:  function(){
          // Proof-of-display fingerprint — SHA-256 the real captured frame
          // (CapturePreviewAsync), null when empty/unavailable so the oracle
          // never "verifies" a black frame. Needs a secure context.
          //
          // ALSO attaches frameStats (mean-luma / variance / edge-density)
          // computed from the SAME captured frame — the server's blank-frame
          // classifier had ZERO suppliers on the shipped Windows fleet, so
          // "HTTP 200 but painted nothing" was undetectable on Windows kiosks.
          try {
            if (!window.crypto || !window.crypto.subtle) return Promise.resolve(null);
            return window.SolmerexNative.captureScreenshot().then(function(r){
              if (!r || !r.blob || !r.width || r.empty) return null;
              return r.blob.arrayBuffer().then(function(buf){
                return crypto.subtle.digest('SHA-256', buf).then(function(d){
                  var by = new Uint8Array(d), h = '';
                  for (var i=0;i<by.length;i++) h += ('0'+by[i].toString(16)).slice(-2);
                  // Compute stats from the same frame; null on any decode
                  // failure (capability absent — the server then never
                  // classifies blank, so no false positive).
                  return frameStatsFromBlob(r.blob).then(function(stats){
                    return { hash: h, capturedAt: new Date().toISOString(), frameStats: stats };
                  });
                });
              });
            }).catch(function(){ return null; });
          } catch (_) { return Promise.resolve(null); }
        }
      };
      // ── Blank-frame pixel stats ────────────────────────────────────────
      // The blob is the native CapturePreview frame; decoding it is UNTAINTED
      // (a data Blob, not a cross-origin URL), so getImageData yields REAL
      // device pixels. Formula is the EXACT frame-stats.ts computeFrameStats
      // (Rec.709 luma, EDGE_DELTA=18, ~4096 strided samples, population
      // variance) so Windows matches the web fallback + Android. Kept inline
      // because the shim is a standalone string and can't import the module —
      // MUST stay in lock-step with apps/player/src/frame-stats.ts.
      function frameStatsFromBlob(blob){
        try {
          if (!blob || typeof createImageBitmap !== 'function') return Promise.resolve(null);
          return createImageBitmap(blob).then(function(bmp){
            try {
              // Cap the sample canvas so a 4K frame stays cheap on a mini PC.
              var MAX = 640;
              var scale = Math.min(1, MAX / Math.max(1, bmp.width), MAX / Math.max(1, bmp.height));
              var w = Math.max(1, Math.round(bmp.width * scale));
              var h = Math.max(1, Math.round(bmp.height * scale));
              var canvas = document.createElement('canvas');
              canvas.width = w; canvas.height = h;
              var ctx = canvas.getContext('2d', { willReadFrequently: true });
              if (!ctx) { try { bmp.close && bmp.close(); } catch(_){} return null; }
              ctx.drawImage(bmp, 0, 0, w, h);
              try { bmp.close && bmp.close(); } catch(_){}
              var data = ctx.getImageData(0, 0, w, h).data;
              return computeStats(data, w, h);
            } catch (_) { try { bmp.close && bmp.close(); } catch(__){} return null; }
          }).catch(function(){ return null; });
        } catch (_) { return Promise.resolve(null); }
      }
      function computeStats(rgba, w, h){
        if (w <= 0 || h <= 0 || rgba.length < 4) return { lumaMean: 0, lumaVariance: 0, edgeDensity: 0 };
        var EDGE_DELTA = 18;
        var totalPixels = w * h;
        var stride = Math.max(1, Math.floor(totalPixels / 4096));
        var sum = 0, sumSq = 0, count = 0, edges = 0;
        function luma(r, g, b){ return 0.2126*r + 0.7152*g + 0.0722*b; }
        for (var p = 0; p < totalPixels; p += stride) {
          var i = p * 4;
          if (i + 2 >= rgba.length) break;
          var Y = luma(rgba[i], rgba[i+1], rgba[i+2]);
          sum += Y; sumSq += Y*Y; count++;
          var ri = (p + 1) * 4, bi = (p + w) * 4, isEdge = false;
          if (ri + 2 < rgba.length && Math.abs(Y - luma(rgba[ri], rgba[ri+1], rgba[ri+2])) >= EDGE_DELTA) isEdge = true;
          if (!isEdge && bi + 2 < rgba.length && Math.abs(Y - luma(rgba[bi], rgba[bi+1], rgba[bi+2])) >= EDGE_DELTA) isEdge = true;
          if (isEdge) edges++;
        }
        if (count === 0) return { lumaMean: 0, lumaVariance: 0, edgeDensity: 0 };
        var mean = sum / count;
        var variance = Math.max(0, sumSq / count - mean * mean);
        return { lumaMean: mean, lumaVariance: variance, edgeDensity: edges / count };
      }
    })();
""";
}
