/*
 * Defines the contracts the stacks rely on. A state reports the tick it stands for, can be copied,
 * blended with another by a fraction t, and stepped forward by whole ticks. A change carries the
 * tick it applies at and mutates a state in place.
 */
namespace Lidgren.Dynamics {
	public interface IStateChange<T> where T : IState<T> {
		uint ChangeTick { get; }

		void Apply(T toState);
		IStateChange<T> Clone();
		void CopyFrom(IStateChange<T> sourceChange);
	};

	public interface IStateStack<T> {		
		double TickSpan { get; }
	};


	public interface IState<T> {
		uint TimeTick { get; }
		uint ChangeTick { get; set; }

		// Note: CloneFrom() doesn't really belong here, but it's here because of the PredictionStack implementation.
		T Clone();
		void CloneFrom(T source);
		void CopyTo(ref T destination);

		T Interpolate(T nextState, float t);
		void Interpolate(T nextState, float t, ref T destination);
		void InterpolateInPlace(T nextState, float t);

		T Extrapolate(T previousState, float t);
		void Extrapolate(T previousState, float t, ref T destination);

		/// <summary>
		/// Stepping forward is expected to raise TimeTick by numTicks, which the stacks use to
		/// catch a state up to a change's tick.
		/// </summary>
		void Advance(uint numTicks);

		bool IsSimilar(T otherState);
	};
}
