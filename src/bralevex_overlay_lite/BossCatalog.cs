/*
 * The bosses the overlay knows, per region. The real boss list is not part of this code, so each
 * region holds plain numbered entries whose keys are unique across regions.
 */
using System.Collections.Generic;
using System.Linq;

namespace bralevex_overlay_lite;

public sealed record BossCatalogEntry(string Key, string Name, BossRegion Region);

public static class BossCatalog
{
	public static IReadOnlyList<BossCatalogEntry> Altgard { get; } = Entries(BossRegion.Altgard);
	public static IReadOnlyList<BossCatalogEntry> Morheim { get; } = Entries(BossRegion.Morheim);
	public static IReadOnlyList<BossCatalogEntry> Verteron { get; } = Entries(BossRegion.Verteron);
	public static IReadOnlyList<BossCatalogEntry> Eltnen { get; } = Entries(BossRegion.Eltnen);
	public static IReadOnlyList<BossCatalogEntry> All { get; } = Altgard.Concat(Morheim).Concat(Verteron).Concat(Eltnen).ToList();

	private static IReadOnlyList<BossCatalogEntry> Entries(BossRegion region)
	{
		return Enumerable.Range(1, 4)
			.Select(i => new BossCatalogEntry($"{region.ToString().ToLowerInvariant()}_{i}", $"{region} {i}", region))
			.ToList();
	}
}
