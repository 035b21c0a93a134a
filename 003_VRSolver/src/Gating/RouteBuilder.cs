/*
 * Builds and edits one vehicle's route as a doubly linked list of RouteNode objects. The list runs
 * from a start sentinel through job stops to an end sentinel, and parts with no location may trail
 * past the end. Each insertion or removal patches distance and driving time incrementally,
 * re-times and re-loads the following nodes through UpdateAnchorTimes, and pushes the cost change
 * and assignment counters into the parent solution. TryInsertParts searches placements of a job's
 * parts by inserting them, reading the solution objective and removing them again, and keeps the
 * cheapest placement in an InsertionCandidate. ComputeMetrics walks the route to collect
 * violations and cost figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Gating
{
    /// <summary>
    /// Lookups walk the list and compare JobPart references, returning the first match. Positions
    /// count HeadNode as 0.
    /// </summary>
    class RouteBuilder
    {
        /// <summary>
        /// TimeSpan ticks are 100 ns, so one minute is 60 s × 10,000,000 ticks/s; per-minute cost
        /// weights divide tick counts by this.
        /// </summary>
        const double TicksPerMinute = 600000000.0;

        internal RouteBuilder(VRSolver.Solution solution, VRSolver.Resource resource, int index)
        {
            ParentSolution = solution;
            VehicleResource = resource;
            SolutionIndex = index;
            // The start sentinel gets a zero load vector sized to the vehicle's capacity
            // dimensions so UpdateLoads can add part loads onto it. Its window is the vehicle's
            // allowed start range.
            VRSolver.JobPart startPart = new VRSolver.JobPart() { ID = "", Loc = resource.StartLocation, PartIndex = 0, Loads = new LoadVector() { Values = new double[resource.MaxLoadArray.Values.Length] }, JobTimeTicks = 0, WindowStartTicks = resource.EarliestStartTicks, WindowEndTicks = resource.LatestStartTicks, SoftWindowEndTicks = 0, SoftWindowIsUsed = false };
            VRSolver.JobPart endPart;
            // Job index -1 marks a sentinel job that owns only this part. Sentinels are linked
            // directly instead of through AddPartToRoute, so they never count as stops or jobs.
            startPart.Job = new VRSolver.Job() { Index = -1, Parts = new VRSolver.JobPart[] { startPart } };
            HeadNode = new RouteNode(startPart);
            // The head's arrival serves as the vehicle's departure time; UpdateAnchorTimes may
            // move it later when the problem asks to leave as late as possible.
            HeadNode.ArrivalTicks = resource.EarliestStartTicks;
            HeadNode.ServiceTicks = startPart.GetJobTime(VehicleResource);
            // The end sentinel accepts any return up to the vehicle's latest return time.
            endPart = new VRSolver.JobPart() { ID = "", Loc = resource.EndLocation, PartIndex = 0, Loads = new LoadVector() { Values = new double[resource.MaxLoadArray.Values.Length] }, JobTimeTicks = 0, WindowStartTicks = 0, WindowEndTicks = resource.LatestReturnTicks, SoftWindowEndTicks = 0, SoftWindowIsUsed = false };
            endPart.Job = new VRSolver.Job() { Index = -1, Parts = new VRSolver.JobPart[] { endPart } };
            EndNode = new RouteNode(endPart);
            HeadNode.Previous = null;
            HeadNode.Next = EndNode;
            EndNode.Previous = HeadNode;
            EndNode.Next = null;
            AnchorNode = EndNode;
            RecalculateTotals();
        }

        internal double Cost { get; private set; }

        internal double TotalDistance { get; private set; }

        internal long DrivingTicks { get; private set; }

        /// <summary>
        /// Return sentinel; nodes whose parts have no location may be linked after it, so it is not
        /// always the last node.
        /// </summary>
        internal RouteNode EndNode { get; private set; }

        /// <summary>
        /// Arrival time at the last node of the list, whether that is EndNode or a trailing node.
        /// </summary>
        internal long AnchorTime
        {
            get => AnchorNode.ArrivalTicks;
        }

        internal int SolutionIndex { get; private set; }

        /// <summary>
        /// Counts every part added through AddPartToRoute, excluding both sentinels, so EndNode
        /// sits at position StopCount + 1 when nothing trails it.
        /// </summary>
        internal int StopCount { get; private set; }

        internal int SoftWindowCount { get; private set; }

        internal int JobCount { get; private set; }

        internal long JobTimeTicks { get; private set; }

        /// <summary>
        /// Always the node whose Next is null. Insertions and removals at the tail move it.
        /// </summary>
        internal RouteNode AnchorNode { get; set; }

        internal VRSolver.Resource VehicleResource { get; }

        internal VRSolver.Solution ParentSolution { get; }

        internal RouteNode HeadNode { get; private set; }

        /// <summary>
        /// Elapsed time from departure to the tail's arrival, for example 08:00 to 16:30 gives 8.5
        /// hours in ticks.
        /// </summary>
        internal long WorkTimeTicks
        {
            get => AnchorTime - HeadNode.ArrivalTicks;
        }

        /// <summary>
        /// Produces text such as "S - 4[0][load] - E", with each stop shown as job index, part
        /// index and cumulative load.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder("S");
            RouteNode node = HeadNode.Next;
            do
            {
                if (node == EndNode)
                    text.Append(" - E");
                else
                    text.Append(" - " + node.JobPart.Job.Index + "[" + node.JobPart.PartIndex + "][" + node.Load + "]");
                node = node.Next;
            } while (node != null);
            return text.ToString();
        }

        /// <summary>
        /// Returns the node's own location if it is real (Index ≥ 0), otherwise the first real
        /// location after it; if none exists, it falls back to the node's own location.
        /// </summary>
        internal static VRSolver.Location FindForwardLocation(RouteNode node)
        {
            if (node.Location.Index >= 0)
                return node.Location;
            for (RouteNode current = node.Next; current != null; current = current.Next)
                if (current.Location.Index >= 0)
                    return current.Location;
            return node.Location;
        }

        /// <summary>
        /// Gives the origin of each travel leg, so legs skip over no-location nodes and start from
        /// the last real location at or before the node.
        /// </summary>
        internal static VRSolver.Location FindBackwardLocation(RouteNode node)
        {
            if (node.Location.Index >= 0)
                return node.Location;

            for (RouteNode current = node.Previous; current != null; current = current.Previous)
                if (current.Location.Index >= 0)
                    return current.Location;

            return node.Location;
        }

        /// <summary>
        /// anchorParts must be as long as job.Parts: part i of the job goes directly after the node
        /// holding anchorParts[i]. The first anchor is searched from the head, and the others are
        /// handled by AppendJobParts.
        /// </summary>
        internal void AssignJobParts(VRSolver.Job job, VRSolver.JobPart[] anchorParts, double weight)
        {
            VRSolver.JobPart[] remaining = new VRSolver.JobPart[anchorParts.Length - 1];
            RouteNode firstNode;
            for (int i = 0; i < remaining.Length; i++)
                remaining[i] = anchorParts[i + 1];
            firstNode = FindNode(anchorParts[0]);
            AppendJobParts(job, firstNode, remaining, weight);
        }

        /// <summary>
        /// Inserts with no schedule, load or limit checks, so it places parts even when the result
        /// breaks windows or capacity.
        /// </summary>
        internal void AppendJobParts(VRSolver.Job job, RouteNode node, VRSolver.JobPart[] anchorParts, double weight)
        {
            TryInsertAfter(node, job.Parts[0], false, null, false);
            for (int i = 0; i < anchorParts.Length; i++)
            {
                // Searching from node.Next, the part just inserted, makes each following anchor
                // match only after the previous placement.
                RouteNode searchFrom = node.Next;
                VRSolver.JobPart anchorPart = anchorParts[i];
                VRSolver.JobPart part = job.Parts[i + 1];
                node = FindNodeFrom(searchFrom, anchorPart);
                TryInsertAfter(node, part, false, null, false);
            }
        }

        /// <summary>
        /// Sums the early-arrival wait at every node after the head, including EndNode and trailing
        /// nodes. For example, a window opening at 1000 with arrival at 700 adds 300 ticks.
        /// </summary>
        internal long TotalWaitTicks()
        {
            RouteNode node = HeadNode.Next;
            long total = 0;
            do
            {
                total += Math.Max(0, node.JobPart.WindowStartTicks - node.ArrivalTicks);
                node = node.Next;
            }
            while (node != null);
            return total;
        }

        /// <summary>
        /// Adds lateness only for parts with a soft window. Arriving at 1500 against a soft end of
        /// 1200 adds 300 ticks, and on-time arrivals add nothing.
        /// </summary>
        internal long SoftLateTicks()
        {
            long total = 0;
            RouteNode node = HeadNode.Next;
            do
            {
                if (node.JobPart.SoftWindowIsUsed && node.ArrivalTicks > node.JobPart.SoftWindowEndTicks)
                    total += node.ArrivalTicks - node.JobPart.SoftWindowEndTicks;
                node = node.Next;
            }
            while (node != null);
            return total;
        }

        /// <summary>
        /// Finds the latest departure that still reaches the first stop away from the start
        /// location when its window opens. The walk adds each predecessor's service time plus
        /// travel from the start location. Same-location stops at the front cap the result with
        /// their window ends. For example, with earliest 07:00, a first remote stop opening at
        /// 09:00, a 45-minute drive and zero start service, the result is 08:15.
        /// </summary>
        internal long ComputeLatestStart()
        {
            VRSolver.Problem problem = ParentSolution.Problem;
            long latest = VehicleResource.LatestStartTicks;
            long offset = 0;
            RouteNode node = HeadNode.Next;
            for (; node != AnchorNode; node = node.Next)
            {
                VRSolver.TravelTime travel = problem.GetTimeDistance(VehicleResource, HeadNode.Location, node.Location);
                offset += node.Previous.JobPart.GetJobTime(VehicleResource) + travel.Time;
                // The first stop at a different location ends the walk; its window start is what
                // the departure is aimed at.
                if (node.Location.Index != HeadNode.Location.Index)
                    break;
                if (node.JobPart.WindowEndTicks < latest)
                    latest = node.JobPart.WindowEndTicks;
            }
            // The result is clamped so it is never earlier than EarliestStartTicks and never later
            // than the tightest window end seen.
            return Math.Max(VehicleResource.EarliestStartTicks, Math.Min(latest, node.JobPart.WindowStartTicks - offset));
        }

        /// <summary>
        /// Searches placements of all the job's parts starting right after HeadNode. The best one
        /// ends up in the candidate, and the route is left as it was.
        /// </summary>
        internal InsertionCandidate BuildRouteCandidate(VRSolver.Job job)
        {
            VRSolver.JobPart[] parts = job.Parts;
            InsertionCandidate candidate = new InsertionCandidate(parts.Length) { Route = this };
            VRSolver.JobPart[] sequence = new VRSolver.JobPart[parts.Length];
            // StartTicks receives the number of complete placements that were inserted and
            // evaluated, not a time.
            candidate.StartTicks = TryInsertParts(parts, 0, HeadNode, candidate, null, sequence);
            return candidate;
        }

        /// <summary>
        /// Zero-based index over nodes holding a job's first part, skipping EndNode, whose sentinel
        /// part also has PartIndex 0. Returns null when there are fewer such nodes.
        /// </summary>
        internal RouteNode NodeAtPosition(int position)
        {
            RouteNode node = HeadNode.Next;
            int count = 0;
            do
            {
                if (node.JobPart.PartIndex == 0 && node != EndNode)
                {
                    if (count == position) return node; count++;
                }
                node = node.Next;
            }
            while (node != null);
            return null;
        }

        /// <summary>
        /// Runs one pass per check (fixed and forbidden assignments, part ordering, windows and
        /// loads, work and driving limits, part pairing, route position) and then builds the cost
        /// and time totals.
        /// </summary>
        internal VRSolver.RouteMetrics ComputeMetrics()
        {
            List<VRSolver.Violation> violations = new List<VRSolver.Violation>();
            int position;
            double jobWeight = 0;
            RouteNode node = HeadNode.Next;
            do
            {
                // Each job on the route is counted once, through its first part.
                if (node.JobPart.PartIndex == 0 && node != EndNode)
                    jobWeight += node.JobPart.Job.UnassignedWeight;
                node = node.Next;
            }

            while (node != null);
            // A fixed job that is unassigned or assigned to another vehicle is reported against
            // the whole route, positions 0 to StopCount + 1; with 3 stops that is {0, 4}.
            foreach (VRSolver.Job fixedJob in VehicleResource.FixedAssignments)
                if (!ParentSolution.IsJobAssigned(fixedJob.Index) || ParentSolution.GetRouteByJob(fixedJob).VehicleResource != VehicleResource)
                    violations.Add(new VRSolver.Violation()
                    {
                        ViolationType = VRSolver.ViolationType.FixedAssignment,
                        RoutePositions = new int[] { 0, StopCount + 2 - 1 }
                    });
            node = HeadNode.Next;
            do
            {
                if (node.JobPart.PartIndex == 0 && node != EndNode && !CanBeAssigned(node.JobPart.Job))
                    violations.Add(new VRSolver.Violation()
                    {
                        ViolationType = VRSolver.ViolationType.NonAssignment,
                        RoutePositions = GetJobPositions(node.JobPart.Job)
                    });
                node = node.Next;
            }
            while (node != null);
            node = HeadNode.Next;
            do
            {
                if (node.JobPart.PartIndex == 0 && node != EndNode)
                {
                    VRSolver.JobPart[] parts = node.JobPart.Job.Parts;
                    RouteNode lastFound = node;
                    // Each later part found anywhere in the route must arrive no earlier than the
                    // previously found part finishes; parts that are missing are skipped here and
                    // reported by the pairing pass.
                    for (int i = 1; i < parts.Length; i++)
                    {
                        RouteNode found = FindNode(parts[i]);
                        if (found != null)
                        {
                            if (found.ArrivalTicks < lastFound.FinishTicks) violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.JobPartOrdering, RoutePositions = new int[] { PositionOf(lastFound), PositionOf(found) } });
                            lastFound = found;
                        }
                    }
                }
                node = node.Next;
            }
            while (node != null);
            node = HeadNode.Next;
            // Numbering starts at 1 because HeadNode is position 0 and is not checked.
            position = 1;
            while (node != null)
            {
                if (!node.JobPart.IsArrivalFeasible(node.ArrivalTicks))
                    violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.Window, RoutePositions = new int[] { position } });
                if (!VehicleResource.IsLoadFeasible(node.Load))
                    violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.LoadCapacity, RoutePositions = new int[] { position } });
                node = node.Next;
                position++;
            }
            // A negative limit means no limit is set.
            if (VehicleResource.MaxWorkTime.Ticks >= 0)
                if (WorkTimeTicks > VehicleResource.MaxWorkTime.Ticks)
                    violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.MaxWorkTime, RoutePositions = new int[] { 0, StopCount + 2 - 1 } });
            if (VehicleResource.MaxDrivingTime.Ticks >= 0)
                if (DrivingTicks > VehicleResource.MaxDrivingTime.Ticks)
                    violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.MaxDrivingTime, RoutePositions = new int[] { 0, StopCount + 2 - 1 } });
            node = HeadNode.Next;
            position = 1;
            // Keeps a multi-part job from being checked again at each of its nodes.
            HashSet<VRSolver.Job> checkedJobs = new HashSet<VRSolver.Job>();
            do
            {
                if (node != EndNode)
                {
                    VRSolver.Job job = node.JobPart.Job;
                    if (!checkedJobs.Contains(job))
                    {
                        for (int i = 0; i < job.Parts.Length; i++)
                        {
                            // A job is reported once, at the position of its first node met, if
                            // any of its parts is absent.
                            if (FindNode(job.Parts[i]) == null)
                            {
                                violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.JobPartPairing, RoutePositions = new int[] { position } });
                                break;
                            }
                        }
                        checkedJobs.Add(job);
                    }
                }
                position++;
                node = node.Next;
            }
            while (node != null);
            // Flips at EndNode: in-route parts must come before it, and no-location trailing parts
            // must come after it.
            bool afterEnd = false;
            node = HeadNode.Next;
            position = 1;
            do
            {
                if (node == EndNode) afterEnd = true;
                else if (node.JobPart.Position == VRSolver.JobPart.RoutePosition.BetweenStartAndEnd && afterEnd)
                    violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.JobPartRoutePosition, RoutePositions = new int[] { position } });

                else if (node.JobPart.Position == VRSolver.JobPart.RoutePosition.AfterEndNoLocation && !afterEnd)
                    violations.Add(new VRSolver.Violation() { ViolationType = VRSolver.ViolationType.JobPartRoutePosition, RoutePositions = new int[] { position } });
                position++;
                node = node.Next;
            }
            while (node != null);
            // For example, 90 seconds late is 900,000,000 ticks, which is 1.5 minutes multiplied
            // by the lateness weight.
            long lateTicks = SoftLateTicks();
            return new VRSolver.RouteMetrics()
            {
                IdleTimeTotal = new TimeSpan(TotalWaitTicks()),
                LateTimeCost = lateTicks / TicksPerMinute * ParentSolution.Problem.TotalLatenessWeight,
                LateTimeTotal = new TimeSpan(lateTicks),
                TotalDistance = TotalDistance,
                DistanceCost = TotalDistance * ParentSolution.Problem.TotalDistanceWeight,
                WorkTimeTotal = new TimeSpan(WorkTimeTicks),
                JobTimeTotal = new TimeSpan(JobTimeTicks),
                MaxWorkTimeCost = ExcessWorkTimeCost(),
                MinWorkTimeCost = ShortfallWorkTimeCost(),
                MaxJobTimeCost = ExcessJobTimeCost(),
                MinJobTimeCost = ShortfallJobTimeCost(),
                JobWeightTotal = jobWeight,
                DrivingTimeTotal = new TimeSpan(DrivingTicks),
                JobsCount = JobCount,
                Violations = violations.ToArray()
            };
        }

        internal RouteNode FindNode(VRSolver.JobPart part)
        {
            return FindNodeFrom(HeadNode, part);
        }

        /// <summary>
        /// Searches from node inclusive to the tail. node must not be null because the loop reads
        /// it before testing.
        /// </summary>
        internal RouteNode FindNodeFrom(RouteNode node, VRSolver.JobPart part)
        {
            do
            {
                if (node.JobPart == part)
                    return node;
                node = node.Next;
            }
            while (node != null);
            return null;
        }

        /// <summary>
        /// Zero-based over all nodes, with HeadNode at 0; returns null past the tail.
        /// </summary>
        internal RouteNode GetNodeByIndex(int index)
        {
            int count = 0;
            for (RouteNode node = HeadNode; node != null; node = node.Next)
            {
                if (count == index) return node;
                count++;
            }
            return null;
        }

        /// <summary>
        /// Each part is searched after the previous part's node, so the job's parts must appear in
        /// order from firstNode on.
        /// </summary>
        internal RouteNode[] GetJobNodes(RouteNode firstNode)
        {
            VRSolver.JobPart[] parts = firstNode.JobPart.Job.Parts;
            RouteNode[] nodes = new RouteNode[parts.Length];
            nodes[0] = firstNode;
            for (int i = 1; i < nodes.Length; i++)
                nodes[i] = FindNodeFrom(nodes[i - 1].Next, parts[i]);
            return nodes;
        }

        /// <summary>
        /// True also for a route with no stops, so empty routes get the reduced break-only cost.
        /// </summary>
        internal bool HasOnlyBreaks()
        {
            RouteNode node = HeadNode.Next;
            do
            {
                if (node != EndNode)
                {
                    if (node.JobPart.Type != VRSolver.JobPart.SpecialType.BreakWindow) return false;
                }

                node = node.Next;
            }
            while (node != null);
            return true;
        }

        /// <summary>
        /// Depth-first search over placements of parts[partIndex..]: for each slot from searchFrom
        /// on, it inserts the part with checks, recurses for the next part after it, then removes
        /// it again. The route is therefore unchanged on return. The return value counts complete
        /// placements reached.
        /// </summary>
        internal long TryInsertParts(VRSolver.JobPart[] parts, int partIndex, RouteNode searchFrom, InsertionCandidate candidate, RouteNode firstNode, VRSolver.JobPart[] sequence)
        {
            long count = 0;
            VRSolver.JobPart part = parts[partIndex];
            long earliestFinish = part.WindowStartTicks + part.GetJobTime(VehicleResource);
            RouteNode node;
            // A no-location trailing part that follows an in-route part, or that comes first, is
            // tried only from EndNode onward, so it lands after the route's end.
            if (part.Position == VRSolver.JobPart.RoutePosition.AfterEndNoLocation && (partIndex == 0 || parts[partIndex - 1].Position == VRSolver.JobPart.RoutePosition.BetweenStartAndEnd))
                node = EndNode;
            else node = searchFrom;
            bool isFirst = partIndex == 0;
            bool isLast = partIndex == parts.Length - 1;
            do
            {
                // Each later arrival is at least its predecessor's finish plus travel, so once the
                // slot's predecessor finishes past the part's window end, the remaining slots are
                // not tried.
                if (node.FinishTicks > part.WindowEndTicks) break;
                // This is a quick filter: a slot is skipped if even finishing at the part's window
                // start plus service would pass the next node's window end.
                if (node.Next == null || earliestFinish <= node.Next.JobPart.WindowEndTicks)
                {
                    if (isFirst)
                    {
                        // Remembers where the first part goes so the last part's load check can
                        // replay loads from there.
                        firstNode = node;
                    }

                    bool inserted;
                    if (!isLast)
                        inserted = CanCarryLoad(node, part) && TryInsertAfter(node, part, false, null, true);
                    else inserted = TryInsertAfter(node, part, true, firstNode, true);
                    if (inserted)
                    {
                        if (!isLast)
                        {
                            // sequence records the JobPart of the node each part was placed after,
                            // not the part itself.
                            sequence[partIndex] = node.JobPart;
                            count += TryInsertParts(parts, partIndex + 1, node.Next, candidate, firstNode, sequence);
                        }

                        else
                        {
                            count++;
                            // The objective is read while all parts are inserted. A placement
                            // replaces the stored one only if none is stored yet or
                            // DoubleComparer.IsLess ranks its objective below the stored cost.
                            if (!candidate.IsFeasible || DoubleComparer.IsLess(ParentSolution.TotalObjectiveFunctionValue, candidate.Cost))
                            {
                                candidate.IsFeasible = true;
                                candidate.Cost = ParentSolution.TotalObjectiveFunctionValue;
                                for (int i = 0; i < sequence.Length - 1; i++)
                                    candidate.Sequence[i] = sequence[i];
                                candidate.Sequence[sequence.Length - 1] = node.JobPart;
                            }
                        }

                        // Undoes this level's insertion before moving on, so node.Next is again
                        // the original successor.
                        RemoveNode(node.Next);
                    }
                }
                node = node.Next;
            }
            while (node != null && node != EndNode);
            return count;
        }

        /// <summary>
        /// Links the part just before EndNode and updates the counters only. Times, loads, distance
        /// and cost stay unchanged until RecalculateTotals or another update runs.
        /// </summary>
        internal void AppendNode(VRSolver.JobPart part)
        {
            RouteNode added = new RouteNode(part);
            RouteNode before = EndNode.Previous;
            before.Next = added;
            added.Previous = before;
            added.Next = EndNode;
            EndNode.Previous = added;
            AddPartToRoute(part);
        }

        /// <summary>
        /// Links the part after the current tail, past EndNode, and makes it the new tail. Like
        /// AppendNode, it leaves times, loads and cost unchanged.
        /// </summary>
        internal void PrependNode(VRSolver.JobPart part)
        {
            RouteNode added = new RouteNode(part);
            added.Previous = AnchorNode;
            added.Next = null;
            AnchorNode.Next = added;
            AnchorNode = added;
            AddPartToRoute(part);
        }

        internal bool CanBeAssigned(VRSolver.Job job)
        {
            return !VehicleResource.NotAssignments.Contains(job);
        }

        internal bool IsNodeMovable(RouteNode node)
        {
            return IsNotFixed(node.JobPart.Job);
        }

        internal bool IsNotFixed(VRSolver.Job job)
        {
            return !VehicleResource.FixedAssignments.Contains(job);
        }

        /// <summary>
        /// Only a job's first part marks the whole job as assigned to this route and moves its
        /// weight out of the unassigned penalty. Every part adds to stop count and job time.
        /// </summary>
        internal void AddPartToRoute(VRSolver.JobPart part)
        {
            if (part.PartIndex == 0)
            {
                ParentSolution.JobStatus[part.Job.Index] = SolutionIndex;
                ParentSolution.UnassignedJobCount--;
                ParentSolution.UnassignedPenalty -= part.Job.UnassignedWeight;
                JobCount++;
            }
            StopCount++;
            JobTimeTicks += part.GetJobTime(VehicleResource);
            if (part.SoftWindowIsUsed)
            {
                SoftWindowCount++;
            }
        }

        /// <summary>
        /// Rebuilds distance and driving time from scratch over every leg up to EndNode, then
        /// re-times, re-loads and re-costs the route.
        /// </summary>
        internal void RecalculateTotals()
        {
            long driving = 0;
            double distance = 0;
            RouteNode node = HeadNode.Next;
            while (true)
            {
                RouteNode before = node.Previous;
                VRSolver.TravelTime travel = ParentSolution.Problem.GetTimeDistance(VehicleResource, FindBackwardLocation(before), node.Location);
                distance += travel.Distance;
                driving += travel.Time;
                // Legs to nodes after EndNode are never added, so trailing parts add no distance.
                if (node == EndNode) break;
                node = node.Next;
            }
            TotalDistance = distance;
            DrivingTicks = driving;
            UpdateAnchorTimes(HeadNode.Next);
            // Cost is set directly without adjusting ParentSolution.RoutesCost, unlike
            // RefreshCost.
            UpdateCost();
        }

        /// <summary>
        /// Unlinks the node and subtracts the detour it caused. For example, with legs A→X of 5,
        /// X→B of 7 and A→B of 9, distance drops by 3. No-location parts leave distance and driving
        /// unchanged. The removed node keeps its own Previous and Next links.
        /// </summary>
        internal void RemoveNode(RouteNode node)
        {
            RouteNode before = node.Previous;
            RouteNode after = node.Next;
            before.Next = after;
            if (after != null)
                after.Previous = before;
            else AnchorNode = before;
            RemovePartFromRoute(node.JobPart);
            if (!node.JobPart.HasNoLocation)
            {
                VRSolver.Problem problem = ParentSolution.Problem;
                VRSolver.Location fromLocation = FindBackwardLocation(before);
                VRSolver.Location toLocation = FindForwardLocation(after);
                VRSolver.TravelTime toRemoved = problem.GetTimeDistance(VehicleResource, fromLocation, node.Location);
                VRSolver.TravelTime fromRemoved = problem.GetTimeDistance(VehicleResource, node.Location, toLocation);
                VRSolver.TravelTime direct = problem.GetTimeDistance(VehicleResource, fromLocation, toLocation);
                TotalDistance -= toRemoved.Distance + fromRemoved.Distance - direct.Distance;
                DrivingTicks -= toRemoved.Time + fromRemoved.Time - direct.Time;
            }
            // Re-times and re-loads from the node that now fills the gap; when that is null, as
            // after removing the tail, only a late-start recomputation changes anything.
            UpdateAnchorTimes(after);
            RefreshCost();
        }

        /// <summary>
        /// Links part after the given node and, when the checks allow it, keeps it and updates
        /// distance, driving, counters and cost. On any failed check, the links and AnchorNode are
        /// restored and false is returned.
        /// </summary>
        internal bool TryInsertAfter(RouteNode after, VRSolver.JobPart part, bool checkLoad, RouteNode loadFrom, bool checkLimits)
        {
            RouteNode oldAnchor = AnchorNode;
            RouteNode following = after.Next;
            RouteNode inserted = new RouteNode(part);
            after.Next = inserted;
            inserted.Previous = after;
            inserted.Next = following;
            if (following != null)
                following.Previous = inserted;
            else AnchorNode = inserted;
            // The schedule and load rejections come before any stored time changes, so undoing
            // them only needs the links and anchor restored.
            if (checkLimits && !IsScheduleFeasibleFrom(inserted))
            {
                after.Next = following;
                if (following != null)
                    following.Previous = after;
                else AnchorNode = oldAnchor;
                return false;
            }
            // The loads are replayed from loadFrom instead of read from nodes, because stored
            // loads after the new node are not updated until UpdateAnchorTimes runs.
            if (checkLoad && !IsLoadFeasibleFrom(loadFrom))
            {
                after.Next = following;
                if (following != null)
                    following.Previous = after;
                else AnchorNode = oldAnchor;
                return false;
            }
            VRSolver.TravelTime direct = null;
            VRSolver.TravelTime toInserted = null;
            VRSolver.TravelTime fromInserted = null;
            long newDrivingTicks = 0;
            if (!part.HasNoLocation)
            {
                VRSolver.Problem problem = ParentSolution.Problem;
                VRSolver.Location fromLocation = FindBackwardLocation(after);
                VRSolver.Location toLocation = FindForwardLocation(following);
                direct = problem.GetTimeDistance(VehicleResource, fromLocation, toLocation);
                toInserted = problem.GetTimeDistance(VehicleResource, fromLocation, inserted.Location);
                fromInserted = problem.GetTimeDistance(VehicleResource, inserted.Location, toLocation);
                // New driving time swaps the direct leg for the two legs through the new stop.
                newDrivingTicks = DrivingTicks - direct.Time + toInserted.Time + fromInserted.Time;
                if (checkLimits)
                    if (VehicleResource.MaxDrivingTime.Ticks >= 0)
                        if (newDrivingTicks > VehicleResource.MaxDrivingTime.Ticks)
                        {
                            after.Next = following;
                            if (following != null)
                                following.Previous = after;
                            else AnchorNode = oldAnchor;
                            return false;
                        }
            }
            // Stored times and loads are rewritten here, so the work-time check can read the new
            // tail arrival.
            UpdateAnchorTimes(inserted);
            if (checkLimits)
                if (VehicleResource.MaxWorkTime.Ticks >= 0)
                    if (WorkTimeTicks > VehicleResource.MaxWorkTime.Ticks)
                    {
                        after.Next = following;
                        if (following != null)
                            following.Previous = after;
                        else AnchorNode = oldAnchor;
                        // The work-time rejection comes after the rewrite, so times and loads are
                        // recomputed from the restored successor.
                        UpdateAnchorTimes(following);
                        return false;
                    }
            if (!part.HasNoLocation)
            {
                DrivingTicks = newDrivingTicks;
                // For example, a direct leg of 10 replaced by 4 + 8 raises distance by 2.
                TotalDistance -= direct.Distance - (toInserted.Distance + fromInserted.Distance);
            }
            AddPartToRoute(part);
            RefreshCost();
            return true;
        }

        /// <summary>
        /// Reverses the counters of every non-sentinel node, trailing ones included, so the
        /// solution sees those jobs as unassigned again, then relinks head to end.
        /// </summary>
        internal void ResetRoute()
        {
            for (RouteNode node = HeadNode.Next; node != null; node = node.Next)
                if (node != EndNode)
                    RemovePartFromRoute(node.JobPart);
            HeadNode.Previous = null;
            HeadNode.Next = EndNode;
            EndNode.Previous = HeadNode;
            EndNode.Next = null;
            AnchorNode = EndNode;
            RecalculateTotals();
        }

        /// <summary>
        /// Removes the nodes in array order, then optionally checks limits and stored arrivals. A
        /// false result leaves the nodes removed; restoring them is up to the caller.
        /// </summary>
        internal bool RemoveNodesAndCheck(RouteNode[] nodes, bool check)
        {
            for (int i = 0; i < nodes.Length; i++)
                RemoveNode(nodes[i]);
            if (check)
            {
                if (VehicleResource.MaxWorkTime.Ticks >= 0)
                    if (WorkTimeTicks > VehicleResource.MaxWorkTime.Ticks)
                        return false;
                if (VehicleResource.MaxDrivingTime.Ticks >= 0)
                    if (DrivingTicks > VehicleResource.MaxDrivingTime.Ticks)
                        return false;
                // The first removed node still holds its old predecessor, whose Next is now the
                // node after the removed span; arrivals are checked from there to the tail.
                if (!AreArrivalsFeasibleFrom(nodes[0].Previous.Next))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// In late-start mode the departure depends on the first stops, so the head is re-timed and
        /// every node re-timed; otherwise only nodes from node on. Loads always update from node.
        /// </summary>
        internal void UpdateAnchorTimes(RouteNode node)
        {
            if (ParentSolution.Problem.LeaveStartLocationAsLateAsPossible)
            {
                HeadNode.ArrivalTicks = ComputeLatestStart();
                UpdateTimes(HeadNode.Next);
            }
            else UpdateTimes(node);
            UpdateLoads(node);
        }

        /// <summary>
        /// Each node's load is its predecessor's cumulative load plus its own part's load. For
        /// example, [3,1] plus part [2,0] gives [5,1]. node must not be HeadNode.
        /// </summary>
        private void UpdateLoads(RouteNode node)
        {
            for (; node != null; node = node.Next)
            {
                RouteNode before = node.Previous;
                for (int i = 0; i < node.Load.Values.Length; i++)
                    node.Load.Values[i] = before.Load.Values[i] + node.JobPart.Loads.Values[i];
            }
        }

        /// <summary>
        /// Arrival is the predecessor's finish plus travel from the last real location. Each node
        /// is re-timed through to the tail, since each arrival depends on the one before.
        /// </summary>
        internal void UpdateTimes(RouteNode node)
        {
            VRSolver.Problem problem = ParentSolution.Problem;
            for (; node != null; node = node.Next)
            {
                RouteNode before = node.Previous;
                node.ArrivalTicks = before.FinishTicks + problem.GetTimeDistance(VehicleResource, FindBackwardLocation(before), node.Location).Time;
                node.ServiceTicks = node.JobPart.GetJobTime(VehicleResource);
            }
        }

        /// <summary>
        /// Applies only the change to the solution total. For example, a cost going from 100 to 120
        /// adds 20 to RoutesCost.
        /// </summary>
        internal void RefreshCost()
        {
            double previousCost = Cost;
            UpdateCost();
            ParentSolution.RoutesCost -= previousCost - Cost;
        }

        /// <summary>
        /// For example, 9 hours of job time against a soft maximum of 8 hours is charged as 60
        /// minutes multiplied by the weight.
        /// </summary>
        internal double ExcessJobTimeCost()
        {
            if (JobTimeTicks > VehicleResource.MaxJobTimeSoftConstraint.Ticks)
                return (JobTimeTicks - VehicleResource.MaxJobTimeSoftConstraint.Ticks) / TicksPerMinute * VehicleResource.MaxJobTimeSoftConstraintWeight;
            return 0;
        }

        internal double ExcessWorkTimeCost()
        {
            if (WorkTimeTicks > VehicleResource.MaxWorkTimeSoftConstraint.Ticks)
                return (WorkTimeTicks - VehicleResource.MaxWorkTimeSoftConstraint.Ticks) / TicksPerMinute * VehicleResource.MaxWorkTimeSoftConstraintWeight;
            return 0;
        }

        double ShortfallJobTimeCost()
        {
            if (JobTimeTicks < VehicleResource.MinJobTimeSoftConstraint.Ticks)
                return (VehicleResource.MinJobTimeSoftConstraint.Ticks - JobTimeTicks) / TicksPerMinute * VehicleResource.MinJobTimeSoftConstraintWeight;
            return 0;
        }

        double ShortfallWorkTimeCost()
        {
            if (WorkTimeTicks < VehicleResource.MinWorkTimeSoftConstraint.Ticks)
                return (VehicleResource.MinWorkTimeSoftConstraint.Ticks - WorkTimeTicks) / TicksPerMinute * VehicleResource.MinWorkTimeSoftConstraintWeight;
            return 0;
        }

        /// <summary>
        /// Asks the resource whether the node's cumulative load together with the part's loads is
        /// feasible.
        /// </summary>
        bool CanCarryLoad(RouteNode node, VRSolver.JobPart part)
        {
            return VehicleResource.IsLoadFeasible(node.Load.Values, part.Loads.Values);
        }

        /// <summary>
        /// Zero-based with HeadNode at 0, matched by node reference; returns -1 when the node is
        /// not linked.
        /// </summary>
        int PositionOf(RouteNode target)
        {
            int position = 0;
            RouteNode node = HeadNode;
            do
            {
                if (node == target) return position;
                position++;
                node = node.Next;
            }
            while (node != null);
            return -1;
        }

        int PositionOfPart(VRSolver.JobPart part)
        {
            int position = 0;
            RouteNode node = HeadNode;
            do
            {
                if (node.JobPart == part) return position;
                position++;
                node = node.Next;
            }
            while (node != null);
            return -1;
        }

        /// <summary>
        /// Parts not found on this route are left out, so the array can be shorter than job.Parts.
        /// </summary>
        int[] GetJobPositions(VRSolver.Job job)
        {
            List<int> positions = new List<int>(job.Parts.Length);
            for (int i = 0; i < job.Parts.Length; i++)
            {
                int position = PositionOfPart(job.Parts[i]);
                if (position >= 0) positions.Add(position);
            }
            return positions.ToArray();
        }

        /// <summary>
        /// Works on a copy so stored loads stay untouched. The start node's own load is not
        /// checked; each later node's part load is added and the total checked, through to the
        /// tail.
        /// </summary>
        bool IsLoadFeasibleFrom(RouteNode node)
        {
            LoadVector load = node.Load;
            double[] values = new double[load.Values.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = load.Values[i];
            node = node.Next;
            for (; node != null; node = node.Next)
            {
                LoadVector.AddInto(values, node.JobPart.Loads.Values);
                if (!VehicleResource.IsLoadFeasible(values))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads stored arrivals, so times must already be updated for the current links.
        /// </summary>
        bool AreArrivalsFeasibleFrom(RouteNode node)
        {
            for (; node != null; node = node.Next)
                if (!node.JobPart.IsArrivalFeasible(node.ArrivalTicks))
                    return false;
            return true;
        }

        /// <summary>
        /// Simulates arrivals from node to the tail without writing anything, and returns false at
        /// the first window the arrival breaks.
        /// </summary>
        bool IsScheduleFeasibleFrom(RouteNode node)
        {
            VRSolver.Problem problem = ParentSolution.Problem;
            long departure;
            // When the node is the first stop and the start may move later, departure is taken at
            // the earliest allowed start, since the head's stored time is recomputed after
            // insertion.
            if (problem.LeaveStartLocationAsLateAsPossible && node.Previous == HeadNode)
                departure = VehicleResource.EarliestStartTicks;
            else departure = node.Previous.FinishTicks;
            do
            {
                VRSolver.TravelTime travel = problem.GetTimeDistance(VehicleResource, FindBackwardLocation(node.Previous), node.Location);
                long arrival = departure + travel.Time;
                if (!node.JobPart.IsArrivalFeasible(arrival))
                    return false;
                // An early arrival waits for the window to open. For example, arriving at 09:40
                // for a 10:00 window with 15 minutes of service departs at 10:15.
                departure = Math.Max(arrival, node.JobPart.WindowStartTicks) + node.JobPart.GetJobTime(VehicleResource);
                node = node.Next;
            }
            while (node != null);
            return true;
        }

        /// <summary>
        /// Mirrors AddPartToRoute: a job's first part marks the whole job unassigned (status -1)
        /// and returns its weight to the penalty.
        /// </summary>
        void RemovePartFromRoute(VRSolver.JobPart part)
        {
            if (part.PartIndex == 0)
            {
                ParentSolution.JobStatus[part.Job.Index] = -1;
                ParentSolution.UnassignedJobCount++;
                ParentSolution.UnassignedPenalty += part.Job.UnassignedWeight;
                JobCount--;
            }
            StopCount--;
            JobTimeTicks -= part.GetJobTime(VehicleResource);
            if (part.SoftWindowIsUsed)
            {
                SoftWindowCount--;
            }
        }

        /// <summary>
        /// Routes holding only breaks, or nothing, pay only the minimum-time shortfalls. Others pay
        /// distance, the soft time limits, the vehicle's use cost and lateness.
        /// </summary>
        void UpdateCost()
        {
            if (HasOnlyBreaks()) Cost = ShortfallWorkTimeCost() + ShortfallJobTimeCost();
            else
            {
                Cost = TotalDistance * ParentSolution.Problem.TotalDistanceWeight + ExcessWorkTimeCost() + ShortfallWorkTimeCost() + ExcessJobTimeCost() + ShortfallJobTimeCost() + VehicleResource.UseCost;
                // Lateness is summed only when some part uses a soft window, which skips a full
                // walk of the route otherwise.
                if (SoftWindowCount > 0)
                    Cost += SoftLateTicks() / TicksPerMinute * ParentSolution.Problem.TotalLatenessWeight;
            }
        }
    }
}
