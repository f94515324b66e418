/*
 * Holds items in first-in, first-out order, each stamped with the local time when enqueued, so
 * that Dequeue can skip entries that waited too long.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Beldenix {
  public class SynchronizedQueue<T> {
    private Queue<DatedItem<T>> queue;

    public SynchronizedQueue() {
      queue = new Queue<DatedItem<T>>();
    }

    public int Count {
      get { return queue.Count; }
    }

    public bool IsEmpty() {
      return queue.Count == 0;
    }

    public void Enqueue(T item) {
      queue.Enqueue(new DatedItem<T>(item, DateTime.Now));
    }

    /// <summary>
    /// Discards stale items until a fresh one turns up; age is truncated to whole seconds, so with
    /// the default 600 an item 600.9 seconds old is discarded. Returns default(T) when nothing
    /// fresh remains.
    /// </summary>
    public T Dequeue(int elapsedTimeInSeconds = 600) {
      while (queue.Count > 0) {
        var dequeued = queue.Dequeue();
        if ((int)(DateTime.Now - dequeued.dateTime).TotalSeconds < elapsedTimeInSeconds) {
          return dequeued.item;
        }
      }

      return default;
    }
  }

  internal struct DatedItem<T> {
    private readonly DateTime _dateTime;
    private readonly T _item;

    public DatedItem(T item, DateTime dateTime) {
      _item = item;
      _dateTime = dateTime;
    }

    public DateTime dateTime => _dateTime;

    public T item => _item;
  }
}
