/*
 * Code-behind for an error dialog window that shows an ErrorModel, toggles a details section and
 * copies the full message to the clipboard. Each setter raises PropertyChanged for its own name
 * and for the derived properties computed from it, so bound UI that reads those computed values is
 * refreshed together.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using MahApps.Metro.Controls;

namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml.
    /// </summary>
    public partial class ErrorView : MetroWindow, INotifyPropertyChanged
    {
        #region Fields

        private ErrorModel _error;
        private bool _showDetails;

        #endregion

        #region Properties

        public ErrorModel Error
        {
            get => _error;
            set
            {
                if (Equals(_error, value))
                {
                    return;
                }

                _error = value;
                // ShowDetailsButtonVisibility has no backing field and is computed from Error, so
                // it must be announced whenever Error changes.
                OnPropertyChanged(nameof(ShowDetailsButtonVisibility));
                OnPropertyChanged(nameof(Error));
            }
        }

        public String ShowDetailsButtonText => ShowDetails ? "Hide Details" : "Show Details";

        /// <summary>
        /// Reads Error.Details, so Error must be set before this is evaluated; Hidden keeps the
        /// button's layout space, unlike the Collapsed used for the details.
        /// </summary>
        public Visibility ShowDetailsButtonVisibility => string.IsNullOrWhiteSpace(Error.Details)
            ? Visibility.Hidden
            : Visibility.Visible;

        public bool ShowDetails
        {
            get => _showDetails;
            set
            {
                if (_showDetails == value)
                {
                    return;
                }

                _showDetails = value;
                // Both the button text and the details visibility are derived from ShowDetails, so
                // one toggle announces three names.
                OnPropertyChanged(nameof(ShowDetailsButtonText));
                OnPropertyChanged(nameof(DetailsVisibility));
                OnPropertyChanged(nameof(ShowDetails));
            }
        }

        public Visibility DetailsVisibility => ShowDetails ? Visibility.Visible : Visibility.Collapsed;

        #endregion

        public ErrorView()
        {
            InitializeComponent();
            Title = "Error";
        }

        private void copyToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            // Relies on Error having been assigned; copies the full message, not only what is
            // shown.
            Clipboard.SetText(Error.FullErrorMessage);
        }

        private void showDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDetails = !ShowDetails;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means the null check and the call see the same
            // handler list, even if a subscriber detaches in between.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
