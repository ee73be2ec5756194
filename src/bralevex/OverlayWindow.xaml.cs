/*
 * Keeps a top-most overlay list of upcoming timers in step with whatever the caller supplies.
 * Every public entry point copies its input into fresh OverlayAlarmItem rows and passes them to
 * ApplyDisplayRule, which decides which rows to show and what the route line says. ApplyRows then
 * reconciles Items in place by key, reusing existing row objects so bound text updates rather than
 * being rebuilt. A one-second timer calls RefreshItems to update countdowns, drop rows that have
 * come due and rebuild the route. _keepUntimedMessages carries the display mode chosen by the last
 * ApplyRows into those ticks. The window also turns non-activating once loaded, moves by dragging
 * its title, scales from a corner handle and hides on right-click.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace bralevex
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Extended-style index and flags used by ApplyNoActivateStyle: no-activate keeps focus in
        /// the other application when the overlay is clicked, and tool-window keeps the overlay out
        /// of the Alt+Tab list.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// Serves as both the route text and a marker: RefreshItems compares RouteText against it
        /// so this message is not replaced by the single row's title until that row is within the
        /// hour.
        /// </summary>
        private const string NoBossWithinOneHourText = "1시간 이내 출현 예정 없음";
        private readonly DispatcherTimer _timer;
        private readonly DispatcherTimer _resizeHandleHideTimer;
        private readonly DispatcherTimer _initialResizeHandleTimer;
        private double _overlayScale = 1.0;
        private string _routeText = "";
        /// <summary>
        /// Without this field, each timer tick would call RefreshItems with false and strip rows
        /// that have no time, which were meant to stay as plain messages.
        /// </summary>
        private bool _keepUntimedMessages;
        public ObservableCollection<OverlayAlarmItem> Items { get; } = new();

        public double OverlayScaleValue => _overlayScale;

        public string RouteText
        {
            get => _routeText;
            set
            {
                // RefreshItems reassigns the route every second, and this guard keeps that from
                // raising a change notification when the text has not changed.
                if (_routeText == value)
                    return;

                _routeText = value;
                OnChanged(nameof(RouteText));
            }
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public OverlayWindow()
        {
            InitializeComponent();
            DataContext = this;
            ApplyOverlayScale();
            // The window handle exists only once the window is shown, so the no-activate style is
            // applied here and not in the constructor. The handler reads
            // _initialResizeHandleTimer, which is assigned later in the constructor but before
            // Loaded can fire.
            Loaded += (_, _) =>
            {
                ApplyNoActivateStyle();
                ResizeThumb?.ApplyTemplate();
                ShowResizeHandle();
                _initialResizeHandleTimer.Stop();
                _initialResizeHandleTimer.Start();
            };
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += (_, _) => RefreshItems(_keepUntimedMessages);
            _timer.Start();

            _resizeHandleHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // One-shot behaviour: the timer stops itself on its first tick, so each Start gives
            // exactly one hide one second later.
            _resizeHandleHideTimer.Tick += (_, _) =>
            {
                _resizeHandleHideTimer.Stop();
                HideResizeHandle();
            };

            _initialResizeHandleTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _initialResizeHandleTimer.Tick += (_, _) =>
            {
                _initialResizeHandleTimer.Stop();
                HideResizeHandle();
            };
        }

        public void SetOverlayItems(OverlayAlarmItem item)
        {
            // A null single item is ignored and leaves the current display untouched.
            if (item == null) return;
            SetOverlayItems(new[] { item });
        }

        public void SetOverlayItems(IEnumerable<OverlayAlarmItem> items)
        {
            // Rows are new objects, so later changes to the caller's items do not reach the
            // display. A blank Key falls back to Title, which then becomes the identity ApplyRows
            // matches on.
            var rows = items
                .Where(x => x != null)
                .Select(x => new OverlayAlarmItem
                {
                    Key = string.IsNullOrWhiteSpace(x.Key) ? x.Title : x.Key,
                    Title = x.Title,
                    SubText = x.SubText,
                    TargetTime = x.TargetTime
                })
                .ToList();
            ApplyDisplayRule(rows);
        }

        public void SetOverlayItems(IEnumerable<FieldBossRow> bosses)
        {
            // A boss row is keyed by its full Name, and shows ShortName as the title when one is
            // set.
            var rows = bosses
                .Where(x => x != null)
                .Select(x => new OverlayAlarmItem
                {
                    Key = x.Name,
                    Title = string.IsNullOrWhiteSpace(x.ShortName) ? x.Name : x.ShortName,
                    SubText = $"{x.Location} / 리젠 {x.RespawnHours}시간",
                    TargetTime = x.SpawnAt
                })
                .ToList();
            ApplyDisplayRule(rows);
        }

        public void SetOverlayItems(IEnumerable<OverlayBossData> bosses)
        {
            var rows = bosses
                .Where(x => x != null)
                .Select(x => new OverlayAlarmItem
                {
                    Key = string.IsNullOrWhiteSpace(x.Key) ? x.Name : x.Key,
                    Title = x.Name,
                    SubText = "",
                    TargetTime = x.SpawnAt
                })
                .ToList();
            ApplyDisplayRule(rows);
        }

        public void AddOrUpdateItem(string key, string name, DateTime spawnAt)
            => AddOrUpdateItem(key, name, (DateTime?)spawnAt);

        public void AddOrUpdateItem(string key, string name, DateTime? spawnAt)
        {
            // A null time does nothing, so this path never adds an untimed message row.
            if (!spawnAt.HasValue) return;

            // The working list starts from what Items shows right now, so rows that an earlier
            // display rule left out are not part of it.
            var rows = Items.Select(x => new OverlayAlarmItem
            {
                Key = x.Key,
                Title = x.Title,
                SubText = x.SubText,
                TargetTime = x.TargetTime
            }).ToList();

            // An existing row with the same key keeps its SubText and gets only a new title and
            // time.
            var item = rows.FirstOrDefault(x => x.Key == key);
            if (item == null)
            {
                rows.Add(new OverlayAlarmItem { Key = key, Title = name, SubText = "", TargetTime = spawnAt });
            }
            else
            {
                item.Title = name;
                item.TargetTime = spawnAt;
            }
            ApplyDisplayRule(rows);
        }

        public void RemoveItem(string key)
        {
            // An unknown key removes nothing but still re-runs the display rule on the current
            // rows.
            var rows = Items.Where(x => x.Key != key).Select(x => new OverlayAlarmItem
            {
                Key = x.Key,
                Title = x.Title,
                SubText = x.SubText,
                TargetTime = x.TargetTime
            }).ToList();
            ApplyDisplayRule(rows);
        }

        /// <summary>
        /// Example at 10:00 with rows at 10:20, 10:50 and 11:30 plus one untimed row: the rows at
        /// 10:20 and 10:50 are shown, and the route reads "A &gt; B". With only 11:30 left, that
        /// single row is shown under the no-boss message. Past times are always dropped. Untimed
        /// rows are shown only when no future timed row exists, and then as messages with an empty
        /// route.
        /// </summary>
        private void ApplyDisplayRule(List<OverlayAlarmItem> source)
        {
            var now = DateTime.Now;
            var timed = source
                .Where(x => x.TargetTime.HasValue)
                .Where(x => x.TargetTime!.Value > now)
                .OrderBy(x => x.TargetTime!.Value)
                .ToList();
            var untimed = source.Where(x => !x.TargetTime.HasValue).ToList();

            if (timed.Count <= 0)
            {
                ApplyRows(untimed, "", keepUntimedAsMessage: true);
                return;
            }

            var within1h = timed.Where(x => IsWithinOneHour(x.TargetTime!.Value, now)).ToList();
            if (within1h.Count > 0)
                ApplyRows(
                    within1h,
                    string.Join(" > ", within1h.Select(x => x.Title))
                );
            else
                ApplyRows(timed.Take(1).ToList(), NoBossWithinOneHourText);
        }

        private void ApplyRows(List<OverlayAlarmItem> rows, string routeText, bool keepUntimedAsMessage = false)
        {
            // Existing rows are indexed by key before anything changes, so the loop can reuse the
            // same objects that bound views already hold.
            var existing = Items.ToDictionary(x => x.Key, x => x);
            // Rows that resolve to the same key keep only the first (the soonest), so Items never
            // holds a key twice.
            rows = rows.DistinctBy(KeyOf).ToList();
            var wantedKeys = rows.Select(KeyOf).ToHashSet();

            // Unwanted rows are removed first, so indices in the loop below refer only to
            // surviving or newly inserted rows.
            foreach (var remove in Items.Where(x => !wantedKeys.Contains(x.Key)).ToList())
            {
                Items.Remove(remove);
            }

            // Each pass makes position i hold rows[i], either by moving an existing row or by
            // inserting a new one. Example: with Items [B, C] and rows [A, B], C is removed, A is
            // inserted at 0 and B ends at 1.
            for (int i = 0; i < rows.Count; i++)
            {
                var source = rows[i];
                var key = KeyOf(source);
                if (existing.TryGetValue(key, out var item))
                {
                    item.Title = source.Title;
                    item.SubText = source.SubText;
                    item.TargetTime = source.TargetTime;
                    int oldIndex = Items.IndexOf(item);
                    if (oldIndex != i && oldIndex >= 0)
                        Items.Move(oldIndex, i);
                }
                else
                {
                    item = new OverlayAlarmItem
                    {
                        Key = key,
                        Title = source.Title,
                        SubText = source.SubText,
                        TargetTime = source.TargetTime
                    };
                    if (i >= Items.Count)
                        Items.Add(item);
                    else
                        Items.Insert(i, item);
                }
            }
            // The mode is stored before RefreshItems runs, so this refresh and the later timer
            // ticks treat untimed rows the same way.
            _keepUntimedMessages = keepUntimedAsMessage;
            RouteText = FormatRouteText(routeText);
            RefreshItems(keepUntimedAsMessage);
        }

        // A blank Key falls back to Title, which is then the row's identity.
        private static string KeyOf(OverlayAlarmItem row)
            => string.IsNullOrWhiteSpace(row.Key) ? row.Title : row.Key;

        // Uses <= so a row exactly one hour away still counts as within the hour.
        private static bool IsWithinOneHour(DateTime target, DateTime now)
            => (target - now).TotalHours <= 1.0;

        private void RefreshItems(bool keepUntimedAsMessage = false)
        {
            // Iterates over a snapshot, because rows are removed from Items during the loop.
            foreach (var item in Items.ToList())
            {
                if (!item.TargetTime.HasValue)
                {
                    if (keepUntimedAsMessage)
                    {
                        item.LineText = string.IsNullOrWhiteSpace(item.SubText)
                            ? item.Title
                            : item.Title + " " + item.SubText;
                    }
                    else
                    {
                        Items.Remove(item);
                    }
                    continue;
                }

                var remain = item.TargetTime.Value - DateTime.Now;
                if (remain.TotalSeconds <= 0)
                {
                    Items.Remove(item);
                    continue;
                }

                item.RemainText = FormatRemain(remain);
                item.LineText = item.Title + " " + item.RemainText;
            }

            // When every shown row is timed, the route is rebuilt from the rows that remain, so a
            // row that came due drops out of the route too. The rebuild is skipped while untimed
            // message rows are present, and while the no-boss message is shown for a row that is
            // still more than an hour away.
            if ((RouteText != NoBossWithinOneHourText
                 || Items.All(x => x.TargetTime.HasValue && IsWithinOneHour(x.TargetTime.Value, DateTime.Now)))
                && Items.Count > 0)
            {
                if (Items.All(x => x.TargetTime.HasValue))
                    RouteText = FormatRouteText(string.Join(" > ", Items.Select(x => x.Title)));
            }
        }

        /// <summary>
        /// Splits on '&gt;' and wraps the route every four names. Example: six names become "a &gt;
        /// b &gt; c &gt; d" and "e &gt; f" on two lines. Four or fewer names return the trimmed
        /// input unchanged, not the re-joined parts.
        /// </summary>
        private static string FormatRouteText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            var parts = value
                .Split(new[] { '>' }, StringSplitOptions.None)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (parts.Count <= 4)
                return value.Trim();

            var lines = new List<string>();
            for (int i = 0; i < parts.Count; i += 4)
            {
                lines.Add(string.Join(" > ", parts.Skip(i).Take(4)));
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static string FormatRemain(TimeSpan remain)
        {
            // Seconds are rounded up and negatives clamped to zero, so 0.2 seconds left shows
            // "00:00:01", never "00:00:00".
            var safe = TimeSpan.FromSeconds(Math.Max(0, (int)Math.Ceiling(remain.TotalSeconds)));
            return $"{(int)safe.TotalHours:00}:{safe.Minutes:00}:{safe.Seconds:00}";
        }

        private void TitleDragText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            // DragMove throws if the left button is no longer down when it runs, and the empty
            // catch ignores that case.
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ShowResizeHandle();
            // Both drag axes add to one factor: a drag of 44 right and 22 down adds 0.3. The
            // result is clamped to 0.65–2.4, and because the scale is a layout transform the
            // size-to-content window grows or shrinks with it.
            double delta = (e.HorizontalChange + e.VerticalChange) / 220.0;
            _overlayScale = Math.Max(0.65, Math.Min(2.4, _overlayScale + delta));
            ApplyOverlayScale();
        }

        private void ResizeThumb_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowResizeHandle();
        }

        private void ResizeThumb_MouseLeave(object sender, MouseEventArgs e)
        {
            // The hide timer is restarted rather than only started, so the one-second wait always
            // counts from the latest mouse exit.
            _resizeHandleHideTimer.Stop();
            _resizeHandleHideTimer.Start();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (ResizeThumb == null)
                return;

            // The position is measured in the thumb's own coordinates, so the test checks for a
            // box 22 units wider on every side of the thumb.
            var p = e.GetPosition(ResizeThumb);
            const double nearMargin = 22;
            if (p.X >= -nearMargin
                && p.Y >= -nearMargin
                && p.X <= ResizeThumb.ActualWidth + nearMargin
                && p.Y <= ResizeThumb.ActualHeight + nearMargin)
            {
                ShowResizeHandle();
            }
        }

        private void ShowResizeHandle()
        {
            // Stopping the hide timer cancels a hide that is already pending, so the handle does
            // not vanish while the pointer is still near it.
            _resizeHandleHideTimer.Stop();
            SetResizeHandleOpacity(1.0);
        }

        private void HideResizeHandle()
        {
            SetResizeHandleOpacity(0.0);
        }

        private void SetResizeHandleOpacity(double opacity)
        {
            try
            {
                if (ResizeHandleGlyph != null)
                    ResizeHandleGlyph.Opacity = opacity;
            }
            catch
            {
            }
        }

        private void ApplyOverlayScale()
        {
            // A null check guards against the named transform not yet being created.
            if (OverlayScale == null) return;
            OverlayScale.ScaleX = _overlayScale;
            OverlayScale.ScaleY = _overlayScale;
        }

        private void ApplyNoActivateStyle()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                // The current extended style is ORed with the new flags, so flags already set are
                // kept. A zero handle makes this a no-op.
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            }
            catch
            {
            }
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            // Hide only hides the window, so the timers keep running and the overlay can be shown
            // again with current data.
            Hide();
            base.OnMouseRightButtonDown(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // All three timers are stopped, so no tick touches the window after it closes.
            _timer.Stop();
            _resizeHandleHideTimer.Stop();
            _initialResizeHandleTimer.Stop();
            base.OnClosed(e);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Plain input for the overload that takes OverlayBossData, where a blank Key falls back to
    /// Name.
    /// </summary>
    public sealed class OverlayBossData
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime? SpawnAt { get; set; }
    }

    /// <summary>
    /// One displayed row. Name and SpawnAt are aliases of Title and TargetTime, and their setters
    /// raise changes for both names. The string setters turn null into an empty string, so the Key
    /// comparisons elsewhere never see null.
    /// </summary>
    public sealed class OverlayAlarmItem : INotifyPropertyChanged
    {
        private string _key = "";
        private string _title = "";
        private string _subText = "";
        private DateTime? _targetTime;
        private string _remainText = "";
        private string _lineText = "";

        public string Key
        {
            get => _key;
            set { _key = value ?? ""; OnChanged(nameof(Key)); }
        }

        public string Title
        {
            get => _title;
            set { _title = value ?? ""; OnChanged(nameof(Title)); OnChanged(nameof(Name)); }
        }

        public string SubText
        {
            get => _subText;
            set { _subText = value ?? ""; OnChanged(nameof(SubText)); }
        }

        public DateTime? TargetTime
        {
            get => _targetTime;
            set { _targetTime = value; OnChanged(nameof(TargetTime)); OnChanged(nameof(SpawnAt)); }
        }

        public string RemainText
        {
            get => _remainText;
            set { _remainText = value ?? ""; OnChanged(nameof(RemainText)); }
        }

        public string LineText
        {
            get => _lineText;
            set { _lineText = value ?? ""; OnChanged(nameof(LineText)); }
        }

        public string Name
        {
            get => Title;
            set => Title = value;
        }

        public DateTime? SpawnAt
        {
            get => TargetTime;
            set => TargetTime = value;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
