/*
 * Hosts the scorecard view from the injected service in this window, wires four checkboxes two-way
 * to view model flags and two text blocks one-way to its status and course text, and keeps the
 * content background in step with DarkTheme. If the view is null or its DataContext is not a
 * ScorecardViewModel, none of the bindings or theme handling is set up. The view model is disposed
 * when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Controls;
using WelmeTor.Services;

namespace WelmeTor.Windows;

public partial class ScorecardWindow : Window
{
    private ScorecardViewModel? _viewModel;

    public ScorecardWindow(IScorecardService service)
    {
        BrandPalette.ApplyTo(this);
        InitializeComponent();

        var scorecardView = service.CreateScorecardView();
        if (scorecardView is not null)
        {
            ContentHost.Children.Add(scorecardView);
            // `as` gives null when the DataContext is some other type, which skips every binding
            // below.
            _viewModel = scorecardView.DataContext as ScorecardViewModel;
        }

        if (_viewModel is not null)
        {
            ZoomCheckBox.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding(nameof(ScorecardViewModel.ZoomScorecard)) { Source = _viewModel, Mode = System.Windows.Data.BindingMode.TwoWay });

            MulligansCheckBox.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding(nameof(ScorecardViewModel.ShowMulligans)) { Source = _viewModel, Mode = System.Windows.Data.BindingMode.TwoWay });

            LiveScoringCheckBox.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding(nameof(ScorecardViewModel.LiveScoring)) { Source = _viewModel, Mode = System.Windows.Data.BindingMode.TwoWay });

            DarkThemeCheckBox.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding(nameof(ScorecardViewModel.DarkTheme)) { Source = _viewModel, Mode = System.Windows.Data.BindingMode.TwoWay });

            StatusTextBlock.SetBinding(TextBlock.TextProperty,
                new System.Windows.Data.Binding(nameof(ScorecardViewModel.StatusText)) { Source = _viewModel });

            CourseTextBlock.SetBinding(TextBlock.TextProperty,
                new System.Windows.Data.Binding(nameof(ScorecardViewModel.CourseText)) { Source = _viewModel });

            // PropertyChanged only reports later changes.
            _viewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ScorecardViewModel.DarkTheme))
                    ApplyContentTheme();
            };
            // So the background is set here for the starting DarkTheme value.
            ApplyContentTheme();
        }
    }

    private void ApplyContentTheme()
    {
        // Only an explicit false picks the light card colour; true, or a missing view model, gives
        // the dark one.
        ContentBorder.Background = _viewModel?.DarkTheme == false
            ? ScorecardPalette.Light.CardBg
            : ScorecardPalette.Dark.CardBg;
    }

    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The base close handling runs first; disposal is then awaited.
        if (_viewModel is not null)
            await _viewModel.DisposeAsync();
    }
}
