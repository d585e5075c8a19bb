/*
 * Shows one compared page as stacked image layers in a zoomable window where the user can mark it
 * up, realign shifted content, and print, export or bundle the result. SetCurrentImages keeps each
 * GDI+ bitmap in CurrentBitmaps, which print, export and text use, beside a bound WPF ResultImage
 * in CurrentImages at the same index. Mouse handlers edit WriteableBitmaps in place, keep a
 * one-step undo copy, and restart a 500 ms timer whose tick writes the edited layers back to their
 * files and refreshes the GDI+ copies. A slider fades from the differences toward the original or
 * changed image. Closing offers to save pending markup, then hides the window or lets it close,
 * depending on CanClose.
 */
namespace PridaLor.DeltaPDF.GUI {
  using Microsoft.VisualBasic;
  using Microsoft.WindowsAPICodePack.Shell;
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.ComponentModel.Composition;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Media;
  using System.Windows.Media.Effects;
  using System.Windows.Media.Imaging;
  using System.Windows.Input;
  using System.Windows.Interop;
  using System.Windows.Controls;
  using System.Windows.Threading;
  using Microsoft.Win32;
  using O2S.Components.PDF4NET;
  using O2S.Components.PDF4NET.Graphics;
  using O2S.Components.PDF4NET.Graphics.OptionalContent;
  using ZoomAndPan;
  using SharpCompress.Archives;
  using SharpCompress.Archives.Zip;
  using SharpCompress.Common;
  using SharpCompress.Common.Zip;
  using System.Windows.Forms;
  using System.Drawing.Imaging;
  using Colors = System.Windows.Media.Colors;
  using Color = System.Windows.Media.Color;
  using Point = System.Windows.Point;

  /// <summary>
  /// Interaction logic for ImageViewer.xaml
  /// </summary>
  [PartCreationPolicy(CreationPolicy.NonShared)]
  [Export("ImageViewer", typeof(System.Windows.Window))]
  public partial class ImageViewer : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged {

    /// <summary>
    /// Keys under the "Viewer" settings section for window placement, draw mode, the two slider
    /// include flags, pencil and eraser sizes, and the quality flag.
    /// </summary>
    private const string SECTION = "Viewer";
    private const string PLACEMENT = "Placement";
    private const string DRAWMODE = "Drawmode";
    private const string FADEHIGHLIGHTS = "FadeHighlights";
    private const string FADEMARKUP = "FadeMarkup";
    private const string RADIUS = "Pencil";
    private const string ERASERADIUS = "Eraser";
    private const string HIGHQUALITY = "HighQuality";

    /// <summary>
    /// Supplied through the MEF Import; it must be set before Window_SourceInitialized, which reads
    /// every stored viewer setting from it.
    /// </summary>
    [Import]
    ISettings Settings {
      get => _Settings;
      set {
        // Like every property below, the setter returns early on an equal value, so change notices
        // and On...Changed handlers run only on a real change.
        if (Equals(_Settings, value)) return;
        _Settings = value;
        OnPropertyChanged(nameof(Settings));
      }
    }
    ISettings _Settings;

    /// <summary>
    /// These fields are static, so one pair of ResultImages is shared by every ImageViewer
    /// instance; OnOriginalImageChanged, OnModifiedImageChanged and the two opacity handlers write
    /// into them.
    /// </summary>
    private static ResultImage OriginalResultImage = new ResultImage() { Name = "Original", Show = true };
    private static ResultImage ChangedResultImage = new ResultImage() { Name = "Changed", Show = true };
    private static ResultImage[] OriginalAndChangedImages = new ResultImage[] {
      OriginalResultImage, ChangedResultImage
    };
    /// <summary>
    /// Builds a new array on each read, original and changed images first, then the page layers;
    /// the CurrentImages setter raises this property's notice so bindings read it again.
    /// </summary>
    public ResultImage[] CurrentImagesAndOthers => OriginalAndChangedImages.Concat(CurrentImages).ToArray();

    /// <summary>
    /// The last PageResults given to SetResults, compared by reference, so passing the same
    /// instance again does nothing.
    /// </summary>
    private PageResults _Results;

    /// <summary>
    /// Mouse-down positions. The Zoomer one measures the drag-zoom threshold; the ResultsCanvas one
    /// is the anchor that drawing, panning, rectangles and shift picks measure from, and freeform
    /// drawing moves it forward on every mouse move.
    /// </summary>
    Point m_OrigZoomerMouseDownPoint, m_OrigResultsCanvasMouseDownPoint;
    /// <summary>
    /// Button pressed at mouse down; MouseUp uses it to pick zoom in (left) or zoom out (right) for
    /// a click zoom.
    /// </summary>
    MouseButton m_MouseButtonDown;

    /// <summary>
    /// The mode that was active when a markup mode was entered from None or Zoom; InZoomMode
    /// returns to it through SetMouseMode.
    /// </summary>
    ZoomMode PreviousZoomMode;
    MouseHandlingMode CurrentMouseHandlingMode;

    /// <summary>
    /// Page size given to LoadFile or SetResults; PDF export uses it as the page width and height.
    /// </summary>
    double _ImageWidth;
    double _ImageHeight;
    /// <summary>
    /// Set by LoadFile; chooses the layer colour scheme and, in PDF export, turns printing off for
    /// the Background group.
    /// </summary>
    bool wasinverted;
    /// <summary>
    /// Delays writing edited layers: every edit restarts it, so Timer_Tick saves 500 ms after the
    /// last change instead of on every mouse move.
    /// </summary>
    DispatcherTimer timer;
    string[] bitmapfilenames;
    /// <summary>
    /// Set while tab 1 forced the markup layer visible, so that leaving the tab hides it again;
    /// every markup edit clears it, which leaves the layer shown.
    /// </summary>
    bool RestoreMarkupResultImage;
    /// <summary>
    /// Image files for the slider, loaded with GetBitmapFromFile, so they must be formats GDI+ can
    /// read; CanShowSlider needs both.
    /// </summary>
    string PDFFilename1;
    string PDFFilename2;
    /// <summary>
    /// Counts unsaved markup edits and holds the current markup file name; bundle saves and closing
    /// reset it, and Undo removes one change.
    /// </summary>
    Utils.MarkupLayerChangeTracker markupLayerChangeTracker;

    /// <summary>
    /// With five or six layers this is the same object as CurrentImages[4].Image, so pixels drawn
    /// here show at once; with other layer counts it is null.
    /// </summary>
    public WriteableBitmap MarkupLayer { get => _MarkupLayer; set { if (Equals(_MarkupLayer, value)) return; _MarkupLayer = value; OnPropertyChanged(nameof(MarkupLayer)); } }
    WriteableBitmap _MarkupLayer;

    /// <summary>
    /// One-step undo copy of MarkupLayer, refreshed at each mouse down in Draw, Erase or Text and
    /// before Clear Markup; Undo copies it back.
    /// </summary>
    public WriteableBitmap BackupLayer { get => _BackupLayer; set { if (Equals(_BackupLayer, value)) return; _BackupLayer = value; OnPropertyChanged(nameof(BackupLayer)); } }
    WriteableBitmap _BackupLayer;

    /// <summary>
    /// Pencil size in markup pixels, also half the width of a Circle ring; CurrentRadiusString,
    /// shown on the ribbon, is notified too.
    /// </summary>
    public int CurrentRadius { get => _CurrentRadius; set { if (_CurrentRadius == value) return; _CurrentRadius = value; OnPropertyChanged(nameof(CurrentRadiusString)); OnPropertyChanged(nameof(CurrentRadius)); } }
    int _CurrentRadius;

    public string CurrentRadiusString => string.Format("Size {0}", CurrentRadius);

    public int CurrentEraseRadius { get => _CurrentEraseRadius; set { if (_CurrentEraseRadius == value) return; _CurrentEraseRadius = value; OnPropertyChanged(nameof(CurrentEraseRadiusString)); OnPropertyChanged(nameof(CurrentEraseRadius)); } }
    int _CurrentEraseRadius;

    public string CurrentEraseRadiusString => string.Format("Size {0}", CurrentEraseRadius);

    /// <summary>
    /// Colour for strokes, rings and text; a change also rebuilds the ColorImage swatch through
    /// OnCurrentColorChanged.
    /// </summary>
    public Color CurrentColor { get => _CurrentColor; set { if (_CurrentColor == value) return; _CurrentColor = value; OnPropertyChanged(nameof(CurrentBrush)); OnCurrentColorChanged(); OnPropertyChanged(nameof(CurrentColor)); } }
    Color _CurrentColor;

    public Brush CurrentBrush => new SolidColorBrush(CurrentColor);

    /// <summary>
    /// Colour the eraser, ring centres and Clear Markup paint with; its default is
    /// Colors.Transparent.
    /// </summary>
    public Color TransparentColor { get => _TransparentColor; set { if (_TransparentColor == value) return; _TransparentColor = value; OnPropertyChanged(nameof(TransparentColor)); } }
    Color _TransparentColor = Colors.Transparent;

    /// <summary>
    /// Swatch for the markup colour. LoadFile sets it from the layer colour table after setting
    /// CurrentColor, so that swatch stays until CurrentColor next changes.
    /// </summary>
    public WriteableBitmap ColorImage { get => _ColorImage; set { if (Equals(_ColorImage, value)) return; _ColorImage = value; OnPropertyChanged(nameof(ColorImage)); } }
    WriteableBitmap _ColorImage;

    public Point MouseLocation { get => _MouseLocation; set { if (_MouseLocation == value) return; _MouseLocation = value; OnPropertyChanged(nameof(MouseLocation)); } }
    Point _MouseLocation;

    public bool ShowMouseLocation { get => _ShowMouseLocation; set { if (_ShowMouseLocation == value) return; _ShowMouseLocation = value; OnPropertyChanged(nameof(ShowMouseLocation)); } }
    bool _ShowMouseLocation;

    /// <summary>
    /// Outline box around the pointer in ResultsCanvas units; ShowMouseLocation shows it as the
    /// brush outline and ShowPixelPick as the shift pick box.
    /// </summary>
    public Rect MouseLocationBox { get => _MouseLocationBox; set { if (_MouseLocationBox == value) return; _MouseLocationBox = value; OnPropertyChanged(nameof(MouseLocationBox)); } }
    Rect _MouseLocationBox;

    public List<string> FontNames { get => _FontNames; set { if (Equals(_FontNames, value)) return; _FontNames = value; OnPropertyChanged(nameof(FontNames)); } }
    List<string> _FontNames;

    /// <summary>
    /// Font family name that DoText builds its GDI+ Font from; the constructor starts it at
    /// "Arial".
    /// </summary>
    public string CurrentFont { get => _CurrentFont; set { if (_CurrentFont == value) return; _CurrentFont = value; OnPropertyChanged(nameof(CurrentFont)); } }
    string _CurrentFont;

    public WriteableBitmap FontImage { get => _FontImage; set { if (Equals(_FontImage, value)) return; _FontImage = value; OnPropertyChanged(nameof(FontImage)); } }
    WriteableBitmap _FontImage;

    /// <summary>
    /// Set at startup in a terminal server session; the dismiss button clears it.
    /// </summary>
    public bool ShowPerformanceWarning { get => _ShowPerformanceWarning; set { if (_ShowPerformanceWarning == value) return; _ShowPerformanceWarning = value; OnPropertyChanged(nameof(ShowPerformanceWarning)); } }
    bool _ShowPerformanceWarning;

    public ImageSource DrawModeImage { get => _DrawModeImage; set { if (Equals(_DrawModeImage, value)) return; _DrawModeImage = value; OnPropertyChanged(nameof(DrawModeImage)); } }
    ImageSource _DrawModeImage;

    /// <summary>
    /// The mouse handlers act on "Freeform", "Lines", "Circle", "Rectangle" and "Text". The value
    /// is the Name of the chosen ribbon menu item, which Window_SourceInitialized looks up again
    /// with FindName.
    /// </summary>
    public string DrawMode { get => _DrawMode; set { if (_DrawMode == value) return; _DrawMode = value; OnPropertyChanged(nameof(DrawMode)); } }
    string _DrawMode;

    /// <summary>
    /// True when the page has more than two layer files.
    /// </summary>
    public bool CanShowLayers { get => _CanShowLayers; set { if (_CanShowLayers == value) return; _CanShowLayers = value; OnPropertyChanged(nameof(CanShowLayers)); } }
    bool _CanShowLayers;

    public bool CanShowSlider { get => _CanShowSlider; set { if (_CanShowSlider == value) return; _CanShowSlider = value; OnPropertyChanged(nameof(CanShowSlider)); } }
    bool _CanShowSlider;

    /// <summary>
    /// Turning it on loads the original and changed images on first use through
    /// OnShowSliderChanged; ShowSliderNotBusy depends on it as well.
    /// </summary>
    public bool ShowSlider { get => _ShowSlider; set { if (_ShowSlider == value) return; _ShowSlider = value; OnPropertyChanged(nameof(ShowSliderNotBusy)); OnShowSliderChanged(); OnPropertyChanged(nameof(ShowSlider)); } }
    bool _ShowSlider;

    public bool ShowSliderNotBusy => ShowSlider && !IsBusy;

    /// <summary>
    /// For values from -100 to 100 the three opacities below stay within 0 to 1. Each change pushes
    /// them into the shared original and changed ResultImages and, through OnSliderValueChanged,
    /// into the page layers.
    /// </summary>
    public int SliderValue { get => _SliderValue; set { if (_SliderValue == value) return; _SliderValue = value; OnOriginalOpacityChanged(); OnPropertyChanged(nameof(OriginalOpacity)); OnPropertyChanged(nameof(DifferencesOpacity)); OnModifiedOpacityChanged(); OnPropertyChanged(nameof(ModifiedOpacity)); OnSliderValueChanged(); OnPropertyChanged(nameof(SliderValue)); } }
    int _SliderValue;

    /// <summary>
    /// Negative values fade the original in: -40 gives 0.4, and any value of 0 or above gives 0.
    /// </summary>
    public double OriginalOpacity => Math.Min(0, SliderValue) / -100.0;

    /// <summary>
    /// The layers fade as the slider leaves 0 in either direction: -40 or 40 gives 0.6, 0 gives 1,
    /// and -100 or 100 gives 0.
    /// </summary>
    public double DifferencesOpacity => (100 - Math.Abs(SliderValue)) / 100.0;

    /// <summary>
    /// Positive values fade the changed image in: 40 gives 0.4, and negative values give 0.
    /// </summary>
    public double ModifiedOpacity => Math.Max(0, SliderValue) / 100.0;

    /// <summary>
    /// When true, the highlights layer fades with the slider; when false it stays at full opacity.
    /// The markup and cloud revision flags below work the same way.
    /// </summary>
    public bool SliderIncludesHighlights { get => _SliderIncludesHighlights; set { if (_SliderIncludesHighlights == value) return; _SliderIncludesHighlights = value; OnSliderIncludesHighlightsChanged(); OnPropertyChanged(nameof(SliderIncludesHighlights)); } }
    bool _SliderIncludesHighlights;

    public bool SliderIncludesMarkup { get => _SliderIncludesMarkup; set { if (_SliderIncludesMarkup == value) return; _SliderIncludesMarkup = value; OnSliderIncludesMarkupChanged(); OnPropertyChanged(nameof(SliderIncludesMarkup)); } }
    bool _SliderIncludesMarkup;

    public bool SliderIncludesCloudRevisions { get => _SliderIncludesCloudRevisions; set { if (_SliderIncludesCloudRevisions == value) return; _SliderIncludesCloudRevisions = value; OnSliderIncludesCloudRevisionsChanged(); OnPropertyChanged(nameof(SliderIncludesCloudRevisions)); } }
    bool _SliderIncludesCloudRevisions;

    /// <summary>
    /// OnSelectedTabChanged forces the markup layer visible while tab 1 is selected.
    /// </summary>
    public int SelectedTab { get => _SelectedTab; set { if (_SelectedTab == value) return; _SelectedTab = value; OnSelectedTabChanged(); OnPropertyChanged(nameof(SelectedTab)); } }
    int _SelectedTab;

    public bool DoAnimation { get => _DoAnimation; set { if (_DoAnimation == value) return; _DoAnimation = value; OnPropertyChanged(nameof(DoAnimation)); } }
    bool _DoAnimation;

    /// <summary>
    /// GDI+ original page, used by print and export when the slider is off 0; LoadFile disposes it
    /// per page and OnShowSliderChanged reloads it.
    /// </summary>
    public System.Drawing.Bitmap OriginalBitmap { get => _OriginalBitmap; set { if (Equals(_OriginalBitmap, value)) return; _OriginalBitmap = value; OnPropertyChanged(nameof(OriginalBitmap)); } }
    System.Drawing.Bitmap _OriginalBitmap;

    /// <summary>
    /// WPF copy of OriginalBitmap; setting it copies it into the shared OriginalResultImage.
    /// </summary>
    public BitmapSource OriginalImage { get => _OriginalImage; set { if (Equals(_OriginalImage, value)) return; _OriginalImage = value; OnOriginalImageChanged(); OnPropertyChanged(nameof(OriginalImage)); } }
    BitmapSource _OriginalImage;

    /// <summary>
    /// WPF copy of ModifiedBitmap; setting it copies it into the shared ChangedResultImage.
    /// </summary>
    public BitmapSource ModifiedImage { get => _ModifiedImage; set { if (Equals(_ModifiedImage, value)) return; _ModifiedImage = value; OnModifiedImageChanged(); OnPropertyChanged(nameof(ModifiedImage)); } }
    BitmapSource _ModifiedImage;

    public System.Drawing.Bitmap ModifiedBitmap { get => _ModifiedBitmap; set { if (Equals(_ModifiedBitmap, value)) return; _ModifiedBitmap = value; OnPropertyChanged(nameof(ModifiedBitmap)); } }
    System.Drawing.Bitmap _ModifiedBitmap;


    /// <summary>
    /// GDI+ layers in the same order as CurrentImages and bitmapfilenames. They are owned here:
    /// SetCurrentImages disposes the old set and Timer_Tick replaces single entries.
    /// </summary>
    public System.Drawing.Bitmap[] CurrentBitmaps { get => _CurrentBitmaps; set { if (Equals(_CurrentBitmaps, value)) return; _CurrentBitmaps = value; OnPropertyChanged(nameof(CurrentBitmaps)); } }
    System.Drawing.Bitmap[] _CurrentBitmaps;

    /// <summary>
    /// Display layers bound by the view, in the order Background, Added, Deleted, Unchanged, Markup
    /// and, with six images, Clouds.
    /// </summary>
    public ResultImage[] CurrentImages { get => _CurrentImages; set { if (Equals(_CurrentImages, value)) return; _CurrentImages = value; OnPropertyChanged(nameof(CurrentImagesAndOthers)); OnPropertyChanged(nameof(CurrentImages)); } }
    ResultImage[] _CurrentImages;

    /// <summary>
    /// Many read-only properties are derived from the mode, so each gets a notice here; leaving
    /// Shift also clears the shift visuals through OnCurrentZoomModeChanged.
    /// </summary>
    public ZoomMode CurrentZoomMode { get => _CurrentZoomMode; set { if (_CurrentZoomMode == value) return; _CurrentZoomMode = value; OnPropertyChanged(nameof(InPan)); OnPropertyChanged(nameof(InZoomExtents)); OnPropertyChanged(nameof(InDrawMode)); OnPropertyChanged(nameof(InEraseMode)); OnPropertyChanged(nameof(InTextMode)); OnPropertyChanged(nameof(InZoomMode)); OnPropertyChanged(nameof(InShift)); OnPropertyChanged(nameof(CurrentCursor)); OnPropertyChanged(nameof(CurrentGradient)); OnCurrentZoomModeChanged(); OnPropertyChanged(nameof(CurrentZoomMode)); } }
    ZoomMode _CurrentZoomMode;

    void OnCurrentZoomModeChanged() {
      if (CurrentZoomMode != ZoomMode.Shift) ResetShiftState();
    }
    /// <summary>
    /// Hides the snap line, pixel pick box and shift area, and clears both pick flags; the stored
    /// start and end points keep their values.
    /// </summary>
    void ResetShiftState() {
      ShowSnapLine = false;
      ShowPixelPick = false;
      PickedStart = false;
      PickedEnd = false;
      ShowShiftArea = false;
    }

    /// <summary>
    /// Every change is stored in the settings through OnHighQualityChanged.
    /// </summary>
    public bool HighQuality { get => _HighQuality; set { if (_HighQuality == value) return; _HighQuality = value; OnHighQualityChanged(); OnPropertyChanged(nameof(HighQuality)); } }
    bool _HighQuality;

    /// <summary>
    /// Setting it leaves the mode as it is; when the value differs it only raises the notice again,
    /// so a bound toggle reads the getter again. Pan_Executed changes the mode.
    /// </summary>
    public bool InPan { get => CurrentZoomMode == ZoomMode.Pan; set { if (InPan == value) return; OnPropertyChanged(nameof(InPan)); } }

    /// <summary>
    /// Like InPan: setting it only raises the notice again; ZoomRectangle_Executed selects Zoom.
    /// </summary>
    public bool InZoomExtents { get => CurrentZoomMode == ZoomMode.Zoom; set { if (InZoomExtents == value) return; OnPropertyChanged(nameof(InZoomExtents)); } }

    public DateTime LastMsgRecvAt { get => _LastMsgRecvAt; set { if (Equals(_LastMsgRecvAt, value)) return; _LastMsgRecvAt = value; OnPropertyChanged(nameof(LastMsgRecvAt)); } }
    DateTime _LastMsgRecvAt;

    /// <summary>
    /// When false, closing the window hides it instead; see Window_Closing.
    /// </summary>
    public bool CanClose { get => _CanClose; set { if (_CanClose == value) return; _CanClose = value; OnPropertyChanged(nameof(CanClose)); } }
    bool _CanClose;

    public bool CanNext { get => _CanNext; set { if (_CanNext == value) return; _CanNext = value; OnPropertyChanged(nameof(CanNext)); } }
    bool _CanNext;

    public bool CanPrev { get => _CanPrev; set { if (_CanPrev == value) return; _CanPrev = value; OnPropertyChanged(nameof(CanPrev)); } }
    bool _CanPrev;

    /// <summary>
    /// Enables the Undo command; Undo clears it, since only one backup exists.
    /// </summary>
    public bool CanUndo { get => _CanUndo; set { if (_CanUndo == value) return; _CanUndo = value; OnPropertyChanged(nameof(CanUndo)); } }
    bool _CanUndo;

    /// <summary>
    /// Chooses what Undo restores and what Timer_Tick saves: when true, the Deleted and Unchanged
    /// layers after a shift; when false, the markup layer.
    /// </summary>
    public bool UndoShift { get => _UndoShift; set { if (_UndoShift == value) return; _UndoShift = value; OnPropertyChanged(nameof(UndoShift)); } }
    bool _UndoShift;

    public bool IsBusy { get => _IsBusy; set { if (_IsBusy == value) return; _IsBusy = value; OnPropertyChanged(nameof(ShowSliderNotBusy)); OnPropertyChanged(nameof(IsBusy)); } }
    bool _IsBusy;

    public string BusyMessage { get => _BusyMessage; set { if (_BusyMessage == value) return; _BusyMessage = value; OnPropertyChanged(nameof(BusyMessage)); } }
    string _BusyMessage;

    #region Layers

    /// <summary>
    /// Solid swatches of each layer colour from BitmapComparer.GetColors, rebuilt by LoadFile for
    /// the inverted or normal scheme.
    /// </summary>
    public WriteableBitmap BackgroundColorImage { get => _BackgroundColorImage; set { if (Equals(_BackgroundColorImage, value)) return; _BackgroundColorImage = value; OnPropertyChanged(nameof(BackgroundColorImage)); } }
    WriteableBitmap _BackgroundColorImage;

    public WriteableBitmap AddedColorImage { get => _AddedColorImage; set { if (Equals(_AddedColorImage, value)) return; _AddedColorImage = value; OnPropertyChanged(nameof(AddedColorImage)); } }
    WriteableBitmap _AddedColorImage;

    public WriteableBitmap DeletedColorImage { get => _DeletedColorImage; set { if (Equals(_DeletedColorImage, value)) return; _DeletedColorImage = value; OnPropertyChanged(nameof(DeletedColorImage)); } }
    WriteableBitmap _DeletedColorImage;

    public WriteableBitmap UnchangedColorImage { get => _UnchangedColorImage; set { if (Equals(_UnchangedColorImage, value)) return; _UnchangedColorImage = value; OnPropertyChanged(nameof(UnchangedColorImage)); } }
    WriteableBitmap _UnchangedColorImage;

    public WriteableBitmap HighlightsColorImage { get => _HighlightsColorImage; set { if (Equals(_HighlightsColorImage, value)) return; _HighlightsColorImage = value; OnPropertyChanged(nameof(HighlightsColorImage)); } }
    WriteableBitmap _HighlightsColorImage;

    #endregion

    /// <summary>
    /// Any change request, on or off, selects Draw through SetMouseMode; the way out of a markup
    /// tool is InZoomMode. Erase and Text below behave the same way.
    /// </summary>
    public bool InDrawMode { get => CurrentZoomMode == ZoomMode.Draw; set { if (InDrawMode == value) return; SetMouseMode(ZoomMode.Draw); OnPropertyChanged(nameof(InDrawMode)); } }

    public bool InEraseMode { get => CurrentZoomMode == ZoomMode.Erase; set { if (InEraseMode == value) return; SetMouseMode(ZoomMode.Erase); OnPropertyChanged(nameof(InEraseMode)); } }

    public bool InTextMode { get => CurrentZoomMode == ZoomMode.Text; set { if (InTextMode == value) return; SetMouseMode(ZoomMode.Text); OnPropertyChanged(nameof(InTextMode)); } }

    /// <summary>
    /// True in None or Zoom. Setting it restores the mode saved in PreviousZoomMode when a markup
    /// tool was entered.
    /// </summary>
    public bool InZoomMode { get => !IsMarkupMode(CurrentZoomMode); set { if (InZoomMode == value) return; SetMouseMode(PreviousZoomMode); OnPropertyChanged(nameof(InZoomMode)); } }

    /// <summary>
    /// Follows ShowMarkupLayerButton, which SetCurrentImages turns off for one- and two-image
    /// pages.
    /// </summary>
    public string MarkupTabName { get { if (ShowMarkupLayerButton) return "Markup"; else return "Markup disabled for Fast Mode"; } }

    /// <summary>
    /// True for one- or two-image pages, which have no separate Added, Deleted, Unchanged or markup
    /// layers.
    /// </summary>
    public bool FastMode { get => _FastMode; set { if (_FastMode == value) return; _FastMode = value; OnPropertyChanged(nameof(FastMode)); } }
    bool _FastMode;

    /// <summary>
    /// Turning it on selects Shift, hides the slider and sets it to 0 so the differences show at
    /// full opacity, then asks for an area. Turning it off only clears the shift visuals and leaves
    /// the mode as it was.
    /// </summary>
    public bool InShift { get => CurrentZoomMode == ZoomMode.Shift; set { if (InShift == value) return; if (value) { SetMouseMode(ZoomMode.Shift); InShiftMove = false; ShowSlider = false; SliderValue = 0; ShiftPrompt = "Window the area to shift"; } else ResetShiftState(); OnPropertyChanged(nameof(InShift)); } }

    /// <summary>
    /// Copy of the Deleted layer taken when the shift area is windowed; ShiftPixels restarts from
    /// it on each shift and Undo copies it back. BackupUnchangedLayer does the same for Unchanged.
    /// </summary>
    public WriteableBitmap BackupDeletedLayer { get => _BackupDeletedLayer; set { if (Equals(_BackupDeletedLayer, value)) return; _BackupDeletedLayer = value; OnPropertyChanged(nameof(BackupDeletedLayer)); } }
    WriteableBitmap _BackupDeletedLayer;

    public WriteableBitmap BackupUnchangedLayer { get => _BackupUnchangedLayer; set { if (Equals(_BackupUnchangedLayer, value)) return; _BackupUnchangedLayer = value; OnPropertyChanged(nameof(BackupUnchangedLayer)); } }
    WriteableBitmap _BackupUnchangedLayer;

    /// <summary>
    /// The Added, Deleted and Unchanged display images themselves, taken when the shift area is
    /// windowed; ShiftPixels edits Deleted and Unchanged in place.
    /// </summary>
    public WriteableBitmap AddedLayer { get => _AddedLayer; set { if (Equals(_AddedLayer, value)) return; _AddedLayer = value; OnPropertyChanged(nameof(AddedLayer)); } }
    WriteableBitmap _AddedLayer;

    public WriteableBitmap DeletedLayer { get => _DeletedLayer; set { if (Equals(_DeletedLayer, value)) return; _DeletedLayer = value; OnPropertyChanged(nameof(DeletedLayer)); } }
    WriteableBitmap _DeletedLayer;

    public WriteableBitmap UnchangedLayer { get => _UnchangedLayer; set { if (Equals(_UnchangedLayer, value)) return; _UnchangedLayer = value; OnPropertyChanged(nameof(UnchangedLayer)); } }
    WriteableBitmap _UnchangedLayer;

    /// <summary>
    /// True after Enter when automatic alignment failed; clicks then pick start and end points
    /// instead of a new area.
    /// </summary>
    public bool InShiftMove { get => _InShiftMove; set { if (_InShiftMove == value) return; _InShiftMove = value; OnPropertyChanged(nameof(InShiftMove)); } }
    bool _InShiftMove;

    public bool ShowPixelPick { get => _ShowPixelPick; set { if (_ShowPixelPick == value) return; _ShowPixelPick = value; OnPropertyChanged(nameof(ShowPixelPick)); } }
    bool _ShowPixelPick;

    /// <summary>
    /// Once the start is picked, idle mouse moves snap ShiftEndPoint to the nearest Added pixel.
    /// </summary>
    public bool PickedStart { get => _PickedStart; set { if (_PickedStart == value) return; _PickedStart = value; OnPropertyChanged(nameof(PickedStart)); } }
    bool _PickedStart;

    public bool PickedEnd { get => _PickedEnd; set { if (_PickedEnd == value) return; _PickedEnd = value; OnPropertyChanged(nameof(PickedEnd)); } }
    bool _PickedEnd;

    /// <summary>
    /// In ResultsCanvas units, snapped to the nearest opaque Deleted pixel.
    /// </summary>
    public Point ShiftStartPoint { get => _ShiftStartPoint; set { if (_ShiftStartPoint == value) return; _ShiftStartPoint = value; OnPropertyChanged(nameof(ShiftStartPoint)); } }
    Point _ShiftStartPoint;

    public Point ShiftEndPoint { get => _ShiftEndPoint; set { if (_ShiftEndPoint == value) return; _ShiftEndPoint = value; OnPropertyChanged(nameof(ShiftEndPoint)); } }
    Point _ShiftEndPoint;

    public string ShiftPrompt { get => _ShiftPrompt; set { if (_ShiftPrompt == value) return; _ShiftPrompt = value; OnPropertyChanged(nameof(ShiftPrompt)); } }
    string _ShiftPrompt;

    public bool ShowSnapLine { get => _ShowSnapLine; set { if (_ShowSnapLine == value) return; _ShowSnapLine = value; OnPropertyChanged(nameof(ShowSnapLine)); } }
    bool _ShowSnapLine;

    public bool ShowShiftArea { get => _ShowShiftArea; set { if (_ShowShiftArea == value) return; _ShowShiftArea = value; OnPropertyChanged(nameof(ShowShiftArea)); } }
    bool _ShowShiftArea;

    /// <summary>
    /// Every mode but None and Zoom counts, so Pan and Shift count as markup modes here too.
    /// </summary>
    private bool IsMarkupMode(ZoomMode mode) => mode != ZoomMode.None && mode != ZoomMode.Zoom;

    private void SetMouseMode(ZoomMode mode) {
      // Entering a markup mode from a zoom mode remembers that zoom mode, for InZoomMode to return to.
      if (IsMarkupMode(mode) && !IsMarkupMode(CurrentZoomMode)) PreviousZoomMode = CurrentZoomMode;
      // A request for a non-markup mode always lands on PreviousZoomMode, whatever mode was
      // passed. Example: from Zoom, SetMouseMode(Draw) stores Zoom and selects Draw; a later
      // InZoomMode = true selects Zoom again.
      if (!IsMarkupMode(mode)) CurrentZoomMode = PreviousZoomMode;
      else CurrentZoomMode = mode;
    }

    #region Toggling Layers
    #region Show Layers

    /// <summary>
    /// Each Show*Layer change copies the flag onto the matching CurrentImages entry when the page
    /// has that many layers; SetCurrentImages also reads these flags for a new page.
    /// </summary>
    public bool ShowBackgroundLayer { get => _ShowBackgroundLayer; set { if (_ShowBackgroundLayer == value) return; _ShowBackgroundLayer = value; OnShowBackgroundLayerChanged(); OnPropertyChanged(nameof(ShowBackgroundLayer)); } }
    bool _ShowBackgroundLayer;

    public bool ShowAddedLayer { get => _ShowAddedLayer; set { if (_ShowAddedLayer == value) return; _ShowAddedLayer = value; OnShowAddedLayerChanged(); OnPropertyChanged(nameof(ShowAddedLayer)); } }
    bool _ShowAddedLayer;

    public bool ShowDeletedLayer { get => _ShowDeletedLayer; set { if (_ShowDeletedLayer == value) return; _ShowDeletedLayer = value; OnShowDeletedLayerChanged(); OnPropertyChanged(nameof(ShowDeletedLayer)); } }
    bool _ShowDeletedLayer;

    public bool ShowUnchangedLayer { get => _ShowUnchangedLayer; set { if (_ShowUnchangedLayer == value) return; _ShowUnchangedLayer = value; OnShowUnchangedLayerChanged(); OnPropertyChanged(nameof(ShowUnchangedLayer)); } }
    bool _ShowUnchangedLayer;

    public bool ShowHighlightsLayer { get => _ShowHighlightsLayer; set { if (_ShowHighlightsLayer == value) return; _ShowHighlightsLayer = value; OnShowHighlightsLayerChanged(); OnPropertyChanged(nameof(ShowHighlightsLayer)); } }
    bool _ShowHighlightsLayer;

    public bool ShowMarkupLayer { get => _ShowMarkupLayer; set { if (_ShowMarkupLayer == value) return; _ShowMarkupLayer = value; OnShowMarkupLayerChanged(); OnPropertyChanged(nameof(ShowMarkupLayer)); } }
    bool _ShowMarkupLayer;

    #endregion Show Layers
    #region Incldue/exclude from Change Slider

    /// <summary>
    /// Set by SetCurrentImages from the page layout to show or hide the matching layer buttons.
    /// </summary>
    public bool ShowBackgroundLayerButton { get => _ShowBackgroundLayerButton; set { if (_ShowBackgroundLayerButton == value) return; _ShowBackgroundLayerButton = value; OnPropertyChanged(nameof(ShowBackgroundLayerButton)); } }
    bool _ShowBackgroundLayerButton;

    public bool ShowAddedLayerButton { get => _ShowAddedLayerButton; set { if (_ShowAddedLayerButton == value) return; _ShowAddedLayerButton = value; OnPropertyChanged(nameof(ShowAddedLayerButton)); } }
    bool _ShowAddedLayerButton;

    public bool ShowDeletedLayerButton { get => _ShowDeletedLayerButton; set { if (_ShowDeletedLayerButton == value) return; _ShowDeletedLayerButton = value; OnPropertyChanged(nameof(ShowDeletedLayerButton)); } }
    bool _ShowDeletedLayerButton;

    public bool ShowUnchangedLayerButton { get => _ShowUnchangedLayerButton; set { if (_ShowUnchangedLayerButton == value) return; _ShowUnchangedLayerButton = value; OnPropertyChanged(nameof(ShowUnchangedLayerButton)); } }
    bool _ShowUnchangedLayerButton;

    public bool ShowHighlightsLayerButton { get => _ShowHighlightsLayerButton; set { if (_ShowHighlightsLayerButton == value) return; _ShowHighlightsLayerButton = value; OnPropertyChanged(nameof(ShowHighlightsLayerButton)); } }
    bool _ShowHighlightsLayerButton;

    /// <summary>
    /// MarkupTabName is notified too, since its text depends on this flag.
    /// </summary>
    public bool ShowMarkupLayerButton { get => _ShowMarkupLayerButton; set { if (_ShowMarkupLayerButton == value) return; _ShowMarkupLayerButton = value; OnPropertyChanged(nameof(MarkupTabName)); OnPropertyChanged(nameof(ShowMarkupLayerButton)); } }
    bool _ShowMarkupLayerButton;

    #endregion Incldue/exclude from Change Slider
    #endregion Toggling Layers

    /// <summary>
    /// The pencil, eraser and text cursors are loaded in the constructor; Zoomer_MouseDown sets
    /// this cursor as an override for the whole drag.
    /// </summary>
    public System.Windows.Input.Cursor CurrentCursor {
      get {
        switch (CurrentZoomMode) {
          case ZoomMode.Erase:
            return erasercursor;
          case ZoomMode.Draw:
            return pencilcursor;
          case ZoomMode.Zoom:
            return System.Windows.Input.Cursors.Cross;
          case ZoomMode.Text:
            return textcursor;
          case ZoomMode.Pan:
            return System.Windows.Input.Cursors.SizeAll;
          default:
            return System.Windows.Input.Cursors.Arrow;
        }
      }
    }
    /// <summary>
    /// Returns (1, 0.5) in Zoom mode and (0, 0.5) in every other mode; bound in the view.
    /// </summary>
    public Point CurrentGradient {
      get {
        if (CurrentZoomMode == ZoomMode.Zoom) {
          return new Point(1, 0.5);
        }
        return new Point(0, 0.5);
      }
    }

    /// <summary>
    /// Path of the bundle last saved; empty means the next bundle save asks for a name. Its file
    /// name appears in the title.
    /// </summary>
    public string SavePath { get => _SavePath; set { if (_SavePath == value) return; _SavePath = value; OnPropertyChanged(nameof(SavePath)); } }
    string _SavePath = "";

    /// <summary>
    /// Passed to the SaveBundle window when no bundle is open.
    /// </summary>
    public ObservableCollection<ComparisonResults> Comparisons { get => _Comparisons; set { if (Equals(_Comparisons, value)) return; _Comparisons = value; OnPropertyChanged(nameof(Comparisons)); } }
    ObservableCollection<ComparisonResults> _Comparisons;

    /// <summary>
    /// Its First, Second, Invert and DoHighlight values are copied into a new FileProcessor when a
    /// bundle is saved with no bundle open.
    /// </summary>
    public IProcessorSerializablePartForDPDFManifest Processor { get => _Processor; set { if (Equals(_Processor, value)) return; _Processor = value; OnPropertyChanged(nameof(Processor)); } }
    IProcessorSerializablePartForDPDFManifest _Processor;

    public string NameInTitle { get => _NameInTitle; set { if (_NameInTitle == value) return; _NameInTitle = value; OnPropertyChanged(nameof(NameInTitle)); } }
    string _NameInTitle;

    public ImageViewer() {
      TitleCharacterCasing = System.Windows.Controls.CharacterCasing.Normal;
      // Set before InitializeComponent and before the Show*Layer assignments below, whose change
      // handlers read CurrentImages.Length.
      CurrentImages = new ResultImage[0];
      InitializeComponent();

      Uri iconUri = new Uri("pack://application:,,,/Resources/DeltaPDF.ico", UriKind.RelativeOrAbsolute);
      this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);

      CurrentMouseHandlingMode = MouseHandlingMode.None;

      // Created stopped; edits start it and Timer_Tick stops it again.
      timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromMilliseconds(500);
      timer.Tick += Timer_Tick;
      // Cursors come from packed resources; the text tool uses move.cur.
      pencilcursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/pencil.cur", UriKind.RelativeOrAbsolute)).Stream);
      erasercursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/eraser.cur", UriKind.RelativeOrAbsolute)).Stream);
      textcursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/move.cur", UriKind.RelativeOrAbsolute)).Stream);
      // Installed GDI+ font families, sorted by name, fill the font picker.
      System.Drawing.Text.InstalledFontCollection installedFontCollection = new System.Drawing.Text.InstalledFontCollection();
      FontNames = installedFontCollection.Families.OrderBy(f => f.Name).Select(f => f.Name).ToList();
      CurrentFont = "Arial";

      // These run their change handlers against the empty CurrentImages, which do nothing;
      // SetCurrentImages reads the flags for each page.
      ShowBackgroundLayer = true;
      ShowAddedLayer = true;
      ShowDeletedLayer = true;
      ShowUnchangedLayer = true;
      ShowHighlightsLayer = true;
      ShowMarkupLayer = true;

      // One tracker for the window's lifetime; LoadFile points it at each page's markup file.
      markupLayerChangeTracker = new Utils.MarkupLayerChangeTracker();
      SavePath = "";
    }

    void Window_SourceInitialized(object sender, EventArgs e) {
      // Runs once the window handle exists, so the stored placement applies before the window
      // shows.
      Placement.SetPlacement(this, this.Settings.GetString(SECTION, PLACEMENT, string.Empty, true));

      // Pencil size 1 and eraser size 10 when nothing is stored.
      CurrentRadius = this.Settings.GetInt(SECTION, RADIUS, 1, true);
      CurrentEraseRadius = this.Settings.GetInt(SECTION, ERASERADIUS, 10, true);
      SliderIncludesHighlights = this.Settings.GetBool(SECTION, FADEHIGHLIGHTS, false, true);
      SliderIncludesMarkup = this.Settings.GetBool(SECTION, FADEMARKUP, false, true);
      if (SystemInformation.TerminalServerSession) ShowPerformanceWarning = true;
      DrawMode = this.Settings.GetString(SECTION, DRAWMODE, "Freeform", true);
      // The stored mode must match the Name of a RibbonMenuItem in the view; that item's icon
      // becomes DrawModeImage.
      var mi = FindName(DrawMode) as Odyssey.Controls.RibbonMenuItem;
      DrawModeImage = mi.Image;
      // Read last; the setter writes the value straight back through OnHighQualityChanged.
      HighQuality = this.Settings.GetBool(SECTION, HIGHQUALITY, true, true);
    }


    public void SetResults(PageResults value) {
      // Compared by reference: passing the same PageResults again changes nothing, not even the
      // fit.
      if (_Results != value) {
        _Results = value;
        SetCurrentImages(value.ComparisonImages);
        _ImageWidth = value.Width;
        _ImageHeight = value.Height;
        // Deferred through the dispatcher so the new images are laid out before they are fitted to
        // the view.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => {
          Zoomer.ScaleToFit();
        }));
      }
    }

    System.Drawing.Bitmap GetBitmapFromFile(string filename) {
      if (string.IsNullOrEmpty(filename)) return null;
      // Reading the whole file first leaves the file itself unlocked. The MemoryStream is not
      // disposed because a GDI+ bitmap keeps reading from its stream for its whole life. A null or
      // empty name gives null.
      return (System.Drawing.Bitmap)System.Drawing.Image.FromStream(new MemoryStream(FileUtils.ReadAllBytes(filename)));
    }

    WriteableBitmap FromBitmap(System.Drawing.Bitmap image) {
      if (image == null) return null;
      var ms = new MemoryStream();
      // Converts GDI+ to WPF by writing a PNG into memory and decoding it as a BitmapImage; the
      // WriteableBitmap copy is what the layer editors change. A null image gives null.
      image.Save(ms, ImageFormat.Png);
      ms.Position = 0;

      BitmapImage bi = new BitmapImage();
      bi.BeginInit();
      bi.StreamSource = ms;
      bi.EndInit();

      return new WriteableBitmap(bi);
    }

    public void LoadFile(string[] filenames, double width, double height, string name, bool inverted, string pdffilename1, string pdffilename2) {
      // An edit still waiting for the save timer is saved to the page it was made on.
      if (timer.IsEnabled) Timer_Tick(null, null);
      TabBar.MeasureGroups();

      bitmapfilenames = filenames;
      if (filenames.Length >= 5) markupLayerChangeTracker.CurrentMarkupLayerFileName = GetMarkupLayerFileNameWithoutExtension(bitmapfilenames[4]);

      this.wasinverted = inverted;
      NameInTitle = name;

      // Prefers the saved bundle's file name, then the open bundle's. For example, name "Page 3"
      // with SavePath ending "a.dpdf" ends the title with "Page 3 (a.dpdf)".
      var titleSuffix = "";
      if (!string.IsNullOrWhiteSpace(SavePath)) titleSuffix = Path.GetFileName(SavePath);
      else if (!string.IsNullOrWhiteSpace(FileUtils.ZipFile)) titleSuffix = Path.GetFileName(FileUtils.ZipFile);
      if (!string.IsNullOrWhiteSpace(titleSuffix)) titleSuffix = " (" + titleSuffix + ")";
      Title = "DeltaPDF Viewer - " + name + titleSuffix;

      // Each file is read with GetBitmapFromFile, and a null or empty name gives a null entry;
      // SetCurrentImages disposes the previous page's bitmaps.
      var images = filenames.Select(filename => GetBitmapFromFile(filename));
      SetCurrentImages(images.ToArray());

      // The slider images belong to the previous page; setting them to null makes
      // OnShowSliderChanged load the new pair when the slider is next shown.
      if (OriginalBitmap != null) {
        OriginalBitmap.Dispose();
        OriginalBitmap = null;
      }
      if (ModifiedBitmap != null) {
        ModifiedBitmap.Dispose();
        ModifiedBitmap = null;
      }

      PDFFilename1 = pdffilename1;
      PDFFilename2 = pdffilename2;
      // The slider is offered only when both image files are named, and starts hidden at 0.
      CanShowSlider = !string.IsNullOrEmpty(pdffilename1) && !string.IsNullOrEmpty(pdffilename2);
      ShowSlider = false;
      SliderValue = 0;
      // Undo state resets for the new page; any pending edit was already saved at the top of this
      // method.
      CanShowLayers = filenames.Length > 2;
      CanUndo = false;
      UndoShift = false;

      _ImageWidth = width;
      _ImageHeight = height;
      // Markup colour from the "General" section, orange when unset; FromArgb turns the stored int
      // into a WPF Color.
      CurrentColor = this.Settings.GetInt("General", "MarkupColor", System.Drawing.Color.Orange.ToArgb(), false).FromArgb();

      // Colour table read at indexes 0 to 5 for background, added, deleted, unchanged, the
      // ColorImage swatch and highlights.
      var layercolors = BitmapComparer.GetColors(inverted);
      BackgroundColorImage = GetColorSwatch(layercolors[0].FromColor());
      AddedColorImage = GetColorSwatch(layercolors[1].FromColor());
      DeletedColorImage = GetColorSwatch(layercolors[2].FromColor());
      UnchangedColorImage = GetColorSwatch(layercolors[3].FromColor());
      ColorImage = GetColorSwatch(layercolors[4].FromColor());
      HighlightsColorImage = GetColorSwatch(layercolors[5].FromColor());

      // Called directly because SliderValue may already be 0, in which case its setter returns
      // early and the new layers would keep their default opacity.
      OnSliderValueChanged();

      // ContextIdle runs after layout and rendering, so ScaleToFit sees the new images' size.
      if (images.Any()) {
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() => {
          Zoomer.ScaleToFit();
          TabBar.MeasureGroups();
        }));
      }
    }

    void SetCurrentImages(System.Drawing.Bitmap[] images) {
      // Names and visibility by position; only with six images is the sixth entry "Clouds", tied
      // to the highlights toggle. At most six images fit these arrays.
      var layernames = new string[] {
        "Background", "Added", "Deleted", "Unchanged", "Markup", images.Length == 6 ? "Clouds" : "Markup"
      };
      var layerstatus = new bool[] {
        ShowBackgroundLayer, ShowAddedLayer, ShowDeletedLayer, ShowUnchangedLayer, ShowMarkupLayer, images.Length == 6 ? ShowHighlightsLayer : ShowMarkupLayer
      };
      // The old bitmaps are owned here and disposed before they are replaced, so calling with an
      // empty array releases the page.
      if (CurrentBitmaps != null)
        CurrentBitmaps.Apply(b => b.Dispose());
      CurrentBitmaps = images;
      int idx = 0;
      // idx is read for Show before Name's idx++ runs, so image i takes entry i of both arrays;
      // ToArray runs the lambda in order right away.
      CurrentImages = images.Select(b => new ResultImage() { Image = FromBitmap(b), Show = layerstatus[idx], Name = layernames[idx++] }).ToArray();
      if (images.Length == 6) {
        this.RestoreMarkupResultImage = false;
        // The markup image becomes a writable bitmap that both the display entry and MarkupLayer
        // hold. BackupLayer is a new bitmap of the same size, DPI and format, filled with a copy
        // for Undo.
        CurrentImages[4].Image = MarkupLayer = new WriteableBitmap(CurrentImages[4].Image);
        BackupLayer = new WriteableBitmap(MarkupLayer.PixelWidth, MarkupLayer.PixelHeight, MarkupLayer.DpiX, MarkupLayer.DpiY, MarkupLayer.Format, null);
        CopyLayer(MarkupLayer, BackupLayer);
        ShowBackgroundLayerButton = true;
        ShowAddedLayerButton = true;
        ShowDeletedLayerButton = true;
        ShowUnchangedLayerButton = true;
        ShowHighlightsLayerButton = true;
        ShowMarkupLayerButton = true;
        FastMode = false;
        return;
      }
      // Five images follow the same path as six, but with no highlights button.
      if (images.Length == 5) {
        this.RestoreMarkupResultImage = false;
        CurrentImages[4].Image = MarkupLayer = new WriteableBitmap(CurrentImages[4].Image);
        BackupLayer = new WriteableBitmap(MarkupLayer.PixelWidth, MarkupLayer.PixelHeight, MarkupLayer.DpiX, MarkupLayer.DpiY, MarkupLayer.Format, null);
        CopyLayer(MarkupLayer, BackupLayer);
        ShowBackgroundLayerButton = true;
        ShowAddedLayerButton = true;
        ShowDeletedLayerButton = true;
        ShowUnchangedLayerButton = true;
        ShowHighlightsLayerButton = false;
        ShowMarkupLayerButton = true;
        FastMode = false;
        return;
      }
      // One or two images are Fast Mode: no markup layer, so a markup tool still selected from an
      // earlier page falls back to Pan.
      if (images.Length == 1 || images.Length == 2) {
        MarkupLayer = null;
        BackupLayer = null;
        // With no markup layer, a markup tool still selected on an earlier page gives way to Pan.
        if (IsMarkupMode(CurrentZoomMode)) CurrentZoomMode = ZoomMode.Pan;
        ShowBackgroundLayerButton = true;
        ShowAddedLayerButton = false;
        ShowDeletedLayerButton = false;
        ShowUnchangedLayerButton = false;
        ShowHighlightsLayerButton = false;
        ShowMarkupLayerButton = false;
        FastMode = true;
        return;
      }
      // Any other count, such as the empty array from closing, keeps the button flags as they were
      // but drops the markup layer and any markup tool.
      MarkupLayer = null;
      BackupLayer = null;
      if (IsMarkupMode(CurrentZoomMode)) CurrentZoomMode = ZoomMode.Pan;
      return;
    }

    void OnShowBackgroundLayerChanged() {
      if (CurrentImages.Length >= 1)
        CurrentImages[0].Show = ShowBackgroundLayer;
    }
    void OnShowAddedLayerChanged() {
      if (CurrentImages.Length >= 2)
        CurrentImages[1].Show = ShowAddedLayer;
    }
    void OnShowDeletedLayerChanged() {
      if (CurrentImages.Length >= 3)
        CurrentImages[2].Show = ShowDeletedLayer;
    }
    void OnShowUnchangedLayerChanged() {
      if (CurrentImages.Length >= 4)
        CurrentImages[3].Show = ShowUnchangedLayer;
    }
    void OnShowMarkupLayerChanged() {
      if (CurrentImages.Length >= 5)
        CurrentImages[4].Show = ShowMarkupLayer;
    }
    /// <summary>
    /// With five images this drives index 4, the entry the markup toggle also drives; with six it
    /// drives the Clouds entry.
    /// </summary>
    void OnShowHighlightsLayerChanged() {
      if (CurrentImages.Length == 5)
        CurrentImages[4].Show = ShowHighlightsLayer;
      else if (CurrentImages.Length == 6)
        CurrentImages[5].Show = ShowHighlightsLayer;
    }

    private void EscapeCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      // Steps back to windowing a new area but stays in Shift mode; layers already shifted keep
      // their pixels.
      if (InShift) {
        ShowSnapLine = false;
        ShowPixelPick = false;
        PickedStart = false;
        PickedEnd = false;
        ShowShiftArea = false;
        InShiftMove = false;
        ShiftPrompt = "Window the area to shift";
      }
    }

    private void CloseCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      // null means Cancel: the window stays open and nothing is reset.
      var saveToBundle = PromptForSaveToBundle(markupLayerChangeTracker.HasChanges);
      if (saveToBundle == null) {
        return;
      } else if (saveToBundle.Value) {
        ImageViewerSaveBundle();
      }

      // As when the window is closed, the next results saved ask for their own bundle name.
      SavePath = "";
      markupLayerChangeTracker.ResetChanges();
      // Disposes the page bitmaps; the temporary bundle files are then deleted and the window is
      // hidden, not closed, so it can be shown again.
      SetCurrentImages(new System.Drawing.Bitmap[] { });

      FileUtils.DeleteTemporaryBundleFiles(FileUtils.ZipFile);

      Hide();
    }

    private void PrintCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = true;
    }

    private void PrintCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      using (var pd = new System.Windows.Forms.PrintDialog()) {
        using (var doc = new System.Drawing.Printing.PrintDocument()) {
          // Landscape whenever the first layer is wider than it is tall.
          if (CurrentBitmaps[0].Width > CurrentBitmaps[0].Height) doc.DefaultPageSettings.Landscape = true;
          doc.OriginAtMargins = false;
          pd.Document = doc;
          // Runs once per printed page; HasMorePages is never set, so one page prints.
          doc.PrintPage += (sender2, args) => {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // With the slider at 0, each visible layer is drawn over the previous one, scaled to
            // fit the printable area and centred.
            if (SliderValue == 0) {
              for (int i = 0; i < CurrentImages.Length; ++i)
                if (CurrentImages[i].Show) {
                  var bitmap = CurrentBitmaps[i];
                  var pageBounds = args.PageSettings.PrintableArea;
                  // PrintableArea is taken as portrait, so its sides are swapped for a landscape
                  // page.
                  if (args.PageSettings.Landscape) {
                    var temp = pageBounds.Width;
                    pageBounds.Width = pageBounds.Height;
                    pageBounds.Height = temp;
                  }
                  // Example: a printable area of 800 by 1050 and a 1700 by 2200 bitmap give ratios
                  // 0.4706 and 0.4773; the smaller wins, so the image is 800 by 1035 at offset (0,
                  // 7).
                  var xRatio = (double)pageBounds.Width / bitmap.Width;
                  var yRatio = (double)pageBounds.Height / bitmap.Height;
                  var zoom = xRatio < yRatio ? xRatio : yRatio;
                  var size = new System.Windows.Size((int)(bitmap.Width * zoom), (int)(bitmap.Height * zoom));
                  var dest = new System.Drawing.Rectangle((int)((pageBounds.Width - size.Width) / 2.0), (int)((pageBounds.Height - size.Height) / 2.0), (int)size.Width, (int)size.Height);
                  var src = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
                  args.Graphics.DrawImage(bitmap, dest, src, System.Drawing.GraphicsUnit.Pixel);
                }
            } else {
              // With the slider moved, the base image and the visible layers are first blended on
              // white at their current opacities, then that one image is fitted to the page like
              // above.
              args.Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
              var bitmap = SliderValue < 0 ? OriginalBitmap : ModifiedBitmap;
              using (var tempdrawing = new System.Drawing.Bitmap(bitmap.Width, bitmap.Height)) {
                using (var gfx = System.Drawing.Graphics.FromImage(tempdrawing)) {
                  gfx.Clear(System.Drawing.Color.White);

                  var imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                  var colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                  // Matrix33 scales alpha: 0.4 draws the base image at 40% over the white
                  // background. Negative slider values use the original, positive ones the changed
                  // image.
                  colorMatrix.Matrix33 = (float)(SliderValue < 0 ? OriginalOpacity : ModifiedOpacity);
                  imageAttributes.SetColorMatrix(colorMatrix);
                  gfx.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                 0, 0, bitmap.Width, bitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                  for (int i = 0; i < CurrentImages.Length; ++i)
                    if (CurrentImages[i].Show) {
                      bitmap = CurrentBitmaps[i];
                      imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                      colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                      colorMatrix.Matrix33 = (float)CurrentImages[i].Opacity;
                      imageAttributes.SetColorMatrix(colorMatrix);
                      gfx.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                     0, 0, bitmap.Width, bitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                    }
                }
                {
                  var pageBounds = args.PageSettings.PrintableArea;
                  if (args.PageSettings.Landscape) {
                    var temp = pageBounds.Width;
                    pageBounds.Width = pageBounds.Height;
                    pageBounds.Height = temp;
                  }
                  var xRatio = (double)pageBounds.Width / tempdrawing.Width;
                  var yRatio = (double)pageBounds.Height / tempdrawing.Height;
                  var zoom = xRatio < yRatio ? xRatio : yRatio;
                  var size = new System.Windows.Size((int)(tempdrawing.Width * zoom), (int)(tempdrawing.Height * zoom));
                  var dest = new System.Drawing.Rectangle((int)((pageBounds.Width - size.Width) / 2.0), (int)((pageBounds.Height - size.Height) / 2.0), (int)size.Width, (int)size.Height);
                  var src = new System.Drawing.Rectangle(0, 0, tempdrawing.Width, tempdrawing.Height);
                  args.Graphics.DrawImage(tempdrawing, dest, src, System.Drawing.GraphicsUnit.Pixel);
                }
              }
            }
          };
          // Print errors are reported in a message box; cancelling the dialog prints nothing.
          if (pd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
            try {
              doc.Print();
            } catch (Exception ex) {
              System.Windows.MessageBox.Show("There was an error during print.\r\nError: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
          }
        }
      }
    }

    /// <summary>
    /// Image and PDF export are enabled only when PridaLor.Licensing.IsLicensed returns true for
    /// this window's handle; the type is resolved by name at run time.
    /// </summary>
    void SaveCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      var helper = new WindowInteropHelper(this);
      Type t = Type.GetType("PridaLor.Licensing");
      BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod;
      // Runs whenever WPF re-evaluates commands, so the check repeats each time.
      e.CanExecute = (bool)t.InvokeMember("IsLicensed", f, null, null, new object[] { helper.Handle, false });
    }

    void ImageViewerSaveBundleCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      // Always allowed with no bundle open; with one open, only once markup has changed.
      e.CanExecute = string.IsNullOrWhiteSpace(FileUtils.ZipFile) || markupLayerChangeTracker.HasChanges;
    }


    void ImageViewerSaveBundleAsCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = true;
    }


    private bool CheckForAnyBits(System.Drawing.Bitmap bitmap) {
      // Used by PDF export to leave out an empty markup layer when flattening the slider view.
      return Results.CheckForAnyBits(bitmap);
    }

    private void SaveCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      var dialog = new Microsoft.Win32.SaveFileDialog() {
        AddExtension = true,
        DefaultExt = ".png",
        Filter = "PNG (*.png)|*.png|PDF (*.pdf)|*.pdf|All Files (*.*)|*.*"
      };
      var result = dialog.ShowDialog();
      // A cancelled or closed dialog exports nothing.
      if (!result.HasValue || !result.Value) return;
      IsBusy = true;
      BusyMessage = "Saving...";
      var target = dialog.FileName;
      // Export runs on a pool thread; IsBusy shows the overlay until ContinueWith clears it,
      // whether export worked or failed.
      Task.Run(() => {
        // Lower-cased, so ".PDF" and ".Png" work; any other extension writes nothing.
        var ext = Path.GetExtension(target).ToLower();
        switch (ext) {
          case ".pdf":
            var pdfOutput = new O2S.Components.PDF4NET.PDFFixedDocument();
            pdfOutput.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF15;
            pdfOutput.DocumentInformation = new PDFDocumentInformation();
            pdfOutput.DocumentInformation.Author = Environment.UserName;
            pdfOutput.DocumentInformation.Creator = "DeltaPDF v" + App.Version;
            pdfOutput.DocumentInformation.Producer = App.PDFVersion;
            // One page with the size given by LoadFile or SetResults; every image is stretched
            // over it.
            PDFPage page = pdfOutput.Pages.Add();
            page.Width = _ImageWidth;
            page.Height = _ImageHeight;
            if (SliderValue == 0) { // show result images as separate layers
              pdfOutput.OptionalContentProperties = new PDFOptionalContentProperties();
              for (int i = 0; i < CurrentBitmaps.Length; ++i) {
                // The NoBackground setting drops the background layer, but never in Fast Mode,
                // whose first image is the whole page.
                if (CurrentBitmaps.Length > 2 && CurrentImages[i].Name == "Background" && Settings.GetBool("SaveResults", "NoBackground", false, false)) continue;
                // A single Fast Mode image is drawn straight onto the page, without a layer group.
                if (CurrentBitmaps.Length == 1) {
                  page.Canvas.DrawImage(new PDFImage(CurrentBitmaps[i]), 0, 0, page.Width, page.Height);
                } else {
                  // Each layer becomes an optional content group, on by default only when shown in
                  // the viewer; the display tree lists the groups so a PDF reader offers them as
                  // toggles.
                  var group = new PDFOptionalContentGroup();
                  group.Name = CurrentImages[i].Name;
                  group.DefaultState = CurrentImages[i].Show ? PDFOptionalContentGroupDefaultState.On : PDFOptionalContentGroupDefaultState.Off;
                  // On inverted pages the background group is turned off for printing.
                  if (CurrentImages[i].Name == "Background" && wasinverted) {
                    group.PrintState = PDFOptionalContentGroupPrintState.Off;
                  }
                  page.Canvas.BeginOptionalContentGroup(group);
                  page.Canvas.DrawImage(new PDFImage(CurrentBitmaps[i]), 0, 0, page.Width, page.Height);
                  page.Canvas.EndOptionalContentGroup();
                  pdfOutput.OptionalContentProperties.DisplayTree.Nodes.Add(new PDFOptionalContentDisplayTreeNode(group));
                }
              }
            } else { // show original/changed document slider
              // Flattens the view as printing does: the base image at the slider's opacity, then
              // each visible layer at its own opacity, on white.
              var bitmap = SliderValue < 0 ? OriginalBitmap : ModifiedBitmap;
              using (var tempdrawing = new System.Drawing.Bitmap(bitmap.Width, bitmap.Height)) {
                using (var gfx = System.Drawing.Graphics.FromImage(tempdrawing)) {
                  gfx.Clear(System.Drawing.Color.White);

                  var imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                  var colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                  colorMatrix.Matrix33 = (float)(SliderValue < 0 ? OriginalOpacity : ModifiedOpacity);
                  imageAttributes.SetColorMatrix(colorMatrix);
                  gfx.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                 0, 0, bitmap.Width, bitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                  for (int i = 0; i < CurrentImages.Length; ++i) {
                    // Markup layers with no set bits are skipped.
                    if (CurrentImages[i].Name == "Markup" && !CheckForAnyBits(CurrentBitmaps[i])) continue;
                    if (CurrentImages[i].Show) {
                      bitmap = CurrentBitmaps[i];
                      imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                      colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                      colorMatrix.Matrix33 = (float)CurrentImages[i].Opacity;
                      imageAttributes.SetColorMatrix(colorMatrix);
                      gfx.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                     0, 0, bitmap.Width, bitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                    }
                  }
                }
                page.Canvas.DrawImage(new PDFImage(tempdrawing), 0, 0, page.Width, page.Height);
              }
            }
            // The second argument comes from the "UseFastWebView" setting.
            pdfOutput.Save(target, Settings.GetBool("SaveResults", "UseFastWebView", false, false));
            break;
          case ".png":
            // PNG takes its size and resolution from the first layer; with the slider at 0 each
            // visible layer is stretched to that size.
            using (var output = new System.Drawing.Bitmap(CurrentBitmaps[0].Width, CurrentBitmaps[0].Height)) {
              output.SetResolution(CurrentBitmaps[0].HorizontalResolution, CurrentBitmaps[0].VerticalResolution);
              using (var gfx = System.Drawing.Graphics.FromImage(output)) {
                gfx.Clear(System.Drawing.Color.White);
                if (SliderValue == 0) {
                  for (int i = 0; i < CurrentImages.Length; ++i)
                    if (CurrentImages[i].Show) gfx.DrawImage(CurrentBitmaps[i], 0, 0, output.Width, output.Height);
                } else {
                  // With the slider moved, the same blend as PDF export, drawn at the base image's
                  // own size.
                  var bitmap = SliderValue < 0 ? OriginalBitmap : ModifiedBitmap;
                  gfx.Clear(System.Drawing.Color.White);

                  var imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                  var colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                  colorMatrix.Matrix33 = (float)(SliderValue < 0 ? OriginalOpacity : ModifiedOpacity);
                  imageAttributes.SetColorMatrix(colorMatrix);
                  gfx.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                 0, 0, bitmap.Width, bitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                  for (int i = 0; i < CurrentImages.Length; ++i)
                    if (CurrentImages[i].Show) {
                      bitmap = CurrentBitmaps[i];
                      imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                      colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                      colorMatrix.Matrix33 = (float)CurrentImages[i].Opacity;
                      imageAttributes.SetColorMatrix(colorMatrix);
                      gfx.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                     0, 0, bitmap.Width, bitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                    }
                }
              }
              output.Save(target);
            }
            break;
          default:
            break;
        }
      }).ContinueWith(t => {
        // InnerException gives the task's first error; IsBusy is cleared on both paths.
        if (t.IsFaulted) System.Windows.MessageBox.Show("There was an error during export.\r\nError: " + t.Exception.InnerException.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
        IsBusy = false;
      });
    }

    private void ImageViewerSaveBundleCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      ImageViewerSaveBundle();
    }

    private void ImageViewerSaveBundle() {
      if (!string.IsNullOrWhiteSpace(FileUtils.ZipFile)) {
        // The first save suggests a copy beside the open bundle; later saves reuse SavePath. An
        // empty path means the user cancelled.
        string zipFilePath = GetDpdfBundleFilePathForSave(SavePath, FileUtils.ZipFile);
        if (string.IsNullOrWhiteSpace(zipFilePath)) return;
        // open zip/extract file paths we need
        var entries = FileUtils.ExtractEntryKeysFromZipFile(FileUtils.ZipFile);
        if (entries != null && entries.Count() > 0) {
          // Every opened stream goes into this list so the finally block can close it.
          var fileStreams = new List<Stream>();
          // create a new zip file and save the files in there; the streams are closed even when
          // an entry is missing or the write fails
          try {
            // The archive reads the entry streams when SaveTo writes it, so they stay open until
            // then.
            using (var archive = ZipArchive.Create()) {
              foreach (var entry in entries) {
                var entryStream = File.OpenRead(Path.Combine(FileUtils.LOCAL_TEMP, entry));
                archive.AddEntry(entry, entryStream);
                fileStreams.Add(entryStream);
              }
              // Created only after every entry opened, so a missing entry leaves no new file
              // behind.
              var fileStream = File.Create(zipFilePath);
              fileStreams.Add(fileStream);
              archive.SaveTo(fileStream);
              fileStream.Flush();
            }
          } finally {
            foreach (var fileStream in fileStreams) {
              fileStream.Close();
            }
          }
          // SavePath changes only when there were entries to write.
          SavePath = zipFilePath;
        }
      } else {
        string dpdfFilePath = GetDpdfNonBundleFilePathForSave(SavePath);
        if (string.IsNullOrWhiteSpace(dpdfFilePath)) return;
        // A new FileProcessor with the comparison's inputs and options for the SaveBundle window.
        var p = new Processors.FileProcessor() {
          First = Processor.First,
          Second = Processor.Second,
          Invert = Processor.Invert,
          DoHighlight = Processor.DoHighlight
        };
        var win = new SaveBundle() {
          Owner = this,
          Processor = p,
          Comparisons = Comparisons,
          Filename = dpdfFilePath
        };
        // Modal: the code below runs after the bundle window closes.
        win.ShowDialog();
        SavePath = dpdfFilePath;
      }
      // On both paths the edits now count as saved, the tracker follows the current markup file,
      // and the title is rebuilt without "*", keeping a "Free" prefix if present.
      markupLayerChangeTracker.ResetChanges();
      if (bitmapfilenames.Length >= 5) markupLayerChangeTracker.CurrentMarkupLayerFileName = GetMarkupLayerFileNameWithoutExtension(bitmapfilenames[4]);
      if (Title.StartsWith("Free", StringComparison.OrdinalIgnoreCase)) {
        Title = "Free DeltaPDF Viewer - " + NameInTitle + " (" + Path.GetFileName(SavePath) + ")";
      } else {
        Title = "DeltaPDF Viewer - " + NameInTitle + " (" + Path.GetFileName(SavePath) + ")";
      }
      // The results window reopens from the saved bundle.
      App.ReOpenNewBundleInResultWindow(SavePath);
    }

    private void ImageViewerSaveBundleAsCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      ImageViewerSaveBundleAs();
    }

    private void ImageViewerSaveBundleAs() {
      // Same as ImageViewerSaveBundle, except that a name is always asked for, starting next to
      // the open bundle or from SavePath.
      if (!string.IsNullOrWhiteSpace(FileUtils.ZipFile)) {
        string zipFilePath = GetDpdfBundleFilePathForSaveAs(FileUtils.ZipFile);
        if (string.IsNullOrWhiteSpace(zipFilePath)) return;
        // open zip/extract file paths we need
        var entries = FileUtils.ExtractEntryKeysFromZipFile(FileUtils.ZipFile);
        if (entries != null && entries.Count() > 0) {
          var fileStreams = new List<Stream>();
          // create a new zip file and save the files in there; the streams are closed even when
          // an entry is missing or the write fails
          try {
            using (var archive = ZipArchive.Create()) {
              foreach (var entry in entries) {
                var entryStream = File.OpenRead(Path.Combine(FileUtils.LOCAL_TEMP, entry));
                archive.AddEntry(entry, entryStream);
                fileStreams.Add(entryStream);
              }
              var fileStream = File.Create(zipFilePath);
              fileStreams.Add(fileStream);
              archive.SaveTo(fileStream);
              fileStream.Flush();
            }
          } finally {
            foreach (var fileStream in fileStreams) {
              fileStream.Close();
            }
          }
          SavePath = zipFilePath;
        }
      } else {
        string dpdfFilePath = GetDpdfNonBundleFilePathForSaveAs(SavePath);
        if (string.IsNullOrWhiteSpace(dpdfFilePath)) return;
        var p = new Processors.FileProcessor() {
          First = Processor.First,
          Second = Processor.Second,
          Invert = Processor.Invert,
          DoHighlight = Processor.DoHighlight
        };
        var win = new SaveBundle() {
          Owner = this,
          Processor = p,
          Comparisons = Comparisons,
          Filename = dpdfFilePath
        };
        win.ShowDialog();
        SavePath = dpdfFilePath;
      }
      // Same tracker, title and reopen steps as after a plain bundle save.
      markupLayerChangeTracker.ResetChanges();
      if (bitmapfilenames.Length >= 5) markupLayerChangeTracker.CurrentMarkupLayerFileName = GetMarkupLayerFileNameWithoutExtension(bitmapfilenames[4]);
      if (Title.StartsWith("Free", StringComparison.OrdinalIgnoreCase)) {
        Title = "Free DeltaPDF Viewer - " + NameInTitle + " (" + Path.GetFileName(SavePath) + ")";
      } else {
        Title = "DeltaPDF Viewer - " + NameInTitle + " (" + Path.GetFileName(SavePath) + ")";
      }
      App.ReOpenNewBundleInResultWindow(SavePath);
    }

    private string GetDpdfNonBundleFilePathForSave(string filePath) {
      // Reuses SavePath only when it names an existing file; otherwise asks, starting in the
      // user's documents folder. Empty means cancelled.
      if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) {
        string dpdfFilePath = AskUserForDpdfFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        if (string.IsNullOrWhiteSpace(dpdfFilePath)) return string.Empty;
        return dpdfFilePath;
      } else {
        return filePath;
      }
    }

    private string GetDpdfNonBundleFilePathForSaveAs(string filePath) {
      // Always asks, starting from SavePath's folder and name when SavePath is set.
      string initialDirectory = "";
      string initialFileName = "";
      if (!string.IsNullOrWhiteSpace(filePath)) {
        initialDirectory = Path.GetDirectoryName(filePath);
        initialFileName = Path.GetFileName(filePath);
      }
      return AskUserForDpdfFilePath(initialDirectory, initialFileName);
    }

    private string GetDpdfBundleFilePathForSave(string filePath, string openBundleFilePath) {
      // With no SavePath yet, suggests a copy beside the open bundle, so the opened file is not
      // the default target: "report.dpdf" suggests "report - Copy.dpdf" in the same folder.
      if (string.IsNullOrWhiteSpace(filePath)) {
        string initialDirectory = Path.GetDirectoryName(openBundleFilePath);
        string initialFileName = Path.GetFileNameWithoutExtension(openBundleFilePath) + " - Copy.dpdf";
        return AskUserForDpdfFilePath(initialDirectory, initialFileName);
      } else {
        return filePath;
      }
    }

    private string GetDpdfBundleFilePathForSaveAs(string openBundleFilePath) {
      // Always asks, with the same "- Copy" suggestion beside the open bundle.
      string initialDirectory = Path.GetDirectoryName(openBundleFilePath);
      string initialFileName = Path.GetFileNameWithoutExtension(openBundleFilePath) + " - Copy.dpdf";
      return AskUserForDpdfFilePath(initialDirectory, initialFileName);
    }

    private string AskUserForDpdfFilePath(string initialDirectory = "", string initialFileName = "") {
      // OverwritePrompt asks before replacing a file; RestoreDirectory puts the working directory
      // back after the dialog.
      var dialog = new System.Windows.Forms.SaveFileDialog() {
        Filter = "dpdf files (*.dpdf)|*.dpdf",
        RestoreDirectory = true,
        OverwritePrompt = true,
      };
      if (!string.IsNullOrWhiteSpace(initialDirectory)) dialog.InitialDirectory = initialDirectory;
      if (!string.IsNullOrWhiteSpace(initialFileName)) dialog.FileName = initialFileName;
      // The last five characters are compared case-insensitively: "Plan.DPDF" is kept as it is,
      // and "results" becomes "results.dpdf". Cancel gives an empty string.
      if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
        // ensure dpdf file extension
        if (string.Compare(dialog.FileName.Substring(dialog.FileName.Length - 5), ".dpdf", StringComparison.OrdinalIgnoreCase) == 0) {
          return dialog.FileName;
        } else {
          return dialog.FileName + ".dpdf";
        }
      }
      return string.Empty;
    }

    System.Windows.Input.Cursor pencilcursor;
    System.Windows.Input.Cursor erasercursor;
    System.Windows.Input.Cursor textcursor;

    private void DrawCircleOnMarkupLayer(int ptx, int pty, bool draw) {
      // Only the upper edges are clamped: a centre past the right or bottom edge moves onto it.
      int X = Math.Min(ptx, MarkupLayer.PixelWidth);
      int Y = Math.Min(pty, MarkupLayer.PixelHeight);
      // Drawing stamps CurrentColor with the pencil size; erasing stamps TransparentColor with the
      // eraser size.
      int r = draw ? CurrentRadius : CurrentEraseRadius;
      MarkupLayer.FillEllipseCentered(X, Y, r, r, draw ? CurrentColor : TransparentColor);
    }

    private void DrawLineOnMarkupLayer(int x0, int y0, int x1, int y1, bool draw) {
      // Integer line stepping (Bresenham), stamping a brush dot at every pixel of the line, end
      // points included.
      int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
      int dy = Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
      // Example from (0, 0) to (3, 1): dx 3, dy 1, err starts at 1, and the dots land at (0, 0),
      // (1, 0), (2, 1) and (3, 1).
      int err = (dx > dy ? dx : -dy) / 2;

      while (true) {
        DrawCircleOnMarkupLayer(x0, y0, draw);
        if (x0 == x1 && y0 == y1) break;
        // err is read before either update, so a diagonal step can move x and y together.
        var e2 = err;
        if (e2 > -dx) {
          err -= dy;
          x0 += sx;
        }
        if (e2 < dy) {
          err += dx;
          y0 += sy;
        }
      }
    }

    private void DrawToMarkupLayer(Point pt, bool draw) {
      // Stopped so that a save cannot run in the middle of a stroke; restarted at the end.
      timer.Stop();
      // Canvas units become markup pixels. A 300 dpi layer 2550 pixels wide is 816 units wide, a
      // ratio of 3.125, so canvas x 100 becomes pixel 312.
      var xRatio = MarkupLayer.PixelWidth / MarkupLayer.Width;
      var yRatio = MarkupLayer.PixelHeight / MarkupLayer.Height;
      int fromX = (int)(xRatio * m_OrigResultsCanvasMouseDownPoint.X);
      int fromY = (int)(yRatio * m_OrigResultsCanvasMouseDownPoint.Y);
      int toX = (int)(xRatio * pt.X);
      int toY = (int)(yRatio * pt.Y);
      // Lock and Unlock bracket pixel writes; only the dirty rectangle is marked for redraw.
      MarkupLayer.Lock();
      DrawLineOnMarkupLayer(fromX, fromY, toX, toY, draw);
      // The dirty rectangle is the line's bounding box clamped to the bitmap; the brush radius
      // around it is not added.
      int l = Math.Min(Math.Max(Math.Min(fromX, toX), 0), MarkupLayer.PixelWidth);
      int t = Math.Min(Math.Max(Math.Min(fromY, toY), 0), MarkupLayer.PixelHeight);
      int r = Math.Max(Math.Min(Math.Max(fromX, toX), MarkupLayer.PixelWidth), 0);
      int b = Math.Max(Math.Min(Math.Max(fromY, toY), MarkupLayer.PixelHeight), 0);
      MarkupLayer.AddDirtyRect(new Int32Rect(l, t, r - l, b - t));
      MarkupLayer.Unlock();
      // Restarting moves the save to 500 ms after this segment.
      timer.Start();
    }

    void CopyLayer(WriteableBitmap from, WriteableBitmap to) {
      // Overwrites every pixel of the target with the source (BlendMode.None does not blend); the
      // backup layers are created with their source's size for this.
      from.Lock();
      to.Lock();
      var bounds = new Rect(0, 0, to.PixelWidth, to.PixelHeight);
      to.Blit(bounds, from, bounds, WriteableBitmapExtensions.BlendMode.None);
      to.Unlock();
      from.Unlock();
    }

    MemoryStream SaveLayerToFile(WriteableBitmap layer, string filename) {
      // Encodes the layer as PNG in memory and writes those bytes to disk.
      var encoder = new PngBitmapEncoder();
      var frame = BitmapFrame.Create(layer);
      encoder.Frames.Add(frame);
      MemoryStream ms = new MemoryStream();
      encoder.Save(ms);
      var msbytes = ms.ToArray();
      if (!filename.StartsWith("zip://")) {
        File.WriteAllBytes(filename, msbytes);
      } else {
        Directory.CreateDirectory(FileUtils.LOCAL_TEMP);
        File.WriteAllBytes(Path.Combine(FileUtils.LOCAL_TEMP, Path.GetFileName(filename.Substring("zip://".Length))), msbytes);
      }
      // Returned for Timer_Tick to build the new GDI+ bitmap from; the caller disposes it.
      return ms;
    }

    /// <summary>
    /// Writes the edited layers to disk and swaps in a fresh GDI+ bitmap for each, so print and
    /// export see the edits. Each bitmap reads from its own copy of the bytes, since GDI+ needs
    /// its stream for the bitmap's lifetime. A shift changes the Deleted and Unchanged layers
    /// (2 and 3); other edits change the markup layer (4).
    /// </summary>
    void Timer_Tick(object sender, EventArgs e) {
      // Stopped at once, so one tick saves a whole batch of edits.
      timer.Stop();
      if (UndoShift) {
        using (var ms = SaveLayerToFile(DeletedLayer, bitmapfilenames[2])) {
          CurrentBitmaps[2].Dispose();
          ms.Position = 0;
          CurrentBitmaps[2] = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(new MemoryStream(ms.ToArray()));
        }
        using (var ms = SaveLayerToFile(UnchangedLayer, bitmapfilenames[3])) {
          CurrentBitmaps[3].Dispose();
          ms.Position = 0;
          CurrentBitmaps[3] = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(new MemoryStream(ms.ToArray()));
        }
      } else {
        // Index 4 is the markup layer in both five- and six-image layouts.
        int i = 4;
        using (var ms = SaveLayerToFile(MarkupLayer, bitmapfilenames[i])) {
          CurrentBitmaps[i].Dispose();
          ms.Position = 0;
          CurrentBitmaps[i] = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(new MemoryStream(ms.ToArray()));
        }
      }
    }

    private void Zoomer_MouseDown(object sender, MouseButtonEventArgs e) {
      // Held for the whole drag; Zoomer_MouseUp clears it.
      Mouse.OverrideCursor = CurrentCursor;
      // Draw, Erase and Text copy the markup into BackupLayer first, so Undo returns to the state
      // before this stroke.
      if (CurrentZoomMode == ZoomMode.Draw) {
        CopyLayer(MarkupLayer, BackupLayer);
        m_OrigResultsCanvasMouseDownPoint = e.GetPosition(ResultsCanvas);
        CurrentMouseHandlingMode = MouseHandlingMode.Draw;
        // Text draw mode captures the mouse for a rubber-band box; the other draw modes draw on
        // moves without capture.
        if (DrawMode == "Text") {
          ResultsCanvas.Focus();
          Keyboard.Focus(ResultsCanvas);
          m_MouseButtonDown = e.ChangedButton;
          m_OrigZoomerMouseDownPoint = e.GetPosition(Zoomer);
          m_OrigResultsCanvasMouseDownPoint = e.GetPosition(ResultsCanvas);
          InitDragZoomRect(m_OrigResultsCanvasMouseDownPoint, m_OrigResultsCanvasMouseDownPoint);
          Zoomer.CaptureMouse();
          e.Handled = true;
        }
      } else if (CurrentZoomMode == ZoomMode.Erase) {
        // Erase keeps the same anchor as drawing and starts erasing from it on the first move.
        CopyLayer(MarkupLayer, BackupLayer);
        m_OrigResultsCanvasMouseDownPoint = e.GetPosition(ResultsCanvas);
        CurrentMouseHandlingMode = MouseHandlingMode.Erase;
      } else if (CurrentZoomMode == ZoomMode.Text) {
        // Text drags out a box that DoText fills with text when the button is released.
        CopyLayer(MarkupLayer, BackupLayer);
        ResultsCanvas.Focus();
        Keyboard.Focus(ResultsCanvas);
        m_MouseButtonDown = e.ChangedButton;
        m_OrigZoomerMouseDownPoint = e.GetPosition(Zoomer);
        m_OrigResultsCanvasMouseDownPoint = e.GetPosition(ResultsCanvas);
        InitDragZoomRect(m_OrigResultsCanvasMouseDownPoint, m_OrigResultsCanvasMouseDownPoint);
        Zoomer.CaptureMouse();
        e.Handled = true;
        CurrentMouseHandlingMode = MouseHandlingMode.Text;
      } else if (CurrentZoomMode == ZoomMode.Shift) {
        // Before Enter a drag windows the shift area; after a failed automatic shift, clicks pick
        // the start and end points.
        ResultsCanvas.Focus();
        Keyboard.Focus(ResultsCanvas);
        m_MouseButtonDown = e.ChangedButton;
        m_OrigZoomerMouseDownPoint = e.GetPosition(Zoomer);
        m_OrigResultsCanvasMouseDownPoint = e.GetPosition(ResultsCanvas);
        if (!InShiftMove) {
          InitDragZoomRect(m_OrigResultsCanvasMouseDownPoint, m_OrigResultsCanvasMouseDownPoint);
          CurrentMouseHandlingMode = MouseHandlingMode.ShiftArea;
        } else {
          CurrentMouseHandlingMode = MouseHandlingMode.ShiftMove;
        }
        Zoomer.CaptureMouse();
        e.Handled = true;
      } else {
        // store mouse button state
        ResultsCanvas.Focus();
        // Zoom and Pan record the button and both anchor points.
        Keyboard.Focus(ResultsCanvas);
        m_MouseButtonDown = e.ChangedButton;
        m_OrigZoomerMouseDownPoint = e.GetPosition(Zoomer);
        m_OrigResultsCanvasMouseDownPoint = e.GetPosition(ResultsCanvas);

        // Check if mouse is in zooming or panning mode
        if (CurrentZoomMode == ZoomMode.Zoom || (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && (m_MouseButtonDown == MouseButton.Left || e.ChangedButton == MouseButton.Right)) {
          // && binds tighter than ||: zoom with the Zoom tool, or with Shift held and the left or
          // right button. Otherwise the left button pans.
          CurrentMouseHandlingMode = MouseHandlingMode.Zooming;
        } else if (m_MouseButtonDown == MouseButton.Left) {
          CurrentMouseHandlingMode = MouseHandlingMode.Panning;
        }

        // Any other button without Shift sets no mode, so the event is left unhandled and
        // uncaptured.
        if (CurrentMouseHandlingMode != MouseHandlingMode.None) {
          Zoomer.CaptureMouse();
          e.Handled = true;
        }
      }
    }

    private void Zoomer_MouseUp(object sender, MouseButtonEventArgs e) {
      // Clears the drag cursor set at mouse down.
      Mouse.OverrideCursor = null;
      // A click that never passed the drag threshold zooms in with the left button or out with the
      // right, about the point pressed.
      if (CurrentMouseHandlingMode == MouseHandlingMode.Zooming) {
        if (m_MouseButtonDown == MouseButton.Left) {
          ZoomIn(m_OrigResultsCanvasMouseDownPoint);
        } else if (m_MouseButtonDown == MouseButton.Right) {
          ZoomOut(m_OrigResultsCanvasMouseDownPoint);
        }
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.DragZooming) {
        // A drag zoom fits the dragged rectangle into the view.
        ApplyDragZoomRect();
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.Text) {
        // Text mode asks for text, then records the edit like a stroke: undo on, "*" added to the
        // title.
        DoText();
        RestoreMarkupResultImage = false;
        CanUndo = true;
        UndoShift = false;
        markupLayerChangeTracker.AddChange();
        if (!Title.Contains("*")) {
          Title += "*";
        }
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.Draw || CurrentMouseHandlingMode == MouseHandlingMode.Erase) {
        // An erase is a markup change like a stroke: it can be undone and marks the results changed.
        if (CurrentMouseHandlingMode == MouseHandlingMode.Draw && DrawMode == "Text") DoText();
        RestoreMarkupResultImage = false;
        CanUndo = true;
        UndoShift = false;
        markupLayerChangeTracker.AddChange();
        if (!Title.Contains("*")) {
          Title += "*";
        }
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.ShiftArea) {
        // Takes the display images themselves rather than copies, so shifting changes what is
        // shown; the backups keep the pixels from before the shift.
        AddedLayer = CurrentImages.First(i => i.Name == "Added").Image;
        DeletedLayer = CurrentImages.First(i => i.Name == "Deleted").Image;
        UnchangedLayer = CurrentImages.First(i => i.Name == "Unchanged").Image;
        BackupDeletedLayer = new WriteableBitmap(DeletedLayer.PixelWidth, DeletedLayer.PixelHeight, DeletedLayer.DpiX, DeletedLayer.DpiY, DeletedLayer.Format, null);
        BackupUnchangedLayer = new WriteableBitmap(UnchangedLayer.PixelWidth, UnchangedLayer.PixelHeight, UnchangedLayer.DpiX, UnchangedLayer.DpiY, UnchangedLayer.Format, null);
        CopyLayer(DeletedLayer, BackupDeletedLayer);
        CopyLayer(UnchangedLayer, BackupUnchangedLayer);
        // The drag rectangle fades but keeps its position and size, which AutoShift and
        // ShiftPixels read as the selection; ShiftAreaBorder shows it rounded to whole units.
        FadeOutDragZoomRect();
        Canvas.SetLeft(ShiftAreaBorder, (int)Canvas.GetLeft(DragZoomBorder));
        Canvas.SetTop(ShiftAreaBorder, (int)Canvas.GetTop(DragZoomBorder));
        ShiftAreaBorder.Width = (int)DragZoomBorder.Width;
        ShiftAreaBorder.Height = (int)DragZoomBorder.Height;
        ShowShiftArea = true;
        ShiftPrompt = "Press Enter to continue / Esc to quit";
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.ShiftMove) {
        // The first click after a failed Enter fixes the start on the nearest Deleted pixel; the
        // next snaps the end to the nearest Added pixel, shifts, and goes back to windowing a new
        // area.
        if (!PickedStart) {
          ShiftPrompt = "Pick end point";
          PickedStart = true;
          ShiftStartPoint = FindPixelSnap(DeletedLayer, m_OrigResultsCanvasMouseDownPoint);
          ShowSnapLine = true;
        } else if (!PickedEnd) {
          ShowSnapLine = false;
          PickedEnd = false;
          PickedStart = false;
          InShiftMove = false;
          ShiftEndPoint = FindPixelSnap(AddedLayer, ShiftEndPoint);
          ShiftPixels(ShiftStartPoint, ShiftEndPoint);
          ShowShiftArea = false;
          ShowPixelPick = false;
          ShiftPrompt = "Window the area to shift";
        }
      }
      // Capture and mode reset on every release, whatever mode handled it.
      Zoomer.ReleaseMouseCapture();
      CurrentMouseHandlingMode = MouseHandlingMode.None;
      e.Handled = true;
    }

    private void Zoomer_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
      Point pt;
      Vector v;

      // Local helpers share this handler's event arguments.
      Point GetPosition() {
        return e.GetPosition(ResultsCanvas);
      }
      double GetRadius() {
        if (CurrentZoomMode == ZoomMode.Draw) return CurrentRadius;
        else return CurrentEraseRadius;
      }
      // Moves the anchor to pt1 first, because DrawToMarkupLayer always draws from the anchor.
      void DrawLine(Point pt1, Point pt2) {
        m_OrigResultsCanvasMouseDownPoint = pt1;
        DrawToMarkupLayer(pt2, true);
      }

      // Pointer in ResultsCanvas units, used for the outline boxes below.
      var position = GetPosition();
      if (CurrentZoomMode == ZoomMode.Draw) {
        ShowPixelPick = false;
        if (DrawMode == "Text") {
          ShowMouseLocation = false;
        } else {
          ShowMouseLocation = true;
          // The outline box is 1.3 times the size, so size 10 gives a 26 by 26 box centred on the
          // pointer.
          double r = 1.3 * GetRadius();
          MouseLocationBox = new Rect(position.X - r, position.Y - r, r + r, r + r);
        }
      } else if (CurrentZoomMode == ZoomMode.Erase) {
        ShowPixelPick = false;
        ShowMouseLocation = true;
        double r = 1.3 * GetRadius();
        MouseLocationBox = new Rect(position.X - r, position.Y - r, r + r, r + r);
      } else if (CurrentZoomMode == ZoomMode.Shift) {
        ShowMouseLocation = false;
        if (InShiftMove) {
          ShowPixelPick = true;
          // A fixed 40 by 40 pick box around the pointer while points are being picked.
          var r = 20.0;
          MouseLocationBox = new Rect(position.X - r, position.Y - r, r + r, r + r);
        }
      } else {
        ShowPixelPick = false;
        ShowMouseLocation = false;
      }
      if (CurrentMouseHandlingMode == MouseHandlingMode.Draw) {
        pt = GetPosition();
        // Each move draws from the anchor to the pointer and then moves the anchor, so the stroke
        // is a chain of short segments.
        if (DrawMode == "Freeform") {
          DrawToMarkupLayer(pt, true);
          m_OrigResultsCanvasMouseDownPoint = pt;
        } else if (DrawMode == "Lines") {
          // Restoring the backup each move shows only the current line from the anchor, so the
          // line follows the pointer.
          CopyLayer(BackupLayer, MarkupLayer);
          DrawToMarkupLayer(pt, true);
        } else if (DrawMode == "Circle") {
          CopyLayer(BackupLayer, MarkupLayer);
          // A ring of width about twice the pencil radius around the distance dragged. For
          // example, a drag of 50.7 with radius 3 fills radius 53 and then clears radius 46 back
          // to transparent.
          // The distance is turned from canvas units into markup pixels, as the centre is.
          var xRatio = MarkupLayer.PixelWidth / MarkupLayer.Width;
          var len = Point.Subtract(pt, m_OrigResultsCanvasMouseDownPoint).Length * xRatio;
          var outerradius = (int)(len + CurrentRadius);
          var innerradius = (int)(len - CurrentRadius) - 1;
          var yRatio = MarkupLayer.PixelHeight / MarkupLayer.Height;
          int fromX = (int)(xRatio * m_OrigResultsCanvasMouseDownPoint.X);
          int fromY = (int)(yRatio * m_OrigResultsCanvasMouseDownPoint.Y);
          MarkupLayer.Lock();
          MarkupLayer.FillEllipseCentered(fromX, fromY, outerradius, outerradius, CurrentColor);
          MarkupLayer.FillEllipseCentered(fromX, fromY, innerradius, innerradius, TransparentColor);
          MarkupLayer.Unlock();
          timer.Start();
        } else if (DrawMode == "Rectangle") {
          CopyLayer(BackupLayer, MarkupLayer);
          // The dragged corners become top-left pp1, bottom-left pp2, top-right pp3 and
          // bottom-right pp4, so the box is the same whichever way the drag goes.
          var p1 = m_OrigResultsCanvasMouseDownPoint;
          var p2 = pt;
          var pp1 = new Point(Math.Min(p2.X, p1.X), Math.Min(p2.Y, p1.Y));
          var pp2 = new Point(Math.Min(p2.X, p1.X), Math.Max(p2.Y, p1.Y));
          var pp3 = new Point(Math.Max(p2.X, p1.X), Math.Min(p2.Y, p1.Y));
          var pp4 = new Point(Math.Max(p2.X, p1.X), Math.Max(p2.Y, p1.Y));
          DrawLine(pp1, pp2);
          DrawLine(pp1, pp3);
          DrawLine(pp2, pp4);
          DrawLine(pp3, pp4);
          // DrawLine moved the anchor to pp3; it goes back to the first corner for the next move.
          m_OrigResultsCanvasMouseDownPoint = p1;
        } else if (DrawMode == "Text") {
          SetDragZoomRect(m_OrigResultsCanvasMouseDownPoint, pt);
          e.Handled = true;
        }
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.Erase) {
        // Erase chains segments from the anchor like freeform drawing, painting TransparentColor.
        pt = e.GetPosition(ResultsCanvas);
        DrawToMarkupLayer(pt, false);
        m_OrigResultsCanvasMouseDownPoint = pt;
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.Text) {
        pt = GetPosition();
        SetDragZoomRect(m_OrigResultsCanvasMouseDownPoint, pt);
        e.Handled = true;
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.Zooming) {
        // The threshold is measured in Zoomer units, so it does not change with zoom.
        pt = e.GetPosition(Zoomer);
        v = (pt - m_OrigZoomerMouseDownPoint);

        // when zooming, if mouse button down moves above the threshold, then change from zooming to dragzooming
        if (m_MouseButtonDown == MouseButton.Left) {
          // when the mouse is down and the user moves the mouse, if the cursor moves beyond the drag threshold,
          //  then initiate dragzooming
          if (Math.Abs(v.X) > 10 || Math.Abs(v.Y) > 10) {
            // initiate drag zooming
            CurrentMouseHandlingMode = MouseHandlingMode.DragZooming;
            // Past 10 units the click becomes a drag zoom, and the box starts at the mouse-down
            // point.
            pt = GetPosition();
            InitDragZoomRect(m_OrigResultsCanvasMouseDownPoint, pt);
          }
        }
        e.Handled = true;
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.DragZooming) {
        pt = GetPosition();
        SetDragZoomRect(m_OrigResultsCanvasMouseDownPoint, pt);
        e.Handled = true;
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.ShiftArea) {
        pt = GetPosition();
        SetDragZoomRect(m_OrigResultsCanvasMouseDownPoint, pt);
        e.Handled = true;
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.ShiftMove) {
        ShiftEndPoint = GetPosition();
        e.Handled = true;
      } else if (CurrentMouseHandlingMode == MouseHandlingMode.Panning) {
        // Moving the content by the drag keeps the grabbed canvas point under the cursor, so the
        // anchor is never moved.
        pt = GetPosition();
        v = pt - m_OrigResultsCanvasMouseDownPoint;
        Zoomer.ContentOffsetX -= v.X;
        Zoomer.ContentOffsetY -= v.Y;
      } else {
        // With no button down, once a start point is picked the end point follows the pointer,
        // snapped to Added pixels.
        if (InShift && PickedStart) {
          ShiftEndPoint = FindPixelSnap(AddedLayer, position);
        }
      }
      e.Handled = true;
    }

    private void Zoomer_MouseWheel(object sender, MouseWheelEventArgs e) {
      e.Handled = true;
      // Each wheel step zooms 25% in or out about the pointer; a zero delta does nothing.
      if (e.Delta > 0) {
        var pt = e.GetPosition(ResultsCanvas);
        ZoomIn(pt);
      } else if (e.Delta < 0) {
        var pt = e.GetPosition(ResultsCanvas);
        ZoomOut(pt);
      }
    }

    private void Zoomer_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
      // Without Shift, a double click centres the view on the clicked point.
      if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) {
        var pt = e.GetPosition(ResultsCanvas);
        if (DoAnimation) {
          Zoomer.AnimatedSnapTo(pt);
        } else {
          Zoomer.SnapTo(pt);
        }
      }
    }

    private void ZoomIn_Executed(object sender, ExecutedRoutedEventArgs e) {
      // Keyboard zoom uses the Zoomer's current focus point instead of the pointer.
      ZoomIn(new Point(Zoomer.ContentZoomFocusX, Zoomer.ContentZoomFocusY));
    }

    private void ZoomOut_Executed(object sender, ExecutedRoutedEventArgs e) {
      ZoomOut(new Point(Zoomer.ContentZoomFocusX, Zoomer.ContentZoomFocusY));
    }

    private void ZoomRectangle_Executed(object sender, ExecutedRoutedEventArgs e) {
      CurrentZoomMode = ZoomMode.Zoom;
    }
    private void Pan_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
      CurrentZoomMode = ZoomMode.Pan;
    }

    private void Fill_Executed(object sender, ExecutedRoutedEventArgs e) {
      // sender is null when scroller_SizeChanged calls this, which always fits without animation.
      if (DoAnimation && sender != null) {
        Zoomer.AnimatedScaleToFit();
      } else {
        Zoomer.ScaleToFit();
      }
    }

    private void OneHundredPercent_Executed(object sender, ExecutedRoutedEventArgs e) {
      if (DoAnimation) {
        Zoomer.AnimatedZoomTo(1.0);
      } else {
        Zoomer.ZoomTo(1.0);
      }
    }

    private void ZoomOut(Point contentZoomCenter) {
      if (DoAnimation) {
        // The scale drops by a quarter: 2.0 becomes 1.5, and ZoomIn then gives 1.875, so the two
        // steps do not undo each other.
        Zoomer.AnimatedZoomAboutPoint(Zoomer.ContentScale - Zoomer.ContentScale * 0.25, contentZoomCenter);
      } else {
        Zoomer.ZoomAboutPoint(Zoomer.ContentScale - Zoomer.ContentScale * 0.25, contentZoomCenter);
      }
    }

    private void ZoomIn(Point contentZoomCenter) {
      if (DoAnimation) {
        // The scale grows by a quarter: 2.0 becomes 2.5.
        Zoomer.AnimatedZoomAboutPoint(Zoomer.ContentScale + Zoomer.ContentScale * 0.25, contentZoomCenter);
      } else {
        Zoomer.ZoomAboutPoint(Zoomer.ContentScale + Zoomer.ContentScale * 0.25, contentZoomCenter);
      }
    }

    private void ApplyDragZoomRect() {
      // The rectangle is in ResultsCanvas units, as SetDragZoomRect placed it.
      var x = Canvas.GetLeft(DragZoomBorder);
      var y = Canvas.GetTop(DragZoomBorder);
      var width = DragZoomBorder.Width;
      var height = DragZoomBorder.Height;
      if (DoAnimation) {
        Zoomer.AnimatedZoomTo(new Rect(x, y, width, height));
      } else {
        Zoomer.ZoomTo(new Rect(x, y, width, height));
      }
      FadeOutDragZoomRect();
    }

    private void FadeOutDragZoomRect() {
      // Only fades and collapses the rectangle; its position and size stay set for the shift code.
      AnimationHelper.StartAnimation(DragZoomBorder, OpacityProperty, 0.0, 0.1, (sender, e) => {
        DragCanvas.Visibility = Visibility.Collapsed;
      });
    }

    private void SetDragZoomRect(Point pt1, Point pt2) {
      double x, y, width, height;
      // Corners in any order give a normalised box: (50, 80) and (20, 100) give x 20, y 80, width
      // 30, height 20.
      x = pt2.X < pt1.X ? pt2.X : pt1.X;
      y = pt2.Y < pt1.Y ? pt2.Y : pt1.Y;
      width = pt2.X < pt1.X ? pt1.X - pt2.X : pt2.X - pt1.X;
      height = pt2.Y < pt1.Y ? pt1.Y - pt2.Y : pt2.Y - pt1.Y;
      Canvas.SetLeft(DragZoomBorder, x);
      Canvas.SetTop(DragZoomBorder, y);
      DragZoomBorder.Width = width;
      DragZoomBorder.Height = height;
    }

    private void InitDragZoomRect(Point pt1, Point pt2) {
      SetDragZoomRect(pt1, pt2);
      // Shown at half opacity; FadeOutDragZoomRect hides it again.
      DragCanvas.Visibility = Visibility.Visible;
      DragZoomBorder.Opacity = .5;
    }

    private void Window_Closing(object sender, CancelEventArgs e) {
      var saveToBundle = PromptForSaveToBundle(markupLayerChangeTracker.HasChanges);
      // Cancel in the save prompt keeps the window open.
      if (saveToBundle == null) {
        e.Cancel = true;
        return;
      } else if (saveToBundle.Value) {
        ImageViewerSaveBundle();
      }

      // Cleared so the next results saved ask for their own bundle name.
      SavePath = "";
      // When CanClose is true the close goes ahead after the markup state is reset and the
      // temporary bundle files are deleted.
      if (CanClose) {
        markupLayerChangeTracker.ResetChanges();
        FileUtils.DeleteTemporaryBundleFiles(FileUtils.ZipFile);
      } else {
        // Otherwise the close is cancelled and the window hides; only on this path are the slider
        // include flags and placement stored.
        e.Cancel = true;
        this.Settings.PutBool(SECTION, FADEHIGHLIGHTS, SliderIncludesHighlights, true);
        this.Settings.PutBool(SECTION, FADEMARKUP, SliderIncludesMarkup, true);
        this.Settings.PutString(SECTION, PLACEMENT, Placement.GetPlacement(this), true);
        markupLayerChangeTracker.ResetChanges();
        SetCurrentImages(new System.Drawing.Bitmap[] { });

        FileUtils.DeleteTemporaryBundleFiles(FileUtils.ZipFile);

        Hide();
      }
    }

    private void PrevResult_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = true;
    }

    private void PrevResult_Executed(object sender, ExecutedRoutedEventArgs e) {
      // Always enabled; nothing happens when App.resultswindow is null. NextResult works the same
      // way.
      if (App.resultswindow != null) App.resultswindow.Prev();
    }

    private void NextResult_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = true;
    }

    private void NextResult_Executed(object sender, ExecutedRoutedEventArgs e) {
      if (App.resultswindow != null) App.resultswindow.Next();
    }

    private void scroller_SizeChanged(object sender, SizeChangedEventArgs e) {
      // Refits when neither scrollbar shows, that is, when the content already fits; the null
      // sender turns animation off.
      if (this.scroller.ComputedVerticalScrollBarVisibility != System.Windows.Visibility.Visible && this.scroller.ComputedHorizontalScrollBarVisibility != System.Windows.Visibility.Visible) {
        Fill_Executed(null, null);
      }
    }

    /// <summary>
    /// Tries to find, inside the selected rectangle, one offset that maps the deleted pixels onto
    /// the added pixels. It takes the bounding box of each layer's opaque pixels. minaddedx,
    /// minaddedy, mindeletedx and mindeletedy end as the smallest coordinates; maxaddedx,
    /// maxaddedy, maxdeletedx and maxdeletedy end as the largest. The shift is accepted only when
    /// both corners move by the same amount, i.e. both boxes have the same size.
    /// </summary>
    bool AutoShift(ref Point offset) {
      DeletedLayer.Lock();
      AddedLayer.Lock();
      // Canvas units to pixels, as in DrawToMarkupLayer; the selection is the faded drag
      // rectangle.
      var scalerx = DeletedLayer.PixelWidth / DeletedLayer.Width;
      var scalery = DeletedLayer.PixelHeight / DeletedLayer.Height;
      var selectionbounds = new Int32Rect((int)(Canvas.GetLeft(DragZoomBorder) * scalerx), (int)(Canvas.GetTop(DragZoomBorder) * scalery), (int)(DragZoomBorder.Width * scalerx), (int)(DragZoomBorder.Height * scalery));
      int mindeletedx = int.MaxValue;
      int maxdeletedx = int.MinValue;
      int minaddedx = int.MaxValue;
      int maxaddedx = int.MinValue;
      int mindeletedy = int.MaxValue;
      int maxdeletedy = int.MinValue;
      int minaddedy = int.MaxValue;
      int maxaddedy = int.MinValue;
      // Scans every pixel of the selection once, growing both layers' bounding boxes where alpha
      // is not 0.
      for (int x = selectionbounds.X, xend = selectionbounds.X + selectionbounds.Width; x < xend; ++x) {
        for (int y = selectionbounds.Y, yend = selectionbounds.Y + selectionbounds.Height; y < yend; ++y) {
          var addedPixel = AddedLayer.GetPixel(x, y);
          if (addedPixel.A != 0) {
            if (x < minaddedx) minaddedx = x;
            if (x > maxaddedx) maxaddedx = x;
            if (y < minaddedy) minaddedy = y;
            if (y > maxaddedy) maxaddedy = y;
          }
          var deletedPixel = DeletedLayer.GetPixel(x, y);
          if (deletedPixel.A != 0) {
            if (x < mindeletedx) mindeletedx = x;
            if (x > maxdeletedx) maxdeletedx = x;
            if (y < mindeletedy) mindeletedy = y;
            if (y > maxdeletedy) maxdeletedy = y;
          }
        }
      }
      // Example: deleted x 100 to 140 and added x 110 to 150 give -10 at both ends; with y
      // differences of 0 the offset becomes (10, 0), moving deleted pixels 10 right.
      var x0 = mindeletedx - minaddedx;
      var x1 = maxdeletedx - maxaddedx;
      var y0 = mindeletedy - minaddedy;
      var y1 = maxdeletedy - maxaddedy;
      AddedLayer.Unlock();
      DeletedLayer.Unlock();
      // Both layers empty inside the selection also give four zeros, so it returns true with the
      // offset unchanged.
      if (x0 == x1 && y0 == y1) {
        offset.X -= x0;
        offset.Y -= y0;
        return true;
      }
      return false;
    }

    Point FindPixelSnap(WriteableBitmap bitmap, Point orig) {
      // Canvas point to pixel, snap, and back, using the Deleted layer's scale for either bitmap;
      // with no Deleted layer the point is returned as given.
      if (DeletedLayer != null) {
        var scalerx = DeletedLayer.PixelWidth / DeletedLayer.Width;
        var scalery = DeletedLayer.PixelHeight / DeletedLayer.Height;
        // With scale 3.125, canvas (40, 20) probes pixel (125, 62), and a hit at (127, 62) returns
        // (40.64, 19.84).
        var pt = FindPixelSnap(bitmap, (int)(orig.X * scalerx), (int)(orig.Y * scalery));
        return new Point(pt.X / scalerx, pt.Y / scalery);
      }
      return orig;
    }

    Point FindPixelSnap(WriteableBitmap bitmap, int x, int y) {
      // Direction pairs for walking a square ring: up, left, down, right, then up again to close
      // it.
      int[] deltas = new int[] { 00, -1, -1, 00, 00, 1, 1, 00, 00, -1 };

      // A hit at the point itself wins at once.
      if (bitmap.GetPixel(x, y).A != 0) return new Point(x, y);

      var points = new List<Point>();

      // Rings of radius 1 to 15, each walked from (radius, 0) until it returns there; radius 1
      // visits all eight neighbours.
      for (int radius = 1; radius < 16; ++radius) {
        var startOffsetX = radius;
        var offsetX = radius;
        var startOffsetY = 0;
        var offsetY = 0;
        var i = 0;
        do {
          if (bitmap.GetPixel(x + offsetX, y + offsetY).A != 0) {
            points.Add(new Point(x + offsetX, y + offsetY));
          }
          // When the next step would leave the ring, the walk turns to the next direction pair.
          if (Math.Abs(offsetX + deltas[i]) > radius || Math.Abs(offsetY + deltas[i + 1]) > radius) i += 2;
          offsetX += deltas[i];
          offsetY += deltas[i + 1];
        } while (offsetX != startOffsetX || offsetY != startOffsetY);
      }

      if (points.Any()) {
        var orig = new Point(x, y);
        // Hits from all rings are compared by straight-line distance and the nearest wins.
        return points.OrderBy(pt => (pt - orig).Length).First();
      } else {
        // With no opaque pixel within 15 pixels, the point itself comes back.
        return new Point(x, y);
      }
    }

    void ShiftPixels(Point frompoint, Point topoint, bool scaleoffset = true) {
      if (DeletedLayer != null) {
        // Each shift starts from the layers as they were when the area was windowed, so repeated
        // tries do not add up.
        CopyLayer(BackupDeletedLayer, DeletedLayer);
        CopyLayer(BackupUnchangedLayer, UnchangedLayer);
        BackupDeletedLayer.Lock();
        DeletedLayer.Lock();
        UnchangedLayer.Lock();
        AddedLayer.Lock();
        // The colour of the first opaque Unchanged pixel, scanning column by column; black if the
        // layer is empty.
        var fillColor = Colors.Black;
        var foundfillcolor = false;
        for (int x = 0; x < UnchangedLayer.PixelWidth && !foundfillcolor; ++x) {
          for (int y = 0; y < UnchangedLayer.PixelHeight && !foundfillcolor; ++y) {
            var pixel = UnchangedLayer.GetPixel(x, y);
            if (pixel.A != 0) {
              fillColor = pixel;
              foundfillcolor = true;
            }
          }
        }
        var scalerx = DeletedLayer.PixelWidth / DeletedLayer.Width;
        var scalery = DeletedLayer.PixelHeight / DeletedLayer.Height;
        // The selection in pixels, from the faded drag rectangle.
        var selectionbounds = new Int32Rect((int)(Canvas.GetLeft(DragZoomBorder) * scalerx), (int)(Canvas.GetTop(DragZoomBorder) * scalery), (int)(DragZoomBorder.Width * scalerx), (int)(DragZoomBorder.Height * scalery));
        int pixelOffsetX, pixelOffsetY;
        // Manual picks are in canvas units and are scaled; AutoShift passes a pixel offset with
        // scaleoffset false.
        if (scaleoffset) {
          var offset = topoint - frompoint;
          pixelOffsetX = (int)(offset.X * scalerx);
          pixelOffsetY = (int)(offset.Y * scalery);
        } else {
          pixelOffsetX = (int)(topoint.X - frompoint.X);
          pixelOffsetY = (int)(topoint.Y - frompoint.Y);
        }
        // The selection is emptied in the Deleted layer before pixels are moved back in.
        for (int x = selectionbounds.X, x1 = selectionbounds.X + selectionbounds.Width; x < x1; ++x) {
          for (int y = selectionbounds.Y, y1 = selectionbounds.Y + selectionbounds.Height; y < y1; ++y) {
            DeletedLayer.SetPixel(x, y, Colors.Transparent);
          }
        }
        // Each deleted pixel moves by the offset. Where it lands on an added pixel it counts as
        // matched and is painted into Unchanged; elsewhere it stays a deleted pixel at the new
        // place.
        for (int x = selectionbounds.X, x1 = selectionbounds.X + selectionbounds.Width; x < x1; ++x) {
          for (int y = selectionbounds.Y, y1 = selectionbounds.Y + selectionbounds.Height; y < y1; ++y) {
            var sourcePixel = BackupDeletedLayer.GetPixel(x, y);
            if (sourcePixel.A != 0) {
              if (AddedLayer.GetPixel(x + pixelOffsetX, y + pixelOffsetY).A != 0) {
                UnchangedLayer.SetPixel(x + pixelOffsetX, y + pixelOffsetY, fillColor);
              } else {
                DeletedLayer.SetPixel(x + pixelOffsetX, y + pixelOffsetY, sourcePixel);
              }
            }
          }
        }
        AddedLayer.Unlock();
        DeletedLayer.Unlock();
        UnchangedLayer.Unlock();
        BackupDeletedLayer.Unlock();
        // Undo and the timer save now act on the Deleted and Unchanged layers.
        CanUndo = true;
        UndoShift = true;
        timer.Start();
      }
    }

    private void ClearMarkup_Executed(object sender, ExecutedRoutedEventArgs e) {
      // save the current markup, then overwrite it with TransparentColor
      CopyLayer(MarkupLayer, BackupLayer);
      MarkupLayer.Lock();
      MarkupLayer.Clear(TransparentColor);
      MarkupLayer.Unlock();
      // The cleared layer is saved by the timer and can be undone like a stroke.
      timer.Start();
      RestoreMarkupResultImage = false;
      CanUndo = true;
      UndoShift = false;
      markupLayerChangeTracker.AddChange();
      if (!Title.Contains("*")) {
        Title += "*";
      }
    }

    WriteableBitmap GetColorSwatch(Color color, int size = 32) {
      // A 32 by 32 swatch at 96 dpi, filled with one colour.
      var image = new WriteableBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
      image.Lock();
      image.Clear(color);
      image.Unlock();
      return image;
    }

    private void OnCurrentColorChanged() {
      // Keeps the ribbon swatch in step with the markup colour.
      ColorImage = GetColorSwatch(CurrentColor);
    }

    private void OnChangeColor(object sender, RoutedEventArgs e) {
      // The pickers stay hidden until a ribbon button opens them.
      HiddenColorPicker.IsOpen = true;
    }
    private void OnChangeFont(object sender, RoutedEventArgs e) {
      HiddenFontPicker.IsDropDownOpen = true;
    }

    private void CurrentRadiusMenuItem_Click(object sender, RoutedEventArgs e) {
      var mi = sender as Odyssey.Controls.RibbonMenuItem;
      // The menu item's header text is the size; it is stored in the settings at once.
      CurrentRadius = Convert.ToInt32(mi.Header);
      this.Settings.PutInt(SECTION, RADIUS, CurrentRadius, true);
    }
    private void CurrentEraseRadiusMenuItem_Click(object sender, RoutedEventArgs e) {
      var mi = sender as Odyssey.Controls.RibbonMenuItem;
      CurrentEraseRadius = Convert.ToInt32(mi.Header);
      this.Settings.PutInt(SECTION, ERASERADIUS, CurrentEraseRadius, true);
    }

    /// <summary>
    /// Offered again as the default in the next text prompt.
    /// </summary>
    private string previoustext;

    private void DoText() {
      // InputBox returns an empty string on Cancel, so nothing is drawn, but the box still fades.
      var text = Interaction.InputBox("Text", "Insert text", previoustext);
      if (!string.IsNullOrEmpty(text)) {
        previoustext = text;
        timer.Stop();
        // The dragged box goes from canvas units to markup pixels, as strokes do.
        var xRatio = (float)(MarkupLayer.PixelWidth / MarkupLayer.Width);
        var yRatio = (float)(MarkupLayer.PixelHeight / MarkupLayer.Height);
        var x = xRatio * (float)Canvas.GetLeft(DragZoomBorder);
        var y = yRatio * (float)Canvas.GetTop(DragZoomBorder);
        var w = xRatio * (float)DragZoomBorder.Width;
        var h = yRatio * (float)DragZoomBorder.Height;
        var rect = new System.Drawing.Rectangle((int)x, (int)y, (int)w, (int)h);
        int index = 4;
        // Text is drawn with GDI+ into the markup's CurrentBitmaps entry, which holds the last
        // Timer_Tick save, and MarkupLayer is then rebuilt from that bitmap.
        using (var g = System.Drawing.Graphics.FromImage(CurrentBitmaps[index])) {
          using (var b = new System.Drawing.SolidBrush(CurrentColor.FromColor())) {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            // Grows from 8 until the wrapped text is taller than the box, then steps back one: if
            // 21 measures 41 high in a 40 high box, 20 is used. If none overflow, 150 is used.
            int fontsize = 8;
            for (; fontsize < 150; ++fontsize) {
              using (var f = new System.Drawing.Font(CurrentFont, fontsize)) {
                var size = g.MeasureString(text, f, (int)w);
                if (size.Height > h) {
                  fontsize--;
                  break;
                }
              }
            }
            using (var f = new System.Drawing.Font(CurrentFont, fontsize)) {
              g.DrawString(text, f, b, rect);
            }
          }
        }
        // The rebuilt layer is again shared by the display entry and MarkupLayer.
        CurrentImages[index].Image = MarkupLayer = new WriteableBitmap(FromBitmap(CurrentBitmaps[index]));
        timer.Start();
      }
      FadeOutDragZoomRect();
    }

    private void DismissPerformanceWarning_Click(object sender, RoutedEventArgs e) {
      ShowPerformanceWarning = false;
    }

    private void ChangeDrawMode_Click(object sender, RoutedEventArgs e) {
      var mi = sender as Odyssey.Controls.RibbonMenuItem;
      DrawModeImage = mi.Image;
      // The item's Name is the draw mode string, the same name FindName looks up at startup.
      DrawMode = mi.Name;
      this.Settings.PutString(SECTION, DRAWMODE, DrawMode, true);
    }

    private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = CanUndo;
    }

    private void Undo_Executed(object sender, ExecutedRoutedEventArgs e) {
      // A shift undo restores both shift backups and leaves the markup tracker alone.
      if (UndoShift) {
        CopyLayer(BackupDeletedLayer, DeletedLayer);
        CopyLayer(BackupUnchangedLayer, UnchangedLayer);
      } else {
        CopyLayer(BackupLayer, MarkupLayer);
        // A markup undo removes one tracked change and drops the "*" when none are left.
        markupLayerChangeTracker.RemoveChange();
        if (!markupLayerChangeTracker.HasChanges) {
          Title = Title.Replace("*", "");
        }
      }
      // Only one level of undo: the backup is not cleared, but the command turns off.
      CanUndo = false;
      timer.Start();
    }

    private void OnSelectedTabChanged() {
      // Tab 1 shows a hidden markup layer and remembers to hide it again when another tab is
      // selected.
      if (SelectedTab == 1) {
        if (MarkupLayer != null && !ShowMarkupLayer) {
          ShowMarkupLayer = true;
          RestoreMarkupResultImage = true;
        }
      } else {
        // RestoreMarkupResultImage is false after any edit, so edited markup stays visible.
        if (RestoreMarkupResultImage) {
          ShowMarkupLayer = false;
          RestoreMarkupResultImage = false;
        }
      }
    }

    private void EnterCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
      // Nothing to shift until an area has been windowed.
      if (InShift && ShowShiftArea) {
        // Tries the automatic alignment first; it succeeds only when both bounding boxes have the
        // same size.
        var newoffset = new Point(0, 0);
        if (AutoShift(ref newoffset)) {
          InShiftMove = false;
          ShiftPixels(new Point(0, 0), newoffset, false);
          ShowPixelPick = false;
          CanUndo = true;
          ShiftPrompt = "Window the area to shift";
        } else {
          // Otherwise the user picks the start and end points by hand.
          InShiftMove = true;
          PickedStart = false;
          ShiftPrompt = "Pick shift start point";
        }

      }
    }

    private void OnSliderValueChanged() {
      // Example at slider 30: layers 0 to 3 take 0.7, while highlights and markup stay at 1.0
      // unless their include flag is set.
      if (CurrentImages.Length == 6) {
        CurrentImages[2].Opacity = CurrentImages[3].Opacity = DifferencesOpacity;
        CurrentImages[1].Opacity = CurrentImages[0].Opacity = DifferencesOpacity;
        CurrentImages[5].Opacity = SliderIncludesHighlights ? DifferencesOpacity : 1.0;
        CurrentImages[4].Opacity = SliderIncludesMarkup ? DifferencesOpacity : 1.0;
      } else if (CurrentImages.Length == 5) {
        CurrentImages[2].Opacity = CurrentImages[3].Opacity = DifferencesOpacity;
        CurrentImages[1].Opacity = CurrentImages[0].Opacity = DifferencesOpacity;
        CurrentImages[4].Opacity = SliderIncludesMarkup ? DifferencesOpacity : 1.0;
      } else if (CurrentImages.Length == 2) {
        // In Fast Mode the first image fades with the slider, and the second does so only when
        // cloud revisions are included.
        CurrentImages[0].Opacity = DifferencesOpacity;
        CurrentImages[1].Opacity = SliderIncludesCloudRevisions ? DifferencesOpacity : 1.0;
      } else if (CurrentImages.Length == 1) {
        CurrentImages[0].Opacity = DifferencesOpacity;
      }
    }

    private void OnSliderIncludesHighlightsChanged() {
      // Each include flag just recomputes the opacities for the current slider value.
      OnSliderValueChanged();
    }

    private void OnSliderIncludesMarkupChanged() {
      OnSliderValueChanged();
    }

    private void OnSliderIncludesCloudRevisionsChanged() {
      OnSliderValueChanged();
    }

    private void OnOriginalImageChanged() {
      // A WriteableBitmap copy goes into the shared ResultImage; null clears its image.
      OriginalResultImage.Image = OriginalImage == null ? null : new WriteableBitmap(OriginalImage);
    }

    private void OnModifiedImageChanged() {
      ChangedResultImage.Image = ModifiedImage == null ? null : new WriteableBitmap(ModifiedImage);
    }

    private void OnOriginalOpacityChanged() {
      // Keeps the shared original image's opacity equal to OriginalOpacity; the modified handler
      // does the same for ModifiedOpacity.
      OriginalResultImage.Opacity = OriginalOpacity;
    }

    private void OnModifiedOpacityChanged() {
      ChangedResultImage.Opacity = ModifiedOpacity;
    }

    private void MetroWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
      // PreviewKeyDown sees Return before the focused control does, so Enter always reaches the
      // shift step.
      if (e.Key == Key.Return) {
        EnterCmd_Executed(null, null);
        e.Handled = true;
      }
    }

    async private void OnShowSliderChanged() {
      // Loads only when the slider is turned on and the pair is not loaded yet; LoadFile sets
      // OriginalBitmap to null for each page.
      if (ShowSlider && OriginalBitmap == null) {
        IsBusy = true;
        BusyMessage = "Loading Original and Changed Images";
        // Each step runs on the UI thread through Dispatcher.Invoke, queued at ContextIdle, below
        // rendering, so the window can repaint between the four steps.
        await Task.Run(() => {
          Dispatcher.Invoke(new Action(() => OriginalBitmap = GetBitmapFromFile(PDFFilename1)), System.Windows.Threading.DispatcherPriority.ContextIdle);
          Dispatcher.Invoke(new Action(() => ModifiedBitmap = GetBitmapFromFile(PDFFilename2)), System.Windows.Threading.DispatcherPriority.ContextIdle);
          Dispatcher.Invoke(new Action(() => OriginalImage = FromBitmap(OriginalBitmap)), System.Windows.Threading.DispatcherPriority.ContextIdle);
          Dispatcher.Invoke(new Action(() => ModifiedImage = FromBitmap(ModifiedBitmap)), System.Windows.Threading.DispatcherPriority.ContextIdle);
        });
        // IsBusy is cleared after the awaited task, back on the UI thread.
        IsBusy = false;
      }
    }

    private void OnHighQualityChanged() {
      // The quality choice is stored as soon as it changes.
      this.Settings.PutBool(SECTION, HIGHQUALITY, HighQuality, true);
    }

    private string GetMarkupLayerFileNameWithoutExtension(string filePath) {
      if (filePath.StartsWith("zip://")) filePath = filePath.Substring("zip://".Length);
      return Path.GetFileNameWithoutExtension(filePath);
    }

    private bool IsLicenseValid() {
      // The same reflective IsLicensed call as SaveCmd_CanExecute, returning its result.
      var helper = new WindowInteropHelper(this);
      Type t = Type.GetType("PridaLor.Licensing");
      BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod;
      return (bool)t.InvokeMember("IsLicensed", f, null, null, new object[] { helper.Handle, false });
    }

    private bool? PromptForSaveToBundle(bool thereIsChange) {
      // With no changes, nothing is asked and nothing is saved.
      if (!thereIsChange) {
        return false;
      }
      // Only a licensed copy is asked: Yes gives true, No gives false, and Cancel or closing the
      // box gives null.
      if (IsLicenseValid()) {
        var res = System.Windows.MessageBox.Show("Would you like to save the changes in a portable format?", "Save Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        switch (res) {
          case MessageBoxResult.Yes:
            return true;
          case MessageBoxResult.No:
            return false;
          default:
            return null;
        }
      }
      // Without a licence the changes are not saved, and the callers go on to reset them.
      return false;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public virtual void OnPropertyChanged(string propertyName) {
      // Raised for every property name the setters pass, whether or not anything is subscribed.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

  }

}
