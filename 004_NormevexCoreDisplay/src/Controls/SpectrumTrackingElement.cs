/*
 * Adds spectrum-specific cursor behaviour to the plot's tracking element. Three bindable flags
 * turn the Single, Harmonic and Sideband cursors on or off by passing each cursor's name to a
 * shared visibility handler when the flag changes. IsFullSpectrum reroutes clicks and key presses
 * aimed at a SingleCursor to one FullSpectrumCursor that the element owns. Once loaded, the
 * element listens for left mouse presses on its enclosing PlotControl and resets UseVertical,
 * which every cursor call then receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Core;
using Normevex.CoreDisplay.Controls.Cursors;
using Normevex.CoreDisplay.Extensions;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{

	public class SpectrumTrackingElement : TrackingElement
	{


		public static readonly DependencyProperty IsFullSpectrumProperty =
			DependencyProperty.Register("IsFullSpectrum", typeof(bool), typeof(SpectrumTrackingElement), new UIPropertyMetadata(false));

		public static readonly DependencyProperty ShowSingleProperty =
			DependencyProperty.Register("ShowSingle", typeof(bool), typeof(SpectrumTrackingElement), new UIPropertyMetadata(true, OnShowSingleChanged));

		public static readonly DependencyProperty ShowHarmonicProperty =
			DependencyProperty.Register("ShowHarmonic", typeof(bool), typeof(SpectrumTrackingElement), new UIPropertyMetadata(false, OnShowHarmonicChanged));

		public static readonly DependencyProperty ShowSidebandProperty =
			DependencyProperty.Register("ShowSideband", typeof(bool), typeof(SpectrumTrackingElement), new UIPropertyMetadata(false, OnShowSidebandChanged));

		private const string SingleCursorName = "Single";
		private const string SidebandCursorName = "Sideband";
		private const string HarmonicCursorName = "Harmonic";

		/// <summary>
		/// One instance per element, reused for every click and key press while IsFullSpectrum is
		/// set.
		/// </summary>
		readonly FullSpectrumCursor fullSpectrumCursor = new FullSpectrumCursor();

		public override void OnLoaded(object sender, RoutedEventArgs e)
		{
			base.OnLoaded(sender, e);

			var plotControl = FindAncestor<PlotControl>(this);
			// Removing before adding keeps a single subscription when Loaded fires more than once,
			// as it can when the element leaves and re-enters the visual tree.
			plotControl.PreviewMouseLeftButtonDown -= PlotControl_OnPreviewMouseLeftButtonDown;
			plotControl.PreviewMouseLeftButtonDown += PlotControl_OnPreviewMouseLeftButtonDown;
		}

		private void PlotControl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
		    // Preview events tunnel from the root down, so this runs before elements below the
		    // plot see the press; cursor calls made afterwards get UseVertical as false.
		    UseVertical = false;;
			Log.AtDebug("called");
		}


		public bool IsFullSpectrum
		{
			get { return (bool)GetValue(IsFullSpectrumProperty); }
			set { SetValue(IsFullSpectrumProperty, value); }
		}

		public bool ShowSingle
		{
			get { return (bool)GetValue(ShowSingleProperty); }
			set { SetValue(ShowSingleProperty, value); }
		}

		static void OnShowSingleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			OnShowCursorVisibilityChanged(d, e, SingleCursorName);
		}

		public bool ShowHarmonic
		{
			get { return (bool)GetValue(ShowHarmonicProperty); }
			set { SetValue(ShowHarmonicProperty, value); }
		}

		static void OnShowHarmonicChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			OnShowCursorVisibilityChanged(d, e, HarmonicCursorName);
		}

		public bool ShowSideband
		{
			get { return (bool)GetValue(ShowSidebandProperty); }
			set { SetValue(ShowSidebandProperty, value); }
		}

		static void OnShowSidebandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			OnShowCursorVisibilityChanged(d, e, SidebandCursorName);
		}

		protected override IEnumerable<ChartValueDisplay> CursorClick(ICursorType cursor, Point physical, bool search)
		{
			// Only the single cursor is rerouted; any other cursor type still handles the click
			// itself, even in full-spectrum mode.
			if (IsFullSpectrum && cursor is SingleCursor)
				return fullSpectrumCursor.Click(this, physical, search, this.UseVertical);

			return cursor.Click(this, physical, search, this.UseVertical);
		}

		protected override IEnumerable<ChartValueDisplay> CursorPressKey(ICursorType cursor, int goLeft)
		{
			// Same routing as CursorClick, so keyboard stepping and clicking drive the same cursor
			// object.
			if (IsFullSpectrum && cursor is SingleCursor)
				return fullSpectrumCursor.PressKey(this, goLeft);

			return cursor.PressKey(this, goLeft);
		}

		protected override bool IsMainLine(IList<ChartValueDisplay> visuals, int x)
		{
			// When a Harmonic or Single value is among the visuals, the entry at index 1 is the
			// main line; e.g. with three visuals including a Single one, only x == 1 returns true.
			if (visuals.Any(c => c.CursorName == HarmonicCursorName || c.CursorName == SingleCursorName))
				return x == 1;

			return base.IsMainLine(visuals, x);
		}
	}
}
