/*
 * Contract for the set of file handlers, exported through MEF, that picks a handler for a file
 * name, passing over those listed in handlers_to_skip.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PridaLor.DeltaPDF
{
    [InheritedExport(typeof(IHandlers))]
    public interface IHandlers
    {
        IEnumerable<IFileHandler> FileHandlers { get; }
        IFileHandler GetHandlerFor(string filename, params string[] handlers_to_skip);
    }
}
