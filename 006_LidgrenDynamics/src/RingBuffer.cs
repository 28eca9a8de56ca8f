/*
 * A circular buffer over a fixed array: m_start is the oldest slot and m_count the live entries,
 * with logical index i at (m_start + i) % Capacity. Add, AddNext and Insert overwrite the oldest
 * entry once the buffer is full instead of growing. Most mutators bump m_version, which makes an
 * open Enumerator throw on its next step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Lidgren.Dynamics
{
	public class RingBuffer<T> : ICollection<T>, ICollection, IEnumerable<T> {
		
		// PROPERTIES
		//
		public int Count {
			get { return m_count; }
		}

		public bool IsReadOnly {
			get { return false; }
		}

		public bool IsSynchronized {
			get { return false; }
		}

		public bool IsFixedSize {
			get { return false; }
		}

		public int Capacity {
			get { return m_data.Length; }
		}

		// CONSTRUCTORS
		//
		public RingBuffer(int capacity) {
			m_data = new T[capacity];
		}

		// METHODS
		//
		public int IndexOf(T item) {
			int dataIdx = m_start;
			for (int i = 0; i < m_count; ++i) {
				if (m_data[dataIdx].Equals(item))
					return i;
				dataIdx = ((dataIdx + 1) % m_data.Length);
			}
			return -1;
		}

		public T GetHead() {
			if (m_count < 1)
				throw new IndexOutOfRangeException("RingBuffer is empty!");
			return m_data[m_start];
		}

		public T GetTail() {
			if (m_count < 1)
				throw new IndexOutOfRangeException("RingBuffer is empty!");
			// With capacity 4, m_start 3 and m_count 2, the tail is slot (3 + 2 - 1) % 4 = 0.
			int cIdx = ((m_start + m_count - 1) % m_data.Length);
			return m_data[cIdx];
		}

		public void RemoveHead() {
			if (m_count < 1)
				throw new IndexOutOfRangeException("RingBuffer is empty!");
			m_start = ((m_start + 1) % m_data.Length);
			--m_count;
			++m_version;
		}

		public void RemoveTail() {
			if (m_count < 1)
				throw new IndexOutOfRangeException("RingBuffer is empty!");
			// Only the count shrinks; the slot keeps its object, which AddNext later exposes
			// again.
			--m_count;
			++m_version;
		}

		public void RemoveAt(int index) {
			if (index < 0 || index >= m_count)
				throw new IndexOutOfRangeException();

			// Inline the special case of the head of the queue
			if (index == 0) {
				m_start = ((m_start + 1) % m_data.Length);
				--m_count;
				++m_version;
				return;
			}

			// Adjust the queue upwards, overwriting the item being deleted
			for (int i = index; i < m_count - 1; ++i) {
				m_data[(m_start + i) % m_data.Length] = m_data[(m_start + i + 1) % m_data.Length];
			}
			--m_count;
			++m_version;
		}

		public void Insert(T item, int idx) {
			// Adjust the queue downwards to make room for the inserted item
			int n = (m_count - idx + 1);
			idx = ((m_start + idx) % m_data.Length);
			for (int i = 0; i < n; ++i) {
				T tmp = m_data[idx];
				m_data[idx] = item;
				item = tmp;
				idx = ((idx + 1) % m_data.Length);
			}

			// If we wrote past the end of the queue, move the start index upwards
			if (m_count == m_data.Length) {
				m_start = ((m_start + 1) % m_data.Length);
			}
			else {
				++m_count;
			}
			++m_version;
		}

		public T Dequeue() {
			if (m_count <= 0)
				throw new InvalidOperationException("Buffer is empty");
			T ret = m_data[m_start];
			--m_count;
			m_start = ((m_start + 1) % m_data.Length);
			return ret;
		}

		public T this[int index] {
			get {
				if (index < 0 || index >= m_count)
					throw new IndexOutOfRangeException();
				int idx = ((m_start + index) % m_data.Length);
				return m_data[idx];
			}
			set {
				if (index < 0 || index >= m_count)
					throw new IndexOutOfRangeException();
				int idx = ((m_start + index) % m_data.Length);
				m_data[idx] = value;
			}
		}

		public void Enqueue(T item) {
			Add(item);
		}

		public void Add(T item) {
			int idx = ((m_start + m_count) % m_data.Length);
			m_data[idx] = item;
			// With capacity 3, m_start 0 and m_count 3, the item overwrites slot 0 and m_start
			// becomes 1, so the count stays at 3.
			if (m_count >= m_data.Length) {
				m_start = (++m_start % m_data.Length);
			}
			else {
				++m_count;
			}
			++m_version;
		}

		/// <summary>
		/// Claims the next slot like Add but writes nothing, so the slot keeps whatever object it
		/// last held and the caller fills it through GetTail.
		/// </summary>
		public void AddNext() {
			if (m_count >= m_data.Length) {
				m_start = (++m_start % m_data.Length);
			}
			else {
				++m_count;
			}
			++m_version;
		}

		public void Clear() {
			m_data.Initialize();
			// Start and count are reset so the next Add writes slot 0.
			m_start = 0;
			m_count = 0;
			++m_version;
		}

		public bool Contains(T item) {
			int dataIdx = m_start;
			for (int i = 0; i < m_count; ++i) {
				if (m_data[dataIdx].Equals(item))
					return true;
				dataIdx = ((dataIdx + 1) % m_data.Length);
			}
			return false;
		}

		public void CopyTo(T[] array, int arrayIndex) {
			int dataIdx = m_start;
			for (int i = 0; i < m_count; ++i) {
				array[arrayIndex + i] = m_data[dataIdx];
				dataIdx = ((dataIdx + 1) % m_data.Length);
			}
		}

		void ICollection.CopyTo(Array array, int arrayIndex) {
			int dataIdx = m_start;
			for (int i = 0; i < m_count; ++i) {
				array.SetValue(m_data[dataIdx], arrayIndex + i);
				dataIdx = ((dataIdx + 1) % m_data.Length);
			}
		}

		public bool Remove(T item) {
			int dataIdx = m_start;
			for (int i = 0; i < m_count; ++i) {
				if (m_data[dataIdx].Equals(item)) {
					RemoveAt(i);
					return true;
				}
				dataIdx = ((dataIdx + 1) % m_data.Length);
			}
			return false;
		}

		public IEnumerator<T> GetEnumerator() {
			return new Enumerator<T>(this);
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return new Enumerator<T>(this);
		}

		public object SyncRoot {
			get {
				if (m_syncRoot == null)
					Interlocked.CompareExchange(ref m_syncRoot, new Object(), null);
				return m_syncRoot;
			}
		}

		private static bool IsCompatibleObject(object value) {
			if (!(value is T) && (value != null || typeof(T).IsValueType))
				return false;
			return true;
		}

		[Serializable]
		public struct Enumerator<ET> : IEnumerator<ET> {
			RingBuffer<ET> m_edata;
			int m_eindex;
			int m_eversion;
			ET m_ecurrent;

			internal Enumerator(RingBuffer<ET> data) {
				m_edata = data;
				m_eindex = 0;
				m_eversion = data.m_version;
				m_ecurrent = default(ET);
			}

			public bool MoveNext() {
				if (m_eversion != m_edata.m_version)
					throw new InvalidOperationException("Collection modified during iteration");
				if (m_eindex >= m_edata.m_count)
					return false;
				m_ecurrent = m_edata[m_eindex];
				++m_eindex;
				return true;
			}

			public ET Current {
				get { return m_ecurrent; }
			}

			Object IEnumerator.Current {
				get { return m_ecurrent; }
			}

			public void Dispose() {
			}

			void IEnumerator.Reset() {
				if (m_eversion != m_edata.m_version)
					throw new InvalidOperationException("Collection modified during iteration");
				m_eindex = 0;
				m_ecurrent = default(ET);
			}
		}

		// MEMBERS
		//
		private int m_version;
		private T[] m_data;
		private int m_start;
		private int m_count;

		private object m_syncRoot;
	}
}
