using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace VRSolver
{
	/// <summary>
	/// Used to encode the Jobpart's location
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
	public class Location
	{
		/// <summary>
		/// Latitude
		/// </summary>
		[System.Text.Json.Serialization.JsonInclude]
		public double Lat;

		/// <summary>
		/// Longitude
		/// </summary>
		[System.Text.Json.Serialization.JsonInclude]
		public double Long;

		/// <summary>
		/// Index of the Job location in the TravelTime matrix
		/// </summary>
		[System.Text.Json.Serialization.JsonInclude]
		[System.Text.Json.Serialization.JsonRequired]
		public int Index = -1;

		/// <summary>
		/// External ID of the Location to identify location with functions outside of VRSolver
		/// </summary>
		[System.Text.Json.Serialization.JsonInclude]
		public string ID = "";

		/// <summary>
		/// Identifies a Location comprised of lat/long from an outside source
		/// </summary>
		/// <param name="ID">External ID of the Location</param>
		/// <param name="index">The index for the location in the TravelTime matrix</param>
		/// <param name="lat">Latitude of where the job part happens</param>
		/// <param name="lon">Longitude of where the job part happens</param>
		public Location(string ID, int index, double lat, double lon)
		{
			this.ID = ID;
			Index = index;
			Lat = lat;
			Long = lon;
		}

		public Location(int index)
		{
			Index = index;
		}

		public Location()
        {
        }
	}
}
