/*
 * Stores amounts per load type in a double array and checks them against limits one element at a
 * time, using the tolerance comparer.
 */
using System;
using System.Text.Json.Serialization;

namespace Gating
{
	/// <summary>
	/// The load values, indexed by load type
	/// </summary>
	internal class LoadVector
	{
		public override string ToString()
		{
			if(Values.Length == 0) { return "-"; }
			System.Text.StringBuilder @out = new System.Text.StringBuilder();
			for(int i = 0; i < Values.Length; i++)
			{
				@out.Append(Values[i]);
				if(i + 1 < Values.Length) { @out.Append(","); }
			}
			return @out.ToString();
		}

		internal double[] Values = new double[0];

		internal static void AddInto(double[] left, double[] right)
		{
			for(int i = 0; i < left.Length; i++)
			{
				left[i] += right[i];
			}
		}

		/// <summary>
		/// Only the first left.Length entries are compared, so right must be at least that long; an
		/// amount that exceeds its limit by no more than Tolerance still fits.
		/// </summary>
		internal static bool FitsWithin(double[] left, double[] right)
		{
			for(int i = 0; i < left.Length; i++)
			{
				if(DoubleComparer.IsGreater(left[i], right[i]))
				{
					return false;
				}
			}
			return true;
		}

		internal bool FitsWithin(LoadVector other)
		{
			for(int i = 0; i < Values.Length; i++)
			{
				if(DoubleComparer.IsGreater(Values[i], other.Values[i]))
				{
					return false;
				}
			}
			return true;
		}

		internal void Resize(int newLength)
		{
			Array.Resize(ref Values, newLength);
		}
	}
}
