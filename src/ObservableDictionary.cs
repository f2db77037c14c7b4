/*
 * Wraps a Dictionary so that changes made through this class raise INotifyCollectionChanged
 * events, letting listeners track added, replaced and removed entries. Reads go straight to the
 * inner dictionary. Writes capture the affected pair before changing it, so the event can carry
 * that pair. A counter shared by OnCollectionChanged, SuppressChangedEvent and ResumeChangedEvent
 * mutes events while it is above zero. FillFrom uses it to bulk-load and then send a single Reset.
 * The inner dictionary and the counter are both data members, so both are serialized.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
  [DataContract( IsReference = true )]
  public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged
  {
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      return myDictionary.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    void ICollection<KeyValuePair<TKey, TValue>>.Add( KeyValuePair<TKey, TValue> item )
    {
      Add( item.Key, item.Value );
    }

    public void Clear()
    {
      // The pairs are copied before clearing so the Remove event can list every removed pair; an
      // empty dictionary gives a zero-length array.
      KeyValuePair<TKey, TValue>[] tmp;
      tmp = new KeyValuePair<TKey, TValue>[Count];
      ( (ICollection<KeyValuePair<TKey, TValue>>)myDictionary ).CopyTo( tmp, 0 );
      myDictionary.Clear();
      OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, tmp ) );
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Contains( KeyValuePair<TKey, TValue> item )
    {
      return myDictionary.Contains( item );
    }

    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex )
    {
      ( (ICollection<KeyValuePair<TKey, TValue>>)myDictionary ).CopyTo( array, arrayIndex );
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Remove( KeyValuePair<TKey, TValue> item )
    {
      // Removes by key only, so the entry goes even if its value differs from item.Value.
      return Remove( item.Key );
    }

    public int Count
    {
      get
      {
        return myDictionary.Count;
      }
    }

    public bool IsReadOnly
    {
      get
      {
        return ( (IDictionary<TKey, TValue>)myDictionary ).IsReadOnly;
      }
    }

    public bool ContainsKey( TKey key )
    {
      return myDictionary.ContainsKey( key );
    }

    public void Add( TKey key, TValue value )
    {
      KeyValuePair<TKey, TValue> tmp;
      tmp = new KeyValuePair<TKey, TValue>( key, value );
      // Dictionary.Add throws on a duplicate key before the event is raised, so listeners see no
      // notification for a failed add.
      myDictionary.Add( key, value );
      OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, tmp ) );
    }

    public bool Remove( TKey key )
    {
      // A missing key returns false without raising any event.
      if( !myDictionary.ContainsKey( key ) ) return false;
      KeyValuePair<TKey, TValue> tmp;
      // The value is read before removal so the Remove event reports the pair that was actually
      // dropped.
      tmp = new KeyValuePair<TKey, TValue>( key, myDictionary[key] );
      bool ret = myDictionary.Remove( key );
      OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, tmp ) );

      return ret;
    }

    public bool TryGetValue( TKey key, out TValue value )
    {
      return myDictionary.TryGetValue( key, out value );
    }

    public TValue this[TKey key]
    {
      get
      {
        return myDictionary[key];
      }
      set
      {
        KeyValuePair<TKey, TValue> tmp;
        tmp = new KeyValuePair<TKey, TValue>( key, value );
        NotifyCollectionChangedEventArgs arg;
        // The action is chosen before the assignment, because afterwards the key always exists and
        // the old value is gone. An existing key raises Replace with the new and old pairs; a new
        // key raises Add.
        if( myDictionary.ContainsKey( key ) )
        {
          KeyValuePair<TKey, TValue> tmpOld;
          tmpOld = new KeyValuePair<TKey, TValue>( key, myDictionary[key] );
          arg = new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Replace, tmp, tmpOld );
        }
        else
        {
          arg = new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, tmp );
        }
        myDictionary[key] = value;
        OnCollectionChanged( arg );
      }
    }

    public ICollection<TKey> Keys
    {
      get
      {
        return myDictionary.Keys;
      }
    }

    public ICollection<TValue> Values
    {
      get
      {
        return myDictionary.Values;
      }
    }

    public event NotifyCollectionChangedEventHandler CollectionChanged;
    protected void OnCollectionChanged( NotifyCollectionChangedEventArgs e )
    {
      // Events are raised only when no suppression is active; the counter lets suppress calls
      // nest.
      if( 0 == suppressChangedEvent )
      {
        if( CollectionChanged != null ) CollectionChanged( this, e );
      }
    }
    private void SuppressChangedEvent()
    {
      ++suppressChangedEvent;
    }
    private void ResumeChangedEvent()
    {
      // Throws on a resume without a matching suppress, which keeps the counter from going
      // negative.
      if( suppressChangedEvent <= 0 )
      {
        throw new System.InvalidOperationException();
      }
      --suppressChangedEvent;
    }

    /// <summary>
    /// Bulk-loads from source with per-item events muted, dropping existing entries first when
    /// clear is true. Values that implement ICloneable are cloned, so those instances are not
    /// shared with source. Other values are stored as they are, and existing keys are overwritten
    /// through the indexer.
    /// </summary>
    public void FillFrom( IDictionary<TKey, TValue> source, bool clear )
    {
      SuppressChangedEvent();
      try
      {
        if( clear )
        {
          Clear();
        }
        foreach( KeyValuePair<TKey, TValue> item in source )
        {
          TValue val = item.Value;
          if( val is System.ICloneable )
          {
            val = (TValue)( (System.ICloneable)val ).Clone();
          }
          this[item.Key] = val;
        }

      }
      finally
      {
        // Runs in finally so a throwing Clone or source enumeration cannot leave events muted for
        // good.
        this.ResumeChangedEvent();
      }
      // One Reset tells listeners to reread the whole collection instead of replaying each change;
      // it is not raised if the load threw.
      OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
    }

    [DataMember]
    private readonly Dictionary<TKey, TValue> myDictionary = new Dictionary<TKey, TValue>();
    [DataMember]
    private int suppressChangedEvent = 0;
  }
}
