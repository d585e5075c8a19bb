/*
 * Picks a file handler from the imported IFileHandler set. It returns the first one, in
 * enumeration order, whose Name is not in handlers_to_skip and whose CanHandleFile accepts the
 * file, or null if none does.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace PridaLor.DeltaPDF.Handlers
{
    public class Handlers : IHandlers
    {
        [ImportMany(typeof(IFileHandler))]
        public IEnumerable<IFileHandler> FileHandlers { get; set; }

        public IFileHandler GetHandlerFor(string filename, params string[] handlers_to_skip)
        {
            foreach (IFileHandler fh in FileHandlers.Where(fh => !handlers_to_skip.Contains(fh.Name)))
            {
                if (fh.CanHandleFile(filename))
                    return fh;
            }
            return null;
        }
    }
}
