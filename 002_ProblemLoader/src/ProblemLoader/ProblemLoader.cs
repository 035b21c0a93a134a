/*
 * Builds a VRSolver.Problem from files on disk, picking a parser from the file name and filling
 * the problem with locations, a travel-time matrix, resources, jobs made of ordered parts, and
 * assignment constraints. LoadInstance is the single dispatcher. JSON, .vrs and .problem files go
 * to VRSolver.Problem.Load or to the JSON planning-export reader. Any other name is routed by
 * prefix or substring to a reader for a tab-separated layout, and some of these readers take fixed
 * sibling files from the same directory. Every reader gives each location an index equal to its
 * position in a list and sizes a one-slice TravelTime matrix from the final count, so those
 * indexes address its rows and columns. Times in the files are offsets or tick counts turned into
 * DateTime values against a base date, and travel durations become 100-nanosecond ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ProblemLoader
{
    /// <summary>
    /// Carries no fields. Each loader keeps its locations, matrix, jobs and resources in locals and
    /// returns a new Problem, so one instance can load any number of files in turn.
    /// </summary>
    public class ProblemLoader
    {
        /// <summary>
        /// Picks a reader from the file name alone, testing in a fixed order: known extensions
        /// first, then a 'demo' prefix, a 'prob' prefix, '_v1_' anywhere, '_v2_' anywhere, and
        /// everything else as the LiLim layout. The first match wins, so 'prob_v1_a.txt' is read by
        /// LoadRopke and 'demo_v2_b.txt' by LoadDemo. The directory part of the path plays no part
        /// in the choice, though several readers open sibling files next to it.
        /// </summary>
        public VRSolver.Problem LoadInstance(string fileName)
        {
            // Load instances directly from Solomon or Li & Lim files

            string fileNameOnly = Path.GetFileName(fileName);
            // Extension tests ignore case, so 'Plan.JSON' and 'plan.json' both take this branch.
            // The .vrs and .problem files skip the JSON probe and go straight to
            // VRSolver.Problem.Load.
            if (fileNameOnly.EndsWith(".vrs", StringComparison.OrdinalIgnoreCase) ||
                fileNameOnly.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || fileNameOnly.EndsWith(".problem", StringComparison.OrdinalIgnoreCase))
            {
                if (fileNameOnly.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // The try also wraps the call to LoadSyvilinData. A planning export that fails
                    // part-way through parsing is therefore retried as an ordinary problem file
                    // instead of surfacing its own exception.
                    try
                    {
                        dynamic json;
                        using (StreamReader streamReader = File.OpenText(fileName))
                        {
                            using (JsonTextReader reader = new JsonTextReader(streamReader))
                            {
                                JsonSerializer serializer = new JsonSerializer();
                                // Deserializing without a target type gives a Newtonsoft token
                                // tree. Reading it through dynamic lets the next check ask for a
                                // property by name without any declared schema.
                                json = serializer.Deserialize(reader);
                            }
                        }
                        // On a JSON object a missing PlanningParameters property reads as null,
                        // which picks the normal loader. A root that is not an object can make
                        // this member access throw, which lands in the catch below with the same
                        // outcome. Whichever loader is chosen parses the file again from the
                        // start.
                        if (json.PlanningParameters != null)
                        {
                            // load planning export file
                            return LoadSyvilinData(fileName);
                        }
                        else
                        {
                            // try normal file
                            return VRSolver.Problem.Load(fileName);
                        }
                    }
                    catch (Exception)
                    {
                        // It failed to find 'PlanningParameters' so simply try loading it as a normal problem
                        return VRSolver.Problem.Load(fileName);
                    }
                }
                else
                {
                    // Files ending in .vrs or .problem are passed through unchanged to
                    // VRSolver.Problem.Load.
                    return VRSolver.Problem.Load(fileName);
                }
            }
            else if (fileNameOnly.StartsWith("demo", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when no known extension matched. 'DemoJobs.txt' qualifies because
                // the prefix test ignores case. LoadDemo uses the name only to find the directory,
                // then reads Resource.txt, Jobs.txt and Matrix.txt from there.
                return LoadDemo(fileName);
            }
            else if (fileNameOnly.StartsWith("prob", StringComparison.OrdinalIgnoreCase))
            {
                // A 'prob' prefix in any case routes to LoadRopke, which reads only this one file.
                return LoadRopke(fileName);
            }
            else if (fileNameOnly.Contains("_v1_"))
            {
                // '_v1_' is matched case-sensitively anywhere in the name. Load_tc_Ver1 uses the
                // path only to locate its directory and reads fixed file names there.
                return Load_tc_Ver1(fileName);
            }
            else if (fileNameOnly.Contains("_v2_"))
            {
                // Tested after '_v1_', so a name holding both markers is read as version 1.
                return Load_tc_Ver2(fileName);
            }
            else
            {
                // Fallback for every other name, including names without an extension, so any
                // unrecognised file is parsed in the LiLim tab-separated layout.
                return LoadLiLim(fileName);
            }
        }

        /// <summary>
        /// Builds a problem from a planning-export JSON file with TravelTimes, Resources and
        /// Activities arrays. Locations are never listed on their own: they exist only as
        /// CoordinateCode strings in the travel-time list, and GetRand derives a latitude and
        /// longitude from each code. Every shift of every resource becomes one solver resource, and
        /// each Normal or Fixed activity becomes a one-part job. All numeric times in the file are
        /// read as DateTime or TimeSpan tick counts.
        /// </summary>
        private VRSolver.Problem LoadSyvilinData(string fileName)
        {
            dynamic json;
            using (StreamReader streamReader = File.OpenText(fileName))
            {
                using (JsonTextReader reader = new JsonTextReader(streamReader))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    json = serializer.Deserialize(reader);
                }
            }
            // Every job gets this unassigned weight and every resource this use cost. Leaving a
            // job out is therefore priced at 1e9, while using a shift costs nothing.
            double UnassignedWeight = 1e9;
            double UseCost = 0;
            List<string> jobiids = new List<string>();
            List<string> resourceiids = new List<string>();
            Dictionary<string, VRSolver.Location> locations = new Dictionary<string, VRSolver.Location>();
            CultureInfo locale = new CultureInfo("en-GB");
            // Only the distance total gets a non-zero weight here. The distances stored below are
            // travel durations expressed in minutes.
            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalWorkTimeWeight = 0.0,
                TotalLatenessWeight = 0.0,
                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = true
            };
            Dictionary<string, Dictionary<string, long>> travelDuration = new Dictionary<string, Dictionary<string, long>>();
            // Fallback ranges used by GetRand when a coordinate code cannot be read as 'lat,lon':
            // latitudes fall in [52, 53) and longitudes in [-2, 0).
            double latMax = 53, latMin = 52, lonMax = 0.0, lonMin = -2.0;
            // The fixed seed makes fallback coordinates repeat from run to run for the same file.
            // Each failed parse consumes one draw, so the values also depend on the order in which
            // codes first appear.
            Random rand = new Random(1);
            // This first pass only discovers locations, because the matrix cannot be allocated
            // until their number is known.
            foreach (dynamic travelTime in json.TravelTimes)
            {
                string location1Name = travelTime.CoordinateCodeFrom, location2Name = travelTime.CoordinateCodeTo;
                long duration = travelTime.Duration;

                // A code gets its index the first time it is seen, in either column. Indexes
                // therefore run 0, 1, 2, ... in order of first appearance and match the matrix
                // rows.
                if (!locations.ContainsKey(location1Name))
                    locations.Add(location1Name, new VRSolver.Location(location1Name, locations.Count, GetRand(rand, latMax, latMin, location1Name, 0), GetRand(rand, lonMax, lonMin, location1Name, 1)));
                if (!locations.ContainsKey(location2Name))
                    locations.Add(location2Name, new VRSolver.Location(location2Name, locations.Count, GetRand(rand, latMax, latMin, location2Name, 0), GetRand(rand, lonMax, lonMin, location2Name, 1)));
            }
            // One time slice whose rows and columns follow the location indexes. Pairs never
            // listed in TravelTimes stay null until the loop below counts them.
            VRSolver.TravelTime[,,] tt = new VRSolver.TravelTime[1, locations.Count, locations.Count];   // travel time and distance from depot to each job

            // The second pass fills the matrix. A pair listed twice keeps the later entry.
            foreach (dynamic travelTime in json.TravelTimes)
            {
                string location1Name = travelTime.CoordinateCodeFrom, location2Name = travelTime.CoordinateCodeTo;
                long duration = travelTime.Duration;

                int index1 = locations[location1Name].Index, index2 = locations[location2Name].Index;
                // Duration is read as ticks, and the distance field is that duration divided by
                // 0.6e9 ticks, which is travel minutes. For example, 12,000,000,000 ticks gives a
                // 20-minute TimeSpan and a distance of 20.
                tt[0, index1, index2] = new VRSolver.TravelTime(new TimeSpan(duration), duration / 0.6e9);
            }
            // Add zero values along diagonal and check for missing times between locations
            int missing = 0;
            // Runs before SetTravelTimes, so the matrix handed over already has zero self-travel.
            // Off-diagonal gaps are only counted for the warning and stay null.
            for (int i = 0; i < locations.Count; i++)
            {
                tt[0, i, i] = new VRSolver.TravelTime(TimeSpan.FromTicks(0), 0.0);
                for (int j = 0; j < locations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (tt[0, i, j] == null)
                        missing++;
                }
            }
            // Missing pairs are reported but loading continues.
            if (missing > 0)
                Console.WriteLine("Warning: Missing " + missing + " travel times from matrix");

            // Solver uses this time matrix, set those times
            rl.SetTravelTimes(tt);


            // Each shift, not each resource, becomes a solver resource, so a person with three
            // shifts yields three resources keyed by shift code. If a start or finish code never
            // appeared in TravelTimes, the dictionary lookup throws KeyNotFoundException. The
            // catch in LoadInstance turns that into a retry with VRSolver.Problem.Load.
            foreach (dynamic resource in json.Resources)
            {
                foreach (dynamic shift in resource.Shifts)
                {
                    // EarliestStart and LatestStart are both the shift start, so the route must
                    // leave at exactly that moment. LatestReturn is the shift finish. All three
                    // are raw tick counts taken from the file.
                    VRSolver.Resource res = new VRSolver.Resource()
                    {
                        ID = shift.Code,
                        UseCost = UseCost,
                        TimeMatrixIndex = 0,
                        StartLocation = locations[(string)shift.StartCoordinateCode],
                        EndLocation = locations[(string)shift.FinishCoordinateCode],

                        EarliestStart = new DateTime((long)shift.Start),
                        LatestStart = new DateTime((long)shift.Start),
                        LatestReturn = new DateTime((long)shift.Finish)
                    };
                    rl.AddResource(res);
                }
            }

            // Now load the jobs
            foreach (dynamic job in json.Activities)
            {
                // ActivityType is compared case-sensitively. A missing type counts as a normal
                // activity, and any other value, such as lower-case 'fixed', is skipped with a
                // warning.
                string type = job.ActivityType;
                if (type == null || type.Equals("Fixed", StringComparison.Ordinal) || type.Equals("Normal", StringComparison.Ordinal))
                {
                    // Create a single job
                    VRSolver.JobPart[] parts =
                    {
                    new VRSolver.JobPart()
                    {
                        ID = job.Code,
                        Loc = locations[(string)job.CoordinateCode],

                        WindowOpen = new DateTime((long)job.FirstArrival),
                        WindowClose = new DateTime((long)job.LastArrival),
                        JobTime = new TimeSpan((long)job.Duration),
                    }};
                    // The job and its single part share the activity Code as ID. The part's window
                    // limits the arrival time, and JobTime is the activity duration; all values
                    // are ticks.
                    rl.AddJob(new VRSolver.Job()
                    {
                        ID = job.Code,
                        UnassignedWeight = UnassignedWeight,
                        Parts = parts,
                    });

                    // For Fixed activities the FirstArrival/LastArrival window is replaced by one
                    // that fits the activity inside its input slot: it may start from InputStart
                    // up to InputFinish minus Duration. With InputStart 09:00, InputFinish 10:00
                    // and a 30-minute Duration, the window becomes 09:00–09:30. A Duration longer
                    // than the slot gives a closing time before the opening time, which is only
                    // reported.
                    if (type != null && type.Equals("Fixed", StringComparison.Ordinal))
                    {
                        // Fixed activities keep their input times and are assigned to their shift
                        parts[0].WindowOpen = new DateTime((long)job.InputStart);
                        parts[0].WindowClose = new DateTime((long)job.InputFinish - (long)job.Duration);
                        if (parts[0].WindowClose < parts[0].WindowOpen)
                            Console.WriteLine("Warning : parts[0].WindowClose < parts[0].WindowOpen");
                        // Resources were keyed by shift code above, so ShiftCode names the
                        // resource this activity is pinned to.
                        rl.SetFixAssign((string)job.Code, (string)job.ShiftCode);
                    }
                }
                else
                    Console.WriteLine("Warning : Unknown ActivityType '" + type + "'");
            }

            return rl;
        }


        /// <summary>
        /// Reads one coordinate from a code shaped like 'lat,lon'. strIndex 0 returns the part
        /// before the comma and 1 the part after it, so '52.4,-1.9' gives 52.4 and -1.9. A code
        /// without a comma throws IndexOutOfRangeException at split[1], which is swallowed. An
        /// unparseable part fails TryParse. Both cases fall through to a pseudo-random value in
        /// [min, max).
        /// </summary>
        private double GetRand(Random rand, double max, double min, string str, int strIndex)
        {
            try
            {
                string[] split = str.Split(',');
                // TryParse uses the current culture here, so how '.' and ',' inside the number are
                // read depends on the machine's settings.
                if (double.TryParse(split[strIndex], out double res))
                    return res;
            }
            catch (Exception)
            {
            }
            // NextDouble lies in [0, 1). With max 53 and min 52, a draw of 0.25 gives 52.25.
            double range = max - min;
            return rand.NextDouble() * range + min;
        }


        /// <summary>
        /// Builds a single-depot problem from two files beside fileName: a pipe-separated
        /// locations.txt and a tab-separated distance and duration matrix. Only rows whose second
        /// column is 1 become locations. The last such row is the depot; every other one becomes a
        /// one-part job open for 24 hours from a fixed day, and a fixed fleet of drivers starts and
        /// ends at the depot. locations.txt is read twice, once to index locations and size the
        /// matrix and once to create jobs, so both passes must see the same rows.
        /// </summary>
        private VRSolver.Problem LoadEMST(string fileName)
        {
            // A skipped job is priced at 1e9 against 1e5 for each driver used, so covering a job
            // weighs far more than saving a driver.
            const double UnassignedWeight = (double)1e9;
            const double UseCost = (double)1e5;
            // Service time in minutes at every job stop, applied below through
            // TimeSpan.FromMinutes.
            const int serviceDur = 5;

            var sep = new char[] { '\t' };
            string dir = Path.GetDirectoryName(fileName);

            // Keep track of known locations (excluding depot)
            var jobNames = new List<string>();
            var resNames = new List<string>();
            var jobLocations = new List<VRSolver.Location>();   // job locations
            var locationDict = new Dictionary<string, VRSolver.Location>();   //loc id to loc instance

            CultureInfo locale = new CultureInfo("en-GB");
            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalLatenessWeight = 0.0,
                TotalWorkTimeWeight = 0.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = true,
            };

            // Parse unique jobs

            var coordStrSplit = new char[] { '|' };
            string line;
            // Shared counter for location indexes. It increases only on kept rows, so indexes are
            // dense from 0 and equal positions in jobLocations.
            int locationIndex = 0;
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "locations.txt")))
            {
                int lineCounter = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    // The counter increments before the comparison, so only the very first line is
                    // treated as a header.
                    if (++lineCounter == 1)
                        continue; // skip header for now
                    var items = line.Split(coordStrSplit);
                    string name = items[0];
                    // int.Parse throws on a non-numeric flag and aborts the whole load. Rows with
                    // any flag other than 1 are ignored in both passes.
                    int ndc = int.Parse(items[1]);
                    if (ndc != 1)
                        continue;
                    string latstr = items[3], lngstr = items[4];
                    // Columns 3 and 4 are latitude and longitude with '.' as the decimal point
                    // whatever the machine culture. Column 2 is not read.
                    double lat = double.Parse(latstr, System.Globalization.CultureInfo.InvariantCulture);
                    double lng = double.Parse(lngstr, System.Globalization.CultureInfo.InvariantCulture);
                    var loc = new VRSolver.Location(name, locationIndex++, lat, lng);
                    jobLocations.Add(loc);
                    // Dictionary.Add throws on a repeated name, so each kept row must carry a
                    // distinct name.
                    locationDict.Add(name, loc);
                }
                infile.Close();
            }

            // The count includes the depot, which is chosen next.
            Console.WriteLine("Found " + jobLocations.Count.ToString() + " unique locations.");

            // The depot is whichever kept row comes last in the file. With no kept rows this index
            // is -1 and throws.
            var depotLoc = jobLocations[jobLocations.Count - 1];
            Console.WriteLine("DEPOT ID = " + depotLoc.ID);

            // Add travel time matrix (constant for all time intervals for v1, so leave out interval dimension)
            var tt = new VRSolver.TravelTime[1, jobLocations.Count, jobLocations.Count];   // travel time and distance from depot to each job

            // Read distance and duration matrix file
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "distances.txt.CAR.FINAL.txt")))
            {
                // The first line is discarded as column headers.
                string headers = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    // Columns 2 and 3 are origin and destination names, matched exactly against
                    // locations.txt. Column 4 is distance and column 5 is duration in seconds.
                    // Columns 0 and 1 are not read.
                    string oid = items[2], did = items[3], distStr = items[4], durStr = items[5];
                    bool foundi = locationDict.TryGetValue(oid, out VRSolver.Location loci);
                    bool foundj = locationDict.TryGetValue(did, out VRSolver.Location locj);
                    // A pair touching a location that was filtered out or never listed is dropped
                    // with a warning, and its matrix cell stays empty.
                    if (!foundi || !foundj)
                    {
                        Console.WriteLine("Warning : Missing Location.");
                        continue;
                    }
                    double dist;
                    double dur;
                    // An empty distance marks an unroutable pair, which is given a distance of 1e6
                    // and a duration of 86,400 seconds, one full day. Only the distance column is
                    // tested, so an empty duration beside a present distance throws in
                    // double.Parse.
                    if (string.IsNullOrEmpty(distStr))
                    {
                        dist = 1e6;
                        dur = 60 * 60 * 24;
                        Console.WriteLine("Warning : Missing distance.");
                    }
                    else
                    {
                        dist = double.Parse(distStr, CultureInfo.InvariantCulture);
                        dur = double.Parse(durStr, CultureInfo.InvariantCulture);
                    }

                    // Seconds times 1e7 gives ticks, and the distance is divided by 1000. A row
                    // with 90 seconds and 2500 gives 900,000,000 ticks (1.5 minutes) and a
                    // distance of 2.5. The cast truncates any fraction of a tick.
                    tt[0, loci.Index, locj.Index] = new VRSolver.TravelTime(new TimeSpan((long)(1e7 * dur)), dist / 1000); // convert seconds to 100ns units
                }
                infile.Close();
            }

            // Solver uses this time matrix, set those times
            rl.SetTravelTimes(tt);

            // Add zero values along diagonal and check for missing times between locations
            int missing = 0;
            // Diagonal entries get zero time and distance. Each remaining off-diagonal null is
            // counted once, so n locations can report at most n(n−1) missing pairs.
            for (int i = 0; i < jobLocations.Count; i++)
            {
                tt[0, i, i] = new VRSolver.TravelTime(TimeSpan.FromTicks(0), (double)0);
                for (int j = 0; j < jobLocations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (tt[0, i, j] == null)
                        missing++;
                }
            }
            if (missing > 0)
                Console.WriteLine("Warning: Missing " + missing + " travel times from matrix");

            // Load jobs, add as job to problem
            DateTime timeZero = new DateTime(2018, 12, 3, 0, 0, 0, 0);

            // The second pass over the same file creates the jobs. Its filter and column positions
            // mirror the first pass, so every job name is already in locationDict.
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "locations.txt")))
            {
                int lineCounter = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    if (++lineCounter == 1)
                        continue; // skip header for now
                    var items = line.Split(coordStrSplit);
                    string name = items[0];
                    int ndc = int.Parse(items[1]);
                    if (ndc != 1)
                        continue;
                    // The depot comparison ignores case, so any kept row whose name matches the
                    // depot's apart from case is not turned into a job.
                    if (name.Equals(depotLoc.ID, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string latstr = items[3], lngstr = items[4];
                    double lat = double.Parse(latstr, System.Globalization.CultureInfo.InvariantCulture);
                    double lng = double.Parse(lngstr, System.Globalization.CultureInfo.InvariantCulture);

                    // Each job is one stop at its own location, open for a whole day from
                    // timeZero, with a fixed five-minute service time and no soft window.
                    VRSolver.JobPart[] parts =
                    {
                    new VRSolver.JobPart()
                    {
                        ID = name,
                        Loc = locationDict[name],
                        WindowOpen = timeZero,
                        WindowClose = timeZero.AddHours(24),
                        JobTime = TimeSpan.FromMinutes(serviceDur),
                        SoftWindowIsUsed = false,
                    }};
                    var job = new VRSolver.Job()
                    {
                        ID = name,
                        UnassignedWeight = UnassignedWeight,
                        Parts = parts,
                    };
                    rl.AddJob(job);
                    jobNames.Add(name);
                }
                infile.Close();
            }

            // With cpc at 5 the loop creates 2 + 5 × 5 = 27 identical drivers, named Driver0 to
            // Driver26.
            int cpc = 5; // job clusters
            for (int i = 0; i < 2 + cpc * 5; ++i)
            {
                string driverID = "Driver" + i;
                // Every driver starts and ends at the depot. It must leave exactly seven hours
                // after timeZero and be back within fifteen hours of it, which gives an eight-hour
                // shift.
                rl.AddResource(new VRSolver.Resource()
                {
                    ID = driverID,
                    UseCost = UseCost,
                    TimeMatrixIndex = 0,
                    StartLocation = depotLoc,
                    EndLocation = depotLoc,

                    EarliestStart = timeZero + new TimeSpan(7, 0, 0),
                    LatestStart = timeZero + new TimeSpan(7, 0, 0),
                    LatestReturn = timeZero + new TimeSpan(15, 0, 0),
                });
                resNames.Add(driverID);
            }

            return rl;
        }

        /// <summary>
        /// Reads a tab-separated data set from fileName's directory: Resource.txt, Jobs.txt,
        /// Matrix.txt and ResourceSkills.txt, each with one header line. Locations are collected
        /// first from resources and jobs, keyed by upper-cased code, and then the matrix is filled.
        /// Each Jobs.txt row becomes a job of two or three parts, and each Resource.txt row becomes
        /// a resource based at its own location. Finally, assignments are restricted to the
        /// job–resource pairs in ResourceSkills.txt. Every clock time in the files is an offset
        /// added to one date taken from the first data row of Jobs.txt.
        /// </summary>
        private VRSolver.Problem Load_tc_Ver1(string fileName)
        {
            const double UnassignedWeight = (double)1e9;
            const double UseCost = (double)1e5;
            // Applies only to generated pickup and return parts. The delivery part takes its
            // duration from Jobs.txt.
            const int serviceDur = 20; // assume 20 minutes at pickup location

            var sep = new char[] { '\t' };

            string dir = Path.GetDirectoryName(fileName);

            // Keep track of known locations (excluding depot)
            var jobNames = new List<string>();
            var resNames = new List<string>();
            var locations = new List<VRSolver.Location>();   // job locations
            var locationDict = new Dictionary<string, VRSolver.Location>();   //loc id to loc instance

            CultureInfo locale = new CultureInfo("en-GB");

            // Stays at DateTime's default, the start of year 1, if the date in Jobs.txt cannot be
            // parsed. All times below are then offsets from that value.
            DateTime fileDate = new DateTime();

            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalLatenessWeight = 0.0,
                TotalWorkTimeWeight = 0.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = true,
            };

            string line;

            // *** LOAD AND PARSE UNIQUE JOB LOCATIONS ***

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                int lineCounter = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    // Keys are upper-cased before lookup, so 'ab12' and 'AB12' are one location.
                    // The first row with a given code sets its coordinates, and later ones are
                    // ignored.
                    if (++lineCounter == 1)
                        continue; // skip header
                    var items = line.Split(sep);
                    string code = items[0];
                    string ucode = code.ToUpper();
                    if (locationDict.ContainsKey(ucode))
                        continue; // skip if already loaded

                    string latstr = items[1], lngstr = items[2];
                    double lat = double.Parse(latstr, CultureInfo.InvariantCulture);
                    double lng = double.Parse(lngstr, CultureInfo.InvariantCulture);
                    // The index is the list length before the add, which keeps indexes equal to
                    // positions in locations.
                    var loc = new VRSolver.Location(ucode, locations.Count, lat, lng);
                    locations.Add(loc);
                    locationDict.Add(ucode, loc);
                }
                infile.Close();
            }

            // Jobs.txt is read here only for coordinates. A job's location is keyed by the job's
            // own code, in the same key space as resource codes.
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                // Header not used
                var header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string code = items[0]; // VolumeNo
                    string latstr = items[5], lngstr = items[6]; // jobloc lat / long
                    string hasPu = items[11]; // HasPickupLocation
                    string puid = items[13], puEarly = items[14];
                    string pulatstr = items[16], pulngstr = items[17];

                    string ucode = code.ToUpper();
                    if (!locationDict.ContainsKey(ucode))
                    {
                        VRSolver.Location loc = new VRSolver.Location(ucode, locations.Count, double.Parse(latstr, CultureInfo.InvariantCulture), double.Parse(lngstr, CultureInfo.InvariantCulture));
                        locations.Add(loc);
                        locationDict.Add(ucode, loc);
                    }
                    // A pickup location is registered only when the pickup start is not exactly
                    // 'NULL' and HasPickupLocation is not '1'. The job pass below looks up the
                    // same pickup code and skips the job if it was not registered here.
                    if (!puEarly.Equals("NULL", StringComparison.Ordinal) && !hasPu.Equals("1"))
                    {
                        string puucode = puid.ToUpper();
                        if (!locationDict.ContainsKey(puucode))
                        {
                            VRSolver.Location puloc = new VRSolver.Location(puucode, locations.Count, double.Parse(pulatstr, CultureInfo.InvariantCulture), double.Parse(pulngstr, CultureInfo.InvariantCulture));
                            locations.Add(puloc);
                            locationDict.Add(puucode, puloc);
                        }
                    }
                }
                infile.Close();
            }

            // The count covers resource bases, job addresses and pickup points together, since all
            // share one dictionary.
            Console.WriteLine("Found " + locations.Count.ToString() + " unique locations.");

            // *** LOAD TRAVEL TIME MATRIX ***

            var tt = new VRSolver.TravelTime[1, locations.Count, locations.Count];   // travel time and distance from depot to each job

            // Matrix.txt has one header line followed by one tab-separated row per ordered pair of
            // locations.
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Matrix.txt")))
            {
                // File is quarter-based format, so no dependent on start time of trip, use 0 time point
                string header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    // Only column 4 (distance), column 5 (origin code), column 8 (duration in
                    // seconds) and column 9 (destination code) affect the matrix. Codes are
                    // upper-cased to match the dictionary keys.
                    string distStr = items[4], oid = items[5], osLat = items[6], osLon = items[7], durStr = items[8], did = items[9], dsLat = items[10], dsLon = items[11];
                    string oi = oid.ToUpper(), di = did.ToUpper();
                    bool foundi = locationDict.TryGetValue(oi, out VRSolver.Location loci);
                    bool foundj = locationDict.TryGetValue(di, out VRSolver.Location locj);
                    // Rows naming a code that was not collected above are skipped silently, and
                    // their cells stay null.
                    if (!foundi || !foundj)
                        continue;
                    double dist;
                    double dur;
                    // An empty distance marks an unroutable pair, which is given distance 1e6 and
                    // one day of travel. Only the distance column is tested.
                    if (string.IsNullOrEmpty(distStr))
                    {
                        dist = 1e6;
                        dur = 60 * 60 * 24;
                    }
                    else
                    {
                        dist = double.Parse(distStr, CultureInfo.InvariantCulture);
                        dur = double.Parse(durStr, CultureInfo.InvariantCulture);
                    }
                    // A duration of 600 seconds becomes 6,000,000,000 ticks, which is ten minutes,
                    // and a distance of 12345 becomes 12.345.
                    tt[0, loci.Index, locj.Index] = new VRSolver.TravelTime(new TimeSpan((long)(1e7 * dur)), dist / 1000); // convert seconds to 100ns units
                }
                infile.Close();
            }

            // Solver uses this time matrix, set those times
            rl.SetTravelTimes(tt);

            // Add zero values along diagonal and check for missing times between locations
            int missing = 0; // checking for missing values (should not happen with Bing API)
            // Each location gets zero time to itself. Gaps are only counted for the warning.
            for (int i = 0; i < locations.Count; i++)
            {
                tt[0, i, i] = new VRSolver.TravelTime(TimeSpan.FromTicks(0), (double)0);
                for (int j = 0; j < locations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (tt[0, i, j] == null)
                        missing++;
                }
            }
            if (missing > 0)
                Console.WriteLine("Warning: Missing " + missing + " travel times from matrix");

            // *** LOAD THE JOBS INTO THE SOLVER MODEL ***

            // Load JOB file header for timestamp
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                // Note - we take VOLUME date to be the same as the Jobs.txt date
                var header = infile.ReadLine(); // Skip headers
                // The date comes from column 1 of the first data row and is parsed with the en-GB
                // culture, so a day/month/year value is read day first. If Jobs.txt has no data
                // row, ReadLine returns null and Split throws outside the try, which aborts the
                // load.
                string[] splitheader = infile.ReadLine().Split(sep);
                try
                {
                    string timeStr = splitheader[1];
                    fileDate = DateTime.Parse(timeStr + " 00:00:00", locale);
                }
                catch (Exception e)
                {
                    // A bad date is only logged, and loading carries on with fileDate unchanged.
                    Console.WriteLine("Exception " + e.Message); 
                }
                infile.Close();
            }

            // Now load all jobs from file

            int skipped = 0;
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                // Header not used
                var header = infile.ReadLine();
                int lineCtr = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    // Counts data lines from 1, excluding the header, and increases even for rows
                    // that are later skipped. This keeps the 'NULL-n' pickup IDs below distinct
                    // per line.
                    lineCtr++;
                    try
                    {
                        var items = line.Split(sep);
                        string code = items[0];
                        string movEarly = items[2]; // start of drop off window
                        string movLate = items[3]; // end of drop off window
                        string jobDur = items[4];
                        string hasPu = items[11], returnID = items[12], puid = items[13], puEarly = items[14], puLate = items[15],
                            pulatstr = items[16], pulngstr = items[17], puloc = items[18];

                        // TimeSpan.Parse accepts values such as '08:30' or '1.02:00'
                        // (days.hours:minutes). '08:30' becomes fileDate at half past eight, and a
                        // value past 24 hours lands on a later day.
                        DateTime deliveryEarly = fileDate.Add(TimeSpan.Parse(movEarly));
                        DateTime deliveryLate = fileDate.Add(TimeSpan.Parse(movLate));
                        // Return stops may happen at any time within the 24 hours from fileDate.
                        DateTime returnOpen = fileDate;
                        DateTime returnClose = fileDate.AddHours(24);

                        // Pickup window defaults to the delivery window
                        DateTime softStart = deliveryEarly;
                        DateTime softWindow = deliveryLate;

                        // Pickup time stays zero unless a real pickup stop is generated. The
                        // delivery duration column holds whole minutes, so '15' gives fifteen
                        // minutes.
                        TimeSpan pickupDur = TimeSpan.FromMinutes(0);
                        TimeSpan deliveryDur = new TimeSpan(0, int.Parse(jobDur), 0);
                        string jlocu = code.ToUpper();
                        // Every job needs its own code registered as a location by the first
                        // Jobs.txt pass. Otherwise the row is counted as skipped.
                        if (!locationDict.TryGetValue(jlocu, out VRSolver.Location jobLoc))
                        {
                            Console.WriteLine("Warning: Unknown job location " + jlocu + " - skipping job");
                            skipped++;

                            continue;
                        }
                        // puLoc starts as the job's own address, so without a separate pickup the
                        // first part sits at the delivery location.
                        VRSolver.Location puLoc = jobLoc;
                        bool genPickup = false;
                        // When both pickup bounds are given, the first part takes the pickup
                        // window even if HasPickupLocation is '1'. Only when HasPickupLocation is
                        // not '1' does the job get a separate location, a 20-minute service and a
                        // return part. The 'NULL' tests here ignore case.
                        if (!puEarly.Equals("NULL", StringComparison.OrdinalIgnoreCase) && !puLate.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                        {
                            softStart = fileDate.Add(TimeSpan.Parse(puEarly));
                            softWindow = fileDate.Add(TimeSpan.Parse(puLate));
                            if (!hasPu.Equals("1"))
                            {
                                pickupDur = TimeSpan.FromMinutes(serviceDur);
                                string puCode = puid.ToUpper();
                                // On a miss, TryGetValue leaves puLoc null, but the row is
                                // abandoned before puLoc is used.
                                if (!locationDict.TryGetValue(puCode, out puLoc))
                                {
                                    Console.WriteLine("Warning: Unknown pickup job location " + puCode + " - skipping job");
                                    skipped++;
                                    continue;
                                }
                                genPickup = true;
                            }
                        }

                        // A literal 'NULL' pickup id would repeat across rows, so it becomes
                        // 'NULL-' plus the line counter, for example 'NULL-7' on the seventh data
                        // line.
                        if (puid.Equals("NULL"))
                            puid = "NULL-" + lineCtr;

                        // A job always has two parts, pickup-or-placeholder then delivery. It has
                        // three when a separate pickup location exists, the third being a return
                        // to that location.
                        VRSolver.JobPart[] parts = genPickup ? new VRSolver.JobPart[3] : new VRSolver.JobPart[2];

                        // Part 0 is either the real pickup or a zero-duration placeholder at the
                        // delivery address. The placeholder carries the pickup window, or the
                        // delivery window when no pickup times exist.
                        parts[0] = new VRSolver.JobPart()
                        {
                            ID = puid,
                            Loc = puLoc,
                            WindowOpen = softStart,
                            WindowClose = softWindow,
                            JobTime = pickupDur,
                            SoftWindowIsUsed = false,
                            SoftWindowClose = softWindow,
                        };

                        parts[1] = new VRSolver.JobPart()
                        {
                            ID = code,
                            Loc = jobLoc,
                            WindowOpen = deliveryEarly,
                            WindowClose = deliveryLate,
                            JobTime = deliveryDur,
                            SoftWindowIsUsed = false,
                            SoftWindowClose = deliveryLate,
                        };

                        // The return part goes back to the pickup location, with the whole day as
                        // its window and the same 20-minute service. Its ID is the ReturnID column
                        // as written.
                        if (genPickup)
                        {
                            parts[2] = new VRSolver.JobPart()
                            {
                                ID = returnID,
                                Loc = puLoc,
                                WindowOpen = returnOpen,
                                WindowClose = returnClose,
                                JobTime = pickupDur,
                                SoftWindowIsUsed = false,
                                SoftWindowClose = returnClose,
                            };
                        }

                        // The job ID is the raw code, not upper-cased, while location keys are
                        // upper-cased. jobNames keeps the same raw codes for the constraint loop.
                        rl.AddJob(new VRSolver.Job()
                        {
                            ID = code,
                            UnassignedWeight = UnassignedWeight,
                            Parts = parts,
                        });
                        jobNames.Add(code);
                    }
                    catch (Exception e)
                    {
                        // Any parse failure in a row, such as a bad TimeSpan or a short line,
                        // drops only that row. These rows are logged but not added to the skipped
                        // count.
                        Console.WriteLine("Error: Unable to add job (" + line + ")");
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // *** LOAD RESOURCES DATA AND ADD SHIFTS - 0 MINS DRIVE TIME FROM BASE ***

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                // Resource.txt is read a second time, now for shift times.
                var header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    try
                    {
                        string code = items[0];
                        string latstr = items[1], lngstr = items[2], earliest = items[3], latest = items[4];
                        // Rows whose earliest start is '#N/A' are left out entirely, without a
                        // warning.
                        if (earliest.Equals("#N/A", StringComparison.OrdinalIgnoreCase))
                            continue;
                        DateTime earliestStart;
                        try
                        {
                           // A bare clock value such as '07:00' is added to fileDate. Anything
                           // TimeSpan.Parse rejects, such as a full date and time, is parsed as an
                           // en-GB date instead.
                           earliestStart = fileDate.Add(TimeSpan.Parse(earliest));
                        }
                        catch (Exception)
                        {
                            earliestStart = DateTime.Parse(earliest, locale);

                        }
                        DateTime latestReturn;
                        try
                        {
                            latestReturn = fileDate.Add(TimeSpan.Parse(latest));
                        }
                        catch (Exception)
                        {
                            latestReturn = DateTime.Parse(latest, locale);

                        }

                        // Each resource is placed at the location registered under its own
                        // upper-cased code in the first pass.
                        if (!locationDict.TryGetValue(code.ToUpper(), out VRSolver.Location vecLoc))
                        {
                            // Using start and end points of zero will cause problems for SolverDLL, so skip any unknown resource location
                            Console.WriteLine("Warning: Location for resource " + code + " (" + latstr + "," + lngstr + ") not found - skipping resource");
                            continue;
                        }

                        // LatestStart is earliestStart plus 48 hours, so the shift is bounded
                        // mainly by its earliest start and latest return. The route starts and
                        // ends at the same location.
                        rl.AddResource(new VRSolver.Resource()
                        {
                            ID = code,
                            UseCost = UseCost,
                            TimeMatrixIndex = 0,
                            StartLocation = vecLoc,
                            EndLocation = vecLoc,
                            EarliestStart = earliestStart,
                            LatestStart = earliestStart.AddHours(48), //no limits on start times
                            LatestReturn = latestReturn,
                        });
                        resNames.Add(code);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: Unable to add resource (" + line + ")");
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // Set up constraints 
            // NotAssign - operators may specify 'NA' - this is used to prevent assignment of a job to a Resource that cannot ever do that job (e.g. based on skillset)
            foreach (string jn in jobNames)
            {
                // Marks every job–resource pair as not assignable; for example, 200 jobs and 15
                // resources make 3,000 calls. The ResourceSkills.txt pass that follows passes the
                // listed pairs to SetAllowAssign.
                foreach (string rn in resNames)
                    rl.SetNotAssign(jn, rn);
            }

            // Allow (fix) assign
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "ResourceSkills.txt")))
            {
                // Each data row holds a job code in column 0 and a resource code in column 1,
                // passed exactly as written, without upper-casing.
                var header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    try
                    {
                        string jobIn = items[0], vehIn = items[1];

                        rl.SetAllowAssign(jobIn, vehIn);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // The count covers only unknown job and pickup locations, not rows that threw.
            if (skipped > 0)
                Console.WriteLine("Warning: {0} jobs skipped", skipped);

            return rl;
        }

        /// <summary>
        /// Reads the same four files and columns as Load_tc_Ver1 and builds locations, matrix,
        /// resources and constraints the same way; only the jobs differ. A row without a separate
        /// pickup becomes a single delivery part, with no placeholder. A row with one becomes
        /// pickup, delivery and return in that order, so every job has either one part or three.
        /// </summary>
        private VRSolver.Problem Load_tc_Ver2(string fileName)
        {
            const double UnassignedWeight = (double)1e9;
            const double UseCost = (double)1e5;
            // Applies to both the generated pickup part and the generated return part.
            var serviceDur = new TimeSpan(0, 20, 0); // assume 20 minutes at pickup location

            var sep = new char[] { '\t' };

            string dir = Path.GetDirectoryName(fileName);

            // Keep track of known locations (excluding depot)
            var jobNames = new List<string>();
            var resNames = new List<string>();
            var locations = new List<VRSolver.Location>();   // job locations
            var locationDict = new Dictionary<string, VRSolver.Location>();   //loc id to loc instance

            CultureInfo locale = new CultureInfo("en-GB");

            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalLatenessWeight = 0.0,
                TotalWorkTimeWeight = 0.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = true,
            };

            string line;

            // *** LOAD AND PARSE UNIQUE JOB LOCATIONS ***

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                int lineCounter = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    if (++lineCounter == 1)
                        continue; // skip header
                    var items = line.Split(sep);
                    string code = items[0];
                    string ucode = code.ToUpper();
                    if (locationDict.ContainsKey(ucode))
                        continue; // skip if already loaded
                    string latstr = items[1], lngstr = items[2];
                    double lat = double.Parse(latstr, CultureInfo.InvariantCulture);
                    double lng = double.Parse(lngstr, CultureInfo.InvariantCulture);
                    var loc = new VRSolver.Location(ucode, locations.Count, lat, lng);
                    locations.Add(loc);
                    locationDict.Add(ucode, loc);
                }
                infile.Close();
            }

            // The second source of locations: each job's own code and, where a separate pickup is
            // expected, its pickup code.
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                // Header not used
                var header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string code = items[0]; // VolumeNo
                    string latstr = items[5], lngstr = items[6]; // jobloc lat / long
                    string hasPu = items[11]; // HasPickupLocation
                    string puid = items[13], puEarly = items[14];
                    string pulatstr = items[16], pulngstr = items[17];

                    string ucode = code.ToUpper();
                    if (!locationDict.ContainsKey(ucode))
                    {
                        VRSolver.Location loc = new VRSolver.Location(ucode, locations.Count, double.Parse(latstr, CultureInfo.InvariantCulture), double.Parse(lngstr, CultureInfo.InvariantCulture));
                        locations.Add(loc);
                        locationDict.Add(ucode, loc);
                    }
                    // A pickup location is registered only when the pickup start is not exactly
                    // 'NULL' and HasPickupLocation is not '1'. A job whose pickup code is absent
                    // from the dictionary is skipped below.
                    if (!puEarly.Equals("NULL", StringComparison.Ordinal) && !hasPu.Equals("1"))
                    {
                        string puucode = puid.ToUpper();
                        if (!locationDict.ContainsKey(puucode))
                        {
                            VRSolver.Location puloc = new VRSolver.Location(puucode, locations.Count, double.Parse(pulatstr, CultureInfo.InvariantCulture), double.Parse(pulngstr, CultureInfo.InvariantCulture));
                            locations.Add(puloc);
                            locationDict.Add(puucode, puloc);
                        }
                    }
                }
                infile.Close();
            }

            // The count fixes the matrix size allocated next.
            Console.WriteLine("Found " + locations.Count.ToString() + " unique locations.");

            // *** LOAD TRAVEL TIME MATRIX ***

            var tt = new VRSolver.TravelTime[1, locations.Count, locations.Count];   // travel time and distance from depot to each job

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Matrix.txt")))
            {
                // File is quarter-based format, so no dependent on start time of trip, use 0 time point
                string header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string distStr = items[4], oid = items[5], osLat = items[6], osLon = items[7], durStr = items[8], did = items[9], dsLat = items[10], dsLon = items[11];

                    string oi = oid.ToUpper(), di = did.ToUpper();
                    bool foundi = locationDict.TryGetValue(oi, out VRSolver.Location loci);
                    bool foundj = locationDict.TryGetValue(di, out VRSolver.Location locj);
                    if (!foundi || !foundj)
                        continue;
                    double dist;
                    double dur;
                    if (string.IsNullOrEmpty(distStr))
                    {
                        dist = 1e6;
                        dur = 60 * 60 * 24;
                    }
                    else
                    {
                        dist = double.Parse(distStr, CultureInfo.InvariantCulture);
                        dur = double.Parse(durStr, CultureInfo.InvariantCulture);
                    }
                    tt[0, loci.Index, locj.Index] = new VRSolver.TravelTime(new TimeSpan((long)(1e7 * dur)), dist / 1000); // convert seconds to 100ns units
                }
                infile.Close();
            }

            // Solver uses this time matrix, set those times
            rl.SetTravelTimes(tt);

            // Add zero values along diagonal and check for missing times between locations
            int missing = 0; // checking for missing values (should not happen with Bing API)
            for (int i = 0; i < locations.Count; i++)
            {
                tt[0, i, i] = new VRSolver.TravelTime(TimeSpan.FromTicks(0), (double)0);
                for (int j = 0; j < locations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (tt[0, i, j] == null)
                        missing++;
                }
            }
            if (missing > 0)
                Console.WriteLine("Warning: Missing " + missing + " travel times from matrix");

            // *** LOAD THE JOBS INTO THE SOLVER MODEL ***

            // Load JOB file header for timestamp
            DateTime fileDate = new DateTime();
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                // Note - we take VOLUME date to be the same as the Jobs.txt date
                infile.ReadLine(); // Skip headers
                // Same rule as version 1: the date is column 1 of the first data row, read day
                // first with the en-GB culture.
                string[] splitheader = infile.ReadLine().Split(sep);
                try
                {
                    string timeStr = splitheader[1];
                    fileDate = DateTime.Parse(timeStr + " 00:00:00", locale);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception " + e.Message);
                }
                infile.Close();
            }

            // Now load all jobs from file
            int skipped = 0;
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                // Header not used
                var header = infile.ReadLine();
                // Data-line counter from 1, used to build unique 'NULL-n' pickup IDs.
                int lineCtr = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    lineCtr++;
                    try
                    {
                        var items = line.Split(sep);
                        string volumeNo = items[0];
                        string volEarly = items[2]; // start of drop off window
                        string volLate = items[3]; // end of drop off window
                        string volDur = items[4];
                        string hasPu = items[11], returnID = items[12], pickReqTerm = items[13], pickStart = items[14], pickEnd = items[15],
                            pickLat = items[16], pickLon = items[17], pickLoc = items[18];

                        // A job whose own code was not registered as a location is dropped before
                        // any part is built.
                        string jlocu = volumeNo.ToUpper();
                        if (!locationDict.TryGetValue(jlocu, out VRSolver.Location jobLoc))
                        {
                            Console.WriteLine("Warning: Unknown job location " + jlocu + " - skipping job");
                            skipped++;
                            continue;
                        }

                        // Parts are gathered in route order and turned into the job's array only
                        // at the end, so a row yields one part or three.
                        var volparts = new List<VRSolver.JobPart>();
                        VRSolver.JobPart pickupPart = null;
                        VRSolver.JobPart deliveryPart = null;
                        VRSolver.JobPart returnPart = null;

                        // Parse to timings - assume volume on the same day
                        DateTime deliveryEarly = fileDate.Add(TimeSpan.Parse(volEarly));
                        DateTime deliveryLate = fileDate.Add(TimeSpan.Parse(volLate));
                        // Column 4 holds whole minutes, so '45' gives a 45-minute stop.
                        TimeSpan deliveryDur = new TimeSpan(0, int.Parse(volDur), 0);

                        // Generate a jobpart for the main delivery / dropoff
                        deliveryPart = new VRSolver.JobPart()
                        {
                            ID = volumeNo,
                            Loc = jobLoc,
                            WindowOpen = deliveryEarly,
                            WindowClose = deliveryLate,
                            JobTime = deliveryDur,
                        };

                        // Generate collection and return parts at the pickup location when a pickup window is given
                        if (!pickStart.Equals("NULL", StringComparison.OrdinalIgnoreCase) && !pickEnd.Equals("NULL", StringComparison.OrdinalIgnoreCase) && !hasPu.Equals("1"))
                        {
                            // The pickup and return stop is the upper-cased pickup term. If it is
                            // not a known location, the whole job, delivery included, is skipped
                            // and counted.
                            string puCode = pickReqTerm.ToUpper();
                            if (!locationDict.TryGetValue(puCode, out VRSolver.Location puLoc))
                            {
                                Console.WriteLine("Warning: Unknown key collection location " + puCode + " - skipping job");
                                skipped++;
                                continue;
                            }
                            // Pickup bounds are clock offsets from fileDate, like the delivery
                            // window. The return may happen at any time in the 24 hours from
                            // fileDate.
                            DateTime pickupEarly = fileDate.Add(TimeSpan.Parse(pickStart));
                            DateTime pickupLate = fileDate.Add(TimeSpan.Parse(pickEnd));
                            DateTime returnOpen = fileDate;
                            DateTime returnClose = fileDate.AddHours(24);

                            // A literal 'NULL' term gives 'NULL-' plus the line counter as the ID.
                            // Any other term is used as written, not upper-cased.
                            pickupPart = new VRSolver.JobPart()
                            {
                                ID = pickReqTerm.Equals("NULL") ? "NULL-" + lineCtr : pickReqTerm,
                                Loc = puLoc,
                                WindowOpen = pickupEarly,
                                WindowClose = pickupLate,
                                JobTime = serviceDur,
                            };
                            returnPart = new VRSolver.JobPart()
                            {
                                ID = returnID,
                                Loc = puLoc,
                                WindowOpen = returnOpen,
                                WindowClose = returnClose,
                                JobTime = serviceDur,
                            };
                        }

                        // Add optional pickup node as first stop for the job
                        if (pickupPart != null)
                            volparts.Add(pickupPart);

                        // The delivery sits between the optional pickup and return, so it is first
                        // only when no pickup exists.
                        volparts.Add(deliveryPart);

                        // Add optional return node as last stop for the job
                        if (returnPart != null)
                            volparts.Add(returnPart);

                        // The job takes the delivery's VolumeNo as its ID and is listed in
                        // jobNames for the not-assign loop below.
                        rl.AddJob(new VRSolver.Job()
                        {
                            ID = volumeNo,
                            UnassignedWeight = UnassignedWeight,
                            Parts = volparts.ToArray(),
                        });
                        jobNames.Add(volumeNo);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: Unable to add job (" + line + ")");
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // *** LOAD RESOURCES DATA AND ADD SHIFTS - 0 MINS DRIVE TIME FROM BASE ***

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                var header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    try
                    {
                        string code = items[0];
                        string latstr = items[1], lngstr = items[2], earliest = items[3], latest = items[4];
                        // Rows whose earliest start is '#N/A' are skipped without a warning.
                        if (earliest.Equals("#N/A", StringComparison.OrdinalIgnoreCase))
                            continue;
                        DateTime earliestStart;
                        try
                        {
                            // Same time rules as version 1: a clock value is added to fileDate,
                            // and anything else is parsed as an en-GB date.
                            earliestStart = fileDate.Add(TimeSpan.Parse(earliest));
                        }
                        catch (Exception)
                        {
                            earliestStart = DateTime.Parse(earliest, locale);

                        }
                        DateTime latestReturn;
                        try
                        {
                            latestReturn = fileDate.Add(TimeSpan.Parse(latest));
                        }
                        catch (Exception)
                        {
                            latestReturn = DateTime.Parse(latest, locale);

                        }

                        // The lookup uses the resource's upper-cased code, matching how the first
                        // pass keyed Resource.txt rows.
                        if (!locationDict.TryGetValue(code.ToUpper(), out VRSolver.Location vecLoc))
                        {
                            // Using start and end points of zero will cause problems for SolverDLL, so skip any unknown resource location
                            Console.WriteLine("Warning: Location for resource " + code + " (" + latstr + "," + lngstr + ") not found - skipping resource");
                            continue;
                        }

                        // Start and end share the resource's own location. LatestStart is 48 hours
                        // after the earliest start, and LatestReturn comes from the file.
                        rl.AddResource(new VRSolver.Resource()
                        {
                            ID = code,
                            UseCost = UseCost,
                            TimeMatrixIndex = 0,
                            StartLocation = vecLoc,
                            EndLocation = vecLoc,
                            EarliestStart = earliestStart,
                            LatestStart = earliestStart.AddHours(48), //no limits on start times
                            LatestReturn = latestReturn,
                        });
                        resNames.Add(code);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: Unable to add resource (" + line + ")");
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // Set up constraints 
            // NotAssign - operators may specify 'NA' - this is used to prevent assignment of a job to a Resource that cannot ever do that job (e.g. based on skillset)
            foreach (string jn in jobNames)
            {
                // Every job–resource pair is first marked not assignable. ResourceSkills.txt then
                // lists the pairs passed to SetAllowAssign.
                foreach (string rn in resNames)
                    rl.SetNotAssign(jn, rn);
            }

            // Allow (fix) assign
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "ResourceSkills.txt")))
            {
                var header = infile.ReadLine();
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    try
                    {
                        string jobIn = items[0], vehIn = items[1];

                        rl.SetAllowAssign(jobIn, vehIn);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            if (skipped > 0)
                Console.WriteLine("Warning: {0} jobs skipped", skipped);

            return rl;
        }

        /// <summary>
        /// Reads a header-less tab-separated demo set from fileName's directory: Resource.txt,
        /// Jobs.txt, Matrix.txt, plus NotAssign.txt and FixAssign.txt when present. Locations are
        /// keyed by the text 'lat,lng' exactly as written, and rows sharing a job ID in Jobs.txt
        /// become parts of one job. A seeded random generator adds made-up load sizes, vehicle
        /// capacities and parts without a location. All times are clock offsets from one fixed day.
        /// </summary>
        private VRSolver.Problem LoadDemo(string fileName)
        {
            const double UnassignedWeight = (double)1e9;
            const double UseCost = (double)1e5;
            var serviceDur = new TimeSpan(0, 20, 0); // assume 20 minutes at pickup location

            var sep = new char[] { '\t' };

            string dir = Path.GetDirectoryName(fileName);

            // Keep track of known locations (excluding depot)
            var jobNames = new List<string>();
            var resNames = new List<string>();
            var locations = new List<VRSolver.Location>();   // job locations
            var locationDict = new Dictionary<string, VRSolver.Location>();   //loc id to loc instance

            CultureInfo locale = new CultureInfo("en-GB");

            // Work time is weighted at 100, beside a distance weight of 1.
            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalLatenessWeight = 0.0,
                TotalWorkTimeWeight = 100.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = true,
            };

            string line;

            // Create locations dictionary

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                // No header line is skipped in any file read here. A header row would fail
                // double.Parse and abort the load.
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string code = items[0];
                    string latstr = items[1], lngstr = items[2];
                    double lat = double.Parse(latstr, CultureInfo.InvariantCulture);
                    double lng = double.Parse(lngstr, CultureInfo.InvariantCulture);
                    // The key is the raw text, so '52.10' and '52.1' make two separate locations
                    // even though they parse to the same number.
                    string location = latstr + "," + lngstr;
                    if (locationDict.ContainsKey(location))
                        continue; // skip if already loaded
                    var loc = new VRSolver.Location(location, locations.Count, lat, lng);
                    locations.Add(loc);
                    locationDict.Add(location, loc);
                }
                infile.Close();
            }

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string code = items[0];
                    // Job coordinates are in columns 2 and 3, and their text joined with a comma
                    // forms the same key used for resources.
                    string latstr = items[2], lngstr = items[3];
                    string location = latstr + "," + lngstr;
                    if (!locationDict.ContainsKey(location))
                    {
                        VRSolver.Location loc = new VRSolver.Location(location, locations.Count, double.Parse(latstr, CultureInfo.InvariantCulture), double.Parse(lngstr, CultureInfo.InvariantCulture));
                        locations.Add(loc);
                        locationDict.Add(location, loc);
                    }
                }
                infile.Close();
            }

            Console.WriteLine("Found " + locations.Count.ToString() + " unique locations.");

            var tt = new VRSolver.TravelTime[1, locations.Count, locations.Count];   // travel time and distance from depot to each job

            // Matrix.txt has no header line here either.
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Matrix.txt")))
            {
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string vehCode = items[0];
                    // Origin and destination are 'lat,lng' keys in columns 2 and 3, which must
                    // match the concatenated text built above character for character. Column 6 is
                    // distance and column 7 is duration in seconds.
                    string oid = items[2], did = items[3];
                    string oidLong = items[1];
                    string olat = items[4], olng = items[5], distStr = items[6], durStr = items[7];
                    bool foundi = locationDict.TryGetValue(oid, out VRSolver.Location loci);
                    bool foundj = locationDict.TryGetValue(did, out VRSolver.Location locj);
                    if (!foundi || !foundj)
                        continue;
                    double dist;
                    double dur;
                    if (string.IsNullOrEmpty(distStr))
                    {
                        dist = 1e6;
                        dur = 60 * 60 * 24;
                    }
                    else
                    {
                        dist = double.Parse(distStr, CultureInfo.InvariantCulture);
                        dur = double.Parse(durStr, CultureInfo.InvariantCulture);
                    }
                    // The distance is stored as read, without scaling.
                    tt[0, loci.Index, locj.Index] = new VRSolver.TravelTime(new TimeSpan((long)(1e7 * dur)), dist); // convert seconds to 100ns units
                }
                infile.Close();
            }

            // Solver uses this time matrix, set those times
            rl.SetTravelTimes(tt);

            // Add zero values along diagonal and check for missing times between locations
            int missing = 0; // checking for missing values and setting high value so test runs complete (should not happen with Bing API)
            // Zero self-travel goes on the diagonal. Every off-diagonal gap is filled with ten
            // days and distance 1000 rather than left null, and the warning reports how many were
            // filled.
            for (int i = 0; i < locations.Count; i++)
            {
                tt[0, i, i] = new VRSolver.TravelTime(TimeSpan.FromTicks(0), 0.0);
                for (int j = 0; j < locations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (tt[0, i, j] == null)
                    {
                        tt[0, i, j] = new VRSolver.TravelTime(TimeSpan.FromDays(10), 1000.0);
                        missing++;
                    }
                }
            }
            if (missing > 0)
                Console.WriteLine("Warning: Missing " + missing + " travel times from matrix");

            // Load the jobs into the solver model

            // Create dummy (test) date for timestamps
            DateTime timeZero = new DateTime(2018, 2, 27);

            // Gather jobparts for jobs - key it on job ID
            var tempJobs = new Dictionary<string, VRSolver.Job>();
            // One seeded generator is shared by part loads, the 30% selection and vehicle
            // capacities, in that order of use. Adding or removing a Jobs.txt row therefore shifts
            // every later random value, capacities included.
            var rand = new Random(1);
            int skipped = 0;

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                int counter = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    counter++;
                    int index = 0;
                    var items = line.Split(sep);
                    // Column 0 is the job ID that groups rows and column 1 is the part ID. Then
                    // come latitude, longitude, window start, window end and duration in minutes.
                    string jobID = items[index++];
                    string code = items[index++];
                    string latstr = items[index++], lngstr = items[index++];
                    string earlystart = items[index++];
                    string latestend = items[index++];
                    string jobDurStr = items[index++];
                    string uniqLocation = latstr + "," + lngstr;
                    // Rows are matched to locations by the same 'lat,lng' text. A row not found is
                    // skipped and counted.
                    if (!locationDict.TryGetValue(uniqLocation, out VRSolver.Location jobLoc))
                    {
                        // Ignore any jobs without valid locations (Location(0,0) will crash solver)
                        Console.WriteLine("Warning: Unknown job location " + uniqLocation + " - skipping job");
                        skipped++;
                        continue;
                    }

                    // No try surrounds this loop, so a bad time or duration aborts the whole load.
                    DateTime windowOpen = timeZero.Add(TimeSpan.Parse(earlystart));
                    DateTime windowClose = timeZero.Add(TimeSpan.Parse(latestend));
                    TimeSpan jobTime = new TimeSpan(0, int.Parse(jobDurStr), 0);

                    VRSolver.Job newJob;
                    // The first row with a given job ID creates the job with no parts. Later rows
                    // with that ID append to it, so parts follow file order.
                    bool exists = tempJobs.TryGetValue(jobID, out newJob);
                    if (!exists)
                    {
                        newJob = new VRSolver.Job()
                        {
                            ID = jobID,
                            UnassignedWeight = UnassignedWeight,
                            Parts = new VRSolver.JobPart[0],
                        };
                        jobNames.Add(jobID);
                        tempJobs.Add(jobID, newJob);
                    }

                    // Each row is one part. Its load change draws 0 or 1 for each of LD1, LD2 and
                    // LD3, because Next(0, 2) never returns 2.
                    VRSolver.JobPart newPart = new VRSolver.JobPart()
                    {
                        ID = code,
                        WindowOpen = windowOpen,
                        WindowClose = windowClose,
                        JobTime = jobTime,
                        Loc = jobLoc,
                    };
                    // Simple sample for creating load dimension (test problem only, dimension values do not exist in real sample data)
                    newPart.LoadChange = new Dictionary<string, double>
                    {
                        // Current load profile could be filled from a set of random, usually distinct loadtypes
                        { "LD1", rand.Next(0, 2) }, { "LD2", rand.Next(0, 2) }, { "LD3", rand.Next(0, 2) }  // Adds between 0-1 amount of a load to this joblet
                    };

                    // Arrays cannot grow, so the parts are copied into an array one element longer
                    // each time. A job with k rows is rebuilt k times.
                    var newParts = new VRSolver.JobPart[newJob.Parts.Length + 1];
                    Array.Copy(newJob.Parts, newParts, newJob.Parts.Length);
                    newParts[newParts.Length - 1] = newPart;
                    newJob.Parts = newParts;
                }
                infile.Close();

                // Randomly free some jobs from their location and route position
                foreach (KeyValuePair<string, VRSolver.Job> kvp in tempJobs)
                {
                    VRSolver.Job job = kvp.Value;
                    // One draw per job puts roughly three jobs in ten into this branch. All of
                    // that job's parts get the AfterEndNoLocation position and lose their
                    // location.
                    if (rand.NextDouble() < 0.3)
                    {
                        for (int i = 0; i < job.Parts.Length; ++i)
                        {
                            VRSolver.JobPart part = job.Parts[i];
                            part.Position = VRSolver.JobPart.RoutePosition.AfterEndNoLocation;
                            part.Loc = null;
                        }
                    }
                }

                // Add all jobs to problem
                foreach (KeyValuePair<string, VRSolver.Job> kvp in tempJobs)
                {
                    // Jobs are added only after all rows are read, because a job's parts are
                    // complete only then.
                    rl.AddJob(kvp.Value);
                }
            }

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    try
                    {
                        string code = items[0];
                        string latstr = items[1], lngstr = items[2], earlyStr = items[3], lateStr = items[4];
                        // Columns 3 and 4 are clock offsets from timeZero, giving the shift start
                        // and the latest return.
                        DateTime earliest = timeZero.Add(TimeSpan.Parse(earlyStr));
                        DateTime latest = timeZero.Add(TimeSpan.Parse(lateStr));
                        string location = latstr + "," + lngstr;
                        if (!locationDict.TryGetValue(location, out VRSolver.Location vecLoc))
                        {
                            // Using start and end points of zero will cause problems for SolverDLL, so skip any unknown resource location
                            Console.WriteLine("Warning: Location for resource " + code + " (" + latstr + "," + lngstr + ") not found - skipping resource");
                            continue;
                        }
                        // Capacities draw 0 to 4 for each load type, because Next(0, 5) excludes
                        // 5, so a vehicle can get zero capacity for a type.
                        VRSolver.Resource newRes = new VRSolver.Resource()
                        {
                            ID = code,
                            UseCost = UseCost,
                            TimeMatrixIndex = 0,
                            StartLocation = vecLoc,
                            EndLocation = vecLoc,
                            EarliestStart = earliest,
                            LatestStart = earliest.AddHours(48), //no limits on start times
                            LatestReturn = latest,
                        };
                        // Simple sample for demonstrating the load dimension
                        newRes.MaxLoad = new Dictionary<string, double>
                        {
                            // Vehicle capacities for current test problems could all be distinct, with min = max capacity to simulate single-type loadtype vehicle
                            { "LD1", rand.Next(0, 5) }, { "LD2", rand.Next(0, 5) }, { "LD3", rand.Next(0, 5) }
                        };
                        rl.AddResource(newRes);
                        resNames.Add(code);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: Unable to add resource (" + line + ")");
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // Load the files for NOT ASSIGN constraints if they exists
            // NotAssign - operators may specify 'NA' - this is used to prevent assignment of a job to a Resource that cannot ever do that job (e.g. based on skillset)
            if (File.Exists(Path.Combine(dir, "NotAssign.txt")))
            {
                // Each line is a job ID and a resource code. Bad lines are logged and skipped.
                using (StreamReader infile = new StreamReader(Path.Combine(dir, "NotAssign.txt")))
                {
                    while ((line = infile.ReadLine()) != null)
                    {
                        var items = line.Split(sep);
                        try
                        {
                            string job = items[0], veh = items[1];
                            rl.SetNotAssign(job, veh);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception " + e.Message);
                        }
                    }
                    infile.Close();
                }
            }

            // Load the files for FIXED ASSIGN constraints if they exists
            if (File.Exists(Path.Combine(dir, "FixAssign.txt")))
            {
                // Same line layout as NotAssign.txt, but each pair pins the job to that resource.
                using (StreamReader infile = new StreamReader(Path.Combine(dir, "FixAssign.txt")))
                {
                    while ((line = infile.ReadLine()) != null)
                    {
                        var items = line.Split(sep);
                        try
                        {
                            string job = items[0], veh = items[1];

                            rl.SetFixAssign(job, veh);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception " + e.Message);
                        }
                    }
                    infile.Close();
                }
            }

            // Counts only rows whose 'lat,lng' text was not found.
            if (skipped > 0)
                Console.WriteLine("Warning: {0} jobs skipped", skipped);
            return rl;
        }

        /// <summary>
        /// Reads the same files and columns as LoadDemo but uses no randomness. A part's load
        /// change comes from an optional eighth column in Jobs.txt under the dimension 'Load', and
        /// a vehicle's capacity comes from an optional sixth column in Resource.txt. Every part
        /// keeps its location.
        /// </summary>
        private VRSolver.Problem LoadDemo_orig(string fileName)
        {
            const double UnassignedWeight = (double)1e9;
            const double UseCost = (double)1e5;
            var serviceDur = new TimeSpan(0, 20, 0); // assume 20 minutes at pickup location

            var sep = new char[] { '\t' };

            string dir = Path.GetDirectoryName(fileName);

            // Keep track of known locations (excluding depot)
            var jobNames = new List<string>();
            var resNames = new List<string>();
            var locations = new List<VRSolver.Location>();   // job locations
            var locationDict = new Dictionary<string, VRSolver.Location>();   //loc id to loc instance

            CultureInfo locale = new CultureInfo("en-GB");

            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalLatenessWeight = 0.0,
                TotalWorkTimeWeight = 100.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = true,
            };

            string line;


            // Create locations dictionary

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                // Resource coordinates are keyed by their raw 'lat,lng' text, as in LoadDemo.
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string code = items[0];
                    string latstr = items[1], lngstr = items[2];
                    double lat = double.Parse(latstr, CultureInfo.InvariantCulture);
                    double lng = double.Parse(lngstr, CultureInfo.InvariantCulture);
                    string location = latstr + "," + lngstr;
                    if (locationDict.ContainsKey(location))
                        continue; // skip if already loaded
                    var loc = new VRSolver.Location(location, locations.Count, lat, lng);
                    locations.Add(loc);
                    locationDict.Add(location, loc);
                }
                infile.Close();
            }

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string code = items[0];
                    string latstr = items[2], lngstr = items[3];
                    string location = latstr + "," + lngstr;
                    if (!locationDict.ContainsKey(location))
                    {
                        VRSolver.Location loc = new VRSolver.Location(location, locations.Count, double.Parse(latstr, CultureInfo.InvariantCulture), double.Parse(lngstr, CultureInfo.InvariantCulture));
                        locations.Add(loc);
                        locationDict.Add(location, loc);
                    }
                }
                infile.Close();
            }

            Console.WriteLine("Found " + locations.Count.ToString() + " unique locations.");

            var tt = new VRSolver.TravelTime[1, locations.Count, locations.Count];   // travel time and distance from depot to each job

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Matrix.txt")))
            {
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    string vehCode = items[0];
                    string oid = items[2], did = items[3];
                    string oidLong = items[1];
                    string olat = items[4], olng = items[5], distStr = items[6], durStr = items[7];
                    bool foundi = locationDict.TryGetValue(oid, out VRSolver.Location loci);
                    bool foundj = locationDict.TryGetValue(did, out VRSolver.Location locj);
                    if (!foundi || !foundj)
                        continue;
                    double dist;
                    double dur;
                    if (string.IsNullOrEmpty(distStr))
                    {
                        dist = 1e6;
                        dur = 60 * 60 * 24;
                    }
                    else
                    {
                        dist = double.Parse(distStr, CultureInfo.InvariantCulture);
                        dur = double.Parse(durStr, CultureInfo.InvariantCulture);
                    }
                    tt[0, loci.Index, locj.Index] = new VRSolver.TravelTime(new TimeSpan((long)(1e7 * dur)), dist); // convert seconds to 100ns units
                }
                infile.Close();
            }

            // Solver uses this time matrix, set those times
            rl.SetTravelTimes(tt);

            // Add zero values along diagonal and check for missing times between locations
            int missing = 0;
            for (int i = 0; i < locations.Count; i++)
            {
                tt[0, i, i] = new VRSolver.TravelTime(TimeSpan.FromTicks(0), 0.0);
                for (int j = 0; j < locations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (tt[0, i, j] == null)
                    {
                        // Missing pairs are filled with ten days and distance 1000.
                        tt[0, i, j] = new VRSolver.TravelTime(TimeSpan.FromDays(10), 1000.0);
                        missing++;
                    }
                }
            }
            if (missing > 0)
                Console.WriteLine("Warning: Missing " + missing + " travel times from matrix");

            // Load the jobs into the solver model

            // Create dummy (test) date for timestamps
            DateTime timeZero = new DateTime(2018, 2, 27);

            // Gather jobparts for jobs - key it on job ID
            var tempJobs = new Dictionary<string, VRSolver.Job>();

            int skipped = 0;

            // No try surrounds this loop, so a bad time, duration or load value aborts the whole
            // load.
            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Jobs.txt")))
            {
                int counter = 0;
                while ((line = infile.ReadLine()) != null)
                {
                    counter++;
                    int index = 0;
                    var items = line.Split(sep);
                    string jobID = items[index++];
                    string code = items[index++];
                    string latstr = items[index++], lngstr = items[index++];
                    string earlystart = items[index++];
                    string latestend = items[index++];
                    string jobDurStr = items[index++];
                    string uniqLocation = latstr + "," + lngstr;
                    if (!locationDict.TryGetValue(uniqLocation, out VRSolver.Location jobLoc))
                    {
                        // Ignore any jobs without valid locations (Location(0,0) will crash solver)
                        Console.WriteLine("Warning: Unknown job location " + uniqLocation + " - skipping job");
                        skipped++;
                        continue;
                    }

                    DateTime windowOpen = timeZero.Add(TimeSpan.Parse(earlystart));
                    DateTime windowClose = timeZero.Add(TimeSpan.Parse(latestend));
                    TimeSpan jobTime = new TimeSpan(0, int.Parse(jobDurStr), 0);

                    VRSolver.Job newJob;
                    bool exists = tempJobs.TryGetValue(jobID, out newJob);
                    if (!exists)
                    {
                        newJob = new VRSolver.Job()
                        {
                            ID = jobID,
                            UnassignedWeight = UnassignedWeight,
                            Parts = new VRSolver.JobPart[0],
                        };
                        jobNames.Add(jobID);
                        tempJobs.Add(jobID, newJob);
                    }

                    VRSolver.JobPart newPart = new VRSolver.JobPart()
                    {
                        ID = code,
                        WindowOpen = windowOpen,
                        WindowClose = windowClose,
                        JobTime = jobTime,
                        Loc = jobLoc,
                    };

                    // Multiple jobparts may have this load, for collection and dropoff, for example
                    if (items.Length >= 8)
                    {
                        // Interpret the 8th column as a load-change, always using load dimension 'Load'
                        int loadQty = int.Parse(items[7]);
                        // int.Parse accepts a sign, so '-3' removes three units of 'Load' at this
                        // stop and '3' adds three.
                        newPart.LoadChange.Add("Load", loadQty);
                    }

                    var newParts = new VRSolver.JobPart[newJob.Parts.Length + 1];
                    Array.Copy(newJob.Parts, newParts, newJob.Parts.Length);
                    newParts[newParts.Length - 1] = newPart;
                    newJob.Parts = newParts;
                }
                infile.Close();

                // Add all jobs to problem
                foreach (KeyValuePair<string, VRSolver.Job> kvp in tempJobs)
                {
                    rl.AddJob(kvp.Value);
                }
            }

            using (StreamReader infile = new StreamReader(Path.Combine(dir, "Resource.txt")))
            {
                while ((line = infile.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    try
                    {
                        string code = items[0];
                        string latstr = items[1], lngstr = items[2], earlyStr = items[3], lateStr = items[4];
                        DateTime earliest = timeZero.Add(TimeSpan.Parse(earlyStr));
                        DateTime latest = timeZero.Add(TimeSpan.Parse(lateStr));
                        string location = latstr + "," + lngstr;
                        if (!locationDict.TryGetValue(location, out VRSolver.Location vecLoc))
                        {
                            // Using start and end points of zero will cause problems for SolverDLL, so skip any unknown resource location
                            Console.WriteLine("Warning: Location for resource " + code + " (" + latstr + "," + lngstr + ") not found - skipping resource");
                            continue;
                        }
                        VRSolver.Resource newRes = new VRSolver.Resource()
                        {
                            ID = code,
                            UseCost = UseCost,
                            TimeMatrixIndex = 0,
                            StartLocation = vecLoc,
                            EndLocation = vecLoc,
                            EarliestStart = earliest,
                            LatestStart = earliest.AddHours(48), //no limits on start times
                            LatestReturn = latest,
                        };
                        // Provide a load dimension and associated max-load that this driver can pick up at any one time (max)
                        if (items.Length > 5)
                        {
                            // Column 5 holds the capacity for the 'Load' dimension. A non-numeric
                            // value is caught by the surrounding try and drops that resource.
                            int maxLoad = int.Parse(items[5]);
                            newRes.MaxLoad.Add("Load", maxLoad);
                        }
                        rl.AddResource(newRes);
                        resNames.Add(code);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: Unable to add resource (" + line + ")");
                        Console.WriteLine("Exception " + e.Message);
                    }
                }
                infile.Close();
            }

            // Load the files for NOT ASSIGN constraints if they exists
            if (File.Exists(Path.Combine(dir, "NotAssign.txt")))
            {
                using (StreamReader infile = new StreamReader(Path.Combine(dir, "NotAssign.txt")))
                {
                    while ((line = infile.ReadLine()) != null)
                    {
                        var items = line.Split(sep);
                        try
                        {
                            string job = items[0], veh = items[1];
                            rl.SetNotAssign(job, veh);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception " + e.Message);
                        }
                    }
                    infile.Close();
                }
            }

            // Load the files for FIXED ASSIGN constraints if they exists
            if (File.Exists(Path.Combine(dir, "FixAssign.txt")))
            {
                using (StreamReader infile = new StreamReader(Path.Combine(dir, "FixAssign.txt")))
                {
                    while ((line = infile.ReadLine()) != null)
                    {
                        var items = line.Split(sep);
                        try
                        {
                            string job = items[0], veh = items[1];

                            rl.SetFixAssign(job, veh);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception " + e.Message);
                        }
                    }
                    infile.Close();
                }
            }

            if (skipped > 0)
                Console.WriteLine("Warning: {0} jobs skipped", skipped);

            return rl;
        }


        /// <summary>
        /// Pairs a parsed node with the integers LoadRopke and LoadLiLim use to link pickups to
        /// deliveries: the node's own id and the pickup and delivery references read from the file.
        /// </summary>
        private class ParsedJobParts
        {
            internal ParsedJob part;

            internal int id;
            /// <summary>
            /// Marks the node's role. LoadRopke treats -1 as a pickup, and LoadLiLim treats 0 as a
            /// pickup.
            /// </summary>
            internal int pickupID;
            /// <summary>
            /// Used as a position in the reader's jobs list, not looked up by id, to find the
            /// delivery paired with a pickup.
            /// </summary>
            internal int deliveryID;

            internal ParsedJobParts(ParsedJob part, int id, int pickupID, int deliveryID)
            {
                this.part = part;
                this.id = id;
                this.pickupID = pickupID;
                this.deliveryID = deliveryID;
            }
        }

        /// <summary>
        /// Holds one node row as read, before it becomes a JobPart. Times stay integers in the
        /// file's unit, seconds for LoadRopke and minutes for LoadLiLim, until they are added to a
        /// base time.
        /// </summary>
        internal class ParsedJob
        {
            internal VRSolver.Location Loc;
            /// <summary>
            /// Only a pickup's demand is used: its delivery part receives the same amount negated.
            /// </summary>
            internal double Demand;
            internal int windowStart;
            internal int windowEnd;
            internal int serviceTime;
            internal string ID;

            internal ParsedJob(VRSolver.Location loc, double demand, int windowStart, int windowEnd, int serviceTime, string id)
            {
                Loc = loc;
                Demand = demand;
                this.windowStart = windowStart;
                this.windowEnd = windowEnd;
                this.serviceTime = serviceTime;
                this.ID = id;
            }
        }

        /// <summary>
        /// Reads a single tab-separated file made of a header line, node rows, vehicle rows and
        /// then any number of must-assign lines. Nodes and vehicle start and end points become
        /// locations in reading order. Each pickup node is joined with its delivery node into a
        /// two-part job carrying a 'Capacity' load, and vehicles become resources with that
        /// capacity. Travel times are straight-line distances between coordinates read as seconds,
        /// and the stored coordinates are scaled down afterwards.
        /// </summary>
        public VRSolver.Problem LoadRopke(string fileName)
        {
            // Base time for all offsets in the file. Every window and shift time is this plus a
            // number of seconds.
            DateTime dtime = new DateTime(2015, 10, 9, 6, 0, 0);
            var sep = new char[] { '\t' };
            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalLatenessWeight = 0.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = false,
            };

            var infile = new StreamReader(fileName);

            string line;
            int counter = 0;

            var jobs = new List<ParsedJobParts>();
            int resourceCount = 0;
            int jobsCount = 0;
            // Maps a node id to the set of vehicle ids allowed to serve it. Only nodes that list
            // allowed vehicles get an entry.
            var possibleRes = new Dictionary<int, HashSet<int>>();
            var locations = new List<VRSolver.Location>();
            // Specify a list of ids per resource that it can be assigned to
            var afterRes = new List<int>();

            // Each entry is a split line: the vehicle id first, then the job ids pinned to it.
            List<string[]> mustAssigns = new List<string[]>();

            double unassignedWeight = 0;
            while ((line = infile.ReadLine()) != null)
            {
                if (counter == 0)
                {
                    // Header columns are a first count, a second count, the distance weight, the
                    // work-time weight and the unassigned weight. The counts decide where sections
                    // end: rows 1 to 2 × the first count are nodes, and the next 'second count'
                    // rows are vehicles. With '3\t2\t...', rows 1–6 are nodes, rows 7–8 are
                    // vehicles and the rest are must-assign lines.
                    var items = line.Split(sep);

                    // Supply resouce count here, although we only use the explicit number of resources specified later in the problem file
                    resourceCount = int.Parse(items[0], System.Globalization.CultureInfo.InvariantCulture);
                    // Also not really used but good to have
                    jobsCount = int.Parse(items[1], System.Globalization.CultureInfo.InvariantCulture);
                    rl.TotalDistanceWeight = double.Parse(items[2], System.Globalization.CultureInfo.InvariantCulture); // Based on accumulated distance, normalized
                    // The work-time weight from the file is multiplied by 60 before it is stored.
                    rl.TotalWorkTimeWeight = double.Parse(items[3], System.Globalization.CultureInfo.InvariantCulture) * 60; // Residual driving time, normalized
                    unassignedWeight = double.Parse(items[4], System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (counter <= (resourceCount * 2))
                {
                    // A node row holds id, x, y, demand, window start and end and service time in
                    // seconds, pickup id and delivery id. It may then give a count of allowed
                    // vehicles followed by their ids.
                    var items = line.Split(sep);
                    int id = int.Parse(items[0], System.Globalization.CultureInfo.InvariantCulture);
                    int x = int.Parse(items[1], System.Globalization.CultureInfo.InvariantCulture);
                    int y = int.Parse(items[2], System.Globalization.CultureInfo.InvariantCulture);
                    int demand = int.Parse(items[3], System.Globalization.CultureInfo.InvariantCulture);
                    int windowStart = int.Parse(items[4], System.Globalization.CultureInfo.InvariantCulture);
                    int windowEnd = int.Parse(items[5], System.Globalization.CultureInfo.InvariantCulture);
                    int serviceTime = int.Parse(items[6], System.Globalization.CultureInfo.InvariantCulture);
                    int pickupId = int.Parse(items[7], System.Globalization.CultureInfo.InvariantCulture);
                    int deliveryId = int.Parse(items[8], System.Globalization.CultureInfo.InvariantCulture);

                    int validRes = -1;
                    if (items.Length >= 10)
                        validRes = int.Parse(items[9], System.Globalization.CultureInfo.InvariantCulture);

                    // A positive count collects the ids that follow it. A count of 0 or -1, or no
                    // count column, leaves the node without vehicle restrictions.
                    if (validRes > 0)
                    {
                        var validResList = new HashSet<int>();
                        for (int i = 10; i < items.Length; i++)
                        {
                            validResList.Add(int.Parse(items[i], System.Globalization.CultureInfo.InvariantCulture));
                        }

                        // HashSet drops repeated ids, so a list that names a vehicle twice also
                        // triggers this warning.
                        if (validResList.Count != validRes)
                            Console.WriteLine("Warning: validVehs.Count != validResourcesCount");

                        // Dictionary.Add throws if two nodes with lists share an id, which aborts
                        // the load.
                        possibleRes.Add(id, validResList);
                    }

                    // Each node gets its own location even when its coordinates equal another
                    // node's. The name is the index as text, so names and indexes agree.
                    VRSolver.Location myloc = new VRSolver.Location(locations.Count.ToString(), locations.Count, x, y);
                    locations.Add(myloc);

                    ParsedJob job = new ParsedJob(myloc, demand, windowStart, windowEnd, serviceTime, id.ToString());

                    jobs.Add(new ParsedJobParts(job, id, pickupId, deliveryId));
                }
                else if (counter <= (2 * resourceCount) + jobsCount)
                {
                    // A vehicle row holds id, start x and y, end x and y, capacity, and earliest
                    // start and latest end in seconds.
                    var items = line.Split(sep);

                    int id = int.Parse(items[0], System.Globalization.CultureInfo.InvariantCulture);
                    int x1 = int.Parse(items[1], System.Globalization.CultureInfo.InvariantCulture);
                    int y1 = int.Parse(items[2], System.Globalization.CultureInfo.InvariantCulture);
                    int x2 = int.Parse(items[3], System.Globalization.CultureInfo.InvariantCulture);
                    int y2 = int.Parse(items[4], System.Globalization.CultureInfo.InvariantCulture);
                    double capacity = double.Parse(items[5], System.Globalization.CultureInfo.InvariantCulture);
                    int startTime = int.Parse(items[6], System.Globalization.CultureInfo.InvariantCulture);
                    int endTime = int.Parse(items[7], System.Globalization.CultureInfo.InvariantCulture);
                    // Start and end always get two separate locations. At identical coordinates
                    // CalcTimeDist still gives them zero travel, because their distance is zero.
                    VRSolver.Location start = new VRSolver.Location(locations.Count.ToString(), locations.Count, x1, y1);
                    locations.Add(start);
                    VRSolver.Location end = new VRSolver.Location(locations.Count.ToString(), locations.Count, x2, y2);
                    locations.Add(end);

                    // LatestStart equals LatestReturn, so a vehicle may leave at any time up to
                    // its end time. Using a vehicle costs nothing here.
                    rl.AddResource(new VRSolver.Resource()
                    {
                        ID = id.ToString(),
                        UseCost = 0,
                        MaxLoad = new Dictionary<string, double>
                        {
                            { "Capacity", capacity }
                        },
                        TimeMatrixIndex = 0,
                        StartLocation = start,
                        EndLocation = end,

                        EarliestStart = dtime.AddSeconds(startTime),
                        LatestStart = dtime.AddSeconds(endTime),
                        LatestReturn = dtime.AddSeconds(endTime),
                    });
                    // Records vehicle ids in file order for the allowed-vehicle loop below.
                    afterRes.Add(id);
                }
                else
                {
                    // See 'afterRes' for resource id list - files now specify must-assign assignments, where depots can be considered 'vehicles'
                    var items = line.Split(sep);
                    // Lines past the vehicle section are kept unparsed. A blank line yields a
                    // single empty field, which names a vehicle with no jobs.
                    mustAssigns.Add(items);
                }
                // The counter is 0 for the header, so the first node row has counter 1.
                counter++;
            }
            infile.Close();

            foreach (ParsedJobParts jobRep in jobs)
            {
                // Only nodes with pickup id -1 start a job. Delivery nodes are reached through
                // their pickup's delivery id, and nodes that are neither never become jobs.
                if (jobRep.pickupID == -1)
                {
                    // add a job for each pickup (pickupID == -1), paired with its delivery
                    ParsedJob start = jobRep.part;
                    // deliveryID indexes the jobs list, which holds nodes in file order from 0, so
                    // it must equal the delivery row's position among node rows. An out-of-range
                    // value throws ArgumentOutOfRangeException.
                    ParsedJob end = jobs[jobRep.deliveryID].part;
                    // The job is named after the pickup node. With demand 10, the pickup part adds
                    // +10 to 'Capacity' and the delivery part adds −10.
                    rl.AddJob(new VRSolver.Job()
                    {
                        ID = start.ID,
                        UnassignedWeight = unassignedWeight,
                        Parts = new VRSolver.JobPart[]
                        {
                            new VRSolver.JobPart()
                            {
                                ID = start.ID,
                                Loc = start.Loc,
                                WindowOpen = dtime.AddSeconds(start.windowStart),
                                WindowClose =dtime.AddSeconds(start.windowEnd),
                                JobTime = TimeSpan.FromSeconds(start.serviceTime),
                                SoftWindowIsUsed = false,
                                SoftWindowClose = new DateTime(0),
                                LoadChange = new Dictionary<string, double>
                                {
                                    { "Capacity", start.Demand }
                                },
                            },
                            new VRSolver.JobPart()
                            {
                                ID = end.ID,
                                Loc = end.Loc,
                                WindowOpen = dtime.AddSeconds(end.windowStart),
                                WindowClose =dtime.AddSeconds(end.windowEnd),
                                JobTime = TimeSpan.FromSeconds(end.serviceTime),
                                SoftWindowIsUsed = false,
                                SoftWindowClose = new DateTime(0),
                                LoadChange = new Dictionary<string, double>
                                // Demand entity is also arriving at the end/deliveriy node which is why we subtract load here at that point
                                {
                                    { "Capacity", -start.Demand }
                                },
                            },
                        }
                    });
                }
            }

            // For each node with an allowed list, every vehicle missing from that list is marked
            // not assignable for the job named by the node id. With vehicles 1, 2 and 3 and a list
            // of 1 and 3, only vehicle 2 is blocked. Jobs are named after pickup ids, so only
            // lists on pickup nodes name an existing job.
            foreach (KeyValuePair<int, HashSet<int>> kv in possibleRes)
            {
                int jobID = kv.Key;
                string jn = jobID.ToString();
                foreach (int vehID in afterRes)
                {
                    if (!kv.Value.Contains(vehID))
                        rl.SetNotAssign(jn, vehID.ToString());
                }
            }

            // Each line pins every listed job to the vehicle in its first field. A line holding
            // only a vehicle id pins nothing.
            foreach (string[] set in mustAssigns)
            {
                string vehID = set[0];
                for (int i = 1; i < set.Length; ++i)
                {
                    rl.SetFixAssign(set[i], vehID);
                }
            }

            // Make matrix
            var arcs = new VRSolver.TravelTime[1, locations.Count, locations.Count];

            // The matrix is built once all locations exist. It pairs every location with every
            // other, vehicle endpoints included, and reads times as seconds.
            foreach (VRSolver.Location from in locations)
            {
                foreach (VRSolver.Location to in locations)
                {
                    arcs[0, from.Index, to.Index] = CalcTimeDist(from, to, Units.Secs);
                }
            }

            rl.SetTravelTimes(arcs);

            // Scale coordinates down for drawing
            foreach (VRSolver.Location location in locations)
            {
                // Runs after the matrix is built, so travel times keep the full-size coordinates.
                // Only the stored coordinates shrink, with 450 becoming 45.
                location.Lat /= 10;
                location.Long /= 10;
            }
            return rl;
        }

        /// <summary>
        /// Reads a single tab-separated pickup-and-delivery file: a header with vehicle count and
        /// capacity, then one row per node, the first of which is the depot. Every vehicle is an
        /// identical resource based at the depot, with the depot's window as its shift. Each pickup
        /// node is paired with its delivery into a two-part job, and travel times are straight-line
        /// distances read as minutes.
        /// </summary>
        public VRSolver.Problem LoadLiLim(string fileName)
        {
            DateTime dtime = new DateTime(2015, 10, 9, 6, 0, 0);
            var sep = new char[] { '\t' };
            VRSolver.Problem rl = new VRSolver.Problem()
            {
                TotalDistanceWeight = 1.0,
                TotalWorkTimeWeight = 0.0,
                TotalLatenessWeight = 0.0,

                MaxWorkTime = TimeSpan.FromTicks(-1),
                MaxDrivingTime = TimeSpan.FromTicks(-1),
                LeaveStartLocationAsLateAsPossible = false,
            };

            int counter = 0;
            var infile = new StreamReader(fileName);

            var jobs = new List<ParsedJobParts>();
            var locations = new List<VRSolver.Location>();
            string line;
            int resourceCount = 0;
            int capacity = 0;
            int locationCount = 0;
            while ((line = infile.ReadLine()) != null)
            {
                // Post-increment makes only the first line the header. Every later line, blank or
                // not, is parsed as a node.
                if (counter++ == 0)
                {
                    var items = line.Split(sep);

                    // The first two header columns are the number of vehicles and the capacity
                    // they all share.
                    resourceCount = int.Parse(items[0], System.Globalization.CultureInfo.InvariantCulture);
                    capacity = int.Parse(items[1], System.Globalization.CultureInfo.InvariantCulture);
                    locationCount = int.Parse(items[2], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // A node row holds id, x, y, demand, window start and end and service time in
                    // minutes, pickup id and delivery id.
                    var items = line.Split(sep);

                    int id = int.Parse(items[0], System.Globalization.CultureInfo.InvariantCulture);
                    int x = int.Parse(items[1], System.Globalization.CultureInfo.InvariantCulture);
                    int y = int.Parse(items[2], System.Globalization.CultureInfo.InvariantCulture);
                    int demand = int.Parse(items[3], System.Globalization.CultureInfo.InvariantCulture);
                    int windowStart = int.Parse(items[4], System.Globalization.CultureInfo.InvariantCulture);
                    int windowEnd = int.Parse(items[5], System.Globalization.CultureInfo.InvariantCulture);
                    int serviceTime = int.Parse(items[6], System.Globalization.CultureInfo.InvariantCulture);
                    int pickupId = int.Parse(items[7], System.Globalization.CultureInfo.InvariantCulture);
                    int deliveryId = int.Parse(items[8], System.Globalization.CultureInfo.InvariantCulture);

                    // Location index and name are the node's position in the file, starting at 0
                    // with the depot.
                    VRSolver.Location ll = new VRSolver.Location(locations.Count.ToString(), locations.Count, x, y);
                    locations.Add(ll);

                    // note we already add the resource locations in file
                    ParsedJob job = new ParsedJob(ll, demand, windowStart, windowEnd, serviceTime, id.ToString());
                    jobs.Add(new ParsedJobParts(job, id, pickupId, deliveryId));
                }
            }
            infile.Close();

            // Add vehicles using first location on list as depot
            var depot = jobs[0];
            // Vehicles are numbered 0 to count−1, and each costs 100,000 to use. Each may start
            // anywhere within the depot's window and must be back by its close.
            for (int i = 0; i < resourceCount; i++)
            {
                rl.AddResource(new VRSolver.Resource()
                {
                    ID = i.ToString(),
                    UseCost = 100000.0,
                    MaxLoad = new Dictionary<string, double>
                    {
                        { "Capacity", capacity }
                    },
                    TimeMatrixIndex = 0,
                    StartLocation = depot.part.Loc,
                    EndLocation = depot.part.Loc,

                    // Note: Li&Lim sets first job of a shift as a job with 0-demand at location 0 (HomeBase)
                    EarliestStart = dtime.AddMinutes(depot.part.windowStart),
                    LatestStart = dtime.AddMinutes(depot.part.windowEnd), // I think limit the latest start to the latest possible return time
                    LatestReturn = dtime.AddMinutes(depot.part.windowEnd),
                });
            }

            // Add jobs using pickupid and deliveryId to link jobs
            for (int i = 1; i < jobs.Count; ++i)
            {
                // The loop starts at 1, so the depot row never becomes a job.
                var jobPart = jobs[i];

                // Only add first part of job
                if (jobPart.pickupID == 0)
                {
                    // A pickup id of 0 marks a pickup. Rows with any other pickup id are used only
                    // as the delivery of some pickup.
                    var start = jobPart.part;

                    // look up the dropoff location using local id
                    var end = jobs[jobPart.deliveryID].part;
                    // deliveryID is a position in the jobs list, so it must equal the delivery
                    // row's 0-based position, counting the depot as 0. Windows and service times
                    // are minutes after the base time: a window of 30 to 90 runs from half an hour
                    // to an hour and a half past it.
                    rl.AddJob(new VRSolver.Job()
                    {
                        ID = start.ID,
                        UnassignedWeight = (double)1e6, // Li & Lim default value
                                                        // Note: a value of 1000 or 2000 makes the data sets fail completely!
                                                        // significantly larger value may mess up the calculations for infinity etc.

                        Parts = new VRSolver.JobPart[]
                        {
                            new VRSolver.JobPart()
                            {
                                ID = start.ID,
                                Loc = start.Loc,
                                WindowOpen = dtime.AddMinutes(start.windowStart),
                                WindowClose = dtime.AddMinutes(start.windowEnd),
                                JobTime = TimeSpan.FromMinutes(start.serviceTime),
                                SoftWindowIsUsed = false,
                                SoftWindowClose = new DateTime(0),
                                LoadChange = new Dictionary<string, double>
                                {
                                    { "Capacity", start.Demand }
                                },
                            },
                            new VRSolver.JobPart()
                            {
                                ID = end.ID,
                                Loc = end.Loc,
                                WindowOpen = dtime.AddMinutes(end.windowStart),
                                WindowClose = dtime.AddMinutes(end.windowEnd),
                                JobTime = TimeSpan.FromMinutes(end.serviceTime),
                                SoftWindowIsUsed = false,
                                SoftWindowClose = new DateTime(0),
                                LoadChange = new Dictionary<string, double>
                                {
                                    { "Capacity", -start.Demand }
                                },
                            },
                        }
                    });
                }
            }

            // Make matrix
            var tt = new VRSolver.TravelTime[1, locations.Count, locations.Count];

            // Every pair of node locations, depot included, gets a Euclidean time read as minutes.
            foreach (VRSolver.Location from in locations)
            {
                foreach (VRSolver.Location to in locations)
                {
                    tt[0, from.Index, to.Index] = CalcTimeDist(from, to, Units.Mins);
                }
            }

            rl.SetTravelTimes(tt);
            return rl;
        }
        /// <summary>
        /// Removes every run of whitespace, including tabs and line breaks, so 'A 1\t2' becomes
        /// 'A12'.
        /// </summary>
        private string RemoveWS(string v)
        {
            return Regex.Replace(v, @"\s+", "");
        }

        /// <summary>
        /// Rounds val to a multiple of nearest by dividing, rounding and multiplying back:
        /// RoundNearest(7, 5) goes 1.4 → 1 → 5. Math.Round without a mode rounds halves to even, so
        /// RoundNearest(12.5, 5) goes 2.5 → 2 → 10, while 17.5 goes 3.5 → 4 → 20. A nearest of 0
        /// yields NaN.
        /// </summary>
        private double RoundNearest(double val, double nearest)
        {
            return Math.Round(val / nearest, 0) * nearest;
        }

        /// <summary>
        /// Computes travel between two locations as the straight-line distance over their Lat and
        /// Long fields, with time scaled from that distance. One unit of distance is one minute for
        /// Units.Mins (6e8 ticks) or one second for Units.Secs (1e7 ticks). From (0,0) to (3,4) the
        /// distance is 5, so the time is 3e9 ticks (five minutes) or 5e7 ticks (five seconds).
        /// </summary>
        private VRSolver.TravelTime CalcTimeDist(VRSolver.Location l1, VRSolver.Location l2, Units units)
        {
            // The cast to object forces a reference comparison, so only the very same Location
            // instance takes this shortcut. Distinct instances at equal coordinates go through the
            // formula and also get zero.
            if (l1 == (object)l2)
                return new VRSolver.TravelTime(TimeSpan.FromTicks(0), 0.0);

            var a = Math.Sqrt(((l1.Lat - l2.Lat) * (l1.Lat - l2.Lat)) + ((l1.Long - l2.Long) * (l1.Long - l2.Long)));
            // Multiplication factors is how we set them, not Li & Lim. (e.g. try a multiplication factor of 100 for instancer R101)
            long t;
            // Math.Ceiling rounds fractional ticks up, so any positive distance gives at least one
            // tick.
            if (units == Units.Mins)
                t = (long)Math.Ceiling(a * 6e8);
            else
                t = (long)Math.Ceiling(a * 1e7);

            // The distance returned is the raw Euclidean value, in the same units as the
            // coordinates.
            return new VRSolver.TravelTime(TimeSpan.FromTicks(t), a);
        }

        /// <summary>
        /// Parses the problem with the same name-based dispatch as LoadInstance, then passes that
        /// problem and the solution file to VRSolver.Solution.Load.
        /// </summary>
        public VRSolver.Solution LoadSolution(string problemFile, string solutionfile)
        {
            var pr = LoadInstance(problemFile);
            return VRSolver.Solution.Load(pr, solutionfile);
        }

        /// <summary>
        /// Selects the time scale CalcTimeDist applies to one unit of Euclidean distance. LoadLiLim
        /// uses Mins and LoadRopke uses Secs.
        /// </summary>
        private enum Units
        {
            Mins,
            Secs
        };
    }
}
