/*
 * Handles page-level input and the welcome entrance animation. A tunnel key handler on the top
 * level sends Escape to the open welcome screen first, else to the open version picker. Each
 * welcome column animates itself on load, staggered by its index.
 */
using System;
using System.Linq;
using System.Reactive;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfOverviewView : HfPageView<OverviewPageViewModel, HfOverviewModel>
{
	private TopLevel? _top;

	public HfOverviewView()
	{
		InitializeComponent();
	}

	protected override HfOverviewModel CreateModel(OverviewPageViewModel page)
	{
		return new HfOverviewModel(page, null);
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		_top = TopLevel.GetTopLevel(this);
		// Tunnel routing lets the top level see Escape before the focused control can consume it.
		_top?.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Detaching removes the handler from the same top level it was added to.
		_top?.RemoveHandler(InputElement.KeyDownEvent, OnKey);
		_top = null;
		base.OnDetachedFromVisualTree(e);
	}

	private void OnKey(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			var model = Model;
			if (model?.Welcome is { IsOpen: true })
			{
				// Execute returns a cold observable, so Subscribe is what runs the command;
				// returning here stops the same Escape from also closing the picker.
				model.Welcome.GoCommand.Execute().Subscribe();
				e.Handled = true;
				return;
			}
		}

		if (e.Key != Key.Escape)
		{
			return;
		}

		var overview = Model;
		if (overview?.Picker is not { IsOpen: true })
		{
			return;
		}

		overview.Picker.CloseCommand.Execute().Subscribe();
		e.Handled = true;
	}

	private void OnWelcomeColumnLoaded(object? sender, RoutedEventArgs e)
	{
		if (sender is not Border { DataContext: HfWelcomeColumn column } border)
		{
			return;
		}

		// Delay is 250 ms plus 150 ms per index, so column 2 starts at 550 ms; FillMode.Both keeps
		// it hidden during the delay and holds the end state afterwards.
		var anim = new Animation
		{
			Duration = TimeSpan.FromMilliseconds(600.0),
			Delay = TimeSpan.FromMilliseconds(250 + 150 * column.Index),
			Easing = new CubicEaseOut(),
			FillMode = FillMode.Both
		};
		anim.Children.Add(new KeyFrame
		{
			Cue = new Cue(0.0),
			Setters = { new Setter(OpacityProperty, 0.0), new Setter(TranslateTransform.YProperty, 56.0) }
		});
		anim.Children.Add(new KeyFrame
		{
			Cue = new Cue(1.0),
			Setters = { new Setter(OpacityProperty, 1.0), new Setter(TranslateTransform.YProperty, 0.0) }
		});
		anim.RunAsync(border);
	}

	private void OnDismiss(object? sender, PointerPressedEventArgs e)
	{
		var model = Model;
		if (model != null)
		{
			model.Picker.CloseCommand.Execute().Subscribe();
		}
		// The press is marked handled even when there is no model.
		e.Handled = true;
	}
}
