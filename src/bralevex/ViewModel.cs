/*
 * Bindable state for the main window: display texts, the app version text, an alarm time string
 * and one on/off flag per alarm group. Each setter stores the value and raises PropertyChanged
 * with that property's name, so bound controls refresh.
 */
using System.ComponentModel;

namespace bralevex
{
    public sealed class ViewModel : INotifyPropertyChanged
    {
        private string _nowText = "";
        private string _statusText = "";
        private string _lastFireText = "";

        /// <summary>
        /// Starts as "00:00" so a bound time field shows a value before anything is set.
        /// </summary>
        private string _aggroHHMM = "00:00";
        private string _aggroStatus = "";

        // 앱 버전(건틀릿 아래 표시)
        private string _appVersionText = "";

        // 군단 단위 ON/OFF
        private bool _hourEnabled = true;
        private bool _kairaEnabled = true;
        private bool _shugoEnabled = true;
        private bool _nahmaEnabled = true;
        private bool _riftEnabled = true;
        private bool _resonanceEnabled = true;
        /// <summary>
        /// Every group flag except this one starts enabled.
        /// </summary>
        private bool _aggroEnabled = false;

        public string NowText
        {
            get => _nowText;
            // Every setter raises the event even when the value is unchanged, so bindings refresh
            // on each assignment.
            set { _nowText = value; OnChanged(nameof(NowText)); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnChanged(nameof(StatusText)); }
        }

        public string LastFireText
        {
            get => _lastFireText;
            set { _lastFireText = value; OnChanged(nameof(LastFireText)); }
        }

        public bool HourEnabled
        {
            get => _hourEnabled;
            set { _hourEnabled = value; OnChanged(nameof(HourEnabled)); }
        }

        public bool KairaEnabled
        {
            get => _kairaEnabled;
            set { _kairaEnabled = value; OnChanged(nameof(KairaEnabled)); }
        }

        public bool ShugoEnabled
        {
            get => _shugoEnabled;
            set { _shugoEnabled = value; OnChanged(nameof(ShugoEnabled)); }
        }

        public bool NahmaEnabled
        {
            get => _nahmaEnabled;
            set { _nahmaEnabled = value; OnChanged(nameof(NahmaEnabled)); }
        }

        public bool RiftEnabled
        {
            get => _riftEnabled;
            set { _riftEnabled = value; OnChanged(nameof(RiftEnabled)); }
        }

        public bool ResonanceEnabled
        {
            get => _resonanceEnabled;
            set { _resonanceEnabled = value; OnChanged(nameof(ResonanceEnabled)); }
        }

        public bool AggroEnabled
        {
            get => _aggroEnabled;
            set { _aggroEnabled = value; OnChanged(nameof(AggroEnabled)); }
        }

        public string AggroHHMM
        {
            get => _aggroHHMM;
            set { _aggroHHMM = value; OnChanged(nameof(AggroHHMM)); }
        }

        public string AggroStatus
        {
            get => _aggroStatus;
            set { _aggroStatus = value; OnChanged(nameof(AggroStatus)); }
        }

        public string AppVersionText
        {
            get => _appVersionText;
            set { _appVersionText = value; OnChanged(nameof(AppVersionText)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising the event a no-op when nothing is subscribed.
        /// </summary>
        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
