/*
 * Contract for a window that shows a comparisons collection, opens modally through ShowDialog, and
 * moves between entries with Next and Prev.
 */
using System;
using System.Collections.ObjectModel;

namespace PridaLor.DeltaPDF
{
    public interface IResultsWindow
    {
        Boolean ResultsMode { get; set; }
        ObservableCollection<ComparisonResults> Comparisons { get; set; }
        IProcessor ToDo { get; set; }

        Nullable<Boolean> ShowDialog();

        void Next();
        void Prev();
    }
}
