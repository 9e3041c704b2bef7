/*
 * Shows a modal message box drawn as a rounded, shadowed card in place of the system dialog. Show
 * builds the whole visual tree in code, a header with glyph, title and close button, a scrolling
 * message and an OK button, then blocks in ShowDialog until one of the close paths fires. Colours
 * come through SetResourceReference on the ThemeBrush_ keys that ThemeManager.ApplyTheme writes,
 * so the dialog follows the current light or dark theme, even if it is switched while the dialog
 * is open. PlainButton supplies buttons without chrome whose whole look is their content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using WpfApplication = System.Windows.Application;

namespace Launcher.Services
{
    internal static class ThemedDialog
    {
        public static MessageBoxResult Show(
            string message, string title,
            MessageBoxButton buttons, MessageBoxImage image)
        {
            // Only OK messages are supported right now.
            if (buttons != MessageBoxButton.OK)
            {
                // Any other button set is rejected before a window is created, since the method
                // can only report OK.
                throw new NotSupportedException(
                    "ThemedDialog currently supports OK messages only.");
            }

            // Use the main window as owner if it's currently visible, so
            // the dialog is centered over it. Otherwise show on its own.
            var owner = WpfApplication.Current?.MainWindow;
            // The null-conditional check also covers a missing application or main window; a null
            // owner makes the dialog show in the taskbar and centre on the screen below.
            if (owner?.IsVisible != true || owner.WindowState == WindowState.Minimized) owner = null;

            // WPF only allows AllowsTransparency with WindowStyle.None; with the transparent
            // background, the 12-pixel card margin stays free for the drop shadow and the rounded
            // corners.
            var dialog = new Window
            {
                Title = title,
                Width = 440,
                MinHeight = 190,
                SizeToContent = SizeToContent.Height,
                MaxHeight = SystemParameters.WorkArea.Height * 0.8,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = owner == null,
                WindowStartupLocation = owner == null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner,
                Owner = owner,
                FontFamily = new FontFamily("Segoe UI")
            };

            // The card itself. Auto-height (no fixed Height) so the dialog
            // grows to fit long messages.
            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(26),
                Margin = new Thickness(12),
                Effect = new DropShadowEffect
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

            // Dialog stays auto-sized up to MaxHeight (80% of the work area).
            // The message area scrolls rather than clipping, so the header
            // and OK button stay visible regardless of how long the text is.
            var outer = new StackPanel();

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Error and Warning share one glyph; None, Information and any other value fall back
            // to the info glyph.
            string glyph = image switch
            {
                MessageBoxImage.Question => "?",
                MessageBoxImage.Error => "!",
                MessageBoxImage.Warning => "!",
                _ => "i"
            };
            var iconText = new TextBlock
            {
                Text = glyph,
                Width = 35,
                Height = 35,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 23,
                Margin = new Thickness(0, 0, 14, 0)
            };
            iconText.SetResourceReference(TextBlock.ForegroundProperty,
                "ThemeBrush_Accent_FFF35BAC");
            header.Children.Add(iconText);

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty,
                "ThemeBrush_Foreground_FF302333");
            Grid.SetColumn(titleText, 1);
            header.Children.Add(titleText);

            // Closing with the × button, with Escape or with OK looks the same to the caller,
            // since Show returns OK in every case.
            var closeButton = PlainButton("×", 26, 28);
            closeButton.FontSize = 22;
            closeButton.Click += (_, _) => dialog.Close();
            Grid.SetColumn(closeButton, 2);
            header.Children.Add(closeButton);

            outer.Children.Add(header);
            var messageText = new TextBlock
            {
                Text = message,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 22, 0, 22)
            };
            messageText.SetResourceReference(TextBlock.ForegroundProperty,
                "ThemeBrush_Foreground_FF302333");
            // Long text scrolls inside this region instead of cramping the
            // whole layout. Auto visibility: only shows a scrollbar when the
            // text actually overflows.
            outer.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 300,
                Content = messageText
            });

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var okButton = PlainButton("Понятно", 110, 39);
            okButton.FontSize = 13;
            okButton.FontWeight = FontWeights.SemiBold;
            // IsDefault lets Enter trigger OK; Escape is handled by the KeyDown handler below, as
            // no button is marked IsCancel.
            okButton.IsDefault = true;
            okButton.Click += (_, _) => dialog.Close();
            // These casts rely on PlainButton returning a Border face that holds a TextBlock.
            // Setting the label's Foreground directly replaces the resource reference PlainButton
            // placed on it, so the OK text stays white in both themes.
            var okFace = (Border)okButton.Content;
            okFace.CornerRadius = new CornerRadius(10);
            okFace.SetResourceReference(Border.BackgroundProperty,
                "ThemeBrush_Accent_FFF35BAC");
            ((TextBlock)okFace.Child).Foreground = Brushes.White;
            buttonRow.Children.Add(okButton);
            outer.Children.Add(buttonRow);

            card.Child = outer;
            dialog.Content = card;

            dialog.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) dialog.Close();
            };

            // Blocks until the dialog closes, with the application's other windows disabled
            // meanwhile.
            dialog.ShowDialog();
            return MessageBoxResult.OK;
        }

        /// <summary>
        /// Builds a button whose template is a lone ContentPresenter, dropping WPF's default chrome
        /// and its hover and pressed visuals, so the Border face passed as Content is its entire
        /// look. ContentSource "Content" binds the presenter to the button's Content, and a null
        /// FocusVisualStyle removes the keyboard focus rectangle. The label follows the themed text
        /// brush unless a caller overrides it.
        /// </summary>
        private static Button PlainButton(string label, double width, double height)
        {
            var face = new Border
            {
                Child = new TextBlock
                {
                    Text = label,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            ((TextBlock)face.Child).SetResourceReference(TextBlock.ForegroundProperty,
                "ThemeBrush_Foreground_FF302333");
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            var button = new Button
            {
                Width = width,
                Height = height,
                Content = face,
                Template = new ControlTemplate(typeof(Button))
                {
                    VisualTree = presenter
                },
                FocusVisualStyle = null,
                Cursor = Cursors.Hand
            };
            return button;
        }
    }
}
