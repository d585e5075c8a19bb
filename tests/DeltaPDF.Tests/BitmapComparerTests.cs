using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PridaLor.DeltaPDF.Handlers.PDF;
using PridaLor.DeltaPDF.Settings;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// The comparison engine on small renders, with App.Container composed as Standalone does and
    /// the settings in a temporary folder.
    /// </summary>
    public class BitmapComparerTests : IDisposable
    {
        static readonly Rectangle Text = new Rectangle(20, 20, 100, 20);
        static readonly Rectangle Mark = new Rectangle(120, 120, 40, 30);
        static readonly Rectangle OtherMark = new Rectangle(20, 120, 30, 30);

        readonly string appdata = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public BitmapComparerTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
            Compose();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appdata);
        }

        static void Compose()
        {
            var c = new CompositionContainer(new TypeCatalog(typeof(PDFHandler)));
            c.ComposeExportedValue<ISettings>(new OverrideSettings(new GlobalSettings()));
            App.Container = c;
        }

        /// <summary>
        /// A 200 by 200 page at 96 dpi with the given black marks, made 1-bit as the handlers do.
        /// </summary>
        static Bitmap Render(params Rectangle[] marks)
        {
            using (var color = new Bitmap(200, 200))
            {
                using (var g = Graphics.FromImage(color))
                {
                    g.Clear(Color.White);
                    foreach (var mark in marks)
                        g.FillRectangle(Brushes.Black, mark);
                }
                return BitmapComparer.GetBWImageFromColorImage(color, 725, 96);
            }
        }

        static Bitmap[] Compare(Bitmap first, Bitmap second, bool invert, bool highlight, out bool noDiff)
        {
            noDiff = false;
            return BitmapComparer.Compare(first, second, invert, highlight, () => { }, ref noDiff, () => false);
        }

        [Fact]
        public void IdenticalRendersGiveNoDiff()
        {
            bool noDiff;
            var layers = Compare(Render(Text), Render(Text), false, false, out noDiff);
            Assert.True(noDiff);
            Assert.Equal(5, layers.Length);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AddedAndRemovedMarksLandInTheirLayersInThePaletteColours(bool invert)
        {
            bool noDiff;
            var layers = Compare(Render(Text, OtherMark), Render(Text, Mark), invert, false, out noDiff);
            var colors = BitmapComparer.GetColors(invert);

            Assert.False(noDiff);
            Assert.Equal(colors[0], layers[0].GetPixel(5, 5));
            Assert.Equal(colors[1], layers[1].GetPixel(Mark.X, Mark.Y));
            Assert.Equal(0, layers[1].GetPixel(OtherMark.X, OtherMark.Y).A);
            Assert.Equal(colors[2], layers[2].GetPixel(OtherMark.X, OtherMark.Y));
            Assert.Equal(0, layers[2].GetPixel(Mark.X, Mark.Y).A);
            Assert.Equal(colors[3], layers[3].GetPixel(Text.X, Text.Y));
            Assert.Equal(0, layers[3].GetPixel(Mark.X, Mark.Y).A);
            Assert.Equal(0, layers[4].GetPixel(layers[4].Width / 2, layers[4].Height / 2).A);
        }

        [Fact]
        public void HighlightAddsACloudAroundTheChange()
        {
            bool noDiff;
            var clouds = Compare(Render(Text), Render(Text, Mark), false, true, out noDiff)[5];

            // The cloud (radius a tenth of an inch, 9.6 pixels here) covers the mark and reaches
            // past each of its sides, and nothing far from it.
            Assert.NotEqual(0, clouds.GetPixel(Mark.X + Mark.Width / 2, Mark.Y + Mark.Height / 2).A);
            Assert.NotEqual(0, clouds.GetPixel(Mark.Left - 6, Mark.Y + Mark.Height / 2).A);
            Assert.NotEqual(0, clouds.GetPixel(Mark.Right + 6, Mark.Y + Mark.Height / 2).A);
            Assert.NotEqual(0, clouds.GetPixel(Mark.X + Mark.Width / 2, Mark.Top - 6).A);
            Assert.NotEqual(0, clouds.GetPixel(Mark.X + Mark.Width / 2, Mark.Bottom + 6).A);
            Assert.Equal(0, clouds.GetPixel(5, 5).A);
        }

        [Fact]
        public void ShouldQuitStopsEarly()
        {
            bool noDiff = true;
            int rows = 0;
            var layers = BitmapComparer.Compare(Render(Text), Render(Text, Mark), false, true, () => rows++, ref noDiff, () => rows == 3);
            Assert.Null(layers);
            Assert.Equal(3, rows);
        }

        [Fact]
        public void GetBWImageFromColorImageSplitsAtTheThreshold()
        {
            using (var color = new Bitmap(2, 1))
            {
                color.SetPixel(0, 0, Color.FromArgb(242, 242, 241));
                color.SetPixel(1, 0, Color.FromArgb(242, 242, 242));
                var bw = BitmapComparer.GetBWImageFromColorImage(color, 725, 150);
                Assert.Equal(PixelFormat.Format1bppIndexed, bw.PixelFormat);
                Assert.Equal(150, bw.HorizontalResolution);
                Assert.Equal(Color.Black.ToArgb(), bw.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bw.GetPixel(1, 0).ToArgb());
            }
        }

        [Fact]
        public void SetColorsSurviveARestart()
        {
            var colors = new[] { Color.Black, Color.Green, Color.Purple, Color.Silver, Color.Pink, Color.Navy };
            BitmapComparer.SetColors(colors, 200, true);
            Compose();
            BitmapComparer.inverthighlightopacity = 0;
            Assert.Equal(colors.Select(c => c.ToArgb()), BitmapComparer.GetColors(true).Select(c => c.ToArgb()));
            Assert.Equal(200, BitmapComparer.inverthighlightopacity);
        }
    }
}
