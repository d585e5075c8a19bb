/*
 * An observable collection that adds a range of items in one call and raises change events on the
 * right thread. Any handler whose target is a WPF dispatcher object is called on that object's
 * dispatcher, so UI-bound listeners can take changes made from worker threads.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace PridaLor.DeltaPDF
{
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        public ObservableCollectionEx() : base() { }

        public ObservableCollectionEx(IEnumerable<T> list) : base(list) { }

        /// <summary>
        /// The range goes through Add one item at a time, so listeners get one notification per
        /// item, not one for the whole batch.
        /// </summary>
        public void AddRange(IEnumerable<T> list)
        {
            using (BlockReentrancy())
            {
                foreach (T item in list) Add(item);
            }
        }

        /// <summary>
        /// Overriding the event gives this class its own handler list, which OnCollectionChanged
        /// below walks by hand.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged;
        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            using (BlockReentrancy())
            {
                NotifyCollectionChangedEventHandler eh = CollectionChanged;
                if (eh != null)
                {
                    Delegate[] dlgs = eh.GetInvocationList();
                    foreach (NotifyCollectionChangedEventHandler dlg in dlgs)
                    {
                        // A static handler has a null Target, and a target that is not a
                        // DispatcherObject has no dispatcher, so both run directly on the calling
                        // thread.
                        DispatcherObject dispObj = dlg.Target as DispatcherObject;
                        if (dispObj != null && dispObj.CheckAccess() == false)
                            dispObj.Dispatcher.Invoke(DispatcherPriority.DataBind, dlg, this, e);
                        else
                            dlg(this, e);
                    }
                }
            }
        }
    }
}
