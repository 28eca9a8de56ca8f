/*
 * Keeps an authoritative history of states of T in a fixed-capacity ring buffer whose tail is the
 * current state. Each change or tick advance claims the next ring slot, copies the previous tail
 * into it, then mutates it. Pooled clones are reused this way, so GetState hands callers a copy
 * while PeekState exposes the live tail.
 */
namespace Lidgren.Dynamics {
	public class AuthoritativeStack<T> : IStateStack<T> where T : IState<T>, new() {

		public double TickSpan {
			get { return m_tickSpan; }
		}

		// CONSTRUCTORS
		//
		public AuthoritativeStack(T initialState, int maxStates, double tickSpan) {
			m_tickSpan = tickSpan;
			m_states = new RingBuffer<T>(maxStates);

			// Fills every slot with its own clone and then trims back to one entry; RemoveTail
			// only lowers the count, so the later slots keep their objects for AddNext and
			// CloneFrom to reuse without allocating.
			for (int idx = 0; idx < maxStates; ++idx)
				m_states.Add(initialState.Clone());
			while (m_states.Count > 1)
				m_states.RemoveTail();
		}		
		
		// METHODS
		//
		public virtual void Add(IStateChange<T> change) {
			// The previous tail is captured before AddNext, because when the buffer is full
			// AddNext moves the start forward and the new tail slot is the oldest entry.
			T prev = m_states.GetTail();
			m_states.AddNext();
			m_states.GetTail().CloneFrom(prev);
			change.Apply(m_states.GetTail());
		}

		public virtual void Add(T state) {
			m_states.Add(state);
		}

		public T GetState() {
			return m_states.GetTail().Clone();
		}

		public T PeekState() {
			return m_states.GetTail();
		}

		public void Advance(uint numTicks) {
			T prev = m_states.GetTail();
			m_states.AddNext();
			T curr = m_states.GetTail();
			curr.CloneFrom(prev);
			m_states.GetTail().Advance(numTicks); // Treat as a step
		}

		public void Clear() {
			m_states.Clear();
		}

		// MEMBERS
		//
		private double m_tickSpan;
		private RingBuffer<T> m_states;
	};
}
