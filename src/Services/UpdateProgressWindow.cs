/*
 * Borderless, themed window that reports launcher download progress. It opens with an
 * indeterminate bar and a fixed status line; each SetProgress call turns the bar determinate and
 * rewrites the status with the percentage. Colours resolve from ThemeManager's ThemeBrush_ keys,
 * and the card layout mirrors ThemedDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace Launcher.Services;

internal sealed class UpdateProgressWindow : Window
{
    private readonly TextBlock _status;
    private readonly ProgressBar _progressBar;

    public UpdateProgressWindow()
    {
        // Keep this small, no-frills window usable even when there's no
        // launcher UI behind it. It only exists while a new launcher
        // version is being downloaded.
        Title = "Обновление BRIRELIO Launcher";
        Width = 430;
        Height = 175;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Segoe UI");

        _status = new TextBlock
        {
            Text = "Загружаем новую версию лаунчера…",
            Margin = new Thickness(0, 12, 0, 18),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        };
        _status.SetResourceReference(TextBlock.ForegroundProperty,
            "ThemeBrush_Foreground_FF302333");
        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 14,
            IsIndeterminate = true
        };
        _progressBar.SetResourceReference(Control.ForegroundProperty,
            "ThemeBrush_Accent_FFF35BAC");
        _progressBar.SetResourceReference(Control.BackgroundProperty,
            "ThemeBrush_Surface_FFF8E8F2");

        var panel = new StackPanel { Margin = new Thickness(26), VerticalAlignment = VerticalAlignment.Center };
        // The title block is the first child, which the cast to Children[0] below relies on.
        panel.Children.Add(new TextBlock
        {
            Text = "BRIRELIO Launcher",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold
        });
        ((TextBlock)panel.Children[0]).SetResourceReference(TextBlock.ForegroundProperty,
            "ThemeBrush_Foreground_FF302333");
        panel.Children.Add(_status);
        panel.Children.Add(_progressBar);

        var card = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(12),
            Child = panel,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 24,
                ShadowDepth = 8,
                Opacity = 0.25
            }
        };
        card.SetResourceReference(Border.BackgroundProperty,
            "ThemeBrush_Surface_FFFFFCFE");
        card.SetResourceReference(Border.BorderBrushProperty,
            "ThemeBrush_Border_FFE8D5E2");

        Content = card;
    }

    /// <summary>
    /// Takes a fraction, not a percentage: 0.423 becomes 42.3 and shows as 42%; values below 0 or
    /// above 1 clamp to 0 and 100. As with any WPF control, it has to be called on the window's UI
    /// thread.
    /// </summary>
    public void SetProgress(double value)
    {
        // The first call ends the indeterminate animation; nothing here turns it back on.
        _progressBar.IsIndeterminate = false;
        _progressBar.Value = Math.Clamp(value * 100.0, 0, 100);
        _status.Text = $"Загружаем обновление… {_progressBar.Value:0}%";
    }
}
