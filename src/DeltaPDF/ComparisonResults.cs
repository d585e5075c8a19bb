/*
 * Holds the outcome of comparing two files: their paths, a display name, a flag for index-based
 * comparison and a collection of per-page results. Each setter skips unchanged values and raises
 * PropertyChanged, also naming the derived properties that depend on it. Protobuf member numbers
 * mark what is persisted, while derived values are excluded from JSON. Dispose releases every page
 * and then clears the collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ProtoBuf;

namespace PridaLor.DeltaPDF
{
    [ProtoContract]
    [Serializable]
    public class ComparisonResults : IDisposable, INotifyPropertyChanged
    {
        #region Private Fields

        private string _first;
        private string _second;
        private string _displayName;
        private ObservableCollectionEx<PageResults> _pages;
        private bool _comparedByIndex;

        #endregion

        #region Public Properties

        /// <summary>
        /// Protobuf identifies fields by these numbers, so changing one stops existing serialized
        /// data from reading back into the same property.
        /// </summary>
        [ProtoMember(1)]
        public string First
        {
            get { return _first; }
            set
            {
                if (string.Equals(_first, value, StringComparison.Ordinal)) return;

                _first = value;
                // FirstName is computed from First, so its listeners must be told as well.
                OnPropertyChanged("FirstName");
                OnPropertyChanged();
            }
        }

        [ProtoMember(2)]
        public string Second
        {
            get { return _second; }
            set
            {
                if (string.Equals(_second, value, StringComparison.Ordinal)) return;

                _second = value;
                OnPropertyChanged("SecondName");
                OnPropertyChanged();
            }
        }

        [ProtoMember(3)]
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                if (string.Equals(_displayName, value, StringComparison.Ordinal)) return;

                _displayName = value;
                OnPropertyChanged();
            }
        }

        [JsonIgnore]
        public string FirstName => Path.GetFileName(First);

        [JsonIgnore]
        public string SecondName => Path.GetFileName(Second);

        [ProtoMember(4)]
        public ObservableCollectionEx<PageResults> Pages
        {
            get { return _pages; }
            set
            {
                if (Equals(_pages, value)) return;
                _pages = value;
                // NumberOfPages reads Pages.Count, so replacing the collection changes it too.
                OnPropertyChanged("NumberOfPages");
                OnPropertyChanged();
            }
        }

        [ProtoMember(5)]
        public bool ComparedByIndex
        {
            get { return _comparedByIndex; }
            set
            {
                if (_comparedByIndex == value) return;
                _comparedByIndex = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Derived Properties

        [JsonIgnore]
        public int NumberOfPages
        {
            // A null collection counts as zero pages.
            get { return Pages != null ? Pages.Count : 0; }
            set
            {
                if (NumberOfPages == value) return;

                // The list starts empty, so the loop below always builds every page from 1 up to
                // value rather than appending to the current pages.
                List<PageResults> pageResults = new List<PageResults>();

                for (int i = pageResults.Count; i < value; i++)
                {
                    var p = new PageResults();
                    p.Results = this;
                    p.Name = string.Format("Page {0}", pageResults.Count + 1);
                    pageResults.Add(p);
                }

                // For value 3 this yields "Page 1" to "Page 3", with "Page 1" marked IsTop and
                // "Page 3" marked IsBottom; a single page gets both flags. A value of zero or less
                // gives an empty collection, not null.
                if (pageResults.Count > 0)
                {
                    pageResults[0].IsTop = true;
                    pageResults[pageResults.Count - 1].IsBottom = true;
                }

                Pages = new ObservableCollectionEx<PageResults>(pageResults);
                OnPropertyChanged();
            }
        }

        #endregion
        #region Public Methods

        public void Dispose()
        {
            if (Pages != null)
            {
                foreach (PageResults page in Pages)
                {
                    page.Dispose();
                }
            }
            // Assigning through the property raises notifications, and NumberOfPages then reports
            // 0.
            Pages = null;
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Keeps subscribers out of binary serialization of this object.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local means a handler removed after the null check cannot cause a null
            // call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
