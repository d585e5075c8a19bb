/*
 * Contract for one file format handler; InheritedExport makes every implementing class exported to
 * MEF as an IFileHandler.
 */
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Imaging;

namespace PridaLor.DeltaPDF
{
    [InheritedExport(typeof(IFileHandler))]
    public interface IFileHandler
    {
        string Name { get; }
        string Filter { get; }
        bool CanHandleFile(string filename);
        /// <summary>
        /// The page methods take the token this returns as a plain object, and the caller disposes
        /// it when finished with the file.
        /// </summary>
        IDisposable GetFileToken(string filename);
        int GetNumberOfPages(object token);
        SizeF GetPageSize(object token, int page);
        Bitmap GetPageImage(object token, int page, float width, float height);
        BitmapPair GetPageImageBW(object token, int page, float width, float height);
    }
}
