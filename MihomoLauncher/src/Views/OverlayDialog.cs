/*
 * Shows a message or confirmation inside an existing window instead of opening a new one.
 * ShowAsync builds a dimmed full-size Grid holding a centered card with a title, a body and
 * buttons, adds it to the owner's root Grid, and returns a task that completes when the user
 * chooses. OK gives true, while Cancel or a click on the dimmed area gives false, and both remove
 * the overlay. MessageAsync passes no cancel text, so only the OK button appears.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views;

public static class OverlayDialog
{
    /// <summary>Confirm dialog over the parent window; does not call Window.ShowDialog (avoids second HWND flash).</summary>
    public static Task<bool> ConfirmAsync(Window owner, string title, string body, string okText = "Да",
        string cancelText = "Отмена")
        => ShowAsync(owner, title, body, okText, cancelText);

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context after the dialog closes, and the bool
    /// result is discarded.
    /// </summary>
    public static async Task MessageAsync(Window owner, string title, string body, string okText = "OK")
        => await ShowAsync(owner, title, body, okText, null).ConfigureAwait(true);

    private static Task<bool> ShowAsync(Window owner, string title, string body, string okText, string cancelText)
    {
        var tcs = new TaskCompletionSource<bool>();

        // The dialog only works when the window content is a Grid. Otherwise the method returns an
        // already-completed false task and shows nothing, so a confirmation counts as declined.
        if (owner?.Content is not Grid rootGrid)
        {
            tcs.SetResult(false);
            return tcs.Task;
        }

        var overlay = new Grid { Background = Theme.OverlayBackdrop };

        // Every close path goes through this helper. TrySetResult rather than SetResult keeps a
        // second click after closing from throwing.
        void FinishDialog(bool result)
        {
            try
            {
                rootGrid.Children.Remove(overlay);
            }
            catch
            {
                // ignored
            }

            tcs.TrySetResult(result);
        }

        // Spanning every row and column lets the backdrop cover the whole grid, so a 3-row root
        // gives RowSpan 3.
        if (rootGrid.RowDefinitions.Count > 1)
            Grid.SetRowSpan(overlay, rootGrid.RowDefinitions.Count);
        if (rootGrid.ColumnDefinitions.Count > 1)
            Grid.SetColumnSpan(overlay, rootGrid.ColumnDefinitions.Count);
        // A high Z-index keeps the overlay above siblings that share its grid cells.
        Panel.SetZIndex(overlay, 1000);

        var card = new Border
        {
            Width = 400,
            Background = Theme.OverlayCardBg,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 20, 22, 18),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.35
            }
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Theme.TextPrimary
        });
        stack.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18),
            Foreground = Theme.OverlayBody
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var okButton = new Button
        {
            Content = okText,
            Appearance = ControlAppearance.Primary,
            FontSize = 14,
            Padding = new Thickness(20, 8, 20, 8),
            Margin = new Thickness(0, 0, 8, 0)
        };
        okButton.Click += (_, _) => FinishDialog(true);
        row.Children.Add(okButton);

        if (cancelText != null)
        {
            var cancelButton = new Button
            {
                Content = cancelText,
                FontSize = 14,
                Padding = new Thickness(20, 8, 20, 8)
            };
            cancelButton.Click += (_, _) => FinishDialog(false);
            row.Children.Add(cancelButton);
        }

        stack.Children.Add(row);
        card.Child = stack;
        overlay.Children.Add(card);

        // A click on the dimmed area outside the card closes the dialog with false.
        overlay.MouseLeftButtonDown += (_, e) =>
        {
            if (!e.Handled)
                FinishDialog(false);
        };
        // A click on the card bubbles up to the overlay next, and marking it handled here keeps it
        // from dismissing the dialog.
        card.MouseLeftButtonDown += (_, e) => e.Handled = true;

        // The overlay is attached only after all handlers are wired, and the task stays pending
        // until a button or the backdrop is clicked.
        rootGrid.Children.Add(overlay);
        return tcs.Task;
    }
}
