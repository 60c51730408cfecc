/*
 * Pure geometry for a timeline block: it decides whether the block fits Confirm and Change buttons
 * or falls back to a short note, and it places the buttons right-aligned ahead of the duration
 * text. Text widths are estimated from character counts rather than measured, so the visual and
 * the hit tests agree as long as both use the same result record. A split child gets only a Change
 * rectangle, or null when it does not fit, and has its own hit test.
 */
using System;
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views
{
    /// <summary>Pure geometry for block buttons. Block-local coordinates (origin = block top-left).</summary>
    public sealed record AmberButtonLayoutResult(
        AmberButtonMode Mode,
        Rect Confirm,
        Rect Change,
        double NameMaxWidth,
        bool ShowMinutes,
        double MinutesWidth,
        string Note);

    public static class AmberButtonLayout
    {
        public const double OriginX = 10;
        public const double OriginY = 4;
        public const double ButtonHeight = 20;
        public const double FontSize = 11;
        public const double ButtonPadding = 7;
        public const double ButtonGap = 4;
        public const double NameGap = 8;
        public const double MinNameWidth = 56;
        public const double MinBlockHeight = 30;
        public const string ConfirmText = "Confirm";
        public const string ChangeText = "Change";
        public const string TinyNote = "Confirm?";
        public const double SplitChangeHeight = 18;
        public const double MinWidthForSplitChange = 260;

        /// <summary>
        /// Estimates 0.62 × font size per character and rounds up: "Confirm" at 11 gives
        /// ceil(47.74) = 48.
        /// </summary>
        public static double TextWidth(string text, double fontSize) => Math.Ceiling(text.Length * fontSize * 0.62);

        /// <summary>
        /// Adds padding on both sides: Confirm is 48 + 14 = 62 and Change is 41 + 14 = 55.
        /// </summary>
        public static double ButtonWidth(string text) => TextWidth(text, FontSize) + ButtonPadding * 2;

        /// <summary>Computes the layout of one block ("one intended action").</summary>
        public static AmberButtonLayoutResult Compute(double blockWidth, double blockHeight, string durationText)
        {
            var showMinutes = blockHeight > 22;
            // The duration's width includes an OriginX gap: "45m" gives ceil(20.46) + 10 = 31.
            var minutesWidth = showMinutes ? TextWidth(durationText, FontSize) + OriginX : 0;
            var innerRight = blockWidth - ButtonHeight;
            var available = blockHeight - OriginY * 2;
            var confirmWidth = ButtonWidth(ConfirmText);
            var changeWidth = ButtonWidth(ChangeText);
            // The smallest width that fits the buttons row: 56 + 8 + 62 + 4 + 55 = 185, plus the
            // minutes width, for example 216 with 31.
            var notMin = MinNameWidth + NameGap + confirmWidth + ButtonGap + changeWidth + minutesWidth;
            var noteFallback = new AmberButtonLayoutResult(
                AmberButtonMode.Note, Rect.Empty, Rect.Empty,
                Math.Max(0, innerRight), showMinutes, minutesWidth, TinyNote);
            // Falls back to Note mode when the block is under 30 high, when the vertical space
            // inside OriginY on both sides is less than a button, or when width minus ButtonHeight
            // is below the minimum; a width of 300 gives 280, which is at least 216, so buttons
            // are used.
            if (blockHeight < MinBlockHeight || available < ButtonHeight || innerRight < notMin)
            {
                return noteFallback;
            }
            // With width 300 and minutes 31, right is 259, Change starts at 204 and Confirm at
            // 138, so NameMaxWidth is 138 - 8 - 10 = 120; a height of 40 centres the buttons at
            // top 10.
            var right = blockWidth - OriginX - minutesWidth;
            var top = OriginY + (available - ButtonHeight) / 2;
            var change = new Rect(right - changeWidth, top, changeWidth, ButtonHeight);
            var confirmR = new Rect(change.Left - ButtonGap - confirmWidth, top, confirmWidth, ButtonHeight);
            return new AmberButtonLayoutResult(
                AmberButtonMode.Buttons, confirmR, change, Math.Max(0, confirmR.Left - NameGap - OriginX), showMinutes, minutesWidth, "");
        }

        /// <summary>"Change" for a split child (child override): bottom-right, no Confirm.</summary>
        public static Rect? SplitChange(double blockWidth, double blockHeight, bool overlapColumn)
        {
            // Returns null for an overlap column, for a width under 260, or when
            // SplitBlockPresentation reports that the detail does not fit the inset area.
            if (overlapColumn || blockWidth < MinWidthForSplitChange || !Modules.AiAssistant.Services.SplitBlockPresentation.FitsDetail(blockWidth - OriginX - 6, blockHeight - 4, overlapColumn))
            {
                return null;
            }
            var width = ButtonWidth(ChangeText);
            // Anchors the button OriginX from the right edge and 4 from the bottom edge.
            return new Rect(blockWidth - OriginX - width, blockHeight - 4 - SplitChangeHeight, width, SplitChangeHeight);
        }

        /// <summary>
        /// Works in block-local coordinates and only in Buttons mode; Confirm is tested before
        /// Change.
        /// </summary>
        public static AmberButton HitButton(AmberButtonLayoutResult layout, double x, double y)
        {
            if (layout.Mode != AmberButtonMode.Buttons)
            {
                return AmberButton.None;
            }
            var point = new Point(x, y);
            if (layout.Confirm.Contains(point))
            {
                return AmberButton.Confirm;
            }
            if (layout.Change.Contains(point))
            {
                return AmberButton.Change;
            }
            return AmberButton.None;
        }

        /// <summary>
        /// A null rectangle never hits; otherwise Rect.Contains decides whether the point is
        /// inside.
        /// </summary>
        public static AmberButton HitSplitChange(Rect? change, double x, double y)
            => change is { } splitChange && splitChange.Contains(new Point(x, y)) ? AmberButton.Change : AmberButton.None;

        /// <summary>Canvas-space hit-test: (x, y) relative to a block whose Canvas coordinates are (blockLeft, blockTop).</summary>
        public static AmberButton HitButtonOnCanvas(AmberButtonLayoutResult layout, double blockLeft, double blockTop, double x, double y)
            => HitButton(layout, x - blockLeft, y - blockTop);
    }
}
