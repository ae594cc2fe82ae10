using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace SimpleCallerCalleeByScokets
{
    /// <summary>Async Observable Collection, to be used in WPF ListBoxs, DataGrid, Treeviews, BindedCollections instead of ObservableCollection because ObservableCollection is observing collection cahanges in Main Thread, but this collection will raise binded events ASYNC</summary>
    /// <typeparam name="T">Type of collection object. You can bind database entities etc.</typeparam>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Captures the context of the creating thread; when created on the UI thread, events from
        /// other threads are posted back to it.
        /// </summary>
        private SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        /// <summary>Async Observable Collection, to be used in WPF ListBoxs, DataGrid, Treeviews, BindedCollections instead of ObservableCollection because ObservableCollection is observing collection cahanges in Main Thread, but this collection will raise binded events ASYNC</summary>
        public AsyncObservableCollection()
        {
        }

        /// <summary>Async Observable Collection, to be used in WPF ListBoxs, DataGrid, Treeviews, BindedCollections instead of ObservableCollection because ObservableCollection is observing collection cahanges in Main Thread, but this collection will raise binded events ASYNC</summary>
        /// <param name="list">If you want to create Async Observable Collection by passing an IEnumerable list as parameter</param>
        public AsyncObservableCollection(IEnumerable<T> list)
            : base(list)
        {
        }

        /// <summary>
        /// Events raised on the creating context fire at once; from any other thread they are
        /// posted and fire later, after the change has already happened.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // When the collection is created with no synchronization context, this field is null,
            // and a change on another thread fails at Post.
            if (SynchronizationContext.Current == _synchronizationContext)
            {
                // Execute the PropertyChanged event on the current thread
                RaiseCollectionChanged(e);
            }
            else
            {
                // Raises the PropertyChanged event on the creator thread
                _synchronizationContext.Post(RaiseCollectionChanged, e);
            }
        }

        private void RaiseCollectionChanged(object param)
        {
            // We are in the creator thread, call the base implementation directly
            base.OnCollectionChanged((NotifyCollectionChangedEventArgs)param);
        }

        /// <summary>
        /// Same marshalling as OnCollectionChanged, so Count and Item[] notifications reach the UI
        /// thread as well.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (SynchronizationContext.Current == _synchronizationContext)
            {
                // Execute the PropertyChanged event on the current thread
                RaisePropertyChanged(e);
            }
            else
            {
                // Raises the PropertyChanged event on the creator thread
                _synchronizationContext.Post(RaisePropertyChanged, e);
            }
        }

        private void RaisePropertyChanged(object param)
        {
            // We are in the creator thread, call the base implementation directly        
            base.OnPropertyChanged((PropertyChangedEventArgs)param);
        }
    }
}
