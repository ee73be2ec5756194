/*
 * Shows an always-on-top boss timer overlay that passes clicks through everywhere except its title
 * bar and resize grip. Packet updates arrive through PacketService_Updated and are checked against
 * the per-region caches. The candidate is either committed at once or kept until it has held
 * steady, then saved through LiteSettingsStore. A one-second timer rebuilds the visible rows from
 * the caches, minus the time measured by _syncStopwatch. A 40 ms timer toggles WS_EX_TRANSPARENT
 * depending on where the cursor is. The window's position and scale are saved on drag, resize,
 * hide and close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace bralevex_overlay_lite
{
    public partial class OverlayLiteWindow : Window
    {
        /// <summary>
        /// Win32 extended-style bits, hit-test results and ShowWindow/SetWindowPos flags used with
        /// the user32 imports below.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WM_NCHITTEST = 0x0084;
        private const int HTTRANSPARENT = -1;
        private const int HTCLIENT = 1;
        private const int SW_SHOWNOACTIVATE = 4;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private readonly DispatcherTimer _screenTimer;
        private readonly DispatcherTimer _passThroughTimer;
        /// <summary>
        /// Last click-through state written to the window style, so the 40 ms timer calls
        /// SetWindowLong only when the wanted state changes.
        /// </summary>
        private bool _nativeClickThroughEnabled;
        private readonly BossPacketService _packetService;
        /// <summary>
        /// True only when a public constructor created the service itself; OnClosed disposes the
        /// service only in that case.
        /// </summary>
        private readonly bool _ownsPacketService;
        /// <summary>
        /// Cache values are remaining milliseconds as of this stopwatch's last restart, so current
        /// remaining time is the cached value minus Elapsed. Every place that rewrites the caches
        /// restarts it.
        /// </summary>
        private readonly Stopwatch _syncStopwatch = new Stopwatch();
        /// <summary>
        /// Per-region remaining times keyed by boss key, compared case-insensitively to match the
        /// catalog and settings keys.
        /// </summary>
        private readonly Dictionary<string, long> _altgardRemainingMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _morheimRemainingMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _verteronRemainingMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _eltnenRemainingMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds a region's pending candidate that was not accepted at once, until it has been
        /// pending for at least 2 seconds.
        /// </summary>
        private readonly MapRefreshState _altgardMapRefresh = new MapRefreshState();
        private readonly MapRefreshState _morheimMapRefresh = new MapRefreshState();
        private readonly MapRefreshState _verteronMapRefresh = new MapRefreshState();
        private readonly MapRefreshState _eltnenMapRefresh = new MapRefreshState();
        private double _overlayScale = 1.0;
        /// <summary>
        /// Screen cursor position at drag start; DragDelta measures total travel from here rather
        /// than adding up per-event changes.
        /// </summary>
        private int _resizeStartCursorX;
        private int _resizeStartCursorY;
        private double _resizeStartScale = 1.0;
        private bool _isResizing;
        private bool _isMoving;
        /// <summary>
        /// At most one queued size update; ScheduleOverlayWindowSizeUpdate folds repeated requests
        /// into it, and drag start aborts it.
        /// </summary>
        private DispatcherOperation? _pendingSizeUpdate;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out NativePoint p);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int n);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr h, int n, int v);

        /// <summary>
        /// Bound by the ItemsControl through DataContext = this; ApplyRows updates it in place
        /// rather than replacing it.
        /// </summary>
        public ObservableCollection<OverlayLiteBossItem> Items { get; } =
            new ObservableCollection<OverlayLiteBossItem>();

        public double OverlayScaleValue => _overlayScale;

        public string RouteText
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Creates its own packet service and owns it, so closing the window disposes it.
        /// </summary>
        public OverlayLiteWindow()
            : this("", LiteSettingsStore.Load(), new BossPacketService(), true)
        {
        }

        public OverlayLiteWindow(string ignored, LiteAppSettings settings)
            : this(ignored, settings, new BossPacketService(), true)
        {
        }

        /// <summary>
        /// Uses a service supplied by the caller; it is not disposed on close.
        /// </summary>
        public OverlayLiteWindow(string ignored, LiteAppSettings settings, BossPacketService packetService)
            : this(ignored, settings, packetService, false)
        {
        }

        private OverlayLiteWindow(string ignored, LiteAppSettings settings, BossPacketService packetService, bool ownsPacketService)
        {
            _packetService = packetService;
            _ownsPacketService = ownsPacketService;
            // InitializeComponent must run before ApplyOverlayScale, because OverlayScale is the
            // named ScaleTransform created by the markup.
            InitializeComponent();
            DataContext = this;
            // A saved scale outside 0.65–2.4 is clamped; for example 3.0 becomes 2.4 and 0.3
            // becomes 0.65.
            _overlayScale = Math.Max(0.65, Math.Min(2.4, settings.OverlayScale));
            Left = settings.OverlayLeft;
            Top = settings.OverlayTop;
            ApplyOverlayScale();
            EnsureVisibleOnScreen();

            _screenTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _screenTimer.Tick += (_, __) => RefreshItems();
            _screenTimer.Start();

            _passThroughTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _passThroughTimer.Tick += (_, __) => RefreshNativeClickThrough();
            _passThroughTimer.Start();

            // Subscribed last, after both timers exist, since a packet update calls RefreshItems.
            _packetService.Updated += PacketService_Updated;
        }

        /// <summary>
        /// The window handle exists by now, so the styles and click-through state can be applied.
        /// Saved times are loaded before the packet service starts so stored countdowns show first.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureVisibleOnScreen();
            ApplyNoActivateStyle();
            RefreshNativeClickThrough(true);
            LoadSavedTimes();
            _packetService.Start();
            RefreshItems();
            ScheduleOverlayWindowSizeUpdate();
            // Deferred to Loaded priority so the final layout size is checked. Setting Topmost
            // false and then true re-asserts the window's place above other top-most windows.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureVisibleOnScreen();
                Topmost = false;
                Topmost = true;
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Brings a hidden or minimized overlay back without taking focus from the active window.
        /// </summary>
        public void ForceShowOnScreen()
        {
            EnsureVisibleOnScreen();
            WindowState = WindowState.Normal;
            if (!IsVisible) Show();
            // ApplicationIdle lets pending layout and show work finish first. SW_SHOWNOACTIVATE
            // shows without activating, and SetWindowPos with HWND_TOPMOST plus NOSIZE|NOMOVE
            // changes only the z-order.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    EnsureVisibleOnScreen();
                    var hwnd = new WindowInteropHelper(this).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        ShowWindow(hwnd, SW_SHOWNOACTIVATE);
                        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                            SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW | SWP_NOACTIVATE);
                    }
                    Topmost = false;
                    Topmost = true;
                }
                catch { }
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Moves the window back if less than 40×40 DIPs of it overlap the virtual screen, which
        /// spans all monitors. For example, Left = -5000 gives an empty overlap, so the window
        /// jumps to the work area at offset (24, 80) and that position is saved.
        /// </summary>
        public void EnsureVisibleOnScreen()
        {
            try
            {
                var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // Width or Height may be NaN or zero before layout; 360 matches the size set in
                // the markup.
                double w = double.IsNaN(Width) || Width <= 0 ? 360 : Width;
                double h = double.IsNaN(Height) || Height <= 0 ? 360 : Height;
                var desired = new Rect(Left, Top, Math.Max(80, w), Math.Max(80, h));
                var visible = Rect.Intersect(desktop, desired);
                if (visible.IsEmpty || visible.Width < 40 || visible.Height < 40)
                {
                    var wa = SystemParameters.WorkArea;
                    Left = wa.Left + 24;
                    Top = wa.Top + 80;
                    SaveOverlaySettings();
                }
            }
            catch { Left = 80; Top = 80; }
        }

        /// <summary>
        /// SourceInitialized is the earliest point the HWND exists, so the WM_NCHITTEST hook is
        /// added here. Without it the whole window would take mouse input.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            ApplyNoActivateStyle();
            try { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OverlayWindowHook); RefreshNativeClickThrough(true); }
            catch { }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SaveOverlaySettings();
        }

        /// <summary>
        /// Because hit-testing is transparent elsewhere, only a right-click on the title bar or
        /// grip reaches this handler. It saves the position and hides the overlay.
        /// </summary>
        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SaveOverlaySettings();
            Hide();
        }

        public void SetShareJsonPath(string path) { }
        public void SetServerShare(string code, bool use) { }
        public void SetRemoteShareCode(string code, bool use) { }
        public void SetRemoteShareCode(string code) { }

        /// <summary>
        /// Invoke marshals onto the UI thread, so this can be called from any thread. Both the
        /// in-memory caches and the saved times are cleared.
        /// </summary>
        public void ResetRecognizedBossTimes()
        {
            Dispatcher.Invoke(() =>
            {
                _altgardRemainingMs.Clear();
                _morheimRemainingMs.Clear();
                _verteronRemainingMs.Clear();
                _eltnenRemainingMs.Clear();
                _altgardMapRefresh.Reset();
                _morheimMapRefresh.Reset();
                _verteronMapRefresh.Reset();
                _eltnenMapRefresh.Reset();
                // Reset stops the stopwatch, so GetElapsedSinceSyncMs falls back to
                // LastLocalSyncEpochMs, which is set to 0 below.
                _syncStopwatch.Reset();
                Items.Clear();
                var settings = LiteSettingsStore.Load();
                settings.BossRemainingMs.Clear();
                settings.BossSpawnEpochMs.Clear();
                settings.LastLocalSyncEpochMs = 0;
                LiteSettingsStore.Save(settings);
                UpdateEmptyMessage(settings);
                ScheduleOverlayWindowSizeUpdate();
            });
        }

        public void ReloadBossSelection()
        {
            ApplySettings(LiteSettingsStore.Load());
        }

        /// <summary>
        /// Rebuilds the rows with the new selection, display window and count, then refreshes the
        /// text lines.
        /// </summary>
        public void ApplySettings(LiteAppSettings settings)
        {
            LoadSavedTimes(settings);
            RefreshItemTexts();
        }

        /// <summary>
        /// Takes a case-insensitive copy of the packet's remaining times. Everything else runs on
        /// the UI thread, because the caches and Items are only touched there.
        /// </summary>
        private void PacketService_Updated(object? sender, BossPacketUpdateEventArgs e)
        {
            var candidate = new Dictionary<string, long>(e.RemainingMilliseconds, StringComparer.OrdinalIgnoreCase);

            Dispatcher.Invoke(() =>
            {
                var settings = LiteSettingsStore.Load();
                // On first use the caches are seeded from the saved times. The existing caches are
                // then aged to now, and the stopwatch is restarted, so current and candidate are
                // compared at the same moment.
                EnsureRegionCachesLoaded(settings);
                AdvanceRegionCaches();
                _syncStopwatch.Restart();
                var current = GetRegionCache(e.Region);
                var refresh = GetRegionRefreshState(e.Region);

                // With no timers known for the region, the first packet is accepted as is.
                if (current.Count == 0)
                {
                    refresh.Reset();
                    CommitPacketCandidate(e.Region, candidate);
                    return;
                }

                // A candidate that mostly agrees with the current timers replaces them at once,
                // and any pending candidate is dropped.
                if (IsReliableReplacement(current, candidate))
                {
                    refresh.Reset();
                    CommitPacketCandidate(e.Region, candidate);
                    return;
                }

                // A disagreeing candidate is only recorded. It is committed once the pending state
                // is at least 2 seconds old and the latest candidate has enough entries; otherwise
                // the current timers stay.
                refresh.Push(candidate);
                if (refresh.Elapsed < TimeSpan.FromSeconds(2))
                {
                    return;
                }

                var stableCandidate = refresh.LatestCandidate;
                if (stableCandidate == null || !HasSufficientCandidateCount(current, stableCandidate))
                {
                    return;
                }

                refresh.Reset();
                CommitPacketCandidate(e.Region, stableCandidate);
            });
        }

        /// <summary>
        /// Requires at least 3 entries, or 40% of the current count rounded up if that is larger.
        /// For example, 10 current needs 4 and 3 current needs 3.
        /// </summary>
        private static bool HasSufficientCandidateCount(
            IReadOnlyDictionary<string, long> current,
            IReadOnlyDictionary<string, long> candidate)
        {
            int required = Math.Max(3, (int)Math.Ceiling(current.Count * 0.4));
            return candidate.Count >= required;
        }

        /// <summary>
        /// Accepts when the candidate is large enough and at least 60% (rounded up) of the shared
        /// keys differ by no more than 15 seconds. For example, with 5 overlapping keys, 3 must be
        /// within 15000 ms. No shared keys means rejection.
        /// </summary>
        private static bool IsReliableReplacement(
            IReadOnlyDictionary<string, long> current,
            IReadOnlyDictionary<string, long> candidate)
        {
            if (!HasSufficientCandidateCount(current, candidate))
            {
                return false;
            }

            var overlappingKeys = candidate.Keys
                .Where(current.ContainsKey)
                .ToList();
            if (overlappingKeys.Count == 0)
            {
                return false;
            }

            int consistentCount = overlappingKeys.Count(key =>
                Math.Abs(candidate[key] - current[key]) <= 15000);
            int requiredConsistency = Math.Max(1, (int)Math.Ceiling(overlappingKeys.Count * 0.6));
            return consistentCount >= requiredConsistency;
        }

        /// <summary>
        /// Replaces one region's cache with the candidate and writes all four regions back to
        /// settings.
        /// </summary>
        private void CommitPacketCandidate(
            BossRegion region,
            IReadOnlyDictionary<string, long> candidate)
        {
            var settings = LiteSettingsStore.Load();
            var regionCache = GetRegionCache(region);
            regionCache.Clear();
            foreach (var kv in candidate)
            {
                // Zero or negative times are dropped, since a boss with no time left has nothing
                // to show.
                if (kv.Value > 0) regionCache[kv.Key] = kv.Value;
            }
            SaveCombinedRegionCaches(settings);
            // The candidate's values are taken as current, so the stopwatch restarts to keep the
            // cache invariant.
            _syncStopwatch.Restart();
            RefreshItems();
        }

        /// <summary>
        /// Any region not listed falls back to the Altgard cache, and GetRegionRefreshState does
        /// the same.
        /// </summary>
        private Dictionary<string, long> GetRegionCache(BossRegion region)
        {
            switch (region)
            {
                case BossRegion.Altgard: return _altgardRemainingMs;
                case BossRegion.Morheim: return _morheimRemainingMs;
                case BossRegion.Verteron: return _verteronRemainingMs;
                case BossRegion.Eltnen: return _eltnenRemainingMs;
                default: return _altgardRemainingMs;
            }
        }

        private MapRefreshState GetRegionRefreshState(BossRegion region)
        {
            switch (region)
            {
                case BossRegion.Altgard: return _altgardMapRefresh;
                case BossRegion.Morheim: return _morheimMapRefresh;
                case BossRegion.Verteron: return _verteronMapRefresh;
                case BossRegion.Eltnen: return _eltnenMapRefresh;
                default: return _altgardMapRefresh;
            }
        }

        /// <summary>
        /// Runs only while all four caches are empty. It then sorts each saved key into the first
        /// catalog region containing it, and drops keys found in no region.
        /// </summary>
        private void EnsureRegionCachesLoaded(LiteAppSettings settings)
        {
            if (_altgardRemainingMs.Count > 0 || _morheimRemainingMs.Count > 0 || _verteronRemainingMs.Count > 0 || _eltnenRemainingMs.Count > 0)
            {
                return;
            }

            var altgardKeys = BossCatalog.Altgard.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var morheimKeys = BossCatalog.Morheim.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var verteronKeys = BossCatalog.Verteron.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var eltnenKeys = BossCatalog.Eltnen.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // For example, a saved 600000 ms with 90000 ms elapsed since the last sync loads as
            // 510000 ms; a value at or below the elapsed time is skipped.
            double elapsedMs = GetElapsedSinceSyncMs(settings);
            foreach (var kv in settings.BossRemainingMs)
            {
                double remainMs = kv.Value - elapsedMs;
                if (remainMs <= 0) continue;
                if (altgardKeys.Contains(kv.Key)) _altgardRemainingMs[kv.Key] = (long)remainMs;
                else if (morheimKeys.Contains(kv.Key)) _morheimRemainingMs[kv.Key] = (long)remainMs;
                else if (verteronKeys.Contains(kv.Key)) _verteronRemainingMs[kv.Key] = (long)remainMs;
                else if (eltnenKeys.Contains(kv.Key)) _eltnenRemainingMs[kv.Key] = (long)remainMs;
            }
            // Restarting here makes the loaded values the stopwatch baseline.
            _syncStopwatch.Restart();
        }

        /// <summary>
        /// Subtracts the time since the last restart from every cache. The caller must restart the
        /// stopwatch right after, or the same time would be taken off again.
        /// </summary>
        private void AdvanceRegionCaches()
        {
            if (!_syncStopwatch.IsRunning)
            {
                return;
            }

            long elapsed = (long)_syncStopwatch.Elapsed.TotalMilliseconds;
            if (elapsed <= 0)
            {
                return;
            }

            AdvanceCache(_altgardRemainingMs, elapsed);
            AdvanceCache(_morheimRemainingMs, elapsed);
            AdvanceCache(_verteronRemainingMs, elapsed);
            AdvanceCache(_eltnenRemainingMs, elapsed);
        }

        private static void AdvanceCache(Dictionary<string, long> cache, long elapsedMs)
        {
            // Keys are copied to a list first, because removing or updating entries while
            // enumerating the dictionary itself would throw.
            foreach (var key in cache.Keys.ToList())
            {
                // For example, 5000 ms left with 7000 ms elapsed gives -2000, so the entry is
                // removed; 9000 ms left becomes 2000.
                long next = cache[key] - elapsedMs;
                if (next <= 0) cache.Remove(key);
                else cache[key] = next;
            }
        }

        /// <summary>
        /// Flattens the four caches into one map; a key in more than one region keeps the value of
        /// the later region. The wall-clock stamp lets the next start age the saved values.
        /// </summary>
        private void SaveCombinedRegionCaches(LiteAppSettings settings)
        {
            settings.BossRemainingMs.Clear();
            foreach (var kv in _altgardRemainingMs) settings.BossRemainingMs[kv.Key] = kv.Value;
            foreach (var kv in _morheimRemainingMs) settings.BossRemainingMs[kv.Key] = kv.Value;
            foreach (var kv in _verteronRemainingMs) settings.BossRemainingMs[kv.Key] = kv.Value;
            foreach (var kv in _eltnenRemainingMs) settings.BossRemainingMs[kv.Key] = kv.Value;
            settings.LastLocalSyncEpochMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            settings.BossSpawnEpochMs.Clear();
            LiteSettingsStore.Save(settings);
        }

        private void LoadSavedTimes()
        {
            LoadSavedTimes(LiteSettingsStore.Load());
        }

        /// <summary>
        /// Builds the displayed rows. Only selected bosses with a cached time are kept, each at its
        /// current remaining time (cache minus stopwatch elapsed). Times must be within
        /// DisplayWithinMinutes, rows are sorted soonest first and cut to DisplayBossCount.
        /// </summary>
        private void LoadSavedTimes(LiteAppSettings settings)
        {
            var selected = settings.SelectedBossKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var limit = TimeSpan.FromMinutes(settings.DisplayWithinMinutes);
            // For example, DisplayWithinMinutes = 30 gives a limit of 1800000 ms, so a boss 31
            // minutes away is left out.
            double limitMs = limit.TotalMilliseconds;
            EnsureRegionCachesLoaded(settings);
            long elapsed = _syncStopwatch.IsRunning ? (long)_syncStopwatch.Elapsed.TotalMilliseconds : 0;
            var combined = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _altgardRemainingMs) combined[kv.Key] = kv.Value - elapsed;
            foreach (var kv in _morheimRemainingMs) combined[kv.Key] = kv.Value - elapsed;
            foreach (var kv in _verteronRemainingMs) combined[kv.Key] = kv.Value - elapsed;
            foreach (var kv in _eltnenRemainingMs) combined[kv.Key] = kv.Value - elapsed;

            var rows = BossCatalog.All
                .Where(b => selected.Contains(b.Key) && combined.ContainsKey(b.Key))
                .Select(b => new OverlayLiteBossItem
                {
                    Key = b.Key,
                    Name = b.Name,
                    TextColor = b.Region switch
                    {
                        BossRegion.Morheim => "#69F58A",
                        BossRegion.Verteron => "#7CB7FF",
                        BossRegion.Eltnen => "#B58CFF",
                        _ => "#55FFE6"
                    },
                    RemainingMilliseconds = combined[b.Key]
                })
                .Where(x => x.RemainingMilliseconds > 0 && x.RemainingMilliseconds <= limitMs)
                .OrderBy(x => x.RemainingMilliseconds)
                .Take(settings.DisplayBossCount)
                .ToList();

            ApplyRows(rows);
            UpdateEmptyMessage(settings);
        }

        /// <summary>
        /// Shows the empty message only when there are no rows. The text is picked by whether the
        /// display window is 30 minutes or less.
        /// </summary>
        private void UpdateEmptyMessage(LiteAppSettings settings)
        {
            if (EmptyMessageText == null)
            {
                return;
            }

            if (Items.Count > 0)
            {
                EmptyMessageText.Text = "";
                EmptyMessageText.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyMessageText.Text = settings.DisplayWithinMinutes <= 30
                ? "30분 안에 등장하는 보스가 없습니다."
                : "1시간 안에 등장하는 보스가 없습니다.";
            EmptyMessageText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Brings Items to the order of rows while keeping existing item objects. Stale keys are
        /// removed first. Each wanted key is then inserted or moved to index i. For example, Items
        /// [A, B] and rows [B, C] become [B, C]: A is removed, B stays at 0, C is added at 1.
        /// </summary>
        private void ApplyRows(List<OverlayLiteBossItem> rows)
        {
            var wanted = rows.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var old in Items.Where(x => !wanted.Contains(x.Key)).ToList())
                Items.Remove(old);

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var existing = Items.FirstOrDefault(x => x.Key.Equals(row.Key, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = row;
                    if (i >= Items.Count) Items.Add(existing);
                    else Items.Insert(i, existing);
                }
                else
                {
                    existing.Name = row.Name;
                    existing.TextColor = row.TextColor;
                    existing.RemainingMilliseconds = row.RemainingMilliseconds;
                    var cur = Items.IndexOf(existing);
                    if (cur != i) Items.Move(cur, i);
                }
            }
            ScheduleOverlayWindowSizeUpdate();
        }

        /// <summary>
        /// Skipped while dragging or resizing, so list changes can't resize the window mid-gesture.
        /// </summary>
        private void RefreshItems()
        {
            if (_isResizing || _isMoving) return;
            LoadSavedTimes();
            RefreshItemTexts();
        }

        private void RefreshItemTexts()
        {
            foreach (var item in Items)
            {
                // LoadSavedTimes already drops non-positive times; the check keeps FormatRemain
                // from ever seeing one.
                if (item.RemainingMilliseconds <= 0) continue;
                item.RemainText = FormatRemain(TimeSpan.FromMilliseconds(item.RemainingMilliseconds));
                item.LineText = $"{item.Name} {item.RemainText}";
            }
            ScheduleOverlayWindowSizeUpdate();
        }

        /// <summary>
        /// Uses the running stopwatch when there is one, and otherwise the wall-clock time since
        /// the last save. A clock set backwards gives 0, not a negative.
        /// </summary>
        private double GetElapsedSinceSyncMs(LiteAppSettings settings)
        {
            if (_syncStopwatch.IsRunning)
            {
                return _syncStopwatch.Elapsed.TotalMilliseconds;
            }

            if (settings.LastLocalSyncEpochMs <= 0)
            {
                return 0;
            }

            return Math.Max(0, DateTimeOffset.Now.ToUnixTimeMilliseconds() - settings.LastLocalSyncEpochMs);
        }

        /// <summary>
        /// Rounds up to whole seconds and does not wrap hours at 24. For example, 3661200 ms
        /// becomes ceil(3661.2) = 3662 s, shown as 01:01:02.
        /// </summary>
        private static string FormatRemain(TimeSpan remain)
        {
            var clipped = TimeSpan.FromSeconds(Math.Max(0, (int)Math.Ceiling(remain.TotalSeconds)));
            return $"{(int)clipped.TotalHours:00}:{clipped.Minutes:00}:{clipped.Seconds:00}";
        }

        /// <summary>
        /// Click-through is forced off and size updates are paused before DragMove. DragMove runs a
        /// modal move loop until the button is released, so saving after it records the final
        /// position.
        /// </summary>
        private void TitleDragText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            _isMoving = true;
            RefreshNativeClickThrough(true);
            CancelPendingSizeUpdate();
            // DragMove throws if the left button is no longer pressed; the finally block still
            // clears _isMoving and resumes size updates.
            try { DragMove(); SaveOverlaySettings(); }
            catch { }
            finally
            {
                _isMoving = false;
                RefreshNativeClickThrough(true);
                ScheduleOverlayWindowSizeUpdate();
            }
        }

        /// <summary>
        /// Records the starting scale and screen cursor position; any queued size update is
        /// cancelled so it can't run during the gesture.
        /// </summary>
        private void ResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isResizing = true;
            RefreshNativeClickThrough(true);
            CancelPendingSizeUpdate();
            _resizeStartScale = _overlayScale;
            if (GetCursorPos(out var p))
            {
                _resizeStartCursorX = p.X;
                _resizeStartCursorY = p.Y;
            }
        }

        /// <summary>
        /// The scale comes from total cursor travel since drag start, so it doesn't compound as the
        /// grip moves with the rescaled content. For example, start 1.0 and drag 90 px right and 90
        /// px down gives 1.0 + 180/360 = 1.5.
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double target;
            // A recorded start of (0,0) is treated as no start, and the thumb's own change since
            // the last event is added to the current scale instead.
            if (GetCursorPos(out var point) && (_resizeStartCursorX != 0 || _resizeStartCursorY != 0))
            {
                int deltaX = point.X - _resizeStartCursorX;
                int deltaY = point.Y - _resizeStartCursorY;
                target = _resizeStartScale + ((deltaX + deltaY) / 360.0);
            }
            else
            {
                target = _overlayScale + ((e.HorizontalChange + e.VerticalChange) / 360.0);
            }

            double min = CalculateMinimumReadableScale();
            // Rounded to two decimals and clamped to 0.65–2.4; a change under 0.001 is ignored to
            // avoid redundant layout.
            double next = Math.Max(min, Math.Min(2.4, Math.Round(target, 2)));
            if (Math.Abs(_overlayScale - next) < 0.001) return;
            _overlayScale = next;
            ApplyOverlayScale();
            // The window is resized at once during the drag, because scheduled updates are
            // suppressed while _isResizing is set.
            UpdateOverlayWindowSize(forceDuringResize: true);
        }

        private double CalculateMinimumReadableScale()
        {
            return 0.65;
        }

        /// <summary>
        /// Clears the flag first, so the final size update, the save and the row refresh are no
        /// longer blocked.
        /// </summary>
        private void ResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isResizing = false;
            RefreshNativeClickThrough(true);
            ApplyOverlayScale();
            UpdateOverlayWindowSize();
            SaveOverlaySettings();
            RefreshItems();
        }

        private void ApplyOverlayScale()
        {
            if (OverlayScale == null) return;
            OverlayScale.ScaleX = _overlayScale;
            OverlayScale.ScaleY = _overlayScale;
            if (!_isResizing) ScheduleOverlayWindowSizeUpdate();
        }

        /// <summary>
        /// Measures the content with unlimited space and sizes the window to it plus margin, at
        /// least 80×80. For example, a desired size of 200×150 gives 210×178. Moving always skips
        /// it, and resizing skips it unless forced.
        /// </summary>
        private void UpdateOverlayWindowSize(bool forceDuringResize = false)
        {
            if ((_isResizing && !forceDuringResize) || _isMoving) return;
            try
            {
                // DesiredSize of OverlayRoot already includes its LayoutTransform, so the current
                // scale is reflected.
                OverlayRoot.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                var desired = OverlayRoot.DesiredSize;
                if (desired.Width <= 0 || desired.Height <= 0) return;
                Width = Math.Max(80, Math.Ceiling(desired.Width + 10));
                Height = Math.Max(80, Math.Ceiling(desired.Height + 28));
            }
            catch { }
        }

        /// <summary>
        /// Aborts a queued size update so it can't change the window size after a move or resize
        /// has begun.
        /// </summary>
        private void CancelPendingSizeUpdate()
        {
            try
            {
                if (_pendingSizeUpdate != null && _pendingSizeUpdate.Status == DispatcherOperationStatus.Pending)
                {
                    _pendingSizeUpdate.Abort();
                }
            }
            catch { }
            _pendingSizeUpdate = null;
        }

        /// <summary>
        /// Only one update is queued at a time. Background priority runs it after pending layout
        /// and rendering work. The callback clears the field first so a later call can queue again.
        /// If queuing throws, the update runs straight away.
        /// </summary>
        private void ScheduleOverlayWindowSizeUpdate()
        {
            if (_isResizing || _isMoving) return;
            try
            {
                if (_pendingSizeUpdate != null && _pendingSizeUpdate.Status == DispatcherOperationStatus.Pending)
                {
                    return;
                }
                _pendingSizeUpdate = Dispatcher.BeginInvoke(new Action(() =>
                {
                    _pendingSizeUpdate = null;
                    UpdateOverlayWindowSize();
                }), DispatcherPriority.Background);
            }
            catch
            {
                _pendingSizeUpdate = null;
                UpdateOverlayWindowSize();
            }
        }

        /// <summary>
        /// Answers WM_NCHITTEST: HTCLIENT over the title bar or resize grip, HTTRANSPARENT
        /// everywhere else. HTTRANSPARENT only routes to windows of the same thread, so clicks
        /// reach other applications only through the WS_EX_TRANSPARENT toggling.
        /// </summary>
        private IntPtr OverlayWindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_NCHITTEST)
            {
                return IntPtr.Zero;
            }

            // lParam is packed as signed LOW/HIGH words, so screens above or left
            // of the primary display yield negative coordinates.
            int packed = unchecked((int)(long)lParam);
            int x = unchecked((short)(packed & 0xffff));
            int y = unchecked((short)((packed >> 16) & 0xffff));
            var screenPoint = new Point(x, y);
            if (IsPointInsideElement(TitleDragArea, screenPoint)
                || IsPointInsideElement(ResizeThumb, screenPoint))
            {
                handled = true;
                return new IntPtr(HTCLIENT);
            }

            handled = true;
            return new IntPtr(HTTRANSPARENT);
        }

        /// <summary>
        /// Compares a screen point against the element's screen rectangle, edges included.
        /// PointToScreen throws when the element is not attached to a presentation source, which
        /// counts as outside.
        /// </summary>
        private static bool IsPointInsideElement(FrameworkElement element, Point screenPoint)
        {
            if (element == null || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                return false;
            }
            try
            {
                var topLeft = element.PointToScreen(new Point(0, 0));
                return screenPoint.X >= topLeft.X
                    && screenPoint.X <= topLeft.X + element.ActualWidth
                    && screenPoint.Y >= topLeft.Y
                    && screenPoint.Y <= topLeft.Y + element.ActualHeight;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called every 40 ms. It turns on WS_EX_TRANSPARENT, which lets mouse input fall through
        /// to windows below, unless a move or resize is running or the cursor is over the title bar
        /// or grip. Turning it off there lets the next click reach the window.
        /// </summary>
        private void RefreshNativeClickThrough(bool force = false)
        {
            try
            {
                bool shouldPassThrough = !_isMoving
                    && !_isResizing
                    && !(GetCursorPos(out var point)
                        && (IsPointInsideElement(TitleDragArea, new Point(point.X, point.Y))
                            || IsPointInsideElement(ResizeThumb, new Point(point.X, point.Y))));
                // The cached state skips the style write when nothing changed; force rewrites it,
                // as after a drag starts or ends.
                if (!force && _nativeClickThroughEnabled == shouldPassThrough)
                {
                    return;
                }

                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                int currentStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // NOACTIVATE and TOOLWINDOW are kept in both branches so a style change never
                // removes them.
                int nextStyle = shouldPassThrough
                    ? currentStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                    : (currentStyle & ~WS_EX_TRANSPARENT) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                if (nextStyle != currentStyle)
                {
                    SetWindowLong(hwnd, GWL_EXSTYLE, nextStyle);
                }
                _nativeClickThroughEnabled = shouldPassThrough;
            }
            catch { }
        }

        /// <summary>
        /// Loads the whole settings object and changes only position and scale, so other saved
        /// fields such as the timers are kept.
        /// </summary>
        private void SaveOverlaySettings()
        {
            var settings = LiteSettingsStore.Load();
            settings.OverlayLeft = Left;
            settings.OverlayTop = Top;
            settings.OverlayScale = _overlayScale;
            LiteSettingsStore.Save(settings);
        }

        /// <summary>
        /// WS_EX_NOACTIVATE keeps a click from taking focus away from the active window, and
        /// WS_EX_TOOLWINDOW keeps the overlay out of the taskbar and Alt+Tab list.
        /// </summary>
        private void ApplyNoActivateStyle()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                int style = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            }
            catch { }
        }

        /// <summary>
        /// Stops both timers so no tick runs after close, and unhooks the packet handler so a
        /// caller's service that keeps running no longer reaches this window; the packet service is
        /// disposed only when this window created it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SaveOverlaySettings();
            _screenTimer.Stop();
            _passThroughTimer.Stop();
            _packetService.Updated -= PacketService_Updated;
            if (_ownsPacketService) _packetService.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// -1 is the Win32 HWND_TOPMOST insert-after value for SetWindowPos.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Matches the Win32 POINT layout that GetCursorPos fills, in screen pixels.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }
    }
}
