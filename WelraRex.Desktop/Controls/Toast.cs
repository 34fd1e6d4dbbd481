/*
 * Shows short notice cards in a corner of a window's overlay layer. Show moves the work onto the
 * UI thread, finds or creates one shared host stack in that layer, appends a new card and trims
 * the oldest cards beyond MaxVisible. It then fades the new card in and schedules its removal.
 * Remove fades a card out through the opacity transition that BuildCard attaches, and detaches it
 * only after that fade ends.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelraRex.Desktop.Controls;

/// <summary>Transient success / failure notification.</summary>
public static class Toast
{
    private static readonly TimeSpan Linger = TimeSpan.FromSeconds(2.6);
    private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(180);
    private const int MaxVisible = 4;

    public static void Success(Visual anchor, string message) => Show(anchor, message, false);
    public static void Warn(Visual anchor, string message) => Show(anchor, message, true);

    public static void Show(Visual anchor, string message, bool warning = false)
    {
        if (anchor == null || string.IsNullOrWhiteSpace(message)) return;
        // Calls made off the UI thread re-post themselves, so all overlay changes run on the UI
        // thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Show(anchor, message, warning));
            return;
        }

        var layer = OverlayLayer.GetOverlayLayer(anchor);
        // Without an overlay layer the notice is silently dropped.
        if (layer == null) return;

        var host = Host(layer);
        var card = BuildCard(message, warning);
        host.Children.Add(card);
        // Remove detaches cards only later, so Count stays fixed during this loop. With six cards,
        // indexes 0 and 1 fade out.
        for (var i = 0; i < host.Children.Count - MaxVisible; i++)
            Remove(host, host.Children[i]);

        // The card is added at opacity 0, and setting 1 in a later Render-priority post lets the
        // transition animate the change instead of jumping.
        Dispatcher.UIThread.Post(() => card.Opacity = 1, DispatcherPriority.Render);
        // The card stays attached about 2.78 s: 2.6 s of Linger, then 0.18 s of fade-out.
        DispatcherTimer.RunOnce(() => Remove(host, card), Linger);
    }

    /// <summary>Right-aligned stack of cards, lazily attached to the overlay layer.</summary>
    private static ToastHost Host(OverlayLayer layer)
    {
        // The private ToastHost type marks the host, so each overlay layer gets exactly one stack
        // that later calls can find again.
        var host = layer.Children.OfType<ToastHost>().FirstOrDefault();
        if (host != null) return host;

        host = new ToastHost
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            IsHitTestVisible = false // never swallow clicks on the UI beneath
        };
        Canvas.SetTop(host, 18);
        Canvas.SetRight(host, 20);
        layer.Children.Add(host);
        return host;
    }

    private static Border BuildCard(string message, bool warning)
    {
        // The warning flag chooses the accent and soft palettes together with the icon below.
        var accent = warning ? UI.Warning : UI.Success;
        var soft = warning ? UI.WarningSoft : UI.SuccessSoft;

        var mark = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(9), Background = soft,
            Child = Icons.Get(warning ? "alert" : "success", 17, accent),
            VerticalAlignment = VerticalAlignment.Center
        };

        var text = new TextBlock
        {
            Text = message,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = UI.Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 0, 0, 0),
            MaxWidth = 320
        };

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(mark, 0);
        Grid.SetColumn(text, 1);
        body.Children.Add(mark);
        body.Children.Add(text);

        // The card starts invisible, and the DoubleTransition over Fade animates every later
        // opacity change made by Show and Remove.
        return new Border
        {
            Child = body,
            Background = UI.Surface,
            BorderBrush = accent,
            BorderThickness = new Thickness(1, 1, 1, 3),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(13, 11),
            MinWidth = 250,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0, OffsetY = 6, Blur = 20,
                Color = Color.Parse("#26000000")
            }),
            Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = Fade } }
        };
    }

    private static void Remove(ToastHost host, Control card)
    {
        // A card already detached, such as one trimmed earlier whose linger timer fires later, is
        // ignored.
        if (!host.Children.Contains(card)) return;
        card.Opacity = 0;
        DispatcherTimer.RunOnce(() => host.Children.Remove(card), Fade);
    }

    /// <summary>Identity type for the toast host.</summary>
    private sealed class ToastHost : StackPanel { }
}
