/*
 * Builds the shared-links panel of the view and handles its copy, stop and events actions.
 * ReadSharedLinks turns one cloud read into a SharedLinksRead, and BuildSharedLinks lays out the
 * last read held in _sharedLinks as one row per link. The actions change shared state and then
 * call Apply to rebuild: _shareRowMessage holds a message per link, _shareEventsOpen holds the
 * links whose events are shown, and _shareEvents caches each link's events read. Setting ReadUtc
 * to DateTime.MinValue is how refresh and stop mark the list, and the empty-list text pairs that
 * value with Reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Syderio.Modules.FloSync.Services;
using Forms = System.Windows.Forms;
using IOPath = System.IO.Path;

namespace Syderio.Modules.FloSync.Views
{
    public sealed partial class FloSyncView
    {
        // === SharedLinks ======================================================

        // A manager's read is the whole company and an employee's read is only the links
        // this person made. The tokens of this computer's links are kept on this computer
        // only; they are shown where one is found.

        // The actor is read inside the try, so that a failure there shows as a message in
        // the panel rather than as the whole view failing.
        private SharedLinksRead ReadSharedLinks(IShareContext ctx)
        {
            // Everything sits inside this try, including the cloud calls, so any failure comes
            // back as a SharedLinksRead carrying an error text.
            try
            {
                var actor = ctx.Actor();
                // Without a signed-in actor and a known company, the result has no links, no host
                // and a sign-in message, and the cloud is not called.
                if (!actor.SignedIn || !actor.CompanyKnown)
                {
                    return new SharedLinksRead(Array.Empty<ShareLink>(), null, DateTime.UtcNow, false,
                        "Sign in to Syderio first, then try again.");
                }

                // The settings are read first, but a failed settings read does not stop the link
                // read. It only decides the host at the return below.
                var settings = ctx.Cloud.ReadSettings();
                // Managers pass null to read the whole company. Everyone else passes their own id,
                // or Guid.Empty when the actor has none, so a filter is always passed and never
                // falls back to the null of the manager's read.
                var rows = ctx.Cloud.ReadLinks(actor.IsManager ? null : actor.UserId ?? Guid.Empty);
                if (!rows.Ok)
                {
                    // When the read fails, the previous links, host and tokens are kept, so the
                    // panel goes on showing the last good list under the error, and rows.Missing
                    // is passed through.
                    return new SharedLinksRead(_sharedLinks.Links, _sharedLinks.Host, DateTime.UtcNow,
                        false, rows.Error, rows.Missing) { Tokens = _sharedLinks.Tokens };
                }

                // A successful read with a null value counts as an empty list.
                var links = rows.Value ?? Array.Empty<ShareLink>();
                // The token map is rebuilt on every good read and holds only links with a token
                // stored on this computer.
                var tokens = new Dictionary<Guid, string>();
                foreach (var link in links)
                {
                    try
                    {
                        var token = ctx.Tokens.Load(link.Id);
                        // A null token means there is none here. The link gets no entry, and its
                        // row later shows where it was made instead of a Copy button.
                        if (token != null) tokens[link.Id] = token;
                    }
                    catch
                    {
                        // The token lives on this computer only; a read or access problem
                        // with the file is a state of "unknown here", not an error of the view.
                    }
                }

                // The host comes from the settings when they were read, even if the value is null,
                // and otherwise from the previous read.
                return new SharedLinksRead(links, settings.Ok ? settings.Value?.PublicHost : _sharedLinks.Host,
                    DateTime.UtcNow, false, "") { Tokens = tokens };
            }
            catch (Exception ex)
            {
                // Any failure looks the same here: a message, never a crash.
                return new SharedLinksRead(_sharedLinks.Links, _sharedLinks.Host, DateTime.UtcNow,
                    false, ex.GetType().Name) { Tokens = _sharedLinks.Tokens };
            }
        }

        internal void RefreshSharedLinks()
        {
            // The `with` copy keeps the current links, host and tokens, so the list stays on
            // screen while ReadUtc is reset.
            _sharedLinks = _sharedLinks with { ReadUtc = DateTime.MinValue };
            Apply();
        }

        private System.Windows.UIElement BuildSharedLinks()
        {
            var ctx = ShareContext();
            var card = new StackPanel { Margin = new Thickness(14, 10, 14, 12), Tag = SharedLinksKey };
            // With no share context the card is returned empty apart from its tag.
            if (ctx == null) return CardBox(card);

            // This runs before _sharedLinks is taken at the snapshot below, so the build sees
            // whatever it leaves there.
            EnsureSharedLinksFresh(ctx);
            var actor = SafeActor(ctx);
            // One time is shared by every row, so all statuses and "ends"/"ended" words are judged
            // at the same moment.
            var now = DateTime.UtcNow;

            // The heading, who the list is of, and the one explicit way to refresh.
            var heading = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.Children.Add(new TextBlock
            {
                Text = actor.IsManager ? "Every link of the company" : "The links you made",
                Foreground = DText,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var refresh = DarkButton("Refresh", false, 24);
            refresh.Tag = "shared-links-refresh";
            refresh.Click += (_, _) => RefreshSharedLinks();
            Grid.SetColumn(refresh, 1);
            heading.Children.Add(refresh);
            card.Children.Add(heading);

            // A local snapshot, so the whole build works from one read even if _sharedLinks is
            // replaced meanwhile.
            var read = _sharedLinks;
            if (read.Links.Count == 0)
            {
                // The order of the checks matters. "Reading" wins only before any read has
                // finished, then Missing, then sign-in, then an error, and only then the how-to
                // hint. For example, a read with Missing set shows the not-available text even
                // when an error is also set.
                var text = read.ReadUtc == DateTime.MinValue && read.Reading
                    ? "Reading the links..."
                    : read.Missing
                        ? "Sharing outside the company is not available for your company yet."
                        : !actor.SignedIn || !actor.CompanyKnown
                            ? "Sign in to Syderio first, then try again."
                        : read.Error.Length > 0
                            ? "The links could not be read. " + PlainError(read.Error)
                            : "No shared links yet. Right-click a file or a folder on " +
                              CompanyDrive.Current.Root + " and choose Share external with FloDrive, " +
                              "or use Share in the Files list.";
                card.Children.Add(new TextBlock
                {
                    Text = text,
                    Foreground = DGrey,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Tag = "shared-links-empty",
                });
                return CardBox(card);
            }

            // An error with a non-empty list means a later read failed but the earlier links were
            // kept, so an amber note goes above rows that are still the last good read.
            if (read.Error.Length > 0)
            {
                card.Children.Add(new TextBlock
                {
                    Text = "The list could not be read again just now. It shows the last good read. " +
                           PlainError(read.Error),
                    Foreground = DAmber,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            foreach (var link in read.Links)
            {
                card.Children.Add(SharedLinkRow(ctx, actor, link, read.Host, read.Tokens, now));
                // The events box is added straight after its own row, so it appears under that
                // link in the card.
                if (_shareEventsOpen.Contains(link.Id))
                {
                    card.Children.Add(SharedLinkEvents(ctx, link));
                }
            }
            return CardBox(card);
        }

        private static ShareActor SafeActor(IShareContext ctx)
        {
            // A failing Actor call is treated as signed out, so building the panel never throws on
            // it.
            try { return ctx.Actor(); }
            catch { return ShareActor.SignedOut; }
        }

        // Only an unreachable or silent server reads as a connection problem.
        private static string PlainError(string error)
        {
            // For example, "Server did not answer" gives the connection advice, while "Timeout" or
            // an exception type name gives the refresh advice.
            if (error.Contains("could not reach", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("did not answer", StringComparison.OrdinalIgnoreCase))
            {
                return "Check the internet connection.";
            }

            return "Try Refresh in a minute.";
        }

        private System.Windows.UIElement SharedLinkRow(
            IShareContext ctx, ShareActor actor, ShareLink link, string host,
            IReadOnlyDictionary<Guid, string> tokens, DateTime now)
        {
            // The status is judged at the build's shared time, and it decides the pill, the date
            // text and which actions appear.
            var status = link.StatusAt(now);
            var row = new Border
            {
                BorderBrush = DLine,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 8, 0, 8),
                Tag = "shared-link:" + link.Id,
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var content = new StackPanel();
            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock
            {
                Text = link.DisplayName,
                Foreground = DText,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 300,
                Tag = "shared-link-name",
            });
            title.Children.Add(new TextBlock
            {
                Text = "  " + ShareText.KindWord(link.Kind),
                Foreground = DGrey,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
            });
            title.Children.Add(StatusPill(status));
            content.Children.Add(title);

            // "you" needs a non-null CreatedBy equal to the actor's id, so a link with no creator
            // never reads as yours, even when the actor has no id either. Otherwise the stored
            // name is used, or "someone".
            var by = link.CreatedBy != null && link.CreatedBy == actor.UserId
                ? "you"
                : !string.IsNullOrWhiteSpace(link.CreatedByName) ? link.CreatedByName : "someone";
            // A stopped link shows its stop time. Otherwise a link with no expiry shows "no end
            // date", an expired one "ended …" and a live one "ends …".
            var when = status == ShareLinkStatus.Stopped
                ? "stopped " + ShareText.ExpiryText(link.StoppedUtc)
                : link.ExpiresUtc == null
                    ? "no end date"
                    : (status == ShareLinkStatus.Expired ? "ended " : "ends ") + ShareText.ExpiryText(link.ExpiresUtc);
            // The link's path is joined to the drive root with a backslash, so the full local path
            // is shown.
            content.Children.Add(new TextBlock
            {
                Text = CompanyDrive.Current.Root + "\\" + link.Path,
                Foreground = DimTextBrush,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Tag = "shared-link-path",
            });
            // The upload note appears only for folders that allow uploads. A file link with
            // AllowUpload set shows nothing.
            content.Children.Add(new TextBlock
            {
                Text = "Made by " + by + " · " + when +
                       (link.HasPassword ? " · password" : "") +
                       (link.IsFolder && link.AllowUpload ? " · uploads allowed" : ""),
                Foreground = DGrey,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Tag = "shared-link-meta",
            });
            // Example: counts of 1, 0 and 1234 read "1 open · 0 downloads · 1,234 uploads".
            content.Children.Add(new TextBlock
            {
                Text = Count(link.OpenCount, "open", "opens") + " · " +
                       Count(link.DownloadCount, "download", "downloads") + " · " +
                       Count(link.UploadCount, "upload", "uploads"),
                Foreground = DGrey,
                FontSize = 11.5,
                Tag = "shared-link-counts",
            });
            // An empty message, which a successful stop stores, shows nothing.
            var message = _shareRowMessage.TryGetValue(link.Id, out var msgValue) ? msgValue : null;
            if (message is { Length: > 0 })
            {
                content.Children.Add(new TextBlock
                {
                    Text = message,
                    Foreground = message.StartsWith("Copied", StringComparison.Ordinal) ? DGreen : DRed,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Tag = "shared-link-message",
                });
            }
            grid.Children.Add(content);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            // A URL can only be built when this computer holds the link's token.
            var url = tokens.TryGetValue(link.Id, out var t) && t != null ? ShareToken.LinkFor(host, t) : null;
            // Only live links get Copy or Stop. Expired and stopped links keep just the Events
            // button.
            if (status == ShareLinkStatus.Live)
            {
                if (url != null)
                {
                    var copy = DarkButton("Copy link", false, 24);
                    copy.Tag = "shared-link-copy:" + link.Id;
                    copy.Click += (_, _) => CopySharedLink(link.Id, url);
                    actions.Children.Add(copy);
                }
                else
                {
                    actions.Children.Add(new TextBlock
                    {
                        Text = "Link made on " + (string.IsNullOrWhiteSpace(link.CreatedOnPc)
                            ? "another computer" : link.CreatedOnPc.Trim()),
                        Foreground = DimTextBrush,
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(6, 0, 4, 0),
                        Tag = "shared-link-elsewhere",
                        ToolTip = "The link itself is kept only on the computer that made it. " +
                                  "Copy it there, or share again here to make a new link.",
                    });
                }

                // && binds tighter than ||, so this reads: a manager, or the link's creator.
                if (actor.IsManager || link.CreatedBy != null && link.CreatedBy == actor.UserId)
                {
                    var stop = DarkButton("Stop", false, 24);
                    stop.Tag = "shared-link-stop:" + link.Id;
                    // The red text is set only when the button's content is a TextBlock; otherwise
                    // the button keeps its default colour.
                    if (stop.Content is TextBlock { } stopText) stopText.Foreground = DRed;
                    stop.Click += (_, _) => StopSharedLink(ctx, link);
                    actions.Children.Add(stop);
                }
            }

            var open = _shareEventsOpen.Contains(link.Id);
            // The button is drawn pressed while the events are open, and its arrow points up to
            // close or down to open.
            var history = DarkButton("Events " + (open ? "▴" : "▾"), open, 24);
            history.Tag = "shared-link-events:" + link.Id;
            history.Click += (_, _) => ToggleSharedLinkEvents(link.Id);
            actions.Children.Add(history);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            row.Child = grid;
            return row;
        }

        private static string Count(int n, string one, string many)
            => n.ToString("N0", CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);

        private System.Windows.UIElement StatusPill(ShareLinkStatus s)
        {
            // Live is green and Expired amber. Stopped and any other status fall to grey.
            var colour = s switch
            {
                ShareLinkStatus.Live => DGreen,
                ShareLinkStatus.Expired => DAmber,
                _ => DGrey,
            };
            var pill = new Border
            {
                Background = DPanel,
                BorderBrush = colour,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 0, 7, 1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "shared-link-status",
                Child = new TextBlock
                {
                    Text = ShareText.StatusWord(s),
                    Foreground = colour,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                },
            };
            return pill;
        }

        internal void CopySharedLink(Guid id, string url)
        {
            bool copied;
            if (CopyLinkOverride != null)
            {
                // The override replaces the clipboard entirely, and an exception from it counts as
                // a failed copy.
                try { copied = CopyLinkOverride.Invoke(url); }
                catch { copied = false; }
            }
            else
            {
                // The clipboard is sometimes held by another program for a moment. Six
                // quick tries cover that without the view sitting in a busy loop when it
                // cannot be taken at all.
                copied = false;
                // At most six tries with a 60 ms sleep after each failure, so a clipboard that
                // stays held costs about 360 ms on the calling thread before the failure message.
                for (var i = 0; i < 6 && !copied; i++)
                {
                    try { Clipboard.SetText(url); copied = true; }
                    catch { System.Threading.Thread.Sleep(60); }
                }
            }

            // The message is keyed by link id and shows under that row on the rebuild that
            // follows.
            _shareRowMessage[id] = copied
                ? "Copied. Paste the link into a mail or a message."
                : "The link could not be copied. Try again.";
            Apply();
        }

        // A stopped link cannot be started again, so the question must be plain and a
        // modal must never stand in a dialog-less run.
        internal string StopSharedLink(IShareContext ctx, ShareLink link)
        {
            var question = "Stop sharing \"" + link.DisplayName + "\"? The link stops working for everyone " +
                           "who has it, at once. A stopped link cannot be started again. Your files are not touched.";
            bool yes;
            // The override answers first. Without it and without dialogs the answer is no, with a
            // log line, so nothing is stopped unasked.
            if (ConfirmStopLinkOverride != null)
            {
                yes = ConfirmStopLinkOverride.Invoke(question);
            }
            else if (!CanShowDialogs)
            {
                WarnLog("[Share] the stop question was not shown (no running Syderio app).");
                yes = false;
            }
            else
            {
                yes = FloSyncDeleteDialogs.ConfirmDanger(Window.GetWindow(this),
                    "Stop sharing", question, "Stop sharing", "Anyone who opens the link after this sees that it is not available.");
            }
            // A "no" returns an empty string and changes nothing, not even the row message.
            if (!yes) return "";

            ShareWrite r;
            try
            {
                // The stop records the current time and the acting user's id. The actor is read
                // through SafeActor, so a failing Actor call passes the signed-out actor's id
                // rather than throwing.
                r = ctx.Cloud.UpdateLink(link.Id,
                    ShareLinkChange.StopNow(DateTime.UtcNow, SafeActor(ctx).UserId));
            }
            catch (Exception ex)
            {
                // A thrown call becomes a failed write that is not marked unreachable, so the
                // message ends in "Try again."
                r = new ShareWrite(false, ex.GetType().Name, false, false);
            }

            var message = r.Ok
                ? "Stopped. The link no longer works."
                : "The link could not be stopped. " + (r.Unreachable
                    ? "Check the internet connection and try again." : "Try again.");
            // On success the row message is cleared and the caller still receives the full text.
            // On failure the row shows the same text the caller gets.
            _shareRowMessage[link.Id] = r.Ok ? "" : message;
            if (r.Ok)
            {
                // The stopped time is also written into the local copy, so the row turns Stopped
                // and loses its actions at once, without waiting for the next read.
                _sharedLinks = _sharedLinks with
                {
                    Links = _sharedLinks.Links
                        .Select(l => l.Id == link.Id ? l with { StoppedUtc = DateTime.UtcNow } : l)
                        .ToList(),
                    ReadUtc = DateTime.MinValue,
                };
            }
            Apply();
            return message;
        }

        internal void ToggleSharedLinkEvents(Guid id)
        {
            // Remove returns true when the events were open, which closes them. Opening also drops
            // any cached events, so each opening reads them again.
            if (!_shareEventsOpen.Remove(id))
            {
                _shareEventsOpen.Add(id);
                _shareEvents.Remove(id);
            }
            Apply();
        }

        private System.Windows.UIElement SharedLinkEvents(IShareContext ctx, ShareLink link)
        {
            var box = new StackPanel
            {
                Margin = new Thickness(14, 0, 0, 8),
                Tag = "shared-link-events-list:" + link.Id,
            };
            if (!_shareEvents.TryGetValue(link.Id, out var events))
            {
                // A placeholder marked Reading is stored before the read starts, so builds made
                // while it runs show "Reading" and do not start a second read.
                _shareEvents[link.Id] = (null, true, "");
                if (SharedLinksInline)
                {
                    // In inline mode the read runs on the calling thread and replaces the
                    // placeholder before this build goes on.
                    _shareEvents[link.Id] = ReadEvents(ctx, link.Id);
                }
                else
                {
                    // The read runs on the thread pool. A faulted or cancelled task becomes a
                    // "could not be read" result, and the result is stored on the UI thread
                    // through the Dispatcher. The view is rebuilt only if the section is still
                    // open.
                    Task.Run(() => ReadEvents(ctx, link.Id))
                        .ContinueWith(t =>
                        {
                            var result = t.IsCompletedSuccessfully ? t.Result : (null, false, "could not be read");
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _shareEvents[link.Id] = result;
                                if (SectionOpen(SharedLinksKey)) Apply();
                            }));
                        }, TaskScheduler.Default);
                }
                // This takes either the inline result or the placeholder, which the background
                // read replaces later.
                events = _shareEvents[link.Id];
            }
            // No event list means the read is still running or has failed, and Reading tells the
            // two apart.
            if (events.Events == null)
            {
                box.Children.Add(new TextBlock
                {
                    Text = events.Reading ? "Reading the events..." : "The events could not be read. " + PlainError(events.Error),
                    Foreground = DimTextBrush,
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                });
                return box;
            }

            if (events.Events.Count == 0)
            {
                box.Children.Add(new TextBlock
                {
                    Text = "Nothing happened with this link yet.",
                    Foreground = DimTextBrush,
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    Tag = "shared-link-no-events",
                });
                return box;
            }

            // At most 50 lines are shown, the same limit the read asks the cloud for.
            foreach (var e in events.Events.Take(50))
            {
                box.Children.Add(new TextBlock
                {
                    Text = ShareText.EventLine(e),
                    Foreground = DGrey,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Tag = "shared-link-event",
                });
            }
            return box;
        }

        private static (IReadOnlyList<ShareEvent> Events, bool Reading, string Error) ReadEvents(
            IShareContext ctx, Guid id)
        {
            try
            {
                // A successful read with a null value becomes an empty list, which shows "Nothing
                // happened with this link yet." A failed read keeps its error text for PlainError.
                var r = ctx.Cloud.ReadEvents(id, 50);
                return r.Ok ? (r.Value ?? Array.Empty<ShareEvent>(), false, "") : (null, false, r.Error);
            }
            catch (Exception ex)
            {
                // As with the links, only the exception's type name is kept as the error text.
                return (null, false, ex.GetType().Name);
            }
        }
    }
}
