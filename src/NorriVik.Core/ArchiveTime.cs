/*
 * Learns how the server's wall clock differs from this machine's, so that Literal can write an
 * absolute time as a server-local literal. A server time zone that resolves is used directly.
 * Otherwise an offset is derived from the server's naive current time, or, without server data,
 * from an EPG program's raw start; it is rounded to 15 minutes and limited to 14 hours. Once
 * server data has set the values, Learn ignores programs.
 */
using System;
using System.Globalization;
using NorriVik.Core.Epg;

namespace NorriVik.Core;

public static class ArchiveTime
{
	private static TimeSpan _offset = TimeSpan.Zero;

	private static bool _learned;

	private static bool _fromServer;

	private static TimeZoneInfo? _serverZone;

	private static readonly string[] NaiveFormats = new string[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm" };

	public static void LearnFromServer(string? timeNow, long timestampNow, string? timezone = null)
	{
		if (timestampNow <= 0)
		{
			return;
		}
		string zone = (timezone ?? "").Trim();
		if (zone.Length > 0)
		{
			if (zone.Equals("UTC", StringComparison.OrdinalIgnoreCase) || zone.Equals("GMT", StringComparison.OrdinalIgnoreCase))
			{
				_serverZone = TimeZoneInfo.Utc;
			}
			else
			{
				try
				{
					_serverZone = TimeZoneInfo.FindSystemTimeZoneById(zone);
				}
				catch
				{
					_serverZone = null;
				}
			}
			if (_serverZone != null)
			{
				_learned = true;
				_fromServer = true;
			}
		}
		DateTime serverLocal;
		// When time_now doesn't parse, the server-local time is rebuilt from the timestamp and
		// zone; if the zone can't be resolved, the offset is left unchanged.
		if (!DateTime.TryParseExact((timeNow ?? "").Trim(), NaiveFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out serverLocal))
		{
			if (zone.Equals("UTC", StringComparison.OrdinalIgnoreCase) || zone.Equals("GMT", StringComparison.OrdinalIgnoreCase))
			{
				serverLocal = DateTimeOffset.FromUnixTimeSeconds(timestampNow).UtcDateTime;
			}
			else
			{
				try
				{
					TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(zone);
					serverLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds(timestampNow).UtcDateTime, timeZone);
				}
				catch
				{
					return;
				}
			}
		}
		DateTime localNow = DateTimeOffset.FromUnixTimeSeconds(timestampNow).LocalDateTime;
		TimeSpan diff = serverLocal - localNow;
		// Example: a 119-minute difference is 7.93 quarter hours, which rounds to 8 and gives 120
		// minutes.
		TimeSpan rounded = TimeSpan.FromMinutes(Math.Round(diff.TotalMinutes / 15.0) * 15.0);
		if (Math.Abs(rounded.TotalHours) <= 14.0)
		{
			_offset = rounded;
			_learned = true;
			_fromServer = true;
		}
	}

	public static void Learn(EpgProgram? p)
	{
		if (_fromServer || p == null || string.IsNullOrEmpty(p.StartRaw))
		{
			return;
		}
		DateTime literal = EpgProgram.ParseLiteral(p.StartRaw);
		if (literal != DateTime.MinValue)
		{
			TimeSpan diff = literal - p.StartLocal;
			TimeSpan rounded = TimeSpan.FromMinutes(Math.Round(diff.TotalMinutes / 15.0) * 15.0);
			if (Math.Abs(rounded.TotalHours) <= 14.0)
			{
				_offset = rounded;
				_learned = true;
			}
		}
	}

	public static bool Learned => _learned;

	public static string Literal(long absMs)
	{
		DateTime utc = DateTimeOffset.FromUnixTimeMilliseconds(absMs).UtcDateTime;
		// A known zone wins over the learned offset, so that zone's daylight-saving rules are
		// applied to each instant.
		DateTime local = ((_serverZone != null) ? TimeZoneInfo.ConvertTimeFromUtc(utc, _serverZone) : (DateTimeOffset.FromUnixTimeMilliseconds(absMs).LocalDateTime + _offset));
		return local.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
	}
}
