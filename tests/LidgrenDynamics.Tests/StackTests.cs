/*
 * Exercises the Lidgren.Dynamics stacks with a one-dimensional body: prediction with a pending
 * velocity change, correction by an authoritative state, interpolation between received states,
 * and ring-buffer wrap-around. Body and SetVelocity supply cloning, copying, interpolation,
 * extrapolation and whole-tick Advance. Times are passed in seconds, so tick n is n * TickSpan.
 */
using Lidgren.Dynamics;
using Xunit;

namespace LidgrenDynamics.Tests
{
	// A one-dimensional body: position moves by velocity each tick.
	class Body : IState<Body>
	{
		public uint Tick;
		public float Pos, Vel;
		public uint TimeTick { get { return Tick; } }
		public uint ChangeTick { get; set; }
		public Body Clone() { return (Body)MemberwiseClone(); }
		public void CloneFrom(Body s) { Tick = s.Tick; Pos = s.Pos; Vel = s.Vel; ChangeTick = s.ChangeTick; }
		public void CopyTo(ref Body d) { d.CloneFrom(this); }
		public Body Interpolate(Body n, float t) { Body r = Clone(); r.InterpolateInPlace(n, t); return r; }
		public void Interpolate(Body n, float t, ref Body d) { d.CloneFrom(this); d.InterpolateInPlace(n, t); }
		/// <summary>
		/// Only Pos is blended; Tick and Vel stay as they were on this body.
		/// </summary>
		public void InterpolateInPlace(Body n, float t) { Pos += (n.Pos - Pos) * t; }
		public Body Extrapolate(Body p, float t) { Body r = Clone(); Extrapolate(p, t, ref r); return r; }
		/// <summary>
		/// Continues the step from p to this body, scaled by t.
		/// </summary>
		public void Extrapolate(Body p, float t, ref Body d) { d.CloneFrom(this); d.Pos += (Pos - p.Pos) * t; }
		public void Advance(uint n) { Tick += n; Pos += Vel * n; }
		public bool IsSimilar(Body o) { return System.Math.Abs(o.Pos - Pos) < 0.001f; }
	}

	class SetVelocity : IStateChange<Body>
	{
		public uint Tick;
		public float Vel;
		public uint ChangeTick { get { return Tick; } }
		public void Apply(Body s) { s.Vel = Vel; }
		public IStateChange<Body> Clone() { return new SetVelocity { Tick = Tick, Vel = Vel }; }
		public void CopyFrom(IStateChange<Body> c) { SetVelocity s = (SetVelocity)c; Tick = s.Tick; Vel = s.Vel; }
	}

	public class StackTests
	{
		const double TickSpan = 0.1;

		[Fact]
		public void PredictionIsCorrectedByAnEarlierAuthoritativeState()
		{
			PredictionStack<Body> stack = new PredictionStack<Body>(new Body { Vel = 1 }, new SetVelocity(), 8, TickSpan, 0);
			stack.Add(new SetVelocity { Tick = 5, Vel = 2 });
			// Five ticks at speed 1 and then five at speed 2 give 5 + 10 = 15 at tick 10.
			Assert.Equal(15f, stack.GetState(10 * TickSpan, 0).Pos, 3);

			// The server says the body stood at 10 on tick 3: the pending change is replayed on top.
			stack.Add(new Body { Tick = 3, ChangeTick = 3, Pos = 10, Vel = 1 }, 0);
			// Starting from 10 at tick 3, two ticks at speed 1 reach 12 at tick 5, and five ticks
			// at speed 2 then reach 22.
			Assert.Equal(22f, stack.GetState(10 * TickSpan, 0).Pos, 3);
		}

		[Fact]
		public void ProxyInterpolatesBetweenReceivedStates()
		{
			ProxyStack<Body> stack = new ProxyStack<Body>(new Body { Tick = 10, Pos = 0 }, 8, TickSpan);
			stack.Add(new Body { Tick = 14, Pos = 8 });
			// Tick 12 is halfway between ticks 10 and 14, so the position is halfway between 0 and
			// 8.
			Assert.Equal(4f, stack.GetState(12 * TickSpan).Pos, 3);
		}

		[Fact]
		public void RingBufferWrapsOverItsOldestItems()
		{
			RingBuffer<int> ring = new RingBuffer<int>(3);
			for (int i = 1; i <= 5; i++)
				ring.Add(i);
			// With capacity 3, adding 4 and 5 overwrote 1 and 2, and the head is the oldest item
			// left.
			Assert.Equal(new[] { 3, 4, 5 }, ring);
			Assert.Equal(3, ring.GetHead());
		}
	}
}
