/*
 * Holds the saved alert switches, all on by default except aggro. It also holds the aggro base
 * time as an "HH:MM" string. MainWindow reads and writes it as JSON.
 */
namespace bralevex
{
    public sealed class AppConfig
    {
        public bool HourEnabled { get; set; } = true;
        public bool KairaEnabled { get; set; } = true;
        public bool ShugoEnabled { get; set; } = true;
        public bool NahmaEnabled { get; set; } = true;
        public bool RiftEnabled { get; set; } = true;
        public bool ResonanceEnabled { get; set; } = true;

        public bool AggroEnabled { get; set; }
        public string AggroBaseHHMM { get; set; } = "00:00";
    }
}
