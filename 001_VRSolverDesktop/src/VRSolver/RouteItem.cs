/*
 * Represents one stop of a route: its times, durations, distance, loads and the job part it
 * serves. Next and Previous chain the stops into a doubly linked list. All setters and the
 * constructor are internal, so code outside this assembly can only read the values. Job, Label and
 * JobPartIndex read through JobPart, which must be set before they are used.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace VRSolver
{
    [ComVisible(true)]
    public class RouteItem
    {
        private string id;
        private TimeSpan lateTime;
        private RouteItemType itemType;
        private TimeSpan travelTimeToNext;
        private TimeSpan timeBreak;
        private double distanceToNext;
        private TimeSpan timeIdle;    // not service, not travel
        private TimeSpan serviceTime;
        private DateTime arrivalTime;
        private DateTime departureTime;
        private Dictionary<string, double> loadChange;
        private JobPart serviceJobPart;
        private Dictionary<string, double> currentLoad;
        /// <summary>
        /// Next and Previous link the stops of one route in both directions; Index holds a position
        /// kept alongside the links.
        /// </summary>
        private RouteItem nextRouteItem;
        private RouteItem prevRouteItem;
        private int index;

        public string ID 
        {
            get { return id; }
            internal set { id = value; }
        }
        public TimeSpan LateTime 
        {
            get{ return lateTime; }
            internal set { lateTime = value; }
        }
        public RouteItemType ItemType 
        {
            get { return itemType; }
            internal set { itemType = value; }
        }
        public TimeSpan TravelTimeToNext 
        {
            get { return travelTimeToNext; }
            internal set { travelTimeToNext = value; }
        }
        public TimeSpan Break 
        {    
            get { return timeBreak; }
            internal set { timeBreak = value; }
        }
        public double DistanceToNext
        {
            get { return distanceToNext; }
            internal set { distanceToNext = value; }
        }
        /// <summary>
        /// Kept as an alias of IdleTime and returns the same value.
        /// </summary>
        [Obsolete("Use IdleTime instead.")]
        public TimeSpan WaitingTime
        {
            get { return IdleTime; }
        }
        public TimeSpan IdleTime
        {
            get { return timeIdle; }
            internal set { timeIdle = value; }
        }
        public TimeSpan ServiceTime      
        {
            get { return serviceTime; }
            internal set { serviceTime = value; }
        }
        public DateTime ArrivalTime   
        {
            get { return arrivalTime; }
            internal set { arrivalTime = value; }
        }
        public DateTime DepartureTime
        {
            get { return departureTime; }
            internal set { departureTime = value; }
        }
        public Dictionary<string, double> LoadChange
        {
            get { return loadChange; }
            internal set { loadChange = value; }
        }
        public JobPart JobPart
        {
            get { return serviceJobPart; }
            internal set { serviceJobPart = value; }
        }
        /// <summary>
        /// Job, Label and JobPartIndex are not stored here; each is read from JobPart at the time
        /// of the call.
        /// </summary>
        public Job Job
        {
            get { return this.JobPart.Job; }
        }
        public string Label
        {
            get { return this.JobPart.Label; }
        }
        public int JobPartIndex
        {
            get { return this.JobPart.PartIndex; }
        }

        /// <summary>
        /// Keyed by load-type name, like LoadChange.
        /// </summary>
        public Dictionary<string, double> CurrentLoad
        {
            get { return currentLoad; }
            internal set { currentLoad = value; }
        }
        
        public RouteItem Next
        {
            get { return nextRouteItem; }
            internal set { nextRouteItem = value; }
        }
        public RouteItem Previous
        {
            get { return prevRouteItem; }
            internal set { prevRouteItem = value; }
        }

        public int Index
        {
            get { return index; }
            internal set { index = value; }
        }

        internal RouteItem()
        {
        }
    }
}
