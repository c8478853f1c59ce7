/*
 * Keyboard helpers for ListBox navigation. They move the selection with wrap-around and scroll the
 * selected item to the middle of the viewport. They also give keyboard focus to the selected
 * item's container, or to the list itself when no container exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorriVik.Ui;

public static class KeyNavHelp
{
	public static void Step(ListBox list, int delta)
	{
		int n = list.Items.Count;
		if (n == 0)
		{
			return;
		}
		// Example with five items: from 4, +1 gives 0; from 0, -1 gives -1 % 5 = -1, then (-1+5) %
		// 5 = 4. With no selection, the step starts from 0.
		int target = ((list.SelectedIndex < 0) ? 0 : list.SelectedIndex);
		target = (target + delta) % n;
		target = (target + n) % n;
		list.SelectedIndex = target;
		CenterOn(list, target);
		(list.ItemContainerGenerator.ContainerFromIndex(target) as ListBoxItem)?.Focus();
	}

	public static void CenterOn(ListBox list, int index)
	{
		if (index < 0 || index >= list.Items.Count)
		{
			return;
		}
		list.ScrollIntoView(list.Items[index]);
		// ScrollIntoView creates the container first; the centering runs at Loaded priority, after
		// layout has placed that container.
		list.Dispatcher.BeginInvoke((Action)delegate
		{
			ScrollViewer? scrollViewer = FindScrollViewer(list);
			if (scrollViewer != null && list.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement frameworkElement)
			{
				try
				{
					// Shift is the distance from the item's centre to the viewport's centre; the
					// new offset is clamped to the scrollable range.
					double shift = frameworkElement.TransformToAncestor(scrollViewer).Transform(new Point(0.0, 0.0)).Y + frameworkElement.ActualHeight / 2.0 - scrollViewer.ViewportHeight / 2.0;
					double offset = Math.Max(0.0, Math.Min(scrollViewer.ScrollableHeight, scrollViewer.VerticalOffset + shift));
					scrollViewer.ScrollToVerticalOffset(offset);
				}
				catch
				{
				}
			}
		}, DispatcherPriority.Loaded);
	}

	private static ScrollViewer? FindScrollViewer(DependencyObject root)
	{
		if (root is ScrollViewer result)
		{
			return result;
		}
		int childrenCount = VisualTreeHelper.GetChildrenCount(root);
		for (int i = 0; i < childrenCount; i++)
		{
			ScrollViewer? scrollViewer = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
			if (scrollViewer != null)
			{
				return scrollViewer;
			}
		}
		return null;
	}

	public static void FocusList(ListBox list)
	{
		if (list.Items.Count == 0)
		{
			list.Focus();
			return;
		}
		if (list.SelectedIndex < 0)
		{
			list.SelectedIndex = 0;
		}
		list.ScrollIntoView(list.Items[list.SelectedIndex]);
		if (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) is ListBoxItem listBoxItem)
		{
			listBoxItem.Focus();
		}
		else
		{
			list.Focus();
		}
	}
}
