/*
 * Holds the display state of one result image: its name, a show flag, an opacity and the bitmap
 * itself. Each setter returns early when the new value equals the current one, and raises
 * PropertyChanged only on a real change. This keeps listeners from refreshing when a value is
 * written again unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace PridaLor.DeltaPDF.GUI
{
    public class ResultImage : INotifyPropertyChanged
    {
        #region Fields

        private string _name;
        private bool _show;
        /// <summary>
        /// Starts fully opaque, so a new image is not see-through before anyone sets Opacity.
        /// </summary>
        private double _opacity = 1.0;
        private WriteableBitmap _image;

        #endregion
        #region Properties

        public string Name
        {
            get => _name;
            set
            {
                // An ordinal comparison is case-sensitive, so renaming "a" to "A" still counts as
                // a change and notifies.
                if (String.Equals(_name, value, StringComparison.Ordinal))
                {
                    return;
                }

                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public bool Show
        {
            get => _show;
            set
            {
                if (_show == value)
                {
                    return;
                }

                _show = value;
                OnPropertyChanged(nameof(Show));
            }
        }

        public double Opacity
        {
            get => _opacity;
            set
            {
                // An exact double comparison: any difference, however small, counts as a change.
                if (_opacity == value)
                {
                    return;
                }

                _opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }

        public WriteableBitmap Image
        {
            get => _image;
            set
            {
                // The static Equals returns true for the same instance, so assigning the bitmap
                // that is already held raises nothing.
                if (Equals(_image, value))
                {
                    return;
                }

                _image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
