using System.Linq;
using System.Windows;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// Asks how a dropped block shares its time with what it landed on: replace it, book both (the
/// block moves to the other lane), or put the block back.
/// </summary>
public static class ParallelDropDialog
{
    public static ParallelDropChoice Ask(Window owner, ParallelDropQuestion question, TimeBlock dropped)
    {
        var clashes = string.Join("\n", question.Conflicts.Select(b =>
            $"  {b.StartTime:HH:mm}-{b.EndTime:HH:mm}  {b.DisplayName}"));
        var text = $"{dropped.StartTime:HH:mm}-{dropped.EndTime:HH:mm} {dropped.DisplayName} lands on:\n{clashes}\n\n"
                   + "Yes: the dropped block takes the time and the others are cut around it.\n"
                   + (question.OfferBookBoth
                       ? $"No: keep both; the dropped block goes to the {question.BookBothLane} lane.\n"
                       : "")
                   + "Cancel: put the block back.";
        var answer = MessageBox.Show(owner, text, "Overlapping time",
            question.OfferBookBoth ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        return answer switch
        {
            MessageBoxResult.Yes or MessageBoxResult.OK => ParallelDropChoice.Replace,
            MessageBoxResult.No => ParallelDropChoice.BookBoth,
            _ => ParallelDropChoice.Cancel,
        };
    }
}
