/*
 * Improves a vehicle routing Solution in place and returns the best one found, until Stop is set,
 * the deadline from MaximumSolveTime passes or RestartIteration reaches a positive fQ. Solve
 * resets all per-solve state, ranks nearest jobs and inserts unassigned jobs. It then repeats
 * Improve, which cycles the local search operators, runs a large neighbourhood search and now and
 * then optimizes routes. Each restart starts from a disrupted copy of the current best or, after
 * ten idle restarts, from a rebuilt solution. Move operators take a job out, try a placement and
 * hand the job back with its saved neighbour parts when the move is refused; they share
 * lastImproved, Rng and SolutionsGenerated.
 */
namespace VRSolver
{
    /// <summary>
    /// Solver for Vehicle routing problem.
    /// You should create only one instance of this class per thread and SolverStatusReceiver.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible( true )]
    public class Solver
    {
        #region private fields and constants

        /// <summary>
        /// Read by ReportStatus together with the SolverStatusUpdated event; when both are null,
        /// status reporting is skipped entirely.
        /// </summary>
        private ISolverStatusReceiver statusReceiver;

        /// <summary>
        /// Solve reads it once at start and creates a new System.Random from it, so each solve
        /// restarts the same random sequence for the same seed.
        /// </summary>
        private int randomSeed = 1;
        /// <summary>
        /// Defaults to ten minutes. Solve adds it to the start time once, so changing it during a
        /// running solve does not move that solve's deadline.
        /// </summary>
        private System.TimeSpan maximumSolveTime = new System.TimeSpan( 0, 10, 0 );
        /// <summary>
        /// Built by BuildFinalReport at the end of Solve and returned by B(); it stays null until a
        /// solve completes.
        /// </summary>
        private string finalReport;

        // maximum number of restarts, zero or less means no limit
        internal int fQ;
        /// <summary>
        /// All three times are UTC; IsTimeUp compares EndTime with UtcNow between steps of every
        /// search loop.
        /// </summary>
        private System.DateTime startTime;
        private System.DateTime endTime;
        private System.DateTime lastStatusTime;

        /// <summary>
        /// One generator per solve. Neighbour lists, shuffles, removals and disruptions all draw
        /// from it in sequence, so changing the order of calls changes the results for a given
        /// seed.
        /// </summary>
        private System.Random rng;

        /// <summary>
        /// Recomputed by DetectSameStartEndLocations. It stays true when there is a single
        /// resource, and it keeps its earlier value when the problem has no resources or no jobs.
        /// </summary>
        private bool resourcesHaveSameStartEndLocations = true;

        // overall best solution
        private Solution overallBest;
        /// <summary>
        /// Starts true. Solve clears it on entry and only the Stop setter writes it otherwise, so a
        /// true value when Solve ends comes from the Stop setter.
        /// </summary>
        private bool isStopped = true;

        /// <summary>
        /// Grows by insertion.C() at every evaluated insertion and by one per route exchange. It
        /// paces OptimizeRoutesIfDue and feeds the solutions-per-second figures.
        /// </summary>
        private long solutionsGenerated;

        /// <summary>
        /// RestartIteration starts at 1 and is compared with fQ. RestartsWithoutImprovement is set
        /// to 0 on an improvement and to -1 after a rebuild.
        /// </summary>
        private int restartIteration;
        private int restartsWithoutImprovement;

        // nearest jobs of every job
        private Job[][] nearestJobs;

        // route optimization interval
        private long lastOptimizeCount;
        /// <summary>
        /// Default gap of 100000 generated solutions between route optimizations. Solve resets it
        /// to this value, and OptimizeRoutesIfDue then halves or doubles it.
        /// </summary>
        private long optimizeInterval = 100000L;

        /// <summary>
        /// Starts at InitialDisruptionPercent and grows by DisruptionPercentStep on some restarts
        /// that do not beat the current best, for example 0.05, then 0.10, then 0.15.
        /// </summary>
        private double restartDisruptionPercent;
        private int lnsIterations;

        /// <summary>
        /// Created from the problem at each Solve. Any insertion into a route other than the job's
        /// own first checks Compatibility.A(route, job).
        /// </summary>
        private a.aG compatibility;

        // improvements found per local search operator
        internal int[] fy;
        /// <summary>
        /// Built once in the constructor. The position of each operator indexes fy and names its
        /// stage as N0, N1 and so on.
        /// </summary>
        private Solver.LocalSearchOperator[] localSearchOperators;
        private Solver.LocalSearchOperator[] lnsOperators;

        private bool verboseLogging;

        /// <summary>
        /// Length of the late acceptance ring buffer in RunLns; a candidate is compared with the
        /// value held in slot historyIndex modulo 2000.
        /// </summary>
        private const int HistorySize = 2000; // the number of previous solutions saved
        /// <summary>
        /// Starting value of LnsIterations at each Solve, after a rebuild and after a restart that
        /// widens the disruption.
        /// </summary>
        private const int InitialLnsIterations = 3000;
        /// <summary>
        /// Used twice by RunLns. It is the window of attempts without a new best that keeps the
        /// loop running, and also the step by which LnsIterations shrinks or grows.
        /// </summary>
        private const int LnsIterationStep = 1250;
        /// <summary>
        /// Lower end of the neighbour removal request; RunLns adds Rng.Next(27), giving 4 to 30.
        /// </summary>
        private const int MinNeighborRemovals = 4;
        /// <summary>
        /// Neighbour lists are cut to Math.Max(5, 30) = 30 jobs, nearest first.
        /// </summary>
        private const int NeighborListSize = 30;
        /// <summary>
        /// Random removal requests range from 20 to 80 via Rng.Next(61) + 20; 20 is also the floor
        /// on restart disruptions.
        /// </summary>
        private const int MinRandomRemovals = 20;
        private const int MaxRandomRemovals = 80;

        /// <summary>
        /// RunLns uses neighbour removal when Rng.NextDouble() is at most 0.5, and random removal
        /// otherwise.
        /// </summary>
        private const double RemovalStrategyProbability = 0.5;

        /// <summary>
        /// Once the idle restart count reaches 10, the next restart rebuilds the solution from
        /// scratch instead of disrupting the current best.
        /// </summary>
        private const int MaxRestartsWithoutImprovement = 10;

        //Restart

        private const double InitialDisruptionPercent = 0.05;
        private const double DisruptionPercentStep = 0.05;
        private const int RestartPhaseLimit = 4;
        #endregion

        #region private methods

        /// <summary>
        /// Fills every element of the array with the value.
        /// </summary>
        internal static void A<T>( T[] array, T value )
        {
            for ( int i = 0 ; i < array.Length ; i++ )
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// Shuffles the list in place.
        /// </summary>
        internal static void A<T>( System.Random random, System.Collections.Generic.IList<T> list )
        {
            // Fisher–Yates from the end: each step draws an index below the unshuffled count,
            // decrements the count and swaps into that last open slot. For three items it draws
            // from [0,3) into slot 2, then from [0,2) into slot 1. Lists of zero or one item are
            // left as they are.
            int count = list.Count;
            while ( count > 1 )
            {
                int index = random.Next( count-- );
                T item = list[index];
                list[index] = list[count];
                list[count] = item;
            }
        }

        /// <summary>
        /// True strictly after EndTime. Every loop checks it between steps, so work already under
        /// way finishes before a solve ends.
        /// </summary>
        private bool IsTimeUp()
        {
            return System.DateTime.UtcNow > EndTime;
        }

        // print if receivers exist and print interval has passed since last print
        /// <summary>
        /// Update the best/current solution so far
        /// </summary>
        private void ReportStatus( string stage, Solution current )
        {
            // With no receiver and no event handler the method returns before the OverallBest
            // update below, so that update happens here only while something is listening.
            if ( SolverStatusReceiver == null && SolverStatusUpdated == null )
            {
                return;
            }

            // Copies current into OverallBest in place when a.ad.C holds for their c() values.
            // This runs on every call, even when the message below is throttled.
            if ( global::a.ad.C( current.c(), OverallBest.c() ) )
            {
                OverallBest.A( current );
            }

            // Below we test for how long we've been printing....if it's too soon, then we don't.  Just return.
            System.DateTime now = System.DateTime.UtcNow;
            // Messages are throttled to one per 100 ms. Solve sets LastStatusTime one second in
            // the past, so the first call always sends.
            System.TimeSpan sinceLastStatus = now.Subtract( LastStatusTime );
            if ( sinceLastStatus.TotalMilliseconds < 100d )
            {
                return;
            }

            LastStatusTime = System.DateTime.UtcNow;
            System.TimeSpan elapsed = System.DateTime.UtcNow - StartTime;
            // Guards the division when no time has elapsed yet.
            double perSecond = elapsed.TotalSeconds > 0d ? SolutionsGenerated / elapsed.TotalSeconds : 0d;

            // Both solutions are rendered by DescribeSolution. Counts use invariant culture, and
            // the "#,#" pattern writes digit groups such as 1,234,567.
            string message = "Best solution so far : " + DescribeSolution( OverallBest ) + System.Environment.NewLine + System.Environment.NewLine
                + "Current iteration best so far : " + DescribeSolution( current ) + System.Environment.NewLine + System.Environment.NewLine
                + "Solutions generated : " + SolutionsGenerated.ToString( "#,#", System.Globalization.CultureInfo.InvariantCulture ) + System.Environment.NewLine
                + "Solutions/second : " + perSecond.ToString( "#,#", System.Globalization.CultureInfo.InvariantCulture ) + System.Environment.NewLine
                + stage + System.Environment.NewLine;

            // Receivers get the solver's own Solution objects, not copies made here. They run on
            // the thread executing Solve, so a slow handler slows the search.
            SolverStatusReceiver?.MessageFromSolver( message, OverallBest, current );

            // The event arguments also carry the elapsed time and the generated count, which the
            // receiver interface call does not get.
            SolverStatusUpdated?.Invoke( this, new SolverStatusUpdatedArgs( this, message, OverallBest, current, elapsed, SolutionsGenerated ) );
        }

        /// <summary>
        /// converts minutes to a formatted string
        /// </summary>
        private static string FormatMinutes( int minutes )
        {
            // Worked examples: 125 splits into 2 and 5 and returns "2h05"; 120 returns "2h"; 45
            // returns "45". Remaining minutes below ten after hours get a leading zero.
            int hours = minutes / 60;
            int rest = minutes % 60;

            if ( hours > 0 )
            {
                if ( rest > 0 )
                {
                    return hours.ToString() + "h" + ( rest < 10 ? "0" : "" ) + rest.ToString();
                }
                return hours.ToString() + "h";
            }
            return rest.ToString();
        }

        /// <summary>
        /// Finds part 0 of the job with route.A(part), then searches each later part starting from
        /// A() of the node just found, so the array follows the job's part order. The job must be
        /// on this route.
        /// </summary>
        private static a.aI[] FindJobNodes( a.ah route, Job job )
        {
            a.aI[] nodes = new a.aI[job.Parts.Length];
            a.aI node = route.A( job.Parts[0] );
            nodes[0] = node;
            for ( int i = 1 ; i < nodes.Length ; i++ )
            {
                a.aI next = route.A( node.A(), job.Parts[i] );
                nodes[i] = next;
                node = next;
            }
            return nodes;
        }

        /// <summary>
        /// returns the indices of all jobs of the problem
        /// </summary>
        private int[] GetJobIndices( Solution solution )
        {
            // Covers every job, assigned or not; callers shuffle the array and skip jobs with
            // their own test.
            int[] indices = new int[solution.Problem.Jobs.Length];
            for ( int i = 0 ; i < indices.Length ; i++ )
            {
                indices[i] = i;
            }
            return indices;
        }

        /// <summary>
        /// returns the parts preceding the removed nodes, used to restore them later
        /// </summary>
        private JobPart[] GetPredecessorParts( a.aI[] nodes )
        {
            // Returns one entry fewer than there are nodes: entry i is the part held by a() of
            // nodes[i + 1], while callers keep a() of nodes[0] separately as the previous node. A
            // three-part job yields two entries.
            JobPart[] parts = new JobPart[nodes.Length - 1];
            for ( int i = 0 ; i < parts.Length ; i++ )
            {
                parts[i] = nodes[i + 1].a().B();
            }
            return parts;
        }

        private System.Collections.Generic.List<a.ah> GetUsedRoutes( Solution solution )
        {
            // Keeps the order of solution.A() and drops routes for which j() is true; the list's
            // capacity is the full route count.
            System.Collections.Generic.List<a.ah> routes = new System.Collections.Generic.List<a.ah>( solution.A().Length );
            for ( int i = 0 ; i < solution.A().Length ; i++ )
            {
                a.ah route = solution.A()[i];
                if ( !route.j() )
                {
                    routes.Add( route );
                }
            }
            return routes;
        }

        private string DescribeSolution( Solution solution )
        {
            // Work time appears twice: whole minutes through FormatMinutes, where the int cast
            // truncates, and exact minutes in brackets. For example, 125.5 gives "2h05 work time
            // (125.50)".
            return "\n       " + solution.ResourcesUsedCount.ToString() + " routes\n       " + solution.b().ToString() + " job" + ( solution.b() != 1 ? "s" : "" ) + " not assigned\n       " + solution.TotalDistance.ToString( "0.00", System.Globalization.CultureInfo.InvariantCulture ) + " distance\n       "
                + FormatMinutes( (int)solution.TotalWorkTime.TotalMinutes ) + " work time (" + solution.TotalWorkTime.TotalMinutes.ToString( "0.00", System.Globalization.CultureInfo.InvariantCulture ) + ")"
                + "\n       " + solution.c().ToString( "#,##0.00", System.Globalization.CultureInfo.InvariantCulture ) + " objective function";
        }

        private string BuildFinalReport()
        {
            // The reason is checked in order: manual stop first, then the deadline. A solve ended
            // by the restart limit gets a plain line.
            System.Text.StringBuilder report = new System.Text.StringBuilder( "Solving finished" );
            if ( IsStopped )
            {
                report.AppendLine( " (manually stopped)" );
            }
            else if ( IsTimeUp() )
            {
                report.AppendLine( " (max search time reached)" );
            }
            else
            {
                report.AppendLine();
            }

            report.AppendLine( "---------------------------------------------------" + System.Environment.NewLine + "Best solution found : " + DescribeSolution( OverallBest ) + System.Environment.NewLine + "---------------------------------------------------" );
            report.Append( "Solutions found : " );
            report.AppendLine( SolutionsGenerated.ToString( "#,#", System.Globalization.CultureInfo.InvariantCulture ) );
            report.Append( "Time elapsed : " );
            // Days, hours and minutes appear only when non-zero, and seconds always appear; one
            // hour and five seconds prints "1 hours, 5 seconds".
            System.TimeSpan elapsed = System.DateTime.UtcNow - StartTime;
            if ( elapsed.Days != 0 )
            {
                report.Append( elapsed.Days.ToString() + " days, " );
            }

            if ( elapsed.Hours != 0 )
            {
                report.Append( elapsed.Hours.ToString() + " hours, " );
            }

            if ( elapsed.Minutes != 0 )
            {
                report.Append( elapsed.Minutes.ToString() + " minutes, " );
            }

            report.Append( elapsed.Seconds.ToString() + " seconds" + System.Environment.NewLine );

            // solutions/second (processed)
            report.Append( "Solutions/sec : " );
            double perSecond = elapsed.TotalSeconds > 0d ? SolutionsGenerated / elapsed.TotalSeconds : 0d;
            report.AppendLine( perSecond.ToString( "#,#", System.Globalization.CultureInfo.InvariantCulture ) );
            report.AppendLine();
            report.Append( "Objective function value : " );
            // Prints the objective value in general format, not the two-decimal form used in the
            // description above.
            report.AppendLine( OverallBest.c().ToString( "G", System.Globalization.CultureInfo.InvariantCulture ) );
            return report.ToString();
        }

        /// <summary>
        /// inserts the fixed assignments of every resource into its route
        /// </summary>
        private void InsertFixedAssignments( Solution solution, bool shuffle )
        {
            // Resources without fixed assignments are skipped. For the rest, the route is looked
            // up by resource, and a warning is logged through a.af.a when no route is found.
            foreach ( Resource resource in solution.Problem.Resources )
            {
                if ( resource.FixedAssignments.Count != 0 )
                {
                    a.ah route = solution.A( resource );
                    if ( route == null )
                    {
                        global::a.af.a( "Warning: Missing resource at IFA" );
                    }
                    else
                    {
                        // Copies the assignments into a new list, so the shuffle on rebuilds
                        // leaves the resource's own collection in its order; the initial reset in
                        // Solve passes shuffle false.
                        System.Collections.Generic.List<Job> jobs = System.Linq.Enumerable.ToList<Job>( resource.FixedAssignments );
                        if ( shuffle )
                        {
                            A<Job>( Rng, jobs );
                        }

                        foreach ( Job job in jobs )
                        {
                            // Jobs already counted by solution.a(index) are not inserted again; a
                            // warning is logged only when the job's route belongs to a different
                            // resource.
                            if ( solution.a( job.Index ) )
                            {
                                if ( !ReferenceEquals( solution.A( job ).f(), resource ) )
                                {
                                    global::a.af.a( "Warning: Job already assigned to another resource at IFA" );
                                }
                            }
                            else if ( !Compatibility.A( route, job ) )
                            {
                                global::a.af.a( "Warning: Fixed Assignment is not assignable at IFA." );
                            }
                            else
                            {
                                // The candidate is evaluated on this resource's route only. Its
                                // C() count is added to SolutionsGenerated whether or not it is
                                // used, and b() decides whether route.A commits it.
                                a.ae insertion = route.A( job );
                                SolutionsGenerated += insertion.C();
                                if ( insertion.b() )
                                {
                                    route.A( job, insertion.B(), insertion.a() );
                                }
                                else
                                {
                                    global::a.af.a( "Warning: Unable to find feasible position for a Fixed Assignment." );
                                }
                            }
                        }
                    }
                }
            }
        }

        // builds for every job the list of its nearest jobs
        private void BuildNeighborLists( Solution solution )
        {
            // Every distance is taken with the resource of the first route, so all lists use that
            // one resource's GetTimeDistance, and the solution needs at least one route.
            Solver.DistanceContext context = new Solver.DistanceContext
            {
                Problem = solution.Problem,
                Resource = solution.A()[0].f()
            };

            NearestJobs = new Job[context.Problem.Jobs.Length][];
            for ( int i = 0 ; i < NearestJobs.Length ; i++ )
            {
                Solver.NeighborComparer comparer = new Solver.NeighborComparer
                {
                    Context = context,
                    Job = context.Problem.Jobs[i]
                };
                // Each candidate list starts with every job of the problem, the job itself
                // included.
                Job[] neighbors = new Job[comparer.Context.Problem.Jobs.Length];
                int o;
                for ( o = 0 ; o < neighbors.Length ; o++ )
                {
                    neighbors[o] = comparer.Context.Problem.Jobs[o];
                }

                // Shuffling before the sort gives jobs that compare equal a seed-dependent order.
                // It also draws from Rng, so the random sequence the later search sees depends on
                // the job count.
                A<Job>( Rng, neighbors );

                // Sorted by the distance from this job's first part location to each other job's
                // first part location.
                System.Array.Sort<Job>( neighbors, comparer.Compare );
                // With 30 or fewer jobs nothing is cut, and each list holds every job.
                int size = System.Math.Max( 5, NeighborListSize );
                if ( neighbors.Length > size )
                {
                    System.Array.Resize( ref neighbors, size );
                }

                NearestJobs[i] = neighbors;
            }
        }

        // optimizes the routes every OptimizeInterval generated solutions; the interval adapts to the gain
        private void OptimizeRoutesIfDue( Solution solution, bool force )
        {
            // Unless forced, runs only after OptimizeInterval more solutions have been generated
            // since the last run. A forced run also skips the interval adaptation below.
            if ( !force && SolutionsGenerated - LastOptimizeCount < OptimizeInterval )
            {
                return;
            }

            LastOptimizeCount = SolutionsGenerated;
            double before = solution.c();
            // The objective value c() is read on both sides of solution.D() to measure what that
            // call changed.
            solution.D();

            // evaluate solution
            double after = solution.c();
            if ( !force )
            {
                // When a.ad.c(after, before) holds, the interval halves but never goes below 1;
                // otherwise it doubles. From 100000 that gives 50000 or 200000.
                if ( global::a.ad.c( after, before ) )
                {
                    OptimizeInterval = OptimizeInterval / 2L;
                    if ( OptimizeInterval == 0L )
                    {
                        OptimizeInterval = 1L;
                    }
                }
                else
                {
                    OptimizeInterval = OptimizeInterval * 2L;
                }
            }
        }

        // large neighbourhood search: repeatedly removes jobs and reinserts them with local search
        private void RunLns( Solution solution )
        {
            // With ResourcesUsedCount at zero there is nothing to remove, so the search is
            // skipped.
            if ( solution.ResourcesUsedCount == 0 )
            {
                return;
            }

            // solution is the working copy that removals and local search change. current holds
            // the last accepted state and best the best seen, each as its own clone.
            Solution current = solution.Clone();
            Solution best = solution.Clone();
            double bestValue = best.c();

            // set up historical arrays to be used for late acceptance
            var acceptance = new a.ak();
            // The acceptance object is created once and shared by every local search call in this
            // run. The history array drives late acceptance, with every slot starting at the
            // incoming objective value.
            double[] history = new double[HistorySize];

            // initialize everything to best objective function value
            A( history, bestValue );
            // historyIndex counts attempts that removed something and picks the slot;
            // lastImprovement marks the attempt of the last new best.
            int historyIndex = 0, // index to location in old objective function value array
                iteration = 0, // current number of attempts (including successful)
                lastImprovement = 0; // attempt of the last improvement
            // Runs at least LnsIterations attempts, and keeps going while the last new best is
            // fewer than 1250 attempts old. With 3000 and a last best at attempt 2900, it stops
            // after attempt 4150. Attempts that remove nothing still count.
            while ( iteration - lastImprovement < LnsIterationStep || iteration < LnsIterations )
            {
                iteration++;
                // Fresh for each attempt; the removal methods mark the route index c() of each
                // route they take a job from.
                bool[] touched = new bool[solution.A().Length];
                System.Collections.Generic.List<a.ah> usedRoutes = GetUsedRoutes( solution );
                int removed;

                // randomly choose between removing neighbouring jobs and removing random jobs
                if ( Rng.NextDouble() <= RemovalStrategyProbability )
                {
                    if ( usedRoutes.Count != 0 )
                    {
                        // The seed job comes from a random position, below route.E(), on a random
                        // used route.
                        a.ah route = usedRoutes[Rng.Next( usedRoutes.Count )];
                        Job seedJob = route.C( Rng.Next( route.E() ) ).B().Job;
                        // Requests 4 to 30 removals around the seed job.
                        removed = RemoveNeighborJobs( solution, Rng.Next( 27 ) + MinNeighborRemovals, seedJob, touched );
                    }
                    else
                    {
                        removed = 0;
                    }
                }
                else
                {
                    // Requests 20 to 80 random removals.
                    removed = RemoveRandomJobs( solution, Rng.Next( 61 ) + MinRandomRemovals, touched );
                }

                if ( removed != 0 )
                {
                    // optimize only touched routes
                    var lastImproved = new int[solution.A().Length];
                    int i;
                    for ( i = 0 ; i < touched.Length ; i++ )
                    {
                        if ( !touched[i] )
                        {
                            lastImproved[i] = -lnsOperators.Length;
                        }
                    }

                    // Empty routes may be used, no status is reported from inside, and no operator
                    // statistics are counted.
                    RunLocalSearch( solution, true, lnsOperators, acceptance, false, lastImproved, false );

                    // see if we've got a new solution
                    double value = solution.c();
                    // The slot cycles through the 2000 entries, so a candidate is compared with
                    // that slot and not with the previous attempt.
                    int slot = historyIndex % history.Length;
                    historyIndex++;
                    // An accepted candidate overwrites the slot and becomes current. When it also
                    // satisfies a.ad.C against best, best is updated and lastImprovement moves.
                    if ( global::a.ad.C( value, history[slot] ) )
                    {
                        history[slot] = value;
                        current.A( solution );
                        if ( global::a.ad.C( value, best.c() ) )
                        {
                            best.A( solution );
                            lastImprovement = iteration;
                        }
                    }
                    else
                    {
                        // A refused candidate is discarded by copying current back into the
                        // working solution.
                        solution.A( current );
                    }

                    // Reports best rather than the working solution; the stage shows idle restarts
                    // over the restart number.
                    ReportStatus( "Stage : LNS (" + RestartsWithoutImprovement.ToString() + "/" + RestartIteration.ToString() + ")", best );
                    if ( IsStopped || IsTimeUp() )
                    {
                        break;
                    }
                }
            }

            // The caller's solution always leaves with the best state of this run.
            solution.A( best );
            // Adapts the length of the next run. A long idle tail subtracts 1250 with a floor of
            // 800 (3000, 1750, 800); otherwise 1250 is added up to 8000 (3000, 4250, 5500, 6750,
            // 8000).
            if ( iteration - lastImprovement > LnsIterationStep )
            {
                LnsIterations = System.Math.Max( 800, LnsIterations - LnsIterationStep );
                return;
            }

            LnsIterations = System.Math.Min( 8000, LnsIterations + LnsIterationStep );
        }

        /// <summary>
        /// removes jobs near the seed job from their routes
        /// </summary>
        private int RemoveNeighborJobs( Solution solution, int count, Job seedJob, bool[] touched )
        {
            // Walks the seed's nearest list in order and examines at most count - 1 entries, so a
            // request of 10 examines 9. Only assigned neighbours that pass route.B are tried.
            int seedIndex = seedJob.Index;
            Job[] neighbors = NearestJobs[seedIndex];
            int removed = 0;
            for ( int max = System.Math.Min( count - 1, neighbors.Length ), i = 0 ; i < max ; i++ )
            {
                Job neighbor = neighbors[i];
                if ( solution.a( neighbor.Index ) )
                {
                    a.ah route = solution.A( neighbor );
                    if ( route.B( neighbor ) )
                    {
                        // The objective before removal is kept with the saved neighbour parts, so
                        // a refused removal hands the job back to route.A together with that
                        // value.
                        double before = solution.c();
                        a.aI[] nodes = FindJobNodes( route, neighbor );
                        a.aI previous = nodes[0].a();
                        JobPart[] previousParts = GetPredecessorParts( nodes );
                        // Only a true result counts as a removal and marks the route. On false,
                        // the job, its previous node and its parts go straight back to route.A.
                        if ( !route.A( nodes, true ) )
                        {
                            route.A( neighbor, previous, previousParts, before );
                        }
                        else
                        {
                            touched[route.c()] = true;
                            removed++;
                        }
                    }
                }
            }
            return removed;
        }

        private int RemoveRandomJobs( Solution solution, int count, bool[] touched )
        {
            int removed = 0;

            // Draws from used routes only; when there are none, nothing is attempted.
            System.Collections.Generic.List<a.ah> routes = GetUsedRoutes( solution );
            if ( routes.Count == 0 )
            {
                return removed;
            }
            // count is the number of attempts, not of removals: a position that fails route.D, or
            // a refused removal, still uses up an attempt.
            for ( int i = 0 ; i < count ; i++ )
            {
                a.ah route = routes[Rng.Next( routes.Count )];
                a.aI node = route.C( Rng.Next( route.E() ) );
                if ( route.D( node ) )
                {
                    double before = solution.c();
                    a.aI previous = node.a();
                    a.aI[] nodes = route.c( node );
                    JobPart[] previousParts = GetPredecessorParts( nodes );
                    if ( !route.A( nodes, true ) )
                    {
                        route.A( node.B().Job, previous, previousParts, before );
                    }
                    else
                    {
                        touched[route.c()] = true;
                        removed++;

                        // A route for which j() turns true after a removal leaves the draw pool.
                        // If it was the last one, the loop ends because nothing is left to draw
                        // from.
                        if ( route.j() )
                        {
                            if ( routes.Count == 1 )
                            {
                                break;
                            }

                            routes.Remove( route );
                        }
                    }
                }
            }
            return removed;
        }
        #endregion

        #region public properties

        /// <summary>
        /// stop solving and exit the algorithm
        /// </summary>
        /// <value>
        /// true to exit
        /// </value>
        public bool Stop
        {
            // Setting true makes every loop exit at its next check. Solve clears it on entry, so
            // setting it before a solve has no effect.
            get => IsStopped;
            set => IsStopped = value;
        }

        /// <summary>
        /// reset the random seed
        /// </summary>
        /// <value>
        /// the random seed
        /// </value>
        public int RandomSeed
        {
            get => randomSeed;
            set => randomSeed = value;
        }

        /// <summary>
        /// pass messages back to DLL users
        /// </summary>
        public ISolverStatusReceiver SolverStatusReceiver
        {
            // May be set before Solve; ReportStatus calls it synchronously on the solving thread.
            get => statusReceiver;
            set => statusReceiver = value;
        }

        /// <summary>
        /// max amount of time to run the algorithm for
        /// </summary>
        /// <value>
        /// the TimeSpan value
        /// </value>
        public System.TimeSpan MaximumSolveTime
        {
            get => maximumSolveTime;
            set => maximumSolveTime = value;
        }

        /// <summary>
        /// how many solutions were actually generated
        /// </summary>
        public long TotalSolutionsGenerated => SolutionsGenerated;

        #endregion

        #region private properties

        /// <summary>
        /// summary of the last solve
        /// </summary>
        internal string B()
        {
            // Null until the first Solve returns.
            return finalReport;
        }

        /// <summary>
        /// time at start
        /// </summary>
        private System.DateTime StartTime
        {
            get => startTime;
            set => startTime = value;
        }

        /// <summary>
        /// end of solve time
        /// </summary>
        private System.DateTime EndTime
        {
            get => endTime;
            set => endTime = value;
        }

        /// <summary>
        /// last time solution was displayed
        /// </summary>
        private System.DateTime LastStatusTime
        {
            get => lastStatusTime;
            set => lastStatusTime = value;
        }

        /// <summary>
        /// true when all resources share the same start and end locations
        /// </summary>
        private bool ResourcesHaveSameStartEndLocations
        {
            get => resourcesHaveSameStartEndLocations;
            set => resourcesHaveSameStartEndLocations = value;
        }

        /// <summary>
        /// random number generator of the current solve
        /// </summary>
        private System.Random Rng
        {
            get => rng;
            set => rng = value;
        }

        /// <summary>
        /// the overall best solution found
        /// </summary>
        private Solution OverallBest
        {
            // Replaced by clones in Solve and updated in place by ReportStatus.
            get => overallBest;
            set => overallBest = value;
        }

        /// <summary>
        /// true when solving was stopped
        /// </summary>
        private bool IsStopped
        {
            get => isStopped;
            set => isStopped = value;
        }

        /// <summary>
        /// how many solutions were created from start
        /// </summary>
        private long SolutionsGenerated
        {
            get => solutionsGenerated;
            set => solutionsGenerated = value;
        }

        /// <summary>
        /// number of the current restart
        /// </summary>
        private int RestartIteration
        {
            get => restartIteration;
            set => restartIteration = value;
        }

        /// <summary>
        /// number of consecutive restarts without improvement
        /// </summary>
        private int RestartsWithoutImprovement
        {
            get => restartsWithoutImprovement;
            set => restartsWithoutImprovement = value;
        }

        /// <summary>
        /// nearest jobs of every job
        /// </summary>
        private Job[][] NearestJobs
        {
            get => nearestJobs;
            set => nearestJobs = value;
        }

        /// <summary>
        /// number of generated solutions between route optimizations
        /// </summary>
        private long OptimizeInterval
        {
            get => optimizeInterval;
            set => optimizeInterval = value;
        }

        /// <summary>
        /// generated solutions count at the last route optimization
        /// </summary>
        private long LastOptimizeCount
        {
            get => lastOptimizeCount;
            set => lastOptimizeCount = value;
        }

        /// <summary>
        /// share of the jobs disrupted when the current solution is restarted
        /// </summary>
        private double RestartDisruptionPercent
        {
            get => restartDisruptionPercent;
            set => restartDisruptionPercent = value;
        }

        /// <summary>
        /// minimum number of LNS iterations
        /// </summary>
        private int LnsIterations
        {
            get => lnsIterations;
            set => lnsIterations = value;
        }

        /// <summary>
        /// tells which jobs can be assigned to which routes
        /// </summary>
        private a.aG Compatibility
        {
            get => compatibility;
            set => compatibility = value;
        }
        #endregion

        #region constructors

        /// <summary>
        /// constructor
        /// </summary>
        public Solver()
        {
            // The order matters: each operator's index is its slot in fy and its stage name, and
            // RunLocalSearch runs the operators in this order. LNS reuses only the first two.
            localSearchOperators = new Solver.LocalSearchOperator[] { InsertUnassigned, ReinsertWithinRoute, RelocateJobs, SwapJobsBetweenRoutes, CyclicExchange, ExchangeRoutes };
            lnsOperators = new Solver.LocalSearchOperator[] { InsertUnassigned, ReinsertWithinRoute };
        }
        #endregion

        #region public methods

        /// <summary>
        /// Solves the problem.
        /// </summary>
        /// <returns>
        /// the set of resources to execute the jobs
        /// </returns>
        public Solution Solve( Problem problem )
        {
            // A fresh Solution built from the problem is the starting point.
            return Solve( new Solution( problem ) );
        }

        /// <summary>
        /// Solve our problem and ensure VR mapping is done and complete as possible
        /// </summary>
        /// <param name="solution"> The initial solution we use </param>
        /// <returns>
        /// a Solution object
        /// </returns>
        public Solution Solve( Solution solution )
        {
            // set up data
            StartTime = System.DateTime.UtcNow;
            // The deadline is fixed here from MaximumSolveTime.
            EndTime = System.DateTime.UtcNow.Add( MaximumSolveTime );
            // Set one second in the past so the first status message is not throttled.
            LastStatusTime = System.DateTime.UtcNow.Subtract( new System.TimeSpan( 0, 0, 1 ) );
            Rng = new System.Random( RandomSeed );
            LnsIterations = InitialLnsIterations;
            LastOptimizeCount = 0L;
            OptimizeInterval = 100000L;
            RestartIteration = 1;
            SolutionsGenerated = 0L;
            IsStopped = false;
            // Statistics are sized to the full operator list and reset on each solve.
            fy = new int[localSearchOperators.Length];
            RestartsWithoutImprovement = 0;
            RestartDisruptionPercent = InitialDisruptionPercent;
            Compatibility = new a.aG( solution.Problem );

            // Neighbour lists are built before anything else draws from Rng, and they need at
            // least one route.
            BuildNeighborLists( solution );

            // check for same start/end locations
            DetectSameStartEndLocations( solution );
            // When the metrics report errors, the solution is cleared and only the fixed
            // assignments are placed again, in their stored order.
            if ( solution.GetSolutionMetrics().ErrorCountTotal > 0 )
            {
                solution.UnassignAll();
                InsertFixedAssignments( solution, false );
            }

            // The baseline copy is taken before unassigned jobs are inserted.
            OverallBest = solution.Clone();
            // Runs one InsertUnassigned pass with empty routes allowed.
            InsertAllUnassigned( solution, true );
            Solution currentBest = solution.Clone();
            // currentBest is the construction result; the first Improve may replace it below.
            Improve( solution );

            if ( global::a.ad.C( solution.c(), currentBest.c() ) )
            {
                currentBest = solution.Clone();
            }

            if ( global::a.ad.C( solution.c(), OverallBest.c() ) )
            {
                OverallBest = solution.Clone();
            }

            // The restart loop runs while not stopped, before the deadline and while
            // RestartIteration is below fQ; fQ at or below zero means no limit. With fQ = 5 it
            // runs restarts 2 to 5, four in all.
            while ( !IsStopped && ( RestartIteration < fQ || fQ <= 0 ) && !IsTimeUp() ) // if we hit the solution time limit then we exit
            {
                RestartIteration = RestartIteration + 1;

                // Below ten idle restarts the search disrupts a copy of currentBest; otherwise it
                // rebuilds.
                if ( RestartsWithoutImprovement < MaxRestartsWithoutImprovement )
                {
                    // disrupt the current best solution
                    solution = currentBest.Clone();

                    System.Collections.Generic.List<a.ah> routes = GetUsedRoutes( solution );
                    // The disruption size is the job count times the share, at least 20, with 1500
                    // tries allowed per wanted change. With 1000 jobs at 0.05, that allows 50
                    // changes and 75000 tries.
                    int maxDisruptions = System.Math.Max( (int)( solution.Problem.Jobs.Length * RestartDisruptionPercent ), MinRandomRemovals );
                    int maxTries = maxDisruptions * 1500;
                    (int changes, int tries) = DisruptRoutes( routes, maxDisruptions, maxTries );

                    if ( verboseLogging )
                    {
                        global::a.af.A( "RestartCurrentDisruptionPercent=" + RestartDisruptionPercent.ToString() + " maxDisruptions=" + maxDisruptions.ToString() + " changes=" + changes.ToString() + " tries=" + tries.ToString() );
                    }

                    // A disruption that moved nothing counts as idle and skips Improve for this
                    // restart.
                    if ( changes == 0 )
                    {
                        RestartsWithoutImprovement = RestartsWithoutImprovement + 1;
                        continue;
                    }
                }
                else
                {
                    // build a new solution from scratch
                    solution.UnassignAll();
                    // The rebuild works on the latest solution: it places fixed assignments in
                    // shuffled order, then inserts the rest. The old currentBest is dropped, while
                    // OverallBest keeps the record.
                    InsertFixedAssignments( solution, true );
                    InsertAllUnassigned( solution, true );
                    currentBest = solution.Clone();

                    // Set to -1 so that a rebuilt solution which Improve cannot better still
                    // leaves the idle count at 0. The disruption share and the LNS length return
                    // to their start values.
                    RestartsWithoutImprovement = -1;
                    RestartDisruptionPercent = InitialDisruptionPercent;
                    LnsIterations = InitialLnsIterations;
                }

                Improve( solution );
                // A better result becomes currentBest, resets the share and the idle count, and
                // may replace OverallBest.
                if ( global::a.ad.C( solution.c(), currentBest.c() ) )
                {
                    currentBest = solution.Clone();
                    RestartDisruptionPercent = InitialDisruptionPercent;
                    RestartsWithoutImprovement = 0;

                    if ( global::a.ad.C( currentBest.c(), OverallBest.c() ) )
                    {
                        OverallBest = currentBest.Clone();
                    }
                }
                else if ( global::a.ad.A( solution.c(), currentBest.c() ) )
                {
                    RestartDisruptionPercent = RestartDisruptionPercent + DisruptionPercentStep;
                    LnsIterations = InitialLnsIterations;
                    RestartsWithoutImprovement = RestartsWithoutImprovement + 1;
                }
                else
                {
                    RestartsWithoutImprovement = RestartsWithoutImprovement + 1;
                }
            }

            // if our current solution is worse than overall best solution, we switch them to be overall best
            if ( global::a.ad.C( OverallBest.c(), solution.c() ) )
            {
                solution = OverallBest.Clone();
            }

            // The report is built before returning, so B() describes this solve.
            finalReport = BuildFinalReport();
            return solution;
        }

        private void DetectSameStartEndLocations( Solution solution )
        {
            // With no resources or no jobs, the flag keeps its earlier value.
            if ( solution.Problem.Resources.Length == 0 || solution.Problem.Jobs.Length == 0 )
            {
                return;
            }

            ResourcesHaveSameStartEndLocations = true;
            // Every resource is compared with resource 0 on both start and end locations; the
            // first mismatch clears the flag.
            for ( int i = 1 ; i < solution.Problem.Resources.Length ; i++ )
            {
                if ( !IsSameLocation( solution.Problem.Resources[0].StartLocation, solution.Problem.Resources[i].StartLocation ) || !IsSameLocation( solution.Problem.Resources[0].EndLocation, solution.Problem.Resources[i].EndLocation ) )
                {
                    ResourcesHaveSameStartEndLocations = false;
                    break;
                }
            }

            if ( verboseLogging )
            {
                global::a.af.a( "ResourcesHaveSameStartEndLocations = " + ResourcesHaveSameStartEndLocations.ToString() );
            }
        }

        private bool IsSameLocation( Location first, Location second )
        {
            // When the first location has Lat and Long both zero, the Index values decide;
            // otherwise the coordinates must match exactly. Only the first location's coordinates
            // pick the rule, so (0,0) with index 3 matches any location with index 3.
            return first.Lat == 0d && first.Long == 0d ? first.Index == second.Index : first.Lat == second.Lat && first.Long == second.Long;
        }

        private void Improve( Solution solution )
        {
            // Uses the full operator list, a new a.ak acceptance and no empty routes, with status
            // reporting and statistics on.
            RunLocalSearch( solution, false, localSearchOperators, new a.ak(), true, null, true );
            // A stop or the deadline skips both LNS and the route optimization.
            if ( IsStopped || IsTimeUp() )
            {
                return;
            }

            if ( verboseLogging )
            {
                global::a.af.A( "Solution  pre lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.b().ToString() );
            }

            RunLns( solution );

            if ( verboseLogging )
            {
                global::a.af.A( "Solution post lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.b().ToString() );
            }

            // Route optimization runs only when its interval is due; it is not forced.
            OptimizeRoutesIfDue( solution, false );
        }

        private void ImproveUntilStable( Solution solution )
        {
            // Alternates local search and LNS. idleCount is set to 1 by a phase that improves and
            // grows by one otherwise. The loop therefore ends at the first failing phase after an
            // improving one, or after two failing phases at the start.
            int idleCount = 0;
            while ( true )
            {
                double before = solution.ObjectiveFunctionValue;
                RunLocalSearch( solution, false, localSearchOperators, new a.ak(), true, null, true );
                if ( global::a.ad.C( solution.ObjectiveFunctionValue, before ) )
                {
                    idleCount = 1;
                }
                else if ( ++idleCount == 2 )
                {
                    break;
                }

                // Checked only after the local search phase; the LNS phase has its own checks.
                if ( IsStopped || IsTimeUp() )
                {
                    return;
                }

                if ( verboseLogging )
                {
                    global::a.af.A( "Solution  pre lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.b().ToString() );
                }

                before = solution.ObjectiveFunctionValue;
                RunLns( solution );

                if ( verboseLogging )
                {
                    global::a.af.A( "Solution post lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.b().ToString() );
                }

                OptimizeRoutesIfDue( solution, false );
                if ( global::a.ad.C( solution.ObjectiveFunctionValue, before ) )
                {
                    idleCount = 1;
                }
                else if ( ++idleCount == 2 )
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Moves random jobs between routes to disrupt the solution
        /// </summary>
        /// <returns>
        /// (changes, tries)
        /// </returns>
        private (int, int) DisruptRoutes( System.Collections.Generic.IList<a.ah> routes, int maxChanges, int maxTries )
        {
            // Needs two or more routes to move anything; the caller's list is shuffled in place.
            if ( routes.Count <= 1 )
            {
                return (0, 0);
            }

            A<a.ah>( Rng, routes );
            int changes = 0;
            int tries = 0;
            // Stops at maxTries or at maxChanges. With two or more routes, each RelocateRandomJob
            // call reports at least one try, so the loop always ends.
            while ( tries < maxTries && changes < maxChanges )
            {
                // Each attempt picks a random route and flips a coin between a single move and a
                // swap.
                a.ah route = routes[Rng.Next( routes.Count )];
                (int changed, int tried) = RelocateRandomJob( routes, route, Rng.NextDouble() < 0.5 );
                changes += changed;
                tries += tried;
            }
            return (changes, tries);
        }

        /// <returns>
        /// (improvements, tries)
        /// </returns>
        private (int, int) RelocateRandomJob( System.Collections.Generic.IList<a.ah> routes, a.ah route, bool simpleMove )
        {
            // Early failures count as one try and change nothing.
            if ( route.j() )
            {
                return (0, 1);
            }

            a.aI node = route.C( Rng.Next( route.E() ) );
            Job job = node.B().Job;
            // Jobs that fail route.B stay where they are.
            if ( !route.B( job ) )
            {
                return (0, 1);
            }

            a.aI previous = node.a();
            a.aI[] nodes = route.c( node );
            JobPart[] previousParts = GetPredecessorParts( nodes );
            Solution solution = route.G();
            double before = solution.c();
            // The removal uses the same flag as the move type; a false result hands the job
            // straight back.
            if ( !route.A( nodes, simpleMove ) )
            {
                route.A( job, previous, previousParts, before );
                return (0, 1);
            }

            // Other routes are visited cyclically from a random start, each once; tries counts
            // only routes whose index c() differs from this route's.
            int tries = 0;
            int visited = 0;
            int index = Rng.Next( routes.Count );
            while ( visited < routes.Count )
            {
                a.ah other = routes[index];
                if ( other.c() != route.c() )
                {
                    tries++;
                    if ( Compatibility.A( other, job ) )
                    {
                        // Single move: the job goes to the first compatible route that has a
                        // feasible insertion.
                        if ( simpleMove )
                        {
                            a.ae insertion = other.A( job );
                            // Counted whether or not the insertion is used.
                            SolutionsGenerated += insertion.C();
                            if ( insertion.b() )
                            {
                                other.A( job, insertion.B(), insertion.a() );
                                return (1, tries);
                            }
                        }
                        else if ( !other.j() )
                        {
                            // Swap: a random job of the other route is taken out if it passes
                            // other.B and fits this route, then inserted here; after that the
                            // original job must fit into the other route.
                            a.aI otherNode = other.C( Rng.Next( other.E() ) );
                            Job otherJob = otherNode.B().Job;
                            if ( other.B( otherJob ) && Compatibility.A( route, otherJob ) )
                            {
                                a.aI otherPrevious = otherNode.a();
                                a.aI[] otherNodes = other.c( otherNode );
                                JobPart[] otherPreviousParts = GetPredecessorParts( otherNodes );
                                double otherBefore = solution.c();
                                other.A( otherNodes, false );
                                a.ae insertion = route.A( otherJob );
                                SolutionsGenerated += insertion.C();
                                if ( insertion.b() )
                                {
                                    route.A( otherJob, insertion.B(), insertion.a() );
                                    a.ae otherInsertion = other.A( job );
                                    SolutionsGenerated += otherInsertion.C();
                                    if ( otherInsertion.b() )
                                    {
                                        other.A( job, otherInsertion.B(), otherInsertion.a() );
                                        return (1, tries);
                                    }

                                    // When the second insertion fails, the other job is found
                                    // again in this route through its part and taken out, before
                                    // it is handed back below.
                                    route.A( route.c( route.A( otherNode.B() ) ), false );
                                }

                                // The other route gets its job back, with the saved neighbours and
                                // the saved value.
                                other.A( otherJob, otherPrevious, otherPreviousParts, otherBefore );
                            }
                        }
                    }
                }

                visited++;
                index = index + 1 < routes.Count ? index + 1 : 0;
            }

            // No route took the job, so it returns to its own route with the pre-removal value.
            route.A( job, previous, previousParts, before );
            return (0, tries);
        }

        private void RunLocalSearch( Solution solution, bool useEmptyRoutes, Solver.LocalSearchOperator[] operators, a.aH acceptance, bool report, int[] lastImproved, bool countStatistics )
        {
            int idleCount = 0;
            int iteration = 0;
            // Without an array from the caller every route starts at 0, so each route is eligible
            // during the first operatorCount calls.
            if ( lastImproved == null )
            {
                lastImproved = new int[solution.A().Length];
            }

            while ( true )
            {
                // Runs the operators in array order, round after round; iteration counts calls
                // across rounds and is the value operators store in lastImproved.
                for ( int i = 0 ; i < operators.Length ; i++ )
                {
                    // The stage text is built only when reporting.
                    string stage = !report ? "" : "Stage : N" + i.ToString() + " [" + iteration.ToString() + "] (" + RestartsWithoutImprovement.ToString() + "/" + RestartIteration.ToString() + ")";
                    int improvements = operators[i]( solution, lastImproved, useEmptyRoutes, stage, iteration, operators.Length, acceptance, report );
                    if ( countStatistics )
                    {
                        // Statistics are indexed by the operator's position in the given array.
                        fy[i] += improvements;
                    }

                    if ( IsStopped || IsTimeUp() )
                    {
                        return;
                    }

                    // idleCount is set to 1 by an improving call and grows by one otherwise; the
                    // search ends when it equals the operator count. With six operators, one
                    // improving call followed by five idle ones ends it. With a single operator it
                    // always ends after one call.
                    if ( improvements > 0 )
                    {
                        idleCount = 1;
                    }
                    else
                    {
                        idleCount++;
                    }

                    if ( idleCount == operators.Length )
                    {
                        return;
                    }

                    iteration++;
                }
            }
        }

        // inserts unassigned jobs at their best position
        private int InsertUnassigned( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            // The count printed as not assigned is zero, so there is nothing to insert.
            if ( solution.b() == 0 )
            {
                return 0;
            }

            // Jobs are tried in shuffled order, and every route is allowed.
            int[] jobIndices = GetJobIndices( solution );
            A<int>( Rng, jobIndices );
            var allowedRoutes = new bool[solution.A().Length];
            A<bool>( allowedRoutes, true );
            int improvements = 0;
            for ( int i = 0 ; i < jobIndices.Length ; i++ )
            {
                if ( IsStopped || IsTimeUp() )
                {
                    return improvements;
                }

                if ( report )
                {
                    ReportStatus( stage, solution );
                }

                int jobIndex = jobIndices[i];
                // Assignment is re-checked for each job, so insertions made earlier in the same
                // pass are seen.
                if ( solution.a( jobIndex ) )
                {
                    continue;
                }

                Job job = solution.Problem.Jobs[jobIndex];
                // The acceptance object gets the insertion's feasibility, the objective before and
                // the objective after the insertion, and it alone decides the move.
                double before = solution.c();
                a.ae insertion = FindBestInsertion( solution, job, allowedRoutes, useEmptyRoutes );
                if ( acceptance.A( insertion.b(), before, insertion.a() ) )
                {
                    insertion.A().A( job, insertion.B(), insertion.a() );
                    improvements++;
                    // The receiving route is marked with this iteration, so later operators search
                    // it.
                    lastImproved[insertion.A().c()] = iteration;
                }
            }
            return improvements;
        }

        // replaces an assigned neighbour with an unassigned job
        private int SwapUnassignedWithNeighbor( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            // Passes over the shuffled jobs repeat until one pass changes nothing.
            bool changed = true;
            int improvements = 0;
            int[] jobIndices = GetJobIndices( solution );
            A<int>( Rng, jobIndices );
            while ( changed )
            {
                changed = false;
                for ( int i = 0 ; i < jobIndices.Length ; i++ )
                {
                    if ( IsStopped || IsTimeUp() )
                    {
                        return improvements;
                    }

                    if ( report )
                    {
                        ReportStatus( stage, solution );
                    }

                    int jobIndex = jobIndices[i];
                    if ( !solution.a( jobIndex ) )
                    {
                        Job job = solution.Problem.Jobs[jobIndex];
                        // Only the first five entries of the unassigned job's nearest list are
                        // tried; the job itself and unassigned neighbours are skipped.
                        Job[] neighbors = NearestJobs[jobIndex];
                        for ( int count = System.Math.Min( 5, neighbors.Length ), n = 0 ; n < count ; n++ )
                        {
                            Job neighbor = neighbors[n];
                            int neighborIndex = neighbor.Index;
                            if ( jobIndex != neighborIndex && solution.a( neighborIndex ) )
                            {
                                a.ah route = solution.B( neighborIndex );
                                if ( route.B( neighbor ) && Compatibility.A( route, job ) )
                                {
                                    double before = solution.c();
                                    a.aI[] nodes = Solver.FindJobNodes( route, neighbor );
                                    a.aI previous = nodes[0].a();
                                    // Builds the same neighbour parts as GetPredecessorParts.
                                    JobPart[] previousParts = new JobPart[nodes.Length - 1];
                                    int p;
                                    for ( p = 1 ; p < nodes.Length ; p++ )
                                    {
                                        previousParts[p - 1] = nodes[p].a().B();
                                    }

                                    // The neighbour is taken out and the unassigned job is tried
                                    // in the same route. On acceptance the neighbour stays out and
                                    // the next job is tried.
                                    route.A( nodes, false );
                                    a.ae insertion = route.A( job );
                                    SolutionsGenerated += insertion.C();
                                    if ( acceptance.A( insertion.b(), before, insertion.a() ) )
                                    {
                                        route.A( job, insertion.B(), insertion.a() );
                                        changed = true;
                                        improvements++;
                                        lastImproved[route.c()] = iteration;
                                        break;
                                    }
                                    else
                                    {
                                        route.A( neighbor, previous, previousParts, before );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return improvements;
        }

        // removes each job and reinserts it at its best position in the same route
        private int ReinsertWithinRoute( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            int improvements = 0;
            // Routes are copied and shuffled, so the solution's own array keeps its order.
            var routes = new a.ah[solution.A().Length];
            for ( int i = 0 ; i < routes.Length ; i++ )
            {
                routes[i] = solution.A()[i];
            }

            A<a.ah>( Rng, routes );
            for ( int r = 0 ; r < routes.Length ; r++ )
            {
                if ( IsStopped || IsTimeUp() )
                {
                    return improvements;
                }

                a.ah route = routes[r];
                // Routes not improved within the last operatorCount calls are skipped.
                if ( iteration - lastImproved[route.c()] >= operatorCount )
                {
                    continue;
                }

                if ( report )
                {
                    ReportStatus( stage, solution );
                }

                if ( route.j() )
                {
                    continue;
                }

                bool changed = true;
                // After each accepted move the scan restarts from the first node, until a full
                // scan makes no move.
                while ( changed )
                {
                    if ( IsStopped || IsTimeUp() )
                    {
                        return improvements;
                    }

                    changed = false;
                    a.aI node = route.g().A();
                    int visited = 0;
                    OptimizeRoutesIfDue( solution, false );
                    while ( node != null )
                    {
                        // On routes where D() is at least 50, the stop check and status report run
                        // on every eighth node.
                        if ( route.D() >= 50 && ++visited % 8 == 0 )
                        {
                            if ( IsStopped || IsTimeUp() )
                            {
                                return improvements;
                            }

                            if ( report )
                            {
                                ReportStatus( stage, solution );
                            }
                        }
                        // Only part 0 nodes other than route.b() start a move, so each job is
                        // tried once per scan, with all its parts.
                        if ( node.B().PartIndex == 0 && !ReferenceEquals( node, route.b() ) )
                        {
                            a.aI[] nodes = route.c( node );
                            a.aI previous = node.a();
                            JobPart[] previousParts = GetPredecessorParts( nodes );
                            double before = solution.c();
                            if ( !route.A( nodes, false ) )
                            {
                                route.A( node.B().Job, previous, previousParts, before );
                            }
                            else
                            {
                                // The insertion is searched on this same route only.
                                a.ae insertion = route.A( node.B().Job );
                                SolutionsGenerated += insertion.C();
                                if ( acceptance.A( insertion.b(), before, insertion.a() ) )
                                {
                                    insertion.A().A( node.B().Job, insertion.B(), insertion.a() );
                                    changed = true;
                                    improvements++;
                                    lastImproved[route.c()] = iteration;
                                    break;
                                }

                                // A refused position hands the job back where it was.
                                route.A( node.B().Job, previous, previousParts, before );
                            }
                        }
                        node = node.A();
                    }
                }
            }
            return improvements;
        }

        // removes each job and moves it to the best position in any recently changed route
        private int RelocateJobs( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            bool changed = true;
            int improvements = 0;
            // pass counts sweeps over all routes. lastChanged holds the sweep of a route's last
            // move: -1 for routes not improved within the last operatorCount calls, 0 for the
            // rest.
            int pass = 1;
            var lastChanged = new int[solution.A().Length];
            for ( int i = 0 ; i < lastChanged.Length ; i++ )
            {
                if ( iteration - lastImproved[i] >= operatorCount )
                {
                    lastChanged[i] = -1;
                }
            }

            var routes = new a.ah[solution.A().Length];
            for ( int i = 0 ; i < routes.Length ; i++ )
            {
                routes[i] = solution.A()[i];
            }

            A<a.ah>( Rng, routes );
            var allowedRoutes = new bool[solution.A().Length];
            while ( changed )
            {
                changed = false;
                for ( int r = 0 ; r < routes.Length ; r++ )
                {
                    if ( IsStopped || IsTimeUp() )
                    {
                        return improvements;
                    }

                    if ( report )
                    {
                        ReportStatus( stage, solution );
                    }

                    a.ah route = routes[r];
                    if ( route.j() )
                    {
                        continue;
                    }

                    a.aI node = route.g().A();
                    for ( int i = 0 ; i < allowedRoutes.Length ; i++ )
                    {
                        // A route is recent when pass minus its lastChanged is at most 1. From a
                        // recent route every destination is allowed; from a stale one only recent
                        // destinations are. In pass 1, lastChanged 0 counts as recent and -1 as
                        // stale.
                        allowedRoutes[i] = pass - lastChanged[route.c()] <= 1 || !( pass - lastChanged[i] > 1 );
                    }

                    int visited = 0;
                    OptimizeRoutesIfDue( solution, false );
                    while ( node != null )
                    {
                        if ( route.D() >= 50 && ++visited % 10 == 0 )
                        {
                            if ( IsStopped || IsTimeUp() )
                            {
                                return improvements;
                            }

                            if ( report )
                            {
                                ReportStatus( stage, solution );
                            }
                        }
                        if ( node.B().PartIndex == 0 && !ReferenceEquals( node, route.b() ) && route.D( node ) )
                        {
                            a.aI[] nodes = route.c( node );
                            a.aI previous = node.a();
                            JobPart[] previousParts = GetPredecessorParts( nodes );
                            double before = solution.c();
                            // resume keeps a() of the job's first node, so the scan can continue
                            // from A() of it after the job leaves.
                            a.aI resume = node.a();
                            if ( !route.A( nodes, true ) )
                            {
                                route.A( node.B().Job, previous, previousParts, before );
                            }
                            else
                            {
                                // The acceptance object may accept leaving the job unassigned;
                                // that counts as an improvement on its own.
                                if ( acceptance.A( true, before, solution.c() ) )
                                {
                                    node = resume.A();
                                    changed = true;
                                    improvements++;
                                    lastChanged[route.c()] = pass;
                                    lastImproved[route.c()] = iteration;
                                    // After any accepted move, every route becomes a destination
                                    // for the rest of this scan.
                                    for ( int i = 0 ; i < allowedRoutes.Length ; i++ )
                                    {
                                        allowedRoutes[i] = true;
                                    }

                                    continue;
                                }

                                // Otherwise the best position over the allowed routes is tried,
                                // the source route included when it is allowed.
                                a.ae insertion = FindBestInsertion( solution, node.B().Job, allowedRoutes, useEmptyRoutes );
                                if ( acceptance.A( insertion.b(), before, insertion.a() ) )
                                {
                                    insertion.A().A( node.B().Job, insertion.B(), insertion.a() );
                                    node = resume.A();
                                    changed = true;
                                    improvements++;
                                    lastChanged[route.c()] = pass;
                                    lastChanged[insertion.A().c()] = pass;
                                    lastImproved[route.c()] = iteration;
                                    lastImproved[insertion.A().c()] = iteration;
                                    for ( int i = 0 ; i < allowedRoutes.Length ; i++ )
                                    {
                                        allowedRoutes[i] = true;
                                    }

                                    continue;
                                }

                                // A refused move hands the job back to its route.
                                route.A( node.B().Job, previous, previousParts, before );
                            }
                        }
                        node = node.A();
                    }
                }

                // Sweeps repeat until one makes no change.
                pass++;
            }
            return improvements;
        }

        // swaps two jobs between two routes
        private int SwapJobsBetweenRoutes( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            bool changed = true;
            int improvements = 0;
            int pass = 1;
            var lastChanged = new int[solution.A().Length];
            for ( int i = 0 ; i < lastChanged.Length ; i++ )
            {
                if ( iteration - lastImproved[i] >= operatorCount )
                {
                    lastChanged[i] = -1;
                }
            }

            var routes = new a.ah[solution.A().Length];
            for ( int i = 0 ; i < routes.Length ; i++ )
            {
                routes[i] = solution.A()[i];
            }

            A<a.ah>( Rng, routes );
            while ( changed )
            {
                changed = false;
                for ( int r = 0 ; r < routes.Length ; r++ )
                {
                    if ( IsStopped || IsTimeUp() )
                    {
                        return improvements;
                    }

                    if ( report )
                    {
                        ReportStatus( stage, solution );
                    }

                    a.ah route = routes[r];
                    a.aI node = route.g().A();
                    OptimizeRoutesIfDue( solution, false );
                    while ( node != null )
                    {
                        // Skips nodes that are not part 0, the route.b() node and nodes that fail
                        // route.D.
                        if ( node.B().PartIndex != 0 || ReferenceEquals( node, route.b() ) || !route.D( node ) )
                        {
                            node = node.A();
                            continue;
                        }

                        Job job = node.B().Job;
                        a.aI previous = node.a();
                        a.aI[] nodes = route.c( node );
                        JobPart[] previousParts = GetPredecessorParts( nodes );
                        double before = solution.c();
                        // The job leaves its route first; each candidate swap is then judged
                        // against the objective taken before this removal.
                        route.A( nodes, false );
                        bool swapped = false;
                        // Only later routes in the shuffled order serve as partners, so each pair
                        // is tried from one side per sweep.
                        for ( int o = r + 1 ; o < routes.Length && !swapped ; o++ )
                        {
                            a.ah other = routes[o];
                            // Skips a partner when both routes are stale, or when the partner does
                            // not accept the job.
                            if ( pass - lastChanged[route.c()] > 1 && pass - lastChanged[other.c()] > 1 || !Compatibility.A( other, job ) )
                            {
                                continue;
                            }

                            a.aI otherNode = other.g().A();
                            while ( otherNode != null )
                            {
                                if ( otherNode.B().PartIndex == 0 && !ReferenceEquals( otherNode, other.b() ) && other.D( otherNode ) )
                                {
                                    Job otherJob = otherNode.B().Job;
                                    if ( !Compatibility.A( route, otherJob ) )
                                    {
                                        otherNode = otherNode.A();
                                        continue;
                                    }

                                    a.aI[] otherNodes = other.c( otherNode );
                                    JobPart[] otherPreviousParts = GetPredecessorParts( otherNodes );
                                    a.aI otherPrevious = otherNode.a();
                                    double otherBefore = solution.c();
                                    other.A( otherNodes, false );
                                    // The partner's job goes into this route first. If that is
                                    // feasible, the original job is tried in the partner, and the
                                    // acceptance object decides.
                                    a.ae insertion = route.A( otherJob );
                                    SolutionsGenerated += insertion.C();
                                    if ( insertion.b() )
                                    {
                                        route.A( otherJob, insertion.B(), insertion.a() );
                                        a.ae otherInsertion = other.A( job );
                                        SolutionsGenerated += otherInsertion.C();
                                        if ( acceptance.A( otherInsertion.b(), before, otherInsertion.a() ) )
                                        {
                                            other.A( job, otherInsertion.B(), otherInsertion.a() );
                                            changed = true;
                                            improvements++;
                                            // After a swap, the scan restarts from this route's
                                            // first node.
                                            node = route.g().A();
                                            lastImproved[route.c()] = iteration;
                                            lastImproved[other.c()] = iteration;
                                            lastChanged[route.c()] = pass;
                                            lastChanged[other.c()] = pass;
                                            swapped = true;
                                            break;
                                        }

                                        // For a refused swap, the partner job is found again in
                                        // this route and taken out before the partner gets it
                                        // back.
                                        route.A( route.c( route.A( otherNode.B() ) ), false );
                                    }

                                    other.A( otherJob, otherPrevious, otherPreviousParts, otherBefore );
                                }

                                otherNode = otherNode.A();
                            }
                        }

                        if ( swapped )
                        {
                            continue;
                        }

                        // With no swap found, the job returns to its own route and the scan moves
                        // on.
                        route.A( job, previous, previousParts, before );
                        node = node.A();
                    }
                }

                pass++;
            }
            return improvements;
        }

        // moves a job into a second route whose displaced job moves into a third route
        private int CyclicExchange( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            bool changed = true;
            int improvements = 0;
            int pass = 1;
            var lastChanged = new int[solution.A().Length];
            for ( int i = 0 ; i < lastChanged.Length ; i++ )
            {
                if ( iteration - lastImproved[i] >= operatorCount )
                {
                    lastChanged[i] = -1;
                }
            }

            a.ah[] routes;
            // With useEmptyRoutes false, as in Improve, only routes from GetUsedRoutes take part.
            if ( useEmptyRoutes )
            {
                routes = new a.ah[solution.A().Length];
                for ( int i = 0 ; i < routes.Length ; i++ )
                {
                    routes[i] = solution.A()[i];
                }
            }
            else
            {
                routes = GetUsedRoutes( solution ).ToArray();
            }

            A<a.ah>( Rng, routes );
            while ( changed )
            {
                changed = false;
                for ( int r = 0 ; r < routes.Length ; r++ )
                {
                    if ( IsStopped || IsTimeUp() )
                    {
                        return improvements;
                    }

                    if ( report )
                    {
                        ReportStatus( stage, solution );
                    }

                    a.ah route = routes[r];
                    a.aI node = route.g().A();
                    OptimizeRoutesIfDue( solution, false );
                    while ( node != null )
                    {
                        if ( node.B().PartIndex != 0 || ReferenceEquals( node, route.b() ) || !route.D( node ) )
                        {
                            node = node.A();
                            continue;
                        }

                        Job job = node.B().Job;
                        a.aI[] nodes = route.c( node );
                        JobPart[] previousParts = GetPredecessorParts( nodes );
                        a.aI previous = node.a();
                        double before = solution.c();
                        bool exchanged = false;
                        // The chain starts only when route.A(nodes, true) returns true; otherwise
                        // the job is handed straight back.
                        if ( route.A( nodes, true ) )
                        {
                            for ( int secondIndex = 0 ; secondIndex < routes.Length && !exchanged ; secondIndex++ )
                            {
                                if ( secondIndex == r )
                                {
                                    continue;
                                }

                                a.ah second = routes[secondIndex];
                                a.aI secondNode = second.g().A();
                                while ( secondNode != null )
                                {
                                    // A job of the second route is eligible when it is part 0, is
                                    // not second.b(), passes second.D, and the second route
                                    // accepts the moving job.
                                    if ( secondNode.B().PartIndex == 0 && !ReferenceEquals( secondNode, second.b() ) && Compatibility.A( second, job ) && second.D( secondNode ) )
                                    {
                                        Job secondJob = secondNode.B().Job;
                                        a.aI secondPrevious = secondNode.a();
                                        a.aI[] secondNodes = second.c( secondNode );
                                        JobPart[] secondPreviousParts = GetPredecessorParts( secondNodes );
                                        double secondBefore = solution.c();
                                        second.A( secondNodes, false );
                                        // The moving job is inserted where the second job was
                                        // taken out; if that is feasible, a third route must then
                                        // take the second job.
                                        a.ae insertion = second.A( job );
                                        SolutionsGenerated += insertion.C();
                                        if ( insertion.b() )
                                        {
                                            second.A( job, insertion.B(), insertion.a() );
                                            for ( int thirdIndex = 0 ; thirdIndex < routes.Length ; thirdIndex++ )
                                            {
                                                if ( thirdIndex != secondIndex && thirdIndex != r )
                                                {
                                                    a.ah third = routes[thirdIndex];
                                                    // At least one of the three routes must be recent
                                                    // for the cycle to be tried.
                                                    if ( pass - lastChanged[route.c()] <= 1 || pass - lastChanged[second.c()] <= 1 || pass - lastChanged[third.c()] <= 1 )
                                                    {
                                                        if ( Compatibility.A( third, secondJob ) )
                                                        {
                                                            a.ae thirdInsertion = third.A( secondJob );
                                                            SolutionsGenerated += thirdInsertion.C();
                                                            // Acceptance compares the final objective with the
                                                            // value from before the first job left its route.
                                                            if ( acceptance.A( thirdInsertion.b(), before, thirdInsertion.a() ) )
                                                            {
                                                                third.A( secondNode.B().Job, thirdInsertion.B(), thirdInsertion.a() );
                                                                changed = true;
                                                                improvements++;
                                                                node = route.g().A();
                                                                lastImproved[route.c()] = iteration;
                                                                lastImproved[second.c()] = iteration;
                                                                lastImproved[third.c()] = iteration;
                                                                lastChanged[route.c()] = pass;
                                                                lastChanged[second.c()] = pass;
                                                                lastChanged[third.c()] = pass;
                                                                exchanged = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            if ( exchanged )
                                            {
                                                break;
                                            }

                                            // When every third route fails, the moving job is
                                            // taken back out of the second route before the second
                                            // job is restored.
                                            second.A( second.c( second.A( node.B() ) ), false );
                                        }

                                        second.A( secondNode.B().Job, secondPrevious, secondPreviousParts, secondBefore );
                                    }
                                    secondNode = secondNode.A();
                                }
                            }
                        }

                        if ( exchanged )
                        {
                            continue;
                        }

                        // With no cycle found, the job goes back to its own route.
                        route.A( job, previous, previousParts, before );
                        node = node.A();
                    }
                }

                pass++;
            }
            return improvements;
        }

        // exchanges the whole contents of two routes
        private int ExchangeRoutes( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report )
        {
            bool changed = true;
            int improvements = 0;
            int pass = 1;
            var lastChanged = new int[solution.A().Length];
            for ( int i = 0 ; i < lastChanged.Length ; i++ )
            {
                if ( iteration - lastImproved[i] >= operatorCount )
                {
                    lastChanged[i] = -1;
                }
            }

            var routes = new a.ah[solution.A().Length];
            for ( int i = 0 ; i < routes.Length ; i++ )
            {
                routes[i] = solution.A()[i];
            }

            A<a.ah>( Rng, routes );
            while ( changed )
            {
                changed = false;
                for ( int r = 0 ; r < routes.Length ; r++ )
                {
                    if ( IsStopped || IsTimeUp() )
                    {
                        return improvements;
                    }

                    if ( report )
                    {
                        ReportStatus( stage, solution );
                    }

                    double before = solution.c();
                    a.ah route = routes[r];
                    a.aI node = route.g().A();
                    // Collects the route's parts in order, skipping route.b(); a first part that
                    // fails route.D makes the whole route immovable.
                    var parts = new JobPart[route.D()];
                    int partCount = 0;
                    bool movable = true;
                    for ( ; node != null ; node = node.A() )
                    {
                        if ( !ReferenceEquals( node, route.b() ) )
                        {
                            if ( node.B().PartIndex == 0 && !route.D( node ) )
                            {
                                movable = false;
                                break;
                            }

                            parts[partCount++] = node.B();
                        }
                    }

                    if ( !movable )
                    {
                        continue;
                    }

                    // The route is emptied before partners are tried, and ClearRoute keeps
                    // solution.a() in step.
                    ClearRoute( route );
                    OptimizeRoutesIfDue( solution, false );
                    bool exchanged = false;
                    for ( int o = r + 1 ; o < routes.Length ; o++ )
                    {
                        a.ah other = routes[o];
                        // Skips a partner when both routes are stale.
                        if ( pass - lastChanged[route.c()] > 1 && pass - lastChanged[other.c()] > 1 )
                        {
                            continue;
                        }

                        bool assignable = true;
                        int p;
                        // Every first part of this route must be compatible with the partner, and
                        // every first part of the partner must pass other.B and fit this route.
                        for ( p = 0 ; p < parts.Length ; p++ )
                        {
                            JobPart part = parts[p];
                            if ( part.PartIndex == 0 && !Compatibility.A( other, part.Job ) )
                            {
                                assignable = false;
                                break;
                            }
                        }

                        if ( !assignable )
                        {
                            continue;
                        }

                        a.aI otherNode = other.g().A();
                        var otherParts = new JobPart[other.D()];
                        int otherPartCount = 0;
                        for ( ; otherNode != null ; otherNode = otherNode.A() )
                        {
                            if ( !ReferenceEquals( otherNode, other.b() ) )
                            {
                                if ( otherNode.B().PartIndex == 0 && ( !other.B( otherNode.B().Job ) || !Compatibility.A( route, otherNode.B().Job ) ) )
                                {
                                    assignable = false;
                                    break;
                                }

                                otherParts[otherPartCount++] = otherNode.B();
                            }
                        }

                        if ( !assignable )
                        {
                            continue;
                        }

                        // Swaps the contents by appending each route's parts to the other in their
                        // old order, and counts one generated solution.
                        ClearRoute( other );
                        AppendParts( otherParts, route );
                        AppendParts( parts, other );
                        SolutionsGenerated += 1L;
                        // The acceptance object and IsRouteFeasible on both routes must all agree.
                        if ( acceptance.A( true, before, solution.c() ) && IsRouteFeasible( route ) && IsRouteFeasible( other ) )
                        {
                            changed = true;
                            improvements++;
                            lastImproved[route.c()] = iteration;
                            lastImproved[other.c()] = iteration;
                            lastChanged[route.c()] = pass;
                            lastChanged[other.c()] = pass;
                            if ( verboseLogging )
                            {
                                global::a.af.A( "Info: Imprv found at SER " + route.f().ID + " " + other.f().ID );
                            }
                            exchanged = true;
                            break;
                        }
                        // When refused, both routes are emptied and the partner gets its own parts
                        // back; this route stays empty for the next partner.
                        ClearRoute( route );
                        ClearRoute( other );
                        AppendParts( otherParts, other );
                    }

                    if ( !exchanged )
                    {
                        // When no partner worked, the route's parts go back in their old order.
                        AppendParts( parts, route );
                    }
                }
                pass++;
            }
            return improvements;
        }

        private void ClearRoute( a.ah route )
        {
            // Adjusts solution.a() by the change in route.A() across route.k(). With 120 before,
            // 20 after and 500 in solution.a(), the result is 400.
            double before = route.A();
            route.k();
            Solution solution = route.G();
            solution.A( solution.a() - ( before - route.A() ) );
        }

        private void AppendParts( JobPart[] parts, a.ah route )
        {
            // Parts positioned AfterEndNoLocation go through route.B and all others through
            // route.a, in array order. route.K() then runs, and solution.a() is adjusted as in
            // ClearRoute: route.A() going from 20 to 150 turns 400 into 530.
            foreach ( JobPart part in parts )
            {
                if ( part.Position == JobPart.RoutePosition.AfterEndNoLocation )
                {
                    route.B( part );
                }
                else
                {
                    route.a( part );
                }
            }
            double before = route.A();
            route.K();
            Solution solution = route.G();
            solution.A( solution.a() - ( before - route.A() ) );
        }

        private bool IsRouteFeasible( a.ah route )
        {
            // Each node is checked for arrival feasibility and for load, with node.D() checked
            // against the resource.
            Resource resource = route.f();
            for ( a.aI node = route.g().A() ; node != null ; node = node.A() )
            {
                if ( !node.B().IsArrivalFeasible( node.b() ) || !resource.IsLoadFeasible( node.D() ) )
                {
                    return false;
                }
            }

            // A negative MaxWorkTime or MaxDrivingTime switches that limit off. Otherwise
            // route.H() may not exceed the work limit and route.B() may not exceed the driving
            // limit, both compared in ticks.
            return resource.MaxWorkTime.Ticks < 0L || route.H() <= resource.MaxWorkTime.Ticks ? resource.MaxDrivingTime.Ticks >= 0L && route.B() > resource.MaxDrivingTime.Ticks ? false : true : false;
        }

        /// <summary>
        /// All alternatives positions are analyzed and the one with minimum insertion cost is chosen
        /// </summary>
        /// <param name="solution"> Solution </param>
        /// <param name="job"> the job to insert </param>
        /// <returns>
        /// the best alternative position to insert an unassigned job
        /// </returns>
        private a.ae FindBestInsertion( Solution solution, Job job, bool[] allowedRoutes, bool useEmptyRoutes )
        {
            solution.c();
            // Starts from a placeholder a.ae(0). A stop or the deadline ends the scan early and
            // returns the best found so far.
            var best = new a.ae( 0 );
            for ( int i = 0 ; i < solution.A().Length ; i++ )
            {
                if ( IsStopped || IsTimeUp() )
                {
                    break;
                }

                // Route optimization may run between route evaluations once its interval is due.
                OptimizeRoutesIfDue( solution, false );
                a.ah route = solution.A()[i];
                // Skips a route when its index c() is not allowed, when it is incompatible, or
                // when j() holds and useEmptyRoutes is false.
                if ( !allowedRoutes[route.c()] || !Compatibility.A( route, job ) )
                {
                    continue;
                }

                if ( !useEmptyRoutes && route.j() )
                {
                    continue;
                }

                a.ae insertion = route.A( job );
                SolutionsGenerated += insertion.C();
                // A feasible candidate replaces best when best is not yet feasible, or when a.ad.C
                // holds for their values.
                if ( insertion.b() && ( !best.b() || global::a.ad.C( insertion.a(), best.a() ) ) )
                {
                    best = insertion;
                }
            }
            return best;
        }

        private void InsertAllUnassigned( Solution solution, bool useEmptyRoutes )
        {
            // A single-operator run, which RunLocalSearch ends after one call, using a.aL
            // acceptance with status reports on.
            RunLocalSearch( solution, useEmptyRoutes, new Solver.LocalSearchOperator[]
            {
                InsertUnassigned
            }, new a.aL(), true, null, false );
        }
        #endregion

        #region public events
        /// <summary>
        /// called when the solver reports its status
        /// </summary>
        public event System.EventHandler<SolverStatusUpdatedArgs> SolverStatusUpdated;
        #endregion

        #region private types

        /// <summary>
        /// Holds the problem and the one resource whose distances rank every neighbour list.
        /// </summary>
        private sealed class DistanceContext
        {
            public Problem Problem;
            public Resource Resource;
        }

        /// <summary>
        /// Ranks jobs by their distance from the fixed Job.
        /// </summary>
        private sealed class NeighborComparer
        {
            public Job Job;
            public Solver.DistanceContext Context;

            internal int Compare( Job first, Job second )
            {
                double firstDistance = Context.Problem.GetTimeDistance( Context.Resource, Job.Parts[0].Loc, first.Parts[0].Loc ).Distance;
                double secondDistance = Context.Problem.GetTimeDistance( Context.Resource, Job.Parts[0].Loc, second.Parts[0].Loc ).Distance;
                double difference = firstDistance - secondDistance;
                // When a.ad.A holds for the difference and zero, the jobs compare equal; otherwise
                // the sign of the difference orders them.
                return global::a.ad.A( difference, 0d ) ? 0 : System.Math.Sign( difference );
            }
        }

        /// <summary>
        /// Shared operator signature. Each operator returns its improvement count, receives the
        /// shared lastImproved array, and gets operatorCount as the length of the array it runs in.
        /// </summary>
        private delegate int LocalSearchOperator( Solution solution, int[] lastImproved, bool useEmptyRoutes, string stage, int iteration, int operatorCount, a.aH acceptance, bool report );
        #endregion
    }
}
