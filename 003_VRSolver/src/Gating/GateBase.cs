/*
 * Defines a three-argument acceptance test; NullAcceptance passes only feasible input where
 * DoubleComparer.IsLess(tolValue, violation) holds.
 */
namespace Gating
{
	internal abstract class GateBase
	{
		internal abstract bool Evaluate(bool feasibility, double violation, double tolValue);
	}

	internal class NullAcceptance : GateBase
	{
		internal override bool Evaluate(bool feasibility, double violation, double tolValue)
		{
			return feasibility && DoubleComparer.IsLess(tolValue, violation);
		}
	}
}
