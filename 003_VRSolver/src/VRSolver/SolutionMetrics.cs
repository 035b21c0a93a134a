/*
 * Holds the summary that Solution.GetSolutionMetrics fills through internal setters: violation
 * counts by type, counts of unassigned jobs and job parts, used resources, distance and summed
 * times.
 */
using System;

namespace VRSolver
{
	public class SolutionMetrics
	{
		public TimeSpan DrivingTimeTotal { get; internal set; }

		/// <summary>
		/// Sums the nine violation counts; unassigned jobs and job parts are not included.
		/// </summary>
		public int ErrorCountTotal => PairingConstraintViolationsCount + WindowViolationCount + JobPartOrderingViolationCount + LoadCapacityViolationCount + NonAssignmentViolationCount + FixedAssignmentViolationCount + MaxWorkTimeViolationsCount + MaxDrivingTimeViolationsCount + RoutePositionViolationCount;

		public int FixedAssignmentViolationCount { get; internal set; }

		public TimeSpan IdleTimeTotal { get; internal set; }

		public int JobPartOrderingViolationCount { get; internal set; }

		public TimeSpan JobTimeTotal { get; internal set; }

		public TimeSpan LateTimeTotal { get; internal set; }

		public int LoadCapacityViolationCount { get; internal set; }

		public int MaxDrivingTimeViolationsCount { get; internal set; }

		public int MaxWorkTimeViolationsCount { get; internal set; }

		public int NonAssignmentViolationCount { get; internal set; }

		public int PairingConstraintViolationsCount { get; internal set; }

		/// <summary>
		/// Alias that returns JobPartOrderingViolationCount.
		/// </summary>
		[Obsolete("Use JobPartOrderingViolationCount instead.")]
		public int PrecedenceViolationCount => JobPartOrderingViolationCount;

		public int ResourceCount { get; internal set; }

		public int RoutePositionViolationCount { get; internal set; }

		/// <summary>
		/// Distance summed only over routes that hold more than breaks.
		/// </summary>
		public double TotalDistance { get; internal set; }

		/// <summary>
		/// Counts job parts that no route walk reached, which can differ from UnassignedJobsCount,
		/// a count of whole jobs.
		/// </summary>
		public int UnassignedJobPartsCount { get; internal set; }

		public int UnassignedJobsCount { get; internal set; }

		/// <summary>
		/// Alias that returns IdleTimeTotal.
		/// </summary>
		[Obsolete("Use IdleTimeTotal instead.")]
		public TimeSpan WaitingTimeTotal => IdleTimeTotal;

		public int WindowViolationCount { get; internal set; }

		public TimeSpan WorkTimeTotal { get; internal set; }

		public SolutionMetrics()
		{
		}
	}
}
