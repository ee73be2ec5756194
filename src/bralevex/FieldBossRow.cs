/*
 * Holds one field boss's details and the countdown state derived from them, raising
 * PropertyChanged on every setter so bound views refresh. RefreshRemain(now) is the only code here
 * that computes RemainingText, StatusText and SortGroup from SpawnAt, and nothing in this class
 * calls it on a schedule, so callers must invoke it to keep the countdown current.
 */
using System;
using System.ComponentModel;

namespace bralevex
{
    public sealed class FieldBossRow : INotifyPropertyChanged
    {
        private string _rankText = "-";
        private string _name = "";
        private string _shortName = "";
        private string _location = "";
        private int _respawnHours;
        /// <summary>
        /// Null means no spawn time has been entered, which RefreshRemain reports with the
        /// placeholder status and group 9.
        /// </summary>
        private DateTime? _spawnAt;
        private DateTime? _lastCapturedAt;
        private string _remainingText = "-";
        private string _statusText = "미입력";
        /// <summary>
        /// The starting value 9 and the "-" and placeholder texts above match what RefreshRemain
        /// produces for a missing SpawnAt, so a new row reads consistently before its first
        /// refresh.
        /// </summary>
        private int _sortGroup = 9;

        public string[] Aliases { get; set; } = Array.Empty<string>();

        public string RankText
        {
            get => _rankText;
            set { _rankText = value; OnChanged(nameof(RankText)); }
        }

        public string Name
        {
            get => _name;
            set { _name = value; OnChanged(nameof(Name)); }
        }

        public string ShortName
        {
            get => _shortName;
            set { _shortName = value; OnChanged(nameof(ShortName)); }
        }

        public string Location
        {
            get => _location;
            set { _location = value; OnChanged(nameof(Location)); }
        }

        public int RespawnHours
        {
            get => _respawnHours;
            // RespawnText is computed from RespawnHours, so this setter also raises a change for
            // it; without that, bound views would keep showing the old hour text.
            set { _respawnHours = value; OnChanged(nameof(RespawnHours)); OnChanged(nameof(RespawnText)); }
        }

        public string RespawnText => $"{RespawnHours}시간";

        public DateTime? SpawnAt
        {
            get => _spawnAt;
            set { _spawnAt = value; OnChanged(nameof(SpawnAt)); }
        }

        public DateTime? LastCapturedAt
        {
            get => _lastCapturedAt;
            set { _lastCapturedAt = value; OnChanged(nameof(LastCapturedAt)); }
        }

        public string RemainingText
        {
            get => _remainingText;
            set { _remainingText = value; OnChanged(nameof(RemainingText)); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnChanged(nameof(StatusText)); }
        }

        public int SortGroup
        {
            get => _sortGroup;
            set { _sortGroup = value; OnChanged(nameof(SortGroup)); }
        }

        /// <summary>
        /// The result depends on SpawnAt minus the given now, giving three outcomes: no time (group
        /// 9), already due (group 5), or still counting down (group 1). A difference of exactly
        /// zero counts as due.
        /// </summary>
        public void RefreshRemain(DateTime now)
        {
            if (!SpawnAt.HasValue)
            {
                RemainingText = "-";
                StatusText = "미입력";
                SortGroup = 9;
                return;
            }

            TimeSpan ts = SpawnAt.Value - now;
            if (ts.TotalSeconds <= 0)
            {
                RemainingText = "시간만료 - 다시 인식해주세요";
                StatusText = "시간만료 - 다시 인식해주세요";
                SortGroup = 5;
                return;
            }

            RemainingText = FormatRemain(ts);
            StatusText = "대기중";
            SortGroup = 1;
        }

        /// <summary>
        /// Hours come from TotalHours, so a 26-hour span prints "26" instead of rolling into days,
        /// and spans over 99 hours print more than two digits. Minutes and seconds are truncated,
        /// so 1:02:03.9 prints "01:02:03".
        /// </summary>
        private static string FormatRemain(TimeSpan ts)
        {
            int total = (int)ts.TotalHours;
            return $"{total:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
