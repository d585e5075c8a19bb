/*
 * Counts unsaved changes for each markup layer file and raises an event only when the tracker
 * moves between having no changes and having some. AddChange and RemoveChange act on whichever
 * file CurrentMarkupLayerFileName names when they are called, so the name must be set first; a
 * blank or whitespace name makes both calls do nothing. ResetChanges clears every count and the
 * name together.
 */
using System;
using System.Collections.Generic;

namespace PridaLor.DeltaPDF.GUI.Utils
{
    public class MarkupLayerChangeTracker
    {
        #region Fields

        /// <summary>
        /// Holds only counts of one or more, since a file whose count would reach zero is removed;
        /// so a non-empty dictionary means some file has changes.
        /// </summary>
        private Dictionary<String, int> layerChangeCounts;
        private Boolean hasChanges;

        #endregion

        #region Events

        public event EventHandler HasChangedValueChanged;

        #endregion

        #region Properties

        public Boolean HasChanges
        {
            get { return this.hasChanges; }
            private set
            {
                // Compares before storing, so repeated assignments of the same value raise no
                // event.
                Boolean changed = hasChanges != value;
                this.hasChanges = value;

                if (changed)
                    this.HasChangedValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public String CurrentMarkupLayerFileName { get; set; }

        #endregion

        #region Constructor

        public MarkupLayerChangeTracker()
        {
            this.layerChangeCounts = new Dictionary<string, int>();
        }

        #endregion

        public void AddChange()
        {
            if (String.IsNullOrWhiteSpace(this.CurrentMarkupLayerFileName))
                return;

            if (!this.layerChangeCounts.ContainsKey(this.CurrentMarkupLayerFileName))
            {
                this.layerChangeCounts.Add(this.CurrentMarkupLayerFileName, 1);
                // Only a file's first change can alter the overall state; later changes just add
                // one to its count.
                this.UpdateHasChangedValue();
            }
            else
                this.layerChangeCounts[this.CurrentMarkupLayerFileName]++;
        }

        public void RemoveChange()
        {
            if (String.IsNullOrWhiteSpace(this.CurrentMarkupLayerFileName))
                return;

            int value;
            if (this.layerChangeCounts.TryGetValue(this.CurrentMarkupLayerFileName, out value))
            {
                // Two adds and then two removes go 1, 2, 1, then removal of the entry; removing a
                // file with no entry is ignored, so counts never go negative.
                if (value == 1)
                {
                    this.layerChangeCounts.Remove(this.CurrentMarkupLayerFileName);
                    this.UpdateHasChangedValue();
                }
                else
                    this.layerChangeCounts[this.CurrentMarkupLayerFileName]--;
            }
        }

        public void ResetChanges()
        {
            this.CurrentMarkupLayerFileName = "";
            this.layerChangeCounts.Clear();
            this.UpdateHasChangedValue();
        }

        #region Methods

        private void UpdateHasChangedValue()
        {
            this.HasChanges = this.layerChangeCounts.Count > 0;
        }

        #endregion
    }
}
