/*
 * Names the four regions a boss can belong to.
 */
namespace bralevex_overlay_lite;

public enum BossRegion
{
	Altgard,
	Morheim,
	Verteron,
	Eltnen,
}
