/*
 * Mirrors a model LogItemCollection into a read-only observable list of LogItemViewModel wrappers
 * for binding. The constructor copies the current items and subscribes to model changes. Each Add
 * or Remove notification is posted to the synchronization context captured at construction, so the
 * list changes only on that context.
 */
using Telvanex.CommonViewModel;
using Telvanex.LogCollection.Model;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;

namespace Telvanex.LogCollection.ViewModel
{
   public class LogCollectionViewModel : BaseViewModel
   {
      private readonly SynchronizationContext _SyncContext;
      private readonly ObservableCollection<LogItemViewModel> _collectionRw = [];
      public ReadOnlyObservableCollection<LogItemViewModel> Collection { get; }

      public LogCollectionViewModel( LogItemCollection collection )
      {
         // Captured from the constructing thread, so construct this on the thread that should
         // apply list changes.
         _SyncContext = SynchronizationContext.Current;
         Collection = new ReadOnlyObservableCollection<LogItemViewModel>( _collectionRw );
         collection.CollectionChanged += ModelCollectionChanged;

         // Add initial content
         foreach( var item in collection )
         {
            _collectionRw.Add( new LogItemViewModel( item ) );
         }
      }

      private void ModelCollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
      {
         // Only Add and Remove are mirrored; other actions leave the list unchanged.
         switch( e.Action )
         {
            case NotifyCollectionChangedAction.Add:
               _SyncContext.Post( o =>
               {
                  foreach( var i in e.NewItems )
                  {
                     if( i is LogItem item )
                     {
                        _collectionRw.Add( new LogItemViewModel( item ) );
                     }
                  }
               }, null );
               break;
            case NotifyCollectionChangedAction.Remove:
               _SyncContext.Post( o =>
               {
                  var Count = e.OldItems.Count;
                  var StartingIndex = e.OldStartingIndex;
                  // Each RemoveAt shifts later items down, so removing repeatedly at one index
                  // clears a contiguous run: three old items at index 2 remove positions 2, 3 and
                  // 4.
                  while( Count > 0 )
                  {
                     _collectionRw.RemoveAt( StartingIndex );
                     Count--;
                  }
               }, null );
               break;
         }
      }
   }

   public sealed class LogItemViewModel( LogItem item )
   {
      /// <summary>
      /// Formatted once at creation, with a 24-hour clock.
      /// </summary>
      public string TimeStamp { get; } = item.TimeStamp.ToString( "yyyy-MM-dd HH:mm:ss" );
      public string Message { get; } = item.Message;
   }
}
