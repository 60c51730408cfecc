using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Views
{
    /// <summary>
    /// What to say when SydeRio cannot finish checking a login.
    /// Plain code, no XAML, so the wording is easy to check.
    ///
    /// Two cases land here, and both are the same thing: the credentials were
    /// not rejected, the connection just could not be used.
    /// </summary>
    public static class LoginCheckDialog
    {
        public const string Title = "Syderio";
        public const string CheckingText =
            "Checking your login. This can take a moment on a slow connection.";
        public const string Advice =
            "Try again, or Exit and open Syderio again later.";

        public static string MessageFor(bool signInClosed)
        {
            return signInClosed
                ? "Syderio could not check your login because the sign-in was not completed."
                : "Syderio could not check your login. The internet may be slow or not connected yet.";
        }

        /// <summary>
        /// True if they asked to have another go, false if they chose Exit
        /// or closed the window. Blocks until they answer.
        /// Call it on the UI thread.
        /// </summary>
        public static bool AskTryAgain(bool signInClosed)
        {
            // Stays false unless Try again is clicked. This makes closing the window the same as
            // Exit.
            bool tryAgain = false;

            var window = NewWindow();
            var stack = new StackPanel { Margin = new Thickness(24) };

            stack.Children.Add(Text("Could not check your login", 17, FontWeights.Bold,
                new Thickness(0, 0, 0, 10)));
            stack.Children.Add(Text(MessageFor(signInClosed), 13, FontWeights.Normal,
                new Thickness(0, 0, 0, 6)));
            stack.Children.Add(Text(Advice, 13, FontWeights.Normal,
                new Thickness(0, 0, 0, 18)));

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var exit = NewButton("Exit", Color.FromRgb(0x3A, 0x3A, 0x5E));
            // IsCancel makes Esc act as Exit. IsDefault on Try again makes Enter retry.
            exit.IsCancel = true;
            exit.Margin = new Thickness(0, 0, 8, 0);
            exit.Click += (_, _) => { tryAgain = false; window.Close(); };

            var again = NewButton("Try again", Color.FromRgb(0x7C, 0x3A, 0xED));
            again.IsDefault = true;
            again.Click += (_, _) => { tryAgain = true; window.Close(); };

            row.Children.Add(exit);
            row.Children.Add(again);
            stack.Children.Add(row);

            window.Content = stack;
            // ShowDialog blocks here until one of the buttons or the title bar closes the window.
            // The click handlers set tryAgain before Close, so the value read below is already
            // final.
            window.ShowDialog(); // modal: the person has to answer

            return tryAgain;
        }

        /// <summary>
        /// A small window saying "Checking your login" while SydeRio talks
        /// over the network, so a slow connection does not look like a
        /// frozen one.
        ///
        /// The returned object closes it on Dispose. A null closer is harmless.
        /// </summary>
        public static IDisposable ShowChecking(bool show)
        {
            // Callers can write a using block either way. With show false, nothing is created and
            // the Closer does nothing.
            if (!show) return new Closer(null);

            try
            {
                var window = NewWindow();
                var stack = new StackPanel { Margin = new Thickness(24) };
                stack.Children.Add(Text(Title, 17, FontWeights.Bold, new Thickness(0, 0, 0, 10)));
                stack.Children.Add(Text(CheckingText, 13, FontWeights.Normal, new Thickness(0)));
                window.Content = stack;
                // This is Show, not ShowDialog. The caller keeps running its network work while
                // the window stays up, and disposing the result closes it.
                window.Show();
                return new Closer(window);
            }
            catch
            {
                return new Closer(null);
            }
        }

        // --- tiny building blocks, shared by both windows -------------

        private static Window NewWindow()
        {
            return new Window
            {
                Title = Title,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E)),
                ShowInTaskbar = true
            };
        }

        private static TextBlock Text(string text, double size, FontWeight weight, Thickness margin)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin
            };
        }

        private static Button NewButton(string content, Color background)
        {
            return new Button
            {
                Content = content,
                Padding = new Thickness(18, 7, 18, 7),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(background),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        private sealed class Closer : IDisposable
        {
            private Window _window;
            public Closer(Window window) { _window = window; }

            public void Dispose()
            {
                // Dispose may run after the window is already closed or more than once. Clearing
                // _window makes repeat calls do nothing.
                try { _window?.Close(); } catch { /* nothing to close */ }
                _window = null;
            }
        }
    }
}
