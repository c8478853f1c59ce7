/*
 * A borderless, transparent, non-activating window owned by another window and kept laid exactly
 * over one of that window's elements. Sync reruns whenever the owner or the element moves, resizes
 * or changes state, and on load. It hides the overlay while the owner is minimized.
 */
using System.Windows;
using System.Windows.Media;

namespace NorriVik.Ui;

public class OverlayWindow : Window
{
	private readonly Window _owner;

	private readonly FrameworkElement _clientRoot;

	public OverlayWindow(Window owner, FrameworkElement clientRoot, UIElement content)
	{
		_owner = owner;
		_clientRoot = clientRoot;
		base.WindowStyle = WindowStyle.None;
		base.AllowsTransparency = true;
		base.Background = Brushes.Transparent;
		base.ShowInTaskbar = false;
		base.ShowActivated = false;
		base.ResizeMode = ResizeMode.NoResize;
		base.Focusable = false;
		base.Owner = owner;
		base.Content = content;
		owner.LocationChanged += delegate
		{
			Sync();
		};
		owner.SizeChanged += delegate
		{
			Sync();
		};
		owner.StateChanged += delegate
		{
			Sync();
		};
		_clientRoot.SizeChanged += delegate
		{
			Sync();
		};
		base.Loaded += delegate
		{
			Sync();
		};
	}

	public void Sync()
	{
		if (_owner.WindowState == WindowState.Minimized)
		{
			if (base.IsVisible)
			{
				Hide();
			}
			return;
		}
		try
		{
			PresentationSource presentationSource = PresentationSource.FromVisual(_owner);
			// Skips the update until the owner has a presentation source and the element has a
			// nonzero size.
			if (presentationSource?.CompositionTarget == null || _clientRoot.ActualWidth < 1.0 || _clientRoot.ActualHeight < 1.0)
			{
				return;
			}
			Point screenPoint = _clientRoot.PointToScreen(new Point(0.0, 0.0));
			// PointToScreen yields device pixels, while Left and Top take device-independent
			// units, so the point is converted back.
			Point dipPoint = presentationSource.CompositionTarget.TransformFromDevice.Transform(screenPoint);
			base.Left = dipPoint.X;
			base.Top = dipPoint.Y;
			base.Width = _clientRoot.ActualWidth;
			base.Height = _clientRoot.ActualHeight;
		}
		catch
		{
		}
	}

	public void ShowOverlay()
	{
		if (!base.IsVisible)
		{
			Show();
		}
		Sync();
	}

	public void HideOverlay()
	{
		if (base.IsVisible)
		{
			Hide();
		}
	}
}
