using System;

namespace Lidgren.Dynamics
{
	public class PredictionStack<T> : IStateStack<T> where T : IState<T> {

		public double TickSpan {
			get { return m_tickSpan; }
		}

		public T CorrectedState {
			get { return m_correctedState; }
		}

		public T SmoothFromState {
			get { return m_smoothFromState; }
		}

		public int NumChanges {
			get { return m_changes.Count; }
		}

		
		// CONSTRUCTORS
		//
		public PredictionStack(T startingState, IStateChange<T> initalChange, int maxChanges, double tickSpan, double smoothAmount) {
			m_correctedState = startingState.Clone();
			m_smoothFromState = startingState.Clone();

			m_changes = new RingBuffer<IStateChange<T>>(maxChanges);
			// Preallocates one change object per slot and then empties the buffer, so Add(change)
			// can CopyFrom into an existing instance instead of allocating.
			for (int idx = 0; idx < maxChanges; ++idx)
				m_changes.Add(initalChange.Clone());
			while (m_changes.Count > 0)
				m_changes.RemoveTail();

			m_tickSpan = tickSpan;
			m_smoothAmount = smoothAmount;
			// Starts far in the past so no smoothing window is open until the first correction
			// differs.
			m_smoothStarted = Single.MinValue;
		}
	

		// METHODS
		//
		public void ClearChanges() {
			m_changes.Clear();
		}

		public void Unload() {
			m_correctedState = default(T);
			m_smoothFromState = default(T);

			if (m_changes != null)
				m_changes.Clear();
			m_changes = null;
		}

		// NOTE: The state must be AT THE RIGHT STATE for the starting tick of this change. 
		// Meaning: call Advance() and Set() first if necessary.
		public void Add(T state, double now)
		{
			// Don't allow out of order states
			if (state.TimeTick < m_correctedState.TimeTick)
				return;

			// Update the smoothing state, so it's caught up to the authoritative state
			// that precedes the received state.
			if (now >= m_smoothStarted && now < m_smoothStarted + m_smoothAmount)
			{
				// Still in the interpolation range
				float t = (float)((now - m_smoothStarted) / m_smoothAmount);
				// Freezes the smoothing origin at where the blend currently is, so a new
				// correction starts from the displayed value instead of jumping.
				m_smoothFromState.InterpolateInPlace(m_correctedState, t);
			}
			else
			{
				// Move the smoothing state up to match the received state
				m_smoothFromState.CloneFrom(m_correctedState);
			}
			// Replays queued changes up to the received state's tick onto the smoothing state,
			// dropping each one as the authoritative state now covers it.
			while (m_changes.Count > 0)
			{
				// Find the next state change we have to apply to the smoothing state
				IStateChange<T> next = m_changes.GetHead();
				if (next.ChangeTick > state.ChangeTick)
					break;

				// Go ahead and advance the smoothing state to the next state change time, so
				// rearranged objects (like docs) don't glitch.
				if (next.ChangeTick > m_smoothFromState.TimeTick)
					m_smoothFromState.Advance(next.ChangeTick - m_smoothFromState.TimeTick);
				
				next.Apply(m_smoothFromState);
				m_changes.RemoveHead();
			}

			// Brings the smoothing state to the same tick as the received state before the two are
			// compared.
			if (m_smoothFromState.TimeTick < state.TimeTick)
				m_smoothFromState.Advance(state.TimeTick - m_smoothFromState.TimeTick);

			// Record the new authoritative state
			m_correctedState.CloneFrom(state);

			// Don't smooth if they're similar
			if (!m_smoothFromState.IsSimilar(m_correctedState))
				m_smoothStarted = now;
		}

		public void Add(IStateChange<T> change) {
			// Don't allow out of order changes
			if (change.ChangeTick < m_correctedState.ChangeTick)
				return;

			// Add the change to the list
			m_changes.AddNext();
			// Copies into the preallocated slot; when the buffer is full the oldest pending change
			// is overwritten.
			m_changes.GetTail().CopyFrom(change);
		}

		public bool IsSmoothed(double now) {
			return now < m_smoothStarted + m_smoothAmount;
		}

		// Get the predicted state for time "targetTime"
		public T GetState(double targetTime, double now) {
			// Truncates to the whole tick; the remainder becomes the sub-tick fraction below. For
			// example, tickSpan 0.05 and targetTime 1.23 give tick 24 with subT about 0.6.
			uint startTick = (uint)(targetTime / m_tickSpan);

			// Create an interpolator between the two state changes
			T curr;
			if (now >= m_smoothStarted && now < m_smoothStarted + m_smoothAmount) {
				// Still in the interpolation range
				float t = (float)((now - m_smoothStarted) / m_smoothAmount);
				curr = m_smoothFromState.Interpolate(m_correctedState, t);
			}
			else {
				curr = m_correctedState.Clone();
			}

			// Predict forward until we gets to the ending state
			foreach (IStateChange<T> change in m_changes) {
				if (change.ChangeTick > startTick)
					break;
				if (change.ChangeTick > curr.TimeTick)
					curr.Advance(change.ChangeTick - curr.TimeTick);
				change.Apply(curr);
			}
			if (curr.TimeTick < startTick)
				curr.Advance(startTick - curr.TimeTick);

			// Blends toward a state one tick ahead, so the result moves smoothly between tick
			// boundaries.
			double sub = targetTime - startTick * m_tickSpan;
			float subT = (float)(sub / m_tickSpan);
			T next = curr.Clone();
			next.Advance(1);
			curr.InterpolateInPlace(next, subT);
			return curr;
		}

		// MEMBERS
		//
		double m_tickSpan;
		double m_smoothAmount; /* In seconds */

		double m_smoothStarted;
		T m_smoothFromState;

		T m_correctedState;

		RingBuffer<IStateChange<T>> m_changes;
	};
}
