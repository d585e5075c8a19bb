/*
 * Contract for a comparison processor exported through MEF: it supplies its own tab control, an
 * Order value, and a CanStart flag with an ErrorMessage, and compares the inputs named by First
 * and Second.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace PridaLor.DeltaPDF
{
    [InheritedExport(typeof(IProcessor))]
    public interface IProcessor
    {
        String ShortName { get; }
        Double Order { get; }
        String Title { get; }
        Control TabPage { get; }

        Boolean IsSelected { get; set; }
        Int32 Index { get; set; }

        Boolean CanStart { get; }
        String ErrorMessage { get; }

        String First { get; set; }
        String Second { get; set; }

        Boolean Invert { get; set; }
        Boolean DoHighlight { get; set; }

        /// <summary>
        /// PreProcess builds the results collection that Process and ReProcess then take;
        /// shouldquit lets the caller ask a run to stop early.
        /// </summary>
        ObservableCollection<ComparisonResults> PreProcess();
        void Process(ObservableCollection<ComparisonResults> results, Func<Boolean> shouldquit);
        void ReProcess(ObservableCollection<ComparisonResults> results, Func<Boolean> shouldquit);
    }
}
