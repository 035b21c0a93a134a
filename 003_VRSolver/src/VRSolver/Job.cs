using System;

namespace VRSolver
{
	/// <summary>
	/// A job, consists of one or more cargo loads, which are the job parts
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
	public class Job
	{
		/// <summary>
		/// Job specific ID
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public string ID { get; set; } = null!;

		/// <summary>
		/// JobParts, must be in order
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public JobPart[] Parts { get; set; } = null!;

		/// <summary>
		/// Index in Problem.Jobs
		/// </summary>
		internal int Index { get; set; }

		/// <summary>
		/// Weight per full Job if not assigned
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public double UnassignedWeight { get; set; } = 100000.0;

	}

	public class JobInsertion
	{
		Gating.InsertionCandidate candidate;

		double value;

		Job? job;

		internal JobInsertion(Gating.InsertionCandidate candidate, double value, Job? job)
		{
			this.candidate = candidate;
			this.value = value;
			this.job = job;
		}

		/// <summary>
		/// Is there a valid Routing that visits this Job and is within the weight and volume constraints of the Resource?
		/// </summary>
		public bool IsFeasible
		{
			get
			{
				return candidate.IsFeasible;
			}
		}

		/// <summary>
		/// The difference that this Routing has on the object function. 
		/// It depends on the other Jobs that are assigned to the Resource and the distances between these Jobs.
		/// </summary>
		public double ObjectiveFunctionChange
		{
			get
			{
				return value;
			}
		}

		/// <summary>
		/// Inserts the job into the route as evaluated by this insertion
		/// </summary>
		public void DoInsert()
		{
			if(candidate.IsFeasible)
			{
				candidate.Route.AssignJobParts(job!, candidate.Sequence, candidate.Cost);
			}
		}
	}
}
