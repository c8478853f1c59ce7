/*
 * Lets XAML set an image URL on an Image and fills the Image's Source asynchronously. A change of
 * Url clears the image, then reuses a decoded bitmap from memory, keyed by URL and decode width.
 * Failing that, it reads the bytes from a disk cache named by the URL's MD5 hash, or downloads
 * them with at most six requests at once and saves them to disk. The bitmap is decoded, frozen,
 * cached in memory and assigned only if the Image still shows the same URL.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NorriVik.Core;

namespace NorriVik.Ui;

public static class ImageEx
{
	private static readonly HttpClient Http;

	private static readonly ConcurrentDictionary<string, BitmapImage> Mem;

	private static readonly SemaphoreSlim Throttle;

	private static readonly string CacheDir;

	public static readonly DependencyProperty UrlProperty;

	public static readonly DependencyProperty DecodeWidthProperty;

	public static void SetUrl(DependencyObject o, string v)
	{
		o.SetValue(UrlProperty, v);
	}

	public static string? GetUrl(DependencyObject o)
	{
		return (string)o.GetValue(UrlProperty);
	}

	public static void SetDecodeWidth(DependencyObject o, int v)
	{
		o.SetValue(DecodeWidthProperty, v);
	}

	public static int GetDecodeWidth(DependencyObject o)
	{
		return (int)o.GetValue(DecodeWidthProperty);
	}

	private static async void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (!(d is Image img))
		{
			return;
		}
		string? url = e.NewValue as string;
		img.Source = null;
		if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		// The width is read only when Url changes, so DecodeWidth must be set first for it to
		// affect decoding.
		int dw = GetDecodeWidth(img);
		string key = url + "|" + dw;
		if (Mem.TryGetValue(key, out var cached))
		{
			img.Source = cached;
			return;
		}
		try
		{
			// Resumes on the captured context so that Source is set on the UI thread.
			byte[]? b = await LoadBytesAsync(url).ConfigureAwait(continueOnCapturedContext: true);
			// Fewer than 64 bytes is treated as no usable image.
			if (b == null || b.Length < 64)
			{
				return;
			}
			// Url may have changed during the await; a stale result is dropped so it can't
			// overwrite the newer image.
			if (!string.Equals(GetUrl(img), url, StringComparison.Ordinal))
			{
				return;
			}
			BitmapImage? bmp = Decode(b, dw);
			if (bmp != null)
			{
				Mem[key] = bmp;
				// The memory cache is emptied all at once after it passes 900 entries, instead of
				// evicting single items.
				if (Mem.Count > 900)
				{
					Mem.Clear();
				}
				img.Source = bmp;
			}
		}
		catch
		{
		}
	}

	private static BitmapImage? Decode(byte[] bytes, int decodeWidth)
	{
		try
		{
			BitmapImage bmp = new BitmapImage();
			bmp.BeginInit();
			// OnLoad reads the whole stream during EndInit, and Freeze lets the bitmap be shared
			// across threads and Images.
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
			if (decodeWidth > 0)
			{
				bmp.DecodePixelWidth = decodeWidth;
			}
			bmp.StreamSource = new MemoryStream(bytes);
			bmp.EndInit();
			bmp.Freeze();
			return bmp;
		}
		catch
		{
			return null;
		}
	}

	private static async Task<byte[]?> LoadBytesAsync(string url)
	{
		string path = DiskPath(url);
		try
		{
			if (File.Exists(path))
			{
				return await File.ReadAllBytesAsync(path).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		catch
		{
		}
		// Disk hits skip the throttle; only network downloads wait for a slot.
		await Throttle.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(continueOnCapturedContext: false);
			// If the disk write fails, the downloaded bytes are still returned.
			try
			{
				Directory.CreateDirectory(CacheDir);
				await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch
			{
			}
			return bytes;
		}
		catch
		{
			return null;
		}
		finally
		{
			Throttle.Release();
		}
	}

	private static string DiskPath(string url)
	{
		string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
		return Path.Combine(CacheDir, hash + ".img");
	}

	public static void ClearDiskCache()
	{
		Mem.Clear();
		try
		{
			if (Directory.Exists(CacheDir))
			{
				Directory.Delete(CacheDir, recursive: true);
			}
		}
		catch
		{
		}
	}

	static ImageEx()
	{
		Http = new HttpClient(new HttpClientHandler
		{
			AllowAutoRedirect = true
		})
		{
			Timeout = TimeSpan.FromSeconds(15.0)
		};
		Mem = new ConcurrentDictionary<string, BitmapImage>();
		Throttle = new SemaphoreSlim(6, 6);
		CacheDir = Path.Combine(Store.Dir, "images");
		UrlProperty = DependencyProperty.RegisterAttached("Url", typeof(string), typeof(ImageEx), new PropertyMetadata(null, OnUrlChanged));
		DecodeWidthProperty = DependencyProperty.RegisterAttached("DecodeWidth", typeof(int), typeof(ImageEx), new PropertyMetadata(0));
	}
}
