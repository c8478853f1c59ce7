/*
 * Stores a saved playback position for one item, keyed by Key.
 */
using System;

namespace NorriVik.Core;

public class ResumeEntry
{
	public string Key { get; set; } = "";


	public string Title { get; set; } = "";


	public string Poster { get; set; } = "";


	public string Url { get; set; } = "";


	public long PositionMs { get; set; }

	public long DurationMs { get; set; }

	public long UpdatedMs { get; set; }

	/// <summary>
	/// Fraction watched, clamped to 0..1: for example, 30000 of 120000 ms gives 0.25; it is zero
	/// when there is no duration.
	/// </summary>
	public double Progress
	{
		get
		{
			if (DurationMs <= 0)
			{
				return 0.0;
			}
			return Math.Clamp((double)PositionMs / DurationMs, 0.0, 1.0);
		}
	}
}
