/*
 * Groups incoming map updates into bursts. Each Push extends the current burst while packets
 * arrive at most 1.5 seconds apart and keeps a copy of the latest candidate, and Reset clears
 * both.
 */
using System;
using System.Collections.Generic;

namespace bralevex_overlay_lite;

internal sealed class MapRefreshState
{
	private DateTime _firstPacketUtc = DateTime.MinValue;
	private DateTime _lastPacketUtc = DateTime.MinValue;
	public Dictionary<string, long>? LatestCandidate { get; private set; }
	/// <summary>
	/// Zero until the first Push after creation or after Reset.
	/// </summary>
	public TimeSpan Elapsed => _firstPacketUtc == DateTime.MinValue ? TimeSpan.Zero : _lastPacketUtc - _firstPacketUtc;
	public void Push(IReadOnlyDictionary<string, long> candidate)
	{
		var now = DateTime.UtcNow;
		// The start of a new update group
		if (_lastPacketUtc == DateTime.MinValue || now - _lastPacketUtc > MaxPacketGap)
		{
			_firstPacketUtc = now;
		}
		_lastPacketUtc = now;
		// The data is copied with case-insensitive keys, so the caller can change its dictionary
		// afterwards without affecting this one.
		LatestCandidate = new Dictionary<string, long>(candidate, StringComparer.OrdinalIgnoreCase);
	}
	public void Reset()
	{
		_firstPacketUtc = DateTime.MinValue;
		_lastPacketUtc = DateTime.MinValue;
		LatestCandidate = null;
	}
	private static readonly TimeSpan MaxPacketGap = TimeSpan.FromMilliseconds(1500);
}
