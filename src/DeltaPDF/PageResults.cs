/*
 * Holds the state of one compared page pair: a page index for each side, a comparison status, and
 * image files on disk for the original page, the modified page, their thumbnails and the
 * comparison images. Bitmaps assigned through the image properties are written to temporary files,
 * and only the filenames are kept and tagged for protobuf and JSON. The WPF-facing source getters
 * decode those files on demand into private caches, and show a shared 1×1 transparent placeholder
 * when no file is set. Setters raise PropertyChanged for every property derived from them so that
 * bindings re-read. The swap methods exchange one side's files and caches between two instances,
 * and Dispose deletes the files.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ProtoBuf;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Stretch = System.Windows.Media.Stretch;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// Protobuf writes only the members tagged ProtoMember (tags 1 to 10). Thumbnail filenames, UI
    /// flags and decoded caches are left out, so after such a load the thumbnail getters rebuild
    /// thumbnails from the full images.
    /// </summary>
    [Serializable, ProtoContract]
    public class PageResults : IDisposable, INotifyPropertyChanged
    {
        ComparisonResults _Results;
        [JsonIgnore]
        public ComparisonResults Results
        {
            get => _Results;
            set
            {
                // The static Equals treats the same reference, or two nulls, as unchanged, so no
                // notification is raised.
                if (Equals(_Results, value))
                    return;
                _Results = value;
                OnPropertyChanged(nameof(Results));
            }
        }

        #region Serialized ProtoMember
        string _Name;
        [ProtoMember(1)]
        public string Name
        {
            get => _Name;
            set
            {
                // An ordinal comparison means a change only in letter case still counts as a
                // change and raises a notification.
                if (System.StringComparer.Ordinal.Equals(_Name, value))
                    return;
                _Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Page index on the original side: SwapOriginal exchanges this value, and SwapModified
        /// leaves it alone.
        /// </summary>
        int _OriginalPageIndex1;
        [ProtoMember(2)]
        public int OriginalPageIndex1
        {
            get => _OriginalPageIndex1;
            set
            {
                if (_OriginalPageIndex1 == value)
                    return;
                _OriginalPageIndex1 = value;
                OnPropertyChanged(nameof(OriginalPageIndex1));
            }
        }

        /// <summary>
        /// Page index on the modified side: SwapModified exchanges this value.
        /// </summary>
        int _OriginalPageIndex2;
        [ProtoMember(3)]
        public int OriginalPageIndex2
        {
            get => _OriginalPageIndex2;
            set
            {
                if (_OriginalPageIndex2 == value)
                    return;
                _OriginalPageIndex2 = value;
                OnPropertyChanged(nameof(OriginalPageIndex2));
            }
        }

        /// <summary>
        /// Both image sources are notified because their getters use Width as the decode width,
        /// truncated to an int (612.7 becomes 612). That size is read only when a cache is empty.
        /// </summary>
        double _Width;
        [ProtoMember(4)]
        public double Width
        {
            get => _Width;
            set
            {
                if (_Width == value)
                    return;
                _Width = value;
                OnPropertyChanged(nameof(OriginalImageSource));
                OnPropertyChanged(nameof(ModifiedImageSource));
                OnPropertyChanged(nameof(Width));
            }
        }

        /// <summary>
        /// Used as the decode height in the same way that Width is used as the decode width.
        /// </summary>
        double _Height;
        [ProtoMember(5)]
        public double Height
        {
            get => _Height;
            set
            {
                if (_Height == value)
                    return;
                _Height = value;
                OnPropertyChanged(nameof(OriginalImageSource));
                OnPropertyChanged(nameof(ModifiedImageSource));
                OnPropertyChanged(nameof(Height));
            }
        }

        /// <summary>
        /// Progress value for the UI only. It is ignored by JSON and has no protobuf tag, so it
        /// starts at 0 after a load.
        /// </summary>
        int _ProcessingPercentage = 0;
        [JsonIgnore]
        public int ProcessingPercentage
        {
            get => _ProcessingPercentage;
            set
            {
                if (_ProcessingPercentage == value)
                    return;
                _ProcessingPercentage = value;
                OnPropertyChanged(nameof(ProcessingPercentage));
            }
        }

        /// <summary>
        /// Defaults to true, so a new page starts selected. Like the other JsonIgnore flags, it is
        /// not persisted.
        /// </summary>
        bool _Checked = true;
        [JsonIgnore]
        public bool Checked
        {
            get => _Checked;
            set
            {
                if (_Checked == value)
                    return;
                _Checked = value;
                OnPropertyChanged(nameof(Checked));
            }
        }

        ComparisonStatus _Status;
        /// <summary>
        /// StringEnumConverter writes the enum name, not its number, into JSON.
        /// </summary>
        [ProtoMember(6), JsonConverter(typeof(StringEnumConverter))]
        public ComparisonStatus Status
        {
            get => _Status;
            set
            {
                if (_Status == value)
                    return;
                _Status = value;
                // StatusText, CanCheck and CanViewResults are computed from Status and have no
                // setters of their own, so they are notified from here.
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(CanCheck));
                OnPropertyChanged(nameof(CanViewResults));
                OnPropertyChanged(nameof(Status));
            }
        }

        string _ResultType;
        [ProtoMember(7)]
        public string ResultType
        {
            get => _ResultType;
            set
            {
                if (System.StringComparer.Ordinal.Equals(_ResultType, value))
                    return;
                _ResultType = value;
                OnPropertyChanged(nameof(ResultType));
            }
        }
        #endregion

        /// <summary>
        /// Transient drag-and-drop highlight state, excluded from JSON.
        /// </summary>
        bool _IsDropTargetOriginal;
        [JsonIgnore]
        public bool IsDropTargetOriginal
        {
            get => _IsDropTargetOriginal;
            set
            {
                if (_IsDropTargetOriginal == value)
                    return;
                _IsDropTargetOriginal = value;
                OnPropertyChanged(nameof(IsDropTargetOriginal));
            }
        }

        bool _IsDropTargetModified;
        [JsonIgnore]
        public bool IsDropTargetModified
        {
            get => _IsDropTargetModified;
            set
            {
                if (_IsDropTargetModified == value)
                    return;
                _IsDropTargetModified = value;
                OnPropertyChanged(nameof(IsDropTargetModified));
            }
        }

        [JsonIgnore]
        public string StatusText
        {
            get
            {
                // Spaces are inserted before each ASCII capital after the first character. For
                // "NoDifferences", i=2 finds 'D', the insert gives "No Differences", and the extra
                // i++ plus the loop step move i to 4, past the capital that just shifted to index
                // 3. Consecutive capitals each get a space.
                var text = EnumUtils.EnumHelper.GetName(Status);
                // Hack to add spaces before capital letters
                // ReSharper disable once ForCanBeConvertedToForeach
                for (var i = 1; i < text.Length; i++)
                {
                    if (text[i] < 'A' || text[i] > 'Z') continue;
                    text = text.Insert(i, " ");
                    i++;
                }
                return text;
            }

        }

        /// <summary>
        /// Both swap methods set this flag on both pages.
        /// </summary>
        bool _ShouldReprocess;
        [JsonIgnore]
        public bool ShouldReprocess
        {
            get => _ShouldReprocess;
            set
            {
                if (_ShouldReprocess == value)
                    return;
                _ShouldReprocess = value;
                OnPropertyChanged(nameof(ShouldReprocess));
            }
        }

        #region IsTop / IsBottom
        /// <summary>
        /// Setting IsTop also notifies IsNotTop, because that property is only its negation and
        /// cannot raise a notification itself.
        /// </summary>
        bool _IsTop;
        [JsonIgnore]
        public bool IsTop
        {
            get => _IsTop;
            set
            {
                if (_IsTop == value)
                    return;
                _IsTop = value;
                OnPropertyChanged(nameof(IsNotTop));
                OnPropertyChanged(nameof(IsTop));
            }
        }

        [JsonIgnore]
        public bool IsNotTop => !IsTop;

        /// <summary>
        /// Works in the same way for IsNotBottom.
        /// </summary>
        bool _IsBottom;
        [JsonIgnore]
        public bool IsBottom
        {
            get => _IsBottom;
            set
            {
                if (_IsBottom == value)
                    return;
                _IsBottom = value;
                OnPropertyChanged(nameof(IsNotBottom));
                OnPropertyChanged(nameof(IsBottom));
            }
        }

        [JsonIgnore]
        public bool IsNotBottom => !IsBottom;
        #endregion

        /// <summary>
        /// Only the DifferentTypes status disables checking.
        /// </summary>
        [JsonIgnore]
        public bool CanCheck => Status != ComparisonStatus.DifferentTypes;

        /// <summary>
        /// Statuses that show the results view. Any other status, such as DifferentTypes, gives
        /// Collapsed.
        /// </summary>
        ComparisonStatus[] canview = new[] { ComparisonStatus.DifferencesDetected, ComparisonStatus.Missing, ComparisonStatus.Extra, ComparisonStatus.NoDifferences };
        [JsonIgnore]
        public Visibility CanViewResults => canview.Contains(Status) ? Visibility.Visible : Visibility.Collapsed;

        #region ComparisonImages
        /// <summary>
        /// Temporary files that hold the comparison images, in order. For arrays, Equals compares
        /// references, so a new array with the same names still counts as a change.
        /// </summary>
        string[] _ComparisonImageFilenames;
        [ProtoMember(8), Newtonsoft.Json.JsonConverter(typeof(ZipFilenameConverter))]
        public string[] ComparisonImageFilenames
        {
            get => _ComparisonImageFilenames;
            set
            {
                if (Equals(_ComparisonImageFilenames, value))
                    return;
                _ComparisonImageFilenames = value;
                OnPropertyChanged(nameof(ComparisonImages));
                OnPropertyChanged(nameof(ComparisonImageFilenames));
            }
        }

        [JsonIgnore]
        public Bitmap[] ComparisonImages
        {
            get
            {
                // Each read opens every file and decodes it into new Bitmap objects, so repeated
                // reads never return the same instances and each read costs a full decode.
                return ComparisonImageFilenames == null ? null : ComparisonImageFilenames.Select(b => (Bitmap)Image.FromStream(FileUtils.OpenRead(b))).ToArray();
            }
            set
            {
                // This comparison runs the getter first, which decodes all the current files.
                if (Equals(ComparisonImages, value))
                    return;
                // Old files are deleted one by one. A failed delete is ignored, so the rest are
                // still attempted before the names are cleared.
                if (ComparisonImageFilenames != null)
                {
                    ComparisonImageFilenames.Apply(f =>
                    {
                        try
                        {
                            FileUtils.Delete(f);
                        }
                        catch
                        {
                            // ignored
                        }
                    });
                    ComparisonImageFilenames = null;
                }
                if (value != null)
                {
                    // Path.GetTempFileName creates an empty file with a unique name, and Save then
                    // writes into it. The passed bitmaps are not disposed here, so they stay with
                    // the caller.
                    ComparisonImageFilenames = value.Select(b =>
                    {
                        var f = Path.GetTempFileName();
                        b.Save(f);
                        return f;
                    }).ToArray();
                }
                OnPropertyChanged(nameof(ComparisonImages));
            }
        }
        #endregion

        #region OriginalImage[Source]
        /// <summary>
        /// Clearing or changing this name notifies the bitmap, the full-size source and the
        /// thumbnail source, because all three are read from this file.
        /// </summary>
        string _OriginalImageFilename;
        [ProtoMember(9), Newtonsoft.Json.JsonConverter(typeof(ZipFilenameConverter))]
        public string OriginalImageFilename
        {
            get => _OriginalImageFilename;
            set
            {
                if (System.StringComparer.Ordinal.Equals(_OriginalImageFilename, value))
                    return;
                _OriginalImageFilename = value;
                OnPropertyChanged(nameof(OriginalImage));
                OnPropertyChanged(nameof(OriginalImageSource));
                OnPropertyChanged(nameof(OriginalThumbnailImageSource));
                OnPropertyChanged(nameof(OriginalImageFilename));
            }
        }

        [JsonIgnore]
        public Bitmap OriginalImage
        {
            get
            {
                // Each read decodes a new Bitmap from the file.
                return OriginalImageFilename == null ? null : (Bitmap)Image.FromStream(FileUtils.OpenRead(OriginalImageFilename));
            }
            set
            {
                // The comparison decodes the current file first, through the getter.
                if (Equals(OriginalImage, value))
                    return;
                if (OriginalImageFilename != null)
                {
                    // Unlike the comparison images, this delete is not wrapped in a try block. If
                    // it throws, the old name stays set and the new bitmap is not stored.
                    FileUtils.Delete(OriginalImageFilename);
                    OriginalImageFilename = null;
                }
                if (value != null)
                {
                    var s = Path.GetTempFileName();
                    value.Save(s);
                    // The bitmap is disposed once saved. Assigning it hands it over, so the caller
                    // must not use it afterwards.
                    value.Dispose();
                    OriginalImageFilename = s;
                }
                OnPropertyChanged(nameof(OriginalImage));
            }
        }

        /// <summary>
        /// One fully transparent 1×1 Bgra32 pixel is shared by all instances and created on first
        /// use. The stride of 4 is one pixel times four bytes.
        /// </summary>
        [JsonIgnore]
        static BitmapSource transparentimage;

        /// <summary>
        /// Decoded cache for OriginalImageSource. The wrapping property notifies bindings each time
        /// the cache is replaced.
        /// </summary>
        BitmapSource __OriginalImageSource;
        BitmapSource _OriginalImageSource
        {
            get => __OriginalImageSource;
            set
            {
                if (Equals(__OriginalImageSource, value))
                    return;
                __OriginalImageSource = value;
                OnPropertyChanged(nameof(OriginalImageSource));
                OnPropertyChanged(nameof(_OriginalImageSource));
            }
        }

        [JsonIgnore]
        public BitmapSource OriginalImageSource
        {
            get
            {
                // With no file, the cache takes the placeholder. With a file while the placeholder
                // is cached, the cache is emptied so the decode below runs. A real decoded image
                // stays cached until something else replaces it.
                if (OriginalImageFilename == null)
                {
                    // transparent image has been set
                    if (transparentimage == null)
                        transparentimage = BitmapSource.Create(1, 1, 96.0, 96.0, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 0 }, 4);
                    // Assigning the cache raises PropertyChanged for this same property while it
                    // is being read.
                    _OriginalImageSource = transparentimage;
                }
                else
                {
                    // image has been set but transparent image is currently in use
                    if (_OriginalImageSource == transparentimage)
                        _OriginalImageSource = null;
                }

                if (_OriginalImageSource == null)
                {
                    // The whole file is read into memory, so the file is not held open after this
                    // block.
                    using (var s = new MemoryStream(FileUtils.ReadAllBytes(OriginalImageFilename)))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad finishes decoding inside EndInit, which is what allows the
                        // MemoryStream to be disposed when the using block ends.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        // When both sizes are non-zero, the image is decoded to exactly that width
                        // and height. A value of 0 leaves that dimension unconstrained.
                        image.DecodePixelWidth = (int)Width;
                        image.DecodePixelHeight = (int)Height;
                        image.StreamSource = s;
                        image.EndInit();
                        _OriginalImageSource = image;
                        // Stretch stays at its default, None, until a real image is decoded. The
                        // 1×1 placeholder is therefore never stretched.
                        OriginalImageStretch = Stretch.UniformToFill;
                    }
                }

                return _OriginalImageSource;
            }
        }

        /// <summary>
        /// No protobuf tag, unlike the full-image name. After a protobuf load it is empty, and the
        /// getter rebuilds the thumbnail.
        /// </summary>
        string _OriginalThumbnailImageFilename;
        [Newtonsoft.Json.JsonConverter(typeof(ZipFilenameConverter))]
        public string OriginalThumbnailImageFilename
        {
            get => _OriginalThumbnailImageFilename;
            set
            {
                if (System.StringComparer.Ordinal.Equals(_OriginalThumbnailImageFilename, value))
                    return;
                _OriginalThumbnailImageFilename = value;
                OnPropertyChanged(nameof(OriginalThumbnailImageSource));
                OnPropertyChanged(nameof(OriginalThumbnailImageFilename));
            }
        }

        BitmapSource __OriginalThumbnailImageSource;
        /// <summary>
        /// Decoded thumbnail cache, kept apart from the full-size cache so each can be swapped on
        /// its own.
        /// </summary>
        BitmapSource _OriginalThumbnailImageSource
        {
            get => __OriginalThumbnailImageSource;
            set
            {
                if (Equals(__OriginalThumbnailImageSource, value))
                    return;
                __OriginalThumbnailImageSource = value;
                OnPropertyChanged(nameof(OriginalThumbnailImageSource));
                OnPropertyChanged(nameof(_OriginalThumbnailImageSource));
            }
        }

        [JsonIgnore]
        public BitmapSource OriginalThumbnailImageSource
        {
            get
            {
                // Whether to show the placeholder depends on the full image's filename, not the
                // thumbnail's. A thumbnail file with no full image still shows as transparent.
                if (OriginalImageFilename == null)
                {
                    // transparent image has been set
                    if (transparentimage == null)
                        transparentimage = BitmapSource.Create(1, 1, 96.0, 96.0, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 0 }, 4);
                    _OriginalThumbnailImageSource = transparentimage;
                }
                else
                {
                    // image has been set but transparent image is currently in use
                    if (_OriginalThumbnailImageSource == transparentimage)
                        _OriginalThumbnailImageSource = null;
                }
                if (_OriginalThumbnailImageSource == null)
                {
                    byte[] bytes;
                    // With no thumbnail file yet, the full page image is decoded instead.
                    if (string.IsNullOrWhiteSpace(OriginalThumbnailImageFilename))
                    {
                        bytes = FileUtils.ReadAllBytes(OriginalImageFilename);
                    }
                    else
                    {
                        bytes = FileUtils.ReadAllBytes(OriginalThumbnailImageFilename);
                    }
                    using (var s = new MemoryStream(bytes))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        // Only the width is fixed, so the height keeps the aspect ratio. A
                        // 2480×3508 page decodes to about 800×1132.
                        image.DecodePixelWidth = 800;
                        image.StreamSource = s;
                        image.EndInit();
                        _OriginalThumbnailImageSource = image;
                        // This sets the same Stretch property that the full-size getter uses.
                        OriginalImageStretch = Stretch.UniformToFill;
                        if (string.IsNullOrWhiteSpace(OriginalThumbnailImageFilename))
                        {
                            // The thumbnail just decoded is written to a new temp file, so later
                            // decodes read that smaller file. Setting the name notifies this
                            // property again, but the cache is already filled and a re-read
                            // returns it without decoding.
                            OriginalThumbnailImageFilename = Path.GetTempFileName();
                            SaveBitmapImageToFile(image, OriginalThumbnailImageFilename);
                        }
                    }
                }

                return _OriginalThumbnailImageSource;
            }
        }

        #endregion

        #region ModfiedImage[Source]
        /// <summary>
        /// The modified-side counterpart of OriginalImageFilename, with protobuf tag 10.
        /// </summary>
        string _ModifiedImageFilename;
        [Newtonsoft.Json.JsonConverter(typeof(ZipFilenameConverter)), ProtoMember(10)]
        public string ModifiedImageFilename
        {
            get => _ModifiedImageFilename;
            set
            {
                if (System.StringComparer.Ordinal.Equals(_ModifiedImageFilename, value))
                    return;
                _ModifiedImageFilename = value;
                OnPropertyChanged(nameof(ModifiedImage));
                OnPropertyChanged(nameof(ModifiedImageSource));
                OnPropertyChanged(nameof(ModifiedThumbnailImageSource));
                OnPropertyChanged(nameof(ModifiedImageFilename));
            }
        }

        [JsonIgnore]
        public Bitmap ModifiedImage
        {
            get
            {
                // Each read decodes a new Bitmap from the file.
                return ModifiedImageFilename == null ? null : (Bitmap)Image.FromStream(FileUtils.OpenRead(ModifiedImageFilename));
            }
            set
            {
                if (Equals(ModifiedImage, value))
                    return;
                if (ModifiedImageFilename != null)
                {
                    // As on the original side, this delete is not wrapped in a try block.
                    FileUtils.Delete(ModifiedImageFilename);
                    ModifiedImageFilename = null;
                }
                if (value != null)
                {
                    var s = Path.GetTempFileName();
                    value.Save(s);
                    // The setter takes ownership: the bitmap is disposed once it has been saved.
                    value.Dispose();
                    ModifiedImageFilename = s;
                }
                OnPropertyChanged(nameof(ModifiedImage));
            }
        }

        BitmapSource __ModifiedImageSource;
        /// <summary>
        /// Decoded cache for ModifiedImageSource, notified on every change.
        /// </summary>
        BitmapSource _ModifiedImageSource
        {
            get => __ModifiedImageSource;
            set
            {
                if (Equals(__ModifiedImageSource, value))
                    return;
                __ModifiedImageSource = value;
                OnPropertyChanged(nameof(ModifiedImageSource));
                OnPropertyChanged(nameof(_ModifiedImageSource));
            }
        }

        [JsonIgnore]
        public BitmapSource ModifiedImageSource
        {
            get
            {
                // The same placeholder handling as OriginalImageSource, keyed on
                // ModifiedImageFilename.
                if (ModifiedImageFilename == null)
                {
                    // transparent image has been set
                    if (transparentimage == null)
                        transparentimage = BitmapSource.Create(1, 1, 96.0, 96.0, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 0 }, 4);
                    _ModifiedImageSource = transparentimage;
                }
                else
                {
                    // image has been set but transparent image is currently in use
                    if (_ModifiedImageSource == transparentimage)
                        _ModifiedImageSource = null;
                }

                if (_ModifiedImageSource == null)
                {
                    using (var s = new MemoryStream(FileUtils.ReadAllBytes(ModifiedImageFilename)))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        // CreateOptions is not set here, so, unlike the original side, the decoder
                        // may convert the pixel format.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        // Truncated Width and Height decide the decode size, as on the original
                        // side.
                        image.DecodePixelWidth = (int)Width;
                        image.DecodePixelHeight = (int)Height;
                        image.StreamSource = s;
                        image.EndInit();
                        _ModifiedImageSource = image;
                        ModifiedImageStretch = Stretch.UniformToFill;
                    }
                }

                return _ModifiedImageSource;
            }
        }

        /// <summary>
        /// Has no protobuf tag and is rebuilt from the full modified image when empty.
        /// </summary>
        string _ModifiedThumbnailImageFilename;
        [Newtonsoft.Json.JsonConverter(typeof(ZipFilenameConverter))]
        public string ModifiedThumbnailImageFilename
        {
            get => _ModifiedThumbnailImageFilename;
            set
            {
                if (System.StringComparer.Ordinal.Equals(_ModifiedThumbnailImageFilename, value))
                    return;
                _ModifiedThumbnailImageFilename = value;
                OnPropertyChanged(nameof(ModifiedThumbnailImageSource));
                OnPropertyChanged(nameof(ModifiedThumbnailImageFilename));
            }
        }

        BitmapSource __ModifiedThumbnailImageSource;
        BitmapSource _ModifiedThumbnailImageSource
        {
            get => __ModifiedThumbnailImageSource;
            set
            {
                if (Equals(__ModifiedThumbnailImageSource, value))
                    return;
                __ModifiedThumbnailImageSource = value;
                OnPropertyChanged(nameof(ModifiedThumbnailImageSource));
                OnPropertyChanged(nameof(_ModifiedThumbnailImageSource));
            }
        }

        [JsonIgnore]
        public BitmapSource ModifiedThumbnailImageSource
        {
            get
            {
                // The placeholder is chosen from the full modified image's name, not from the
                // thumbnail's.
                if (ModifiedImageFilename == null)
                {
                    // transparent image has been set
                    if (transparentimage == null)
                        transparentimage = BitmapSource.Create(1, 1, 96.0, 96.0, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 0 }, 4);
                    _ModifiedThumbnailImageSource = transparentimage;
                }
                else
                {
                    // image has been set but transparent image is currently in use
                    if (_ModifiedThumbnailImageSource == transparentimage)
                        _ModifiedThumbnailImageSource = null;
                }

                if (_ModifiedThumbnailImageSource == null)
                {
                    byte[] bytes;
                    // Falls back to the full modified image until a thumbnail file exists.
                    if (String.IsNullOrWhiteSpace(ModifiedThumbnailImageFilename))
                    {
                        bytes = FileUtils.ReadAllBytes(ModifiedImageFilename);
                    }
                    else
                    {
                        bytes = FileUtils.ReadAllBytes(ModifiedThumbnailImageFilename);
                    }
                    using (var s = new MemoryStream(bytes))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        image.DecodePixelWidth = 800;
                        image.StreamSource = s;
                        image.EndInit();
                        _ModifiedThumbnailImageSource = image;
                        ModifiedImageStretch = Stretch.UniformToFill;
                        if (String.IsNullOrWhiteSpace(ModifiedThumbnailImageFilename))
                        {
                            // The 800-pixel-wide decode is saved as PNG to a new temp file and
                            // reused from then on.
                            ModifiedThumbnailImageFilename = Path.GetTempFileName();
                            SaveBitmapImageToFile(image, ModifiedThumbnailImageFilename);
                        }
                    }
                }

                return _ModifiedThumbnailImageSource;
            }
        }

        #endregion

        /// <summary>
        /// A Stretch for each side, set to UniformToFill once a real image has been decoded on that
        /// side.
        /// </summary>
        Stretch _OriginalImageStretch;
        [JsonIgnore]
        public Stretch OriginalImageStretch
        {
            get => _OriginalImageStretch;
            set
            {
                if (_OriginalImageStretch == value)
                    return;
                _OriginalImageStretch = value;
                OnPropertyChanged(nameof(OriginalImageStretch));
            }
        }

        Stretch _ModifiedImageStretch;
        [JsonIgnore]
        public Stretch ModifiedImageStretch
        {
            get => _ModifiedImageStretch;
            set
            {
                if (_ModifiedImageStretch == value)
                    return;
                _ModifiedImageStretch = value;
                OnPropertyChanged(nameof(ModifiedImageStretch));
            }
        }

        /// <summary>
        /// Exchanges the whole original side (page index, full image file, thumbnail file and both
        /// decoded caches) with another page, and marks both pages for reprocessing. Modified-side
        /// data stays where it is.
        /// </summary>
        public void SwapOriginal(PageResults other)
        {
            ShouldReprocess = true;
            other.ShouldReprocess = true;
            var ix = OriginalPageIndex1;
            OriginalPageIndex1 = other.OriginalPageIndex1;
            other.OriginalPageIndex1 = ix;
            var fn = OriginalImageFilename;
            var fn2 = other.OriginalImageFilename;
            // The decoded caches are taken before the filenames change: a bound getter, run by
            // the change notifications, refills each cache from its new file.
            var isrc = _OriginalImageSource;
            var isrc2 = other._OriginalImageSource;
            // Each name is set to null first so that every assignment is a real change. The
            // ordinal check would otherwise skip it, and raise no notification, when the two names
            // are already equal.
            OriginalImageFilename = null;
            other.OriginalImageFilename = null;
            OriginalImageFilename = fn2;
            other.OriginalImageFilename = fn;
            // The caches are cleared before being assigned for the same reason. They then take the
            // images decoded before the swap, so neither side has to decode its new file again.
            _OriginalImageSource = null;
            other._OriginalImageSource = null;
            _OriginalImageSource = isrc2;
            other._OriginalImageSource = isrc;
            // The thumbnail names and caches are exchanged in the same way, through the same
            // null-first steps.
            fn = OriginalThumbnailImageFilename;
            fn2 = other.OriginalThumbnailImageFilename;
            OriginalThumbnailImageFilename = null;
            other.OriginalThumbnailImageFilename = null;
            OriginalThumbnailImageFilename = fn2;
            other.OriginalThumbnailImageFilename = fn;
            isrc = _OriginalThumbnailImageSource;
            isrc2 = other._OriginalThumbnailImageSource;
            _OriginalThumbnailImageSource = null;
            other._OriginalThumbnailImageSource = null;
            _OriginalThumbnailImageSource = isrc2;
            other._OriginalThumbnailImageSource = isrc;
        }

        /// <summary>
        /// Exchanges the modified side: page index 2, full and thumbnail filenames, and their
        /// caches. The values are assigned directly, so when both pages hold the same value the
        /// setter returns early and no notification is raised.
        /// </summary>
        public void SwapModified(PageResults other)
        {
            ShouldReprocess = true;
            other.ShouldReprocess = true;
            var ix = OriginalPageIndex2;
            OriginalPageIndex2 = other.OriginalPageIndex2;
            other.OriginalPageIndex2 = ix;
            var fn = ModifiedImageFilename;
            ModifiedImageFilename = other.ModifiedImageFilename;
            other.ModifiedImageFilename = fn;
            var isrc = _ModifiedImageSource;
            _ModifiedImageSource = other._ModifiedImageSource;
            other._ModifiedImageSource = isrc;
            fn = ModifiedThumbnailImageFilename;
            ModifiedThumbnailImageFilename = other.ModifiedThumbnailImageFilename;
            other.ModifiedThumbnailImageFilename = fn;
            isrc = _ModifiedThumbnailImageSource;
            _ModifiedThumbnailImageSource = other._ModifiedThumbnailImageSource;
            other._ModifiedThumbnailImageSource = isrc;


        }

        /// <summary>
        /// Encodes the decoded, already downscaled image, so the file holds the 800-pixel-wide
        /// thumbnail rather than the full page. FileMode.Create overwrites the empty file made by
        /// GetTempFileName.
        /// </summary>
        void SaveBitmapImageToFile(BitmapImage bitmapImage, string filePath)
        {
            // Create an encoder for the desired image format
            BitmapEncoder encoder = new PngBitmapEncoder(); // You can choose to use other encoders as needed

            // Add the BitmapImage to the encoder's frames
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));

            // Save the encoded content to a file
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Keeps the subscriber list out of binary serialization, since the attached handlers
        /// belong to other objects.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The local copy of the handler prevents a null call if the last subscriber detaches
        /// between the check and the call.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Deletes every temporary file this instance names and ignores any delete failure. Decoded
        /// caches are left as they are.
        /// </summary>
        public void Dispose()
        {
            // The comparison image files are deleted before their names are cleared.
            if (ComparisonImageFilenames != null)
            {
                ComparisonImageFilenames.Apply(f =>
                {
                    try
                    {
                        FileUtils.Delete(f);
                    }
                    catch
                    {
                        //ignored
                    }
                });
                ComparisonImageFilenames = null;
            }
            if (OriginalImageFilename != null)
            {
                // The name is captured and the property cleared before the delete. Any getter run
                // by the notification then sees null and shows the placeholder instead of reading
                // a file that is being removed.
                var im = OriginalImageFilename;
                OriginalImageFilename = null;
                try
                {
                    FileUtils.Delete(im);
                }
                catch
                {
                    //ignored
                }
            }
            if (ModifiedImageFilename != null)
            {
                var im = ModifiedImageFilename;
                ModifiedImageFilename = null;
                try
                {
                    FileUtils.Delete(im);
                }
                catch
                {
                    //ignored
                }
            }
            // Thumbnail files are removed in the same way, including thumbnails created by the
            // getters.
            if (OriginalThumbnailImageFilename != null)
            {
                var im = OriginalThumbnailImageFilename;
                OriginalThumbnailImageFilename = null;
                try
                {
                    FileUtils.Delete(im);
                }
                catch
                {
                    //ignored
                }
            }
            if (ModifiedThumbnailImageFilename != null)
            {
                var im = ModifiedThumbnailImageFilename;
                ModifiedThumbnailImageFilename = null;
                try
                {
                    FileUtils.Delete(im);
                }
                catch
                {
                    //ignored
                }
            }
            // Drops the reference to the ComparisonResults and notifies bindings.
            Results = null;
        }
    }
}
