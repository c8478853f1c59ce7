/*
 * Hosts a native child window in the WPF layout and exposes its handle. BuildWindowCore registers
 * the window class once per process. It then creates a visible child of the given parent, with a
 * black background and the default window procedure, and raises HandleReady with the new handle
 * before returning it. DestroyWindowCore destroys that window and resets the handle that Hwnd
 * reports to zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace NorriVik.Ui;

public class VideoHost : HwndHost
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WNDCLASSEX
	{
		public int cbSize;

		public int style;

		public IntPtr lpfnWndProc;

		public int cbClsExtra;

		public int cbWndExtra;

		public IntPtr hInstance;

		public IntPtr hIcon;

		public IntPtr hCursor;

		public IntPtr hbrBackground;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string lpszMenuName;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string lpszClassName;

		public IntPtr hIconSm;
	}

	private delegate IntPtr WndProcDelegate(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

	private const int WS_CHILD = 1073741824;

	private const int WS_VISIBLE = 268435456;

	private const int WS_CLIPCHILDREN = 33554432;

	private const int WS_CLIPSIBLINGS = 67108864;

	private const int BLACK_BRUSH = 4;

	private const string ClassName = "NorriVikVideoHost";

	private static bool _classRegistered;

	/// <summary>
	/// Kept in a static field so the delegate behind the registered function pointer stays
	/// reachable and is not garbage-collected.
	/// </summary>
	private static VideoHost.WndProcDelegate? _wndProc;

	private IntPtr _hwnd;

	public nint Hwnd => _hwnd;

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr CreateWindowEx(int exStyle, string className, string? windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool DestroyWindow(IntPtr hwnd);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr DefWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr GetModuleHandle(string? name);

	[DllImport("gdi32.dll")]
	private static extern IntPtr GetStockObject(int index);

	public event Action<IntPtr>? HandleReady;

	protected override HandleRef BuildWindowCore(HandleRef hwndParent)
	{
		EnsureClass();
		// 320 by 180 is only the starting size; HwndHost moves and sizes the window to its layout
		// slot.
		_hwnd = CreateWindowEx(0, ClassName, null, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS, 0, 0, 320, 180, hwndParent.Handle, IntPtr.Zero, GetModuleHandle(null), IntPtr.Zero);
		// Raised synchronously here, so handlers must be attached before the host is first built.
		this.HandleReady?.Invoke(_hwnd);
		return new HandleRef(this, _hwnd);
	}

	protected override void DestroyWindowCore(HandleRef hwnd)
	{
		if (hwnd.Handle != IntPtr.Zero)
		{
			DestroyWindow(hwnd.Handle);
		}
		_hwnd = IntPtr.Zero;
	}

	private static void EnsureClass()
	{
		if (!_classRegistered)
		{
			_wndProc = DefWindowProc;
			WNDCLASSEX wc = new WNDCLASSEX
			{
				cbSize = Marshal.SizeOf<WNDCLASSEX>(),
				style = 3,
				lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
				hInstance = GetModuleHandle(null),
				hbrBackground = GetStockObject(BLACK_BRUSH),
				lpszClassName = ClassName
			};
			// A zero atom means registration failed; one specific error code is accepted, and any
			// other throws with the code.
			if (RegisterClassEx(ref wc) == 0)
			{
				int lastWin32Error = Marshal.GetLastWin32Error();
				if (lastWin32Error != 1410)
				{
					throw new InvalidOperationException($"RegisterClassEx се провали ({lastWin32Error})");
				}
			}
			// The flag is also set when the accepted error occurred, so registration is not
			// retried.
			_classRegistered = true;
		}
	}
}
