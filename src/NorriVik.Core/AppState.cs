/*
 * Holds process-wide state: one client, player engine and EPG store, cached category lists, the
 * current channel and playback labels, and a clock shifted toward server time. SyncServerTime sets
 * the offset that NowMs adds and hands the server clock to ArchiveTime. AllLiveAsync loads the
 * live list once, drops repeated stream ids and caches the result until InvalidatePlaylist or a
 * forced reload. Categories named as adult need the PIN until they are unlocked, which lasts for
 * the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorriVik.Core.Epg;
using NorriVik.Core.Player;
using NorriVik.Core.Xtream;

namespace NorriVik.Core;

public static class AppState
{
	/// <summary>
	/// Added to local UTC milliseconds; it is zero when the server skew is under five seconds.
	/// </summary>
	private static long _serverOffsetMs;

	private static List<LiveStream>? _allLive;

	public static AuthResponse? Auth { get; set; }

	public static long NowMs()
	{
		return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _serverOffsetMs;
	}

	public static void SyncServerTime(AuthResponse? auth)
	{
		long serverNow = auth?.ServerInfo?.timestamp_now ?? 0;
		if (serverNow <= 0)
		{
			return;
		}
		// Example: a server reading of 1000 s against a local 997500 ms gives 2500 ms, which the
		// check below resets to zero.
		_serverOffsetMs = serverNow * 1000 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		if (Math.Abs(_serverOffsetMs) < 5000)
		{
			_serverOffsetMs = 0L;
		}
		// The null-forgiving operators hold because a positive serverNow can only come from a
		// non-null ServerInfo.
		ArchiveTime.LearnFromServer(auth!.ServerInfo!.time_now, serverNow, auth.ServerInfo.timezone);
	}

	public static async Task<List<LiveStream>> AllLiveAsync(bool force = false, CancellationToken ct = default)
	{
		if (!force && _allLive != null)
		{
			return _allLive;
		}
		await _liveGate.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// Rechecked inside the gate so callers that waited reuse the list just loaded instead
			// of fetching it again.
			if (!force && _allLive != null)
			{
				return _allLive;
			}
			// A null result becomes an empty list; repeated stream ids keep their first occurrence
			// and order.
			List<LiveStream> list = await Client.AllLiveStreamsAsync(ct).ConfigureAwait(continueOnCapturedContext: false) ?? new List<LiveStream>();
			HashSet<int> seen = new HashSet<int>();
			List<LiveStream> unique = new List<LiveStream>(list.Count);
			foreach (LiveStream item in list)
			{
				if (seen.Add(item.stream_id))
				{
					unique.Add(item);
				}
			}
			_allLive = unique;
			return _allLive;
		}
		finally
		{
			_liveGate.Release();
		}
	}

	public static void InvalidatePlaylist()
	{
		_allLive = null;
		LiveCategories = null;
		VodCategories = null;
		SeriesCategories = null;
	}

	public static List<Category>? LiveCategories { get; set; }

	public static List<Category>? VodCategories { get; set; }

	public static List<Category>? SeriesCategories { get; set; }

	public static bool IsAdultCategory(string? name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return false;
		}
		string text = name.ToUpperInvariant();
		if (!text.Contains("ADULT") && !text.Contains("XXX") && !text.Contains("PORN") && !text.Contains("18+"))
		{
			return text.Contains("EROT");
		}
		return true;
	}

	public static bool NeedsPin(Category? c)
	{
		if (c == null || string.IsNullOrEmpty(Store.Settings.ParentalPin))
		{
			return false;
		}
		if (!IsAdultCategory(c.category_name))
		{
			return false;
		}
		// Unlocks are tracked by category id, so unlocking one adult category leaves the others
		// locked.
		return !UnlockedAdult.Contains(c.category_id ?? "");
	}

	public static void UnlockAdult(Category? c)
	{
		if (c?.category_id != null)
		{
			UnlockedAdult.Add(c.category_id);
		}
	}

	public static XtreamClient Client { get; } = new XtreamClient();


	public static PlayerEngine Engine { get; } = new PlayerEngine();


	public static EpgStore Epg { get; } = new EpgStore();


	public static LiveStream? CurrentChannel { get; set; }

	private static readonly SemaphoreSlim _liveGate = new SemaphoreSlim(1, 1);

	private static readonly HashSet<string> UnlockedAdult = new HashSet<string>();

	public static List<EpgProgram> ArchivePrograms { get; set; } = new List<EpgProgram>();


	public static string CurrentResumeKey { get; set; } = "";


	public static string CurrentTitle { get; set; } = "";


	public static string CurrentPoster { get; set; } = "";

}
