using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VRSolver {
	/// <summary>
	/// Defines an individual part of a Job, which can be a Pickup or delivery etc.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
	public class JobPart {
		/// <summary>
		/// Unique ID for this JobPart
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public string ID { get; set; } = "";

		/// <summary>
		/// Index of this JobPart in the Parts array of its Job
		/// </summary>
		internal int PartIndex;

		/// <summary>
		/// The Job this JobPart belongs to
		/// </summary>
		internal Job? Job { get; set; }

		/// <summary>
		/// The<see cref="Location"/> where this JobPart happens
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public Location Loc { get; set; } = new Location(-1);

		/// <summary>
		/// A user definable long descriptive label - free text
		/// </summary>
		public string Label { get; set; } = "";

		/// <summary>
		/// An externally useful ID.
		/// </summary>
		public string ExternalID { get; set; } = "";

		/// <summary>
		/// The side effect this JobPart has on the vehicles loads
		/// </summary>
		public Dictionary<string, double> LoadChange { get; set; } = new Dictionary<string, double>();

		/// <summary>
		/// Loads internal representation
		/// </summary>
		internal Gating.LoadVector Loads { get; set; } = new Gating.LoadVector();

		/// <summary>
		/// Job time in ticks
		/// </summary>
		internal long JobTimeTicks;

		/// <summary>
		/// Time window start in Ticks
		/// </summary>
		internal long WindowStartTicks;

		/// <summary>
		/// Time window close in ticks
		/// </summary>
		internal long WindowEndTicks;

		/// <summary>
		/// Soft time window close in ticks
		/// </summary>
		internal long SoftWindowEndTicks;

		/// <summary>
		/// Time window start time
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public DateTime WindowOpen {
			get { return new DateTime(WindowStartTicks); }
			set { WindowStartTicks = value.Ticks; }
		}

		/// <summary>
		/// Time window end time
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public DateTime WindowClose {
			get { return new DateTime(WindowEndTicks); }
			set { WindowEndTicks = value.Ticks; }
		}

		/// <summary>
		/// Soft time window end time, should be the same or after WindowClose
		/// </summary>
		public DateTime SoftWindowClose {
			get { return new DateTime(SoftWindowEndTicks); }
			set { SoftWindowEndTicks = value.Ticks; }
		}

		/// <summary>
		/// Whether the soft time window is used or not
		/// </summary>
		public bool SoftWindowIsUsed { get; set; } = false;

		/// <summary>
		/// Time to complete the Part, without travel time
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		public TimeSpan JobTime {
			get { return new TimeSpan(JobTimeTicks); }
			set { JobTimeTicks = value.Ticks; }
		}

		/// <summary>
		/// Defines the Position of the Part in the route solution
		/// </summary>
		public RoutePosition Position { get; set; } = RoutePosition.BetweenStartAndEnd;

		/// <summary>
		/// Defines if the JobPart has a special type
		/// </summary>
		public SpecialType Type { get; set; }

		public enum SpecialType {
			/// <summary>
			/// The job part has no special type
			/// </summary>
			None,

			/// <summary>
			/// The JobPart is a BreakWindow
			/// </summary>
			BreakWindow
		}

		/// <summary>
		/// Defines in which part of the Routing this JobPart is executed
		/// </summary>
		public enum RoutePosition : int {
			/// <summary>
			/// Default between start and end of route
			/// </summary>
			BetweenStartAndEnd = 0,
			/// <summary>
			/// After the end, used for route setup times etc.
			/// </summary>
			AfterEndNoLocation = 1
		}

		/// <summary>
		/// Is true if the JobPart is placed after the end without location or is a BreakWindow
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		public bool HasNoLocation {
			get {
				return Position == RoutePosition.AfterEndNoLocation || Type == SpecialType.BreakWindow;
			}
		}

		internal long GetJobTime(Resource resource) {
			// rounds service times with negative or positive time multipliers because resources use the converted values
			// and if the value is just cast to long it just cuts of the fractional part.
			double time = JobTimeTicks * resource.ServiceTimeMultiplier;
			return (long)(time + (time >= 0 ? 0.5 : -0.5));
		}

		internal bool IsArrivalFeasible(long arrivalTime) {
			return WindowEndTicks >= arrivalTime;
		}

		/// <summary>
		/// For debugging
		/// </summary>
		public override string ToString() {
			return $"{Job!.Index}[{PartIndex}][{Loads?.ToString()}]";
		}
	}
}
