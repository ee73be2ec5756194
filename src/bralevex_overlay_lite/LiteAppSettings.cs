/*
 * The overlay's saved state: window position and scale, which bosses to show and how many within
 * what time, and the last recognized boss times with the wall-clock moment they were saved.
 */
using System.Collections.Generic;
using System.Linq;

namespace bralevex_overlay_lite;

public sealed class LiteAppSettings
{
	public double OverlayLeft { get; set; } = 80;
	public double OverlayTop { get; set; } = 80;
	public double OverlayScale { get; set; } = 1.0;
	public List<string> SelectedBossKeys { get; set; } = BossCatalog.All.Select(b => b.Key).ToList();
	public int DisplayWithinMinutes { get; set; } = 60;
	public int DisplayBossCount { get; set; } = 5;
	public Dictionary<string, long> BossRemainingMs { get; set; } = new Dictionary<string, long>();
	public Dictionary<string, long> BossSpawnEpochMs { get; set; } = new Dictionary<string, long>();
	public long LastLocalSyncEpochMs { get; set; }
}
