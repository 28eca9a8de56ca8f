/*
 * Holds received states of T ordered by TimeTick and rebuilds a state for any timestamp from them.
 * Timestamps are turned into ticks by dividing by TickSpan. GetState interpolates between the two
 * states around that tick, extrapolates from the last two when the tick lies past the newest, and
 * returns the oldest state when it lies before it.
 */
using System;
using System.Collections.Generic;

namespace Lidgren.Dynamics
{
	public class ProxyStack<T> : IStateStack<T> where T : class, IState<T> {

		public double TickSpan {
			get { return m_tickSpan; }
		}

		// CONSTRUCTORS
		//
		public ProxyStack(T initialState, int maxStates, double tickSpan) {
			m_states = new RingBuffer<T>(maxStates);
			m_states.Add(initialState);
			m_tickSpan = tickSpan;
		}

		public void Initialize(T state) {
			m_states.Clear();
			m_states.Add(state);
		}

		public void Add(T state)
		{
			// If the packet was lost for some reason and we lost synchronicity, insert them in the right order.
			T tail = m_states.GetTail();
			// A newer tick is appended, a tick equal to the tail is dropped, and an older one is
			// slotted into place below.
			if (tail == null || state.TimeTick > tail.TimeTick) {
				m_states.Add(state);
			}
			else if (state.TimeTick == tail.TimeTick) {
				return; // Keep only the first one
			}
			else {
				// The tail is known to be later here, so the scan always finds a state with a
				// larger tick and inserts before it; on a full buffer Insert drops the oldest
				// entry.
				int idx = 0;
				foreach (T iter in m_states) {
					if (iter.TimeTick > state.TimeTick) {
						m_states.Insert(state, idx);
						break;
					}
					idx++;
				}
			}
		}

		public T GetLatestReceivedState() {
			return m_states.GetTail();
		}

		public void Add(double now, IStateChange<T> change) {
			T state = GetState(now);
			change.Apply(state);
			Add(state);
		}

		public T GetState(double timestamp) {
			bool extrapoliete;
			return GetState(timestamp, out extrapoliete);
		}

		/// <summary>
		/// Clones the oldest state to get a destination object, then fills it in place.
		/// </summary>
		public T GetState(double timestamp, out bool extrapolated) {
			T ret;
			T peek = m_states.GetHead();
			ret = peek.Clone();
			GetState(timestamp, out extrapolated, ref ret);
			return ret;
		}

		public void GetState(double timestamp, out bool extrapolated, ref T destination) {
			// Convert into a tick
			uint tick = (uint)(timestamp / m_tickSpan);

			// Interpolate between the previous and next state
			T prev = default(T);
			T next = default(T);
			T curr = m_states.GetHead();
			// Times before the oldest stored state, or negative ones, clamp to the oldest state
			// rather than extrapolating backwards.
			if (tick < curr.TimeTick || timestamp < 0) {
				extrapolated = false;
				curr.CopyTo(ref destination);
				return;
			}

			// The first entry is the head itself, so prev and curr both point at it after the
			// first pass; prev == curr later means only one state was at or before the tick.
			foreach (T iter in m_states) {
				if (iter.TimeTick <= tick) {
					prev = curr;
					curr = iter;
				}
				else {
					next = iter;
					break; // current and next are filled in
				}
			}

			if (next != null) {
				// We're actually between two states now; interpolate!
				double currTimestamp = curr.TimeTick * m_tickSpan;
				double nextTimestamp = next.TimeTick * m_tickSpan;
				// With TickSpan 0.5, states at ticks 10 and 12 and timestamp 5.5 (tick 11):
				// currTimestamp 5.0, nextTimestamp 6.0, t = 0.5.
				float t = (float)((timestamp - currTimestamp) / (nextTimestamp - currTimestamp));
				extrapolated = false;
				curr.Interpolate(next, t, ref destination);
			}
			else {
				if (prev == null || prev == curr) {
					extrapolated = false;
					curr.CopyTo(ref destination);
				}
				else {
					// Equal ticks would make denom zero, so the state is copied instead.
					if (curr.TimeTick == prev.TimeTick) {
						extrapolated = false;
						curr.CopyTo(ref destination);
					}
					else {
						extrapolated = true;
						double currTimestamp = curr.TimeTick * m_tickSpan;
						double prevTimestamp = prev.TimeTick * m_tickSpan;
						double denom = (currTimestamp - prevTimestamp);
						// With TickSpan 0.5, prev at tick 8, curr at tick 10 and timestamp 6.0:
						// denom = 5.0 - 4.0 = 1.0, t = (6.0 - 5.0) / 1.0 = 1.0, one span past
						// curr.
						float t = (float)((timestamp - currTimestamp) / denom);
						curr.Extrapolate(prev, t, ref destination);
					}
				}
			}
		}

		// MEMBERS
		//
		public RingBuffer<T> m_states;
		private double m_tickSpan;
	}
}
