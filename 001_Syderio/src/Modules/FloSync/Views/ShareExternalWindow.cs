using Syderio.Modules.FloSync.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Syderio.Modules.FloSync.Views;

/// <summary>One-at-a-time wrapper around the Card content so the share prompt
/// is surfaced without stacking dialogs.</summary>
public sealed class ShareExternalWindow : Window
{
    static readonly Dictionary<string, ShareExternalWindow> Open_ =
        new(StringComparer.OrdinalIgnoreCase);

    internal ShareCardView Card { get; }

    public ShareExternalWindow(IShareContext ctx, string fullPath)
    {
        Title = "Share external with FloDrive";
        Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E2E"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Card = new ShareCardView(ctx, fullPath);
        Card.Done += Close;
        // Card is told when its window closes by any route, not only through Done.
        Closed += (_, _) => Card.MarkClosed();
        Content = Card;
    }

    /// <summary>Show the prompt for <paramref name="fullPath"/>. If a prompt for
    /// this exact folder is already open, focus it instead of stacking a second.</summary>
    public static ShareExternalWindow Open(IShareContext ctx, string fullPath, Window? owner)
    {
        // Keys are trimmed, stripped of trailing backslashes and compared case-insensitively, so
        // "D:\Photos\" and "d:\photos" share one prompt.
        var key = (fullPath ?? "").Trim().TrimEnd('\\');
        // A stored window that is no longer loaded is replaced rather than reused.
        if (Open_.TryGetValue(key, out var existing) && existing.IsLoaded)
        {
            existing.BringForward();
            return existing;
        }

        var w = new ShareExternalWindow(ctx, fullPath ?? "");
        try { if (owner is not null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; } }
        catch { /* fall back to CenterScreen */ }
        Open_[key] = w;
        // Removes the entry only while it still maps to this window, so a newer prompt stored
        // under the same key is never dropped.
        w.Closed += (_, _) => { if (Open_.TryGetValue(key, out var cur) && ReferenceEquals(cur, w)) Open_.Remove(key); };
        w.Show();
        w.BringForward();
        // Begin runs only after Show, so the card starts once its window is visible.
        w.Card.Begin();
        return w;
    }

    internal void BringForward()
    {
        try
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            // Toggling Topmost on then off raises the window above others without leaving it
            // pinned on top.
            Activate(); Topmost = true; Topmost = false; Focus();
        }
        catch { /* ignore */ }
    }
}
