/*
 * Backs a WPF options window that loads comparison and display settings into change-notifying
 * properties, lets bound controls edit them, and applies them on OK. The constructor fills the
 * properties from an ISettings export and from BitmapComparer's two color sets, normal and
 * inverted. OK_Click writes the scalar options under the "General" section, hands both color sets
 * to BitmapComparer, then asks each TwoSelect tab in the main window to refresh. Cancel_Click only
 * closes, so edits are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PridaLor.DeltaPDF.GUI
{
    public partial class Options : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved once in the constructor from App.Container; OK_Click writes through the same
        /// instance.
        /// </summary>
        private ISettings settings;

        /// <summary>
        /// Backing fields, each touched only by its own property, whose setter raises
        /// PropertyChanged.
        /// </summary>
        private int pg;
        private bool rsb;

        /// <summary>
        /// Normal-mode colors in BitmapComparer index order 0 to 5; ho2 backs the matching opacity.
        /// </summary>
        private Color bc;
        private Color ac;
        private Color dc;
        private Color uc;
        private Color hc;
        private Color ho;
        private int ho2;

        /// <summary>
        /// The same six colors and opacity for the inverted set, read with GetColors(true) and
        /// saved with SetColors(..., true).
        /// </summary>
        private Color ibc;
        private Color iac;
        private Color idc;
        private Color iuc;
        private Color ihc;
        private Color iho;
        private int iho2;

        private Color mc;
        private int mtw;

        private double csf;
        private double tnr;

        private bool cus;
        private bool fp;
        private bool dh;

        /// <summary>
        /// Every setter follows one pattern: return early when the value is unchanged so no event
        /// fires, otherwise store it and raise PropertyChanged with the property name as a string
        /// literal, which must match the property for bindings to update.
        /// </summary>
        public int PixelGrouping
        {
            get
            {
                return pg;
            }
            set
            {
                if (pg == value) return;
                pg = value;
                OnPropertyChanged("PixelGrouping");
            }
        }
        public bool RemoveSmallBlocks
        {
            get
            {
                return rsb;
            }
            set
            {
                if (rsb == value) return;
                rsb = value;
                OnPropertyChanged("RemoveSmallBlocks");
            }
        }

        /// <summary>
        /// Colors are compared by value through the default equality comparer, so assigning an
        /// identical color raises no event.
        /// </summary>
        public Color BackgroundColor
        {
            get
            {
                return bc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(bc, value)) return;
                bc = value;
                OnPropertyChanged("BackgroundColor");
            }
        }
        public Color AddedColor
        {
            get
            {
                return ac;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(ac, value)) return;
                ac = value;
                OnPropertyChanged("AddedColor");
            }
        }
        public Color DeletedColor
        {
            get
            {
                return dc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(dc, value)) return;
                dc = value;
                OnPropertyChanged("DeletedColor");
            }
        }
        public Color UnchangedColor
        {
            get
            {
                return uc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(uc, value)) return;
                uc = value;
                OnPropertyChanged("UnchangedColor");
            }
        }
        public Color HighlightColor
        {
            get
            {
                return hc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(hc, value)) return;
                hc = value;
                OnPropertyChanged("HighlightColor");
            }
        }
        public Color HighlightOutlineColor
        {
            get
            {
                return ho;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(ho, value)) return;
                ho = value;
                OnPropertyChanged("HighlightOutlineColor");
            }
        }
        public int HighlightOpacity
        {
            get
            {
                return ho2;
            }
            set
            {
                if (ho2 == value) return;
                ho2 = value;
                OnPropertyChanged("HighlightOpacity");
            }
        }

        public Color InvertedBackgroundColor
        {
            get
            {
                return ibc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(ibc, value)) return;
                ibc = value;
                OnPropertyChanged("InvertedBackgroundColor");
            }
        }
        public Color InvertedAddedColor
        {
            get
            {
                return iac;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(iac, value)) return;
                iac = value;
                OnPropertyChanged("InvertedAddedColor");
            }
        }
        public Color InvertedDeletedColor
        {
            get
            {
                return idc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(idc, value)) return;
                idc = value;
                OnPropertyChanged("InvertedDeletedColor");
            }
        }
        public Color InvertedUnchangedColor
        {
            get
            {
                return iuc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(iuc, value)) return;
                iuc = value;
                OnPropertyChanged("InvertedUnchangedColor");
            }
        }
        public Color InvertedHighlightColor
        {
            get
            {
                return ihc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(ihc, value)) return;
                ihc = value;
                OnPropertyChanged("InvertedHighlightColor");
            }
        }
        public Color InvertedHighlightOutlineColor
        {
            get
            {
                return iho;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(iho, value)) return;
                iho = value;
                OnPropertyChanged("InvertedHighlightOutlineColor");
            }
        }
        public int InvertedHighlightOpacity
        {
            get
            {
                return iho2;
            }
            set
            {
                if (iho2 == value) return;
                iho2 = value;
                OnPropertyChanged("InvertedHighlightOpacity");
            }
        }

        public Color MarkupColor
        {
            get
            {
                return mc;
            }
            set
            {
                if (EqualityComparer<Color>.Default.Equals(mc, value)) return;
                mc = value;
                OnPropertyChanged("MarkupColor");
            }
        }
        public int MarkupTargetWidth
        {
            get
            {
                return mtw;
            }
            set
            {
                if (mtw == value) return;
                mtw = value;
                OnPropertyChanged("MarkupTargetWidth");
            }
        }
        public double CloudSizeFactor
        {
            get
            {
                return csf;
            }
            set
            {
                if (csf == value) return;
                csf = value;
                OnPropertyChanged("CloudSizeFactor");
            }
        }
        public double TextNoiseReduction
        {
            get
            {
                return tnr;
            }
            set
            {
                if (tnr == value) return;
                tnr = value;
                OnPropertyChanged("TextNoiseReduction");
            }
        }

        /// <summary>
        /// False only when IsNetworkIni is true and IsNetworkWriteable is false; every other
        /// combination gives true. Only the constructor sets it.
        /// </summary>
        public bool CanUpdateSettings
        {
            get
            {
                return cus;
            }
            set
            {
                if (cus == value) return;
                cus = value;
                OnPropertyChanged("CanUpdateSettings");
            }
        }
        /// <summary>
        /// Also raises DisableByFastProcessing, because that property has no field or setter and is
        /// computed from this one; without the extra event its bound value would go stale.
        /// </summary>
        public bool FastProcessingMode
        {
            get
            {
                return fp;
            }
            set
            {
                if (fp == value) return;
                fp = value;
                OnPropertyChanged("DisableByFastProcessing");
                OnPropertyChanged("FastProcessingMode");
            }
        }
        /// <summary>
        /// ShowHover is the negation of this value, so it is notified here too.
        /// </summary>
        public bool DisableHover
        {
            get
            {
                return dh;
            }
            set
            {
                if (dh == value) return;
                dh = value;
                OnPropertyChanged("ShowHover");
                OnPropertyChanged("DisableHover");
            }
        }
        /// <summary>
        /// Has no field of its own. The setter goes through DisableHover, which raises ShowHover
        /// only on a change; the extra event below fires even when nothing changed, e.g. setting
        /// true while DisableHover is already false.
        /// </summary>
        public bool ShowHover
        {
            get
            {
                return !DisableHover;
            }
            set
            {
                DisableHover = !value;
                OnPropertyChanged("ShowHover");
            }
        }

        /// <summary>
        /// Read-only inverse of FastProcessingMode: false while fast processing is on.
        /// </summary>
        public bool DisableByFastProcessing
        {
            get
            {
                return !FastProcessingMode;
            }
        }

        /// <summary>
        /// Each assignment goes through a property setter, so it raises PropertyChanged like a user
        /// edit would.
        /// </summary>
        public Options()
        {
            InitializeComponent();
            settings = App.Container.GetExport<ISettings>().Value;
            CanUpdateSettings = !(settings.IsNetworkIni && !settings.IsNetworkWriteable);
            // The last argument is the fallback passed to the settings store, e.g. PixelGrouping
            // 10, MarkupTargetWidth 1750, TextNoiseReduction 1.6.
            PixelGrouping = settings.GetInt("General", "PixelGrouping", 10);
            CloudSizeFactor = settings.GetDouble("General", "CloudSizeFactor", 1.0);
            RemoveSmallBlocks = settings.GetBool("General", "RemoveSmallBlocks", true);
            // The markup color is stored as an ARGB integer; the fallback is System.Drawing orange
            // via ToArgb, and FromArgb turns the stored integer into this window's Color type.
            MarkupColor = settings.GetInt("General", "MarkupColor", System.Drawing.Color.Orange.ToArgb()).FromArgb();
            MarkupTargetWidth = settings.GetInt("General", "MarkupTargetWidth", 1750);
            TextNoiseReduction = settings.GetDouble("General", "TextNoiseReduction", 1.6);
            FastProcessingMode = settings.GetBool("General", "FastProcessingMode", false);
            DisableHover = settings.GetBool("General", "DisableHover", true);

            // Indices 0 to 5 map to background, added, deleted, unchanged, highlight and outline,
            // the same order OK_Click passes back to SetColors, so both places must change
            // together.
            var c = BitmapComparer.GetColors();
            BackgroundColor = c[0].FromColor();
            AddedColor = c[1].FromColor();
            DeletedColor = c[2].FromColor();
            UnchangedColor = c[3].FromColor();
            HighlightColor = c[4].FromColor();
            HighlightOutlineColor = c[5].FromColor();
            // The opacities come from BitmapComparer's static members, not from the settings
            // store.
            HighlightOpacity = BitmapComparer.normalhighlightopacity;

            c = BitmapComparer.GetColors(true);
            InvertedBackgroundColor = c[0].FromColor();
            InvertedAddedColor = c[1].FromColor();
            InvertedDeletedColor = c[2].FromColor();
            InvertedUnchangedColor = c[3].FromColor();
            InvertedHighlightColor = c[4].FromColor();
            InvertedHighlightOutlineColor = c[5].FromColor();
            InvertedHighlightOpacity = BitmapComparer.inverthighlightopacity;
        }

        /// <summary>
        /// Nothing is written, so values edited in this window are neither stored nor applied.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Commits in order: settings store, then BitmapComparer colors, then tab refresh, so each
        /// tab refreshes after the new values are in place.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Of the colors, only MarkupColor is written to the store; the others go through
            // SetColors below.
            settings.PutInt("General", "PixelGrouping", PixelGrouping);
            settings.PutDouble("General", "CloudSizeFactor", CloudSizeFactor);
            settings.PutBool("General", "RemoveSmallBlocks", RemoveSmallBlocks);
            settings.PutInt("General", "MarkupColor", MarkupColor.ToArgb());
            settings.PutInt("General", "MarkupTargetWidth", MarkupTargetWidth);
            settings.PutDouble("General", "TextNoiseReduction", TextNoiseReduction);
            settings.PutBool("General", "FastProcessingMode", FastProcessingMode);
            settings.PutBool("General", "DisableHover", DisableHover);

            // The array order must match the indices read in the constructor; the trailing true in
            // the next call selects the inverted set.
            BitmapComparer.SetColors(new[] { BackgroundColor.FromColor(), AddedColor.FromColor(), DeletedColor.FromColor(),
                UnchangedColor.FromColor(), HighlightColor.FromColor(), HighlightOutlineColor.FromColor() }, HighlightOpacity);
            BitmapComparer.SetColors(new[] { InvertedBackgroundColor.FromColor(), InvertedAddedColor.FromColor(), InvertedDeletedColor.FromColor(),
                InvertedUnchangedColor.FromColor(), InvertedHighlightColor.FromColor(), InvertedHighlightOutlineColor.FromColor() }, 
                InvertedHighlightOpacity, true);

            // Expects the main window's Content to be a Grid holding at least one TabControl; only
            // the first one is visited, and ToList copies its items before the loop.
            foreach (var item in (App.Container.GetExport<Window>("MainWindow").Value.Content as Grid).Children.OfType<TabControl>().First().Items.OfType<TabItem>().ToList())
            {
                // Exact type comparison: a tab whose content merely derives from TwoSelect is not
                // refreshed.
                if (item.Content.GetType() == typeof(TwoSelect))
                {
                    ((TwoSelect)item.Content).RefreshOptions();
                }
            }
                
            this.Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local keeps a handler removed on another thread between
            // the check and the call from making the invocation throw.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
