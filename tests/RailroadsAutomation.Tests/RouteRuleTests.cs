/*
 * Tests for the plug-in's pure rules: marker selection and matching, obstacle classing, grading
 * limits, track corridor and structure box geometry, bridge piers, route planning and rail
 * anchors. Each class builds small inputs with RuleCheck.P, whose third argument is the height, so
 * most points read as ground-plan (x, z) pairs. Failures are checked through RuleCheck.Fails,
 * which looks only for the localized key inside the thrown message, so wording can change without
 * breaking a test. A few static arrays, such as Rail, A and B, are shared between tests in a
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RailroadsAutomation;
using Xunit;
using static RuleCheck;

public class MarkerRuleTests
{
    /// <summary>
    /// Puts every marker on the x = 0 axis at the given z, with the line from (0, 0) to (0, 100),
    /// so z alone sets a marker's place along the line; the result holds indices into names.
    /// </summary>
    static int[] Select(string[] names, double[] z, out bool automatic, string[] known = null) =>
        WaypointRules.Select("Line1", names, z.Select(v => P(0, v)).ToArray(), P(0, 0), P(0, 100), out automatic, known);

    [Fact]
    public void BareMarkersAreOrderedAlongStartToEnd()
    {
        // Bare names match the line case-insensitively and sort by distance from the start: z 20
        // is index 1, z 50 is index 2, z 70 is index 0.
        Assert.Equal(new[] { 1, 2, 0 }, Select(new[] { "Line1", "LINE1", "line1" }, new[] { 70.0, 20, 50 }, out bool automatic));
        Assert.True(automatic);
        // No marker of the line gives an empty result and automatic false.
        Assert.Empty(Select(new[] { "Other" }, new[] { 1.0 }, out automatic));
        Assert.False(automatic);
        // Seventeen bare markers of one line are refused.
        RuleCheck.Fails("raa_waypointrules_004", () => Select(Enumerable.Repeat("Line1", 17).ToArray(), new double[17], out _));
    }

    [Fact]
    public void NumberedMarkersFollowTheirNumbers()
    {
        // Numbers, not positions, set the order: ":1" at z 90 is index 1, ":2" at z 50 is index 2,
        // ":16" at z 1 is index 0.
        Assert.Equal(new[] { 1, 2, 0 }, Select(new[] { "Line1:16", "Line1:1", "line1:2" }, new[] { 1.0, 90, 50 }, out bool automatic));
        Assert.False(automatic);
        // A zero, a number above 16 or a suffix that is no number is refused.
        foreach (var bad in new[] { "Line1:0", "Line1:17", "Line1:x" })
            RuleCheck.Fails("raa_waypointrules_002", () => Select(new[] { bad }, new[] { 1.0 }, out _));
    }

    [Fact]
    public void MixedOrDuplicateNumbersAreRefused()
    {
        // Bare and numbered markers of the same line cannot be mixed.
        RuleCheck.Fails("raa_waypointrules_003", () => Select(new[] { "Line1", "Line1:1" }, new[] { 1.0, 2 }, out _));
        // The duplicate message gives both positions as x, z rounded to whole metres, so (10.4,
        // 20.6) prints as "10, 21".
        var e = Assert.Throws<InvalidOperationException>(() => WaypointRules.Select("Line1", new[] { "Line1:2", "Line1:2" },
            new[] { P(10.4, 20.6), P(-30, 40) }, P(0, 0), P(0, 100), out _));
        Assert.Equal(L.Key("raa_waypoint_duplicate") + "Line1:2" + L.Key("raa_waypoint_duplicate_at") + "10, 21"
            + L.Key("raa_waypoint_duplicate_other") + "-30, 40.", e.Message);
    }

    [Fact]
    public void MarkersOfAnotherKnownLineAreLeftOut()
    {
        // "Line1:2" is another line here, not marker 2 of Line1.
        var known = new[] { "Line1", "Line1:2" };
        // "Line1:2" is taken as that other known line, and "Line1:2:1" is not selected for Line1
        // either.
        Assert.Equal(new[] { 0 }, Select(new[] { "Line1", "Line1:2", "Line1:2:1" }, new[] { 1.0, 2, 3 }, out bool automatic, known));
        Assert.True(automatic);
        // "Line1:1" is not a known line, so it counts as waypoint 1 of Line1 while "Line1:2" stays
        // left out.
        Assert.Equal(new[] { 1 }, Select(new[] { "Line1:2", "Line1:1" }, new[] { 1.0, 2 }, out automatic, known));
    }

    [Fact]
    public void MatchesNeedsTheOwnerAndTheLine()
    {
        const int start = 1, end = 2, way = 3;
        var known = new[] { "Line1", "Line1:2" };
        // The owner is fixed at 5 and the creator defaults to 5, so a marker matches unless a test
        // passes another creator.
        bool M(int prefab, string text, long creator = 5) => MarkerRules.Matches(prefab, start, end, creator, 5, text, "Line1", way, known);
        Assert.True(M(start, "LINE1"));
        Assert.True(M(end, "Line1"));
        // A marker placed by another creator never matches, even with the right name.
        Assert.False(M(end, "Line1", creator: 6));
        // Start and end markers take only the bare name; a numbered suffix is refused.
        Assert.False(M(start, "Line1:1"));
        Assert.False(M(start, "Line2"));
        Assert.True(M(way, "Line1"));
        // Waypoints accept the bare name or a number from 1 to 16, in any case.
        Assert.True(M(way, "line1:16"));
        Assert.False(M(way, "Line1:17"));
        // "Line1:2" is itself a known line, so it is not waypoint 2 of Line1.
        Assert.False(M(way, "Line1:2"));
        // Prefab 4 is none of start, end or waypoint, so it never matches.
        Assert.False(M(4, "Line1"));
    }

    [Fact]
    public void PauseAndInvalidateStopsTheJobForReplanning()
    {
        var job = Sample();
        job.Active = true;
        // While a Pending is set the call fails and the job stays active.
        RuleCheck.Fails("raa_markerrules_001", () => MarkerRules.PauseAndInvalidate(job, 0, 0));
        Assert.True(job.Active);
        job.Pending = null;
        // Once Pending is cleared, a negative count is refused.
        RuleCheck.Fails("raa_markerrules_002", () => MarkerRules.PauseAndInvalidate(job, 0, 0, -1));

        // Counts 1, 0 and 2 stop the job, drop PlanRevision to 0 and put the counts into the
        // status text.
        MarkerRules.PauseAndInvalidate(job, 1, 0, 2);
        Assert.False(job.Active);
        Assert.Equal(0, job.PlanRevision);
        Assert.Equal("Removed markers of line «Line1»: starts 1, ends 0, waypoints 2. Track and materials are kept; plan the line again before starting.",
            L.Render(job.Status, "English"));
        MarkerRules.PauseAndInvalidate(job, 0, 0);
        // With every count zero the status is the bare message key.
        Assert.Equal(L.Key("raa_markerrules_003"), job.Status);
    }

    [Fact]
    public void ClassifyFollowsItsOrder()
    {
        const ObstacleFeatures D = ObstacleFeatures.Destructible, Pick = ObstacleFeatures.Pickable, Piece = ObstacleFeatures.Piece;
        ObstacleKind C(string name, ObstacleFeatures f) => ObstaclePolicy.Classify(name, f);
        // A character feature wins over container and tree, giving Ignore.
        Assert.Equal(ObstacleKind.Ignore, C("Bush01", ObstacleFeatures.Character | ObstacleFeatures.Container | ObstacleFeatures.Tree));
        // Container is checked before portal and tree.
        Assert.Equal(ObstacleKind.Container, C("Bush01", ObstacleFeatures.Container | ObstacleFeatures.Portal | ObstacleFeatures.Tree));
        Assert.Equal(ObstacleKind.Building, C("Bush01", ObstacleFeatures.Portal | ObstacleFeatures.Tree | D));
        // A rock feature makes it Natural whatever the name, even on a piece.
        Assert.Equal(ObstacleKind.Natural, C("anything", ObstacleFeatures.Rock | Piece));
        // Natural names count before pieces, and only when harvestable.
        Assert.Equal(ObstacleKind.Natural, C("Bush 01", D | Piece));
        // The listed natural names need a harvest feature, destructible or pickable, to count
        // before Piece.
        Assert.Equal(ObstacleKind.Natural, C("BCA_WildTomato", Pick | Piece));
        Assert.Equal(ObstacleKind.Natural, C("Pickable_ShrimpTrap_RtD", Pick | Piece));
        // A name one character off the listed one is not natural, so the piece is a Building.
        Assert.Equal(ObstacleKind.Building, C("Pickable_ShrimpTrap_RtD2", Pick | Piece));
        // Piece alone, with no harvest feature, makes even a bush name a Building.
        Assert.Equal(ObstacleKind.Building, C("Bush01", Piece));
        // Broad name parts apply only to non-pieces.
        Assert.Equal(ObstacleKind.Building, C("stone_wall", D | Piece));
        // As a non-piece, "Rock_3" is Natural by its name part, while "Runestone_Rock" and
        // "dungeon_stone" stay Unknown.
        Assert.Equal(ObstacleKind.Natural, C("Rock_3", D));
        Assert.Equal(ObstacleKind.Unknown, C("Runestone_Rock", D));
        Assert.Equal(ObstacleKind.Unknown, C("dungeon_stone", D));
        // With no features at all the name does not matter: Ignore.
        Assert.Equal(ObstacleKind.Ignore, C("Rock_3", ObstacleFeatures.None));
        // A pickable crate is ignored, a destructible one is Unknown.
        Assert.Equal(ObstacleKind.Ignore, C("crate", Pick));
        Assert.Equal(ObstacleKind.Unknown, C("crate", D));
    }
}

public class GroundRuleTests
{
    /// <summary>
    /// Every case starts from 10 as the first argument and fixes the other bounds, so only desired,
    /// distance and level vary.
    /// </summary>
    static Grading.Limit Eval(double desired, double distance, double level, out double target, out double delta) =>
        Grading.Evaluate(10, desired, distance, 2, 2, level, .5, 4, out target, out delta);

    [Fact]
    public void EvaluateLimitsCutAndFill()
    {
        // At distance 4 the point is Outside: the target stays at 10 with a delta of 1.
        Assert.Equal(Grading.Limit.Outside, Eval(12, 4, 1, out double target, out double delta));
        Assert.Equal((10.0, 1.0), (target, delta));
        Assert.Equal(Grading.Limit.Valid, Eval(12, 0, 1, out target, out delta));
        Assert.Equal((12.0, 3.5), (target, delta));
        // At distance 3 the target lies between 10 and the desired 12, at 11.
        Assert.Equal(Grading.Limit.Valid, Eval(12, 3, 1, out target, out _));
        Assert.Equal(11.0, target, 9);
        // A desired height of 14.004 still passes; 14.006 is TooMuch, yet the target and delta are
        // still reported.
        Assert.Equal(Grading.Limit.Valid, Eval(14.004, 0, 0, out _, out _));
        Assert.Equal(Grading.Limit.TooMuch, Eval(14.006, 0, 1, out target, out delta));
        Assert.Equal((14.006, 1.0), (target, delta));
        // Level 5.5 is still Valid with a delta of 8; level 5.6 reaches NativeLimit, and so does
        // level -6 with a delta of -8.5.
        Assert.Equal(Grading.Limit.Valid, Eval(12, 0, 5.5, out _, out delta));
        Assert.Equal(8.0, delta);
        Assert.Equal(Grading.Limit.NativeLimit, Eval(12, 0, 5.6, out _, out _));
        Assert.Equal(Grading.Limit.NativeLimit, Eval(7, 0, -6, out _, out delta));
        Assert.Equal(-8.5, delta);
    }

    [Fact]
    public void ProjectClampsOrExtendsTheEnds()
    {
        var path = new[] { P(0, 0), P(0, 10, 2), P(0, 20, 4) };
        // (3, 5) lies 3 m beside the path, and the height is interpolated to 1 halfway up the
        // 0-to-2 rise; the point's own height of 99 is ignored.
        Assert.True(Grading.Project(P(3, 5, 99), path, out double distance, out double height));
        Assert.Equal((3.0, 1.0), (distance, height));
        // Past the last point the distance is 5 and the height is clamped to the end's 4.
        Grading.Project(P(0, 25), path, out distance, out height);
        Assert.Equal((5.0, 4.0), (distance, height));
        // With extension on, the 0.2-per-metre slope carries on: 5 at z 25 and -1 at z -5.
        Grading.Project(P(0, 25), path, out _, out height, true);
        Assert.Equal(5.0, height);
        Grading.Project(P(0, -5), path, out _, out height, true);
        Assert.Equal(-1.0, height);
        // A path of one point cannot be projected, so Project returns false.
        Assert.False(Grading.Project(P(0, 0), new[] { P(0, 0) }, out _, out _));
    }

    /// <summary>
    /// A straight 20 m rail northward from the origin.
    /// </summary>
    static readonly V[] Rail = { P(0, 0), P(0, 20) };

    [Fact]
    public void CorridorReportsTrackTooClose()
    {
        var c = new TrackCorridor(new[] { new[] { P(9, 9) }, Rail }, 2);
        // A corridor of 2 m: a piece 1.7 m beside the rail conflicts and returns 0, while at 1.75
        // m it returns -1, meaning no conflict.
        Assert.Equal(0, c.Conflict(new[] { P(1.7, 5), P(1.7, 15) }));
        Assert.Equal(-1, c.Conflict(new[] { P(1.75, 5), P(1.75, 15) }));
        // With index 0 in the set, a piece 1 m from the rail reports no conflict.
        Assert.Equal(-1, c.Conflict(new[] { P(1, 5), P(1, 15) }, new HashSet<int> { 0 }));
    }

    [Fact]
    public void CorridorExcusesTrackJoinedAtAnEnd()
    {
        var c = new TrackCorridor(new[] { Rail }, 2);
        // Leaving the rail straight out of either end, in line with it, is a join and not a
        // conflict.
        Assert.Equal(-1, c.Conflict(new[] { P(0, 0), P(0, -10) }));
        Assert.Equal(-1, c.Conflict(new[] { P(0, 40), P(0, 20) }));
        // Touching an end sideways is no join.
        Assert.Equal(0, c.Conflict(new[] { P(0, 0), P(-10, 0) }));
        Assert.Equal(0, c.Conflict(new[] { P(0, 20), P(10, 20) }));
        // The exemption covers only 3.5 m from the joined end.
        Assert.Equal(0, c.Conflict(new[] { P(0, 20), P(0, 24), P(1, 24), P(1, 15) }));
    }

    [Fact]
    public void CorridorProtectsTheBedOnly()
    {
        var c = new TrackCorridor(new[] { Rail }, 2);
        // The bed reaches 2 m to either side at any height, and 2 m past the rail's end: 21.9 is
        // protected, 22.1 is not.
        Assert.True(c.ProtectsGround(P(2, 10, 50)));
        Assert.True(c.ProtectsGround(P(-2, 10)));
        Assert.True(c.ProtectsGround(P(0, 21.9)));
        Assert.False(c.ProtectsGround(P(2.1, 10)));
        Assert.False(c.ProtectsGround(P(0, 22.1)));
    }

    [Fact]
    public void StructureBoxTouchesInWorldUnits()
    {
        // The axis lengths scale the half-extents: with unit axes the box spans -1 to 1, so x 1.5
        // less a radius of 0.5 touches and 1.6 does not.
        var box = StructureBox.Create(P(0, 0), new V(1, 1, 1), new V(1, 0, 0), new V(0, 1, 0), new V(0, 0, 1));
        Assert.True(box.Touches(P(1.5, 0), .5, 0, 0));
        Assert.False(box.Touches(P(1.6, 0), .5, 0, 0));
        // The vertical span runs from point - below to point + above.
        Assert.True(box.Touches(P(0, 0, -2.75), 0, 0, 2));
        Assert.False(box.Touches(P(0, 0, -3.25), 0, 0, 2));
        // 1.125 - 0.25 reaches 0.875, inside the box; 1.375 - 0.25 stays at 1.125, above it.
        Assert.True(box.Touches(P(0, 0, 1.125), 0, .25, 0));
        Assert.False(box.Touches(P(0, 0, 1.375), 0, .25, 0));

        // Box x axis is world +z with length 2, box z axis is world -x.
        var turned = StructureBox.Create(P(0, 0), new V(1, 1, 1), P(0, 2), new V(0, 1, 0), P(-1, 0));
        // The length-2 axis along z gives a half-extent of 2: z 1.9 touches, 2.1 touches only with
        // a radius of 0.2.
        Assert.True(turned.Touches(P(0, 1.9), 0, 0, 0));
        Assert.False(turned.Touches(P(0, 2.1), 0, 0, 0));
        Assert.True(turned.Touches(P(0, 2.1), .2, 0, 0));
        // Along world x the half-extent is 1, so x 1.1 is outside.
        Assert.False(turned.Touches(P(1.1, 0), 0, 0, 0));
        // Box x axis is world up: the vertical span reaches it through that row.
        var upright = StructureBox.Create(P(0, 0), new V(1, 1, 1), new V(0, 1, 0), P(-1, 0), P(0, 1));
        Assert.True(upright.Touches(P(0, 0, -2.75), 0, 0, 2));
        Assert.False(upright.Touches(P(0, 0, -3.25), 0, 0, 2));
        // The first two axes, (1, 0, 0) and (2, 0, 0), point the same way, and Create refuses
        // them.
        RuleCheck.Fails("raa_structurebox_001", () => StructureBox.Create(P(0, 0), new V(1, 1, 1), P(1, 0), P(2, 0), P(0, 1)));
    }
}

public class BridgeRuleTests
{
    /// <summary>
    /// A pier within every bound; the saved-state tests reuse it.
    /// </summary>
    public static Pier Pier() => new Pier { Foot = P(0, 0), Origin = P(0, 0, 1), Step = 2, Radius = 1, Blocks = 5, Stone = 6 };

    /// <summary>
    /// The deck runs straight at height 10 from (0, 0) to (0, 20); ground is a height function of
    /// the point, and maximum defaults to 80.
    /// </summary>
    static List<Pier> Plan(Func<V, double> ground, double maximum = 80) =>
        BridgeRules.Plan(new[] { P(0, 0, 10), P(0, 20, 10) }, ground, -100, .5, 2, maximum, 2, P(0, 0, 1), 1, 6);

    [Fact]
    public void PlanPutsPiersWhereTheDeckIsHigh()
    {
        var piers = Plan(p => 0);
        // Piers fall at 1/6, 1/2 and 5/6 of the 20 m deck.
        Assert.Equal(new[] { 20 / 6.0, 10, 100 / 6.0 }, piers.Select(p => p.Foot.z), new RoundedDouble());
        // Deck underside 9.5 m up: ceil(9.65 / 2) = 5 blocks, the foot 0.5 m into the ground.
        Assert.All(piers, p => Assert.Equal((0.0, -.5, 5, 2.0, 1.0, 6), (p.Foot.x, p.Foot.y, p.Blocks, p.Step, p.Radius, p.Stone)));
        // The origin sits 1 m above the foot, the offset passed to Plan.
        Assert.Equal(piers[0].Foot + P(0, 0, 1), piers[0].Origin);

        // Low deck over ground: no pier. The lowest corner sets the height, 9.9 m: ceil(10.05 / 2) = 6 blocks.
        piers = Plan(p => p.z < 5 ? 8.5 : p.x > .5 ? -.4 : 0);
        Assert.Equal(2, piers.Count);
        // The foot is the underside less blocks times step: 9.5 - 6 × 2 = -2.5, as 9.5 - 5 × 2
        // gave -0.5 before.
        Assert.Equal((6, -2.5), (piers[0].Blocks, piers[0].Foot.y));
    }

    [Fact]
    public void PlanRefusesPiersTooDeep()
    {
        // A maximum of 9.5 still gives three piers; 9.49 fails.
        Assert.Equal(3, Plan(p => 0, 9.5).Count);
        RuleCheck.Fails("raa_bridge_depth", () => Plan(p => 0, 9.49));
    }

    [Fact]
    public void ValidBoundsSavedPiers()
    {
        Assert.True(BridgeRules.Valid(Pier()));
        // Each change breaks one bound: step 0.5 to 4, radius 0.1 to 3, blocks 1 to 256, stone 1
        // to 1000, origin within 10 of the foot, finite foot.
        var bad = new Action<Pier>[]
        {
            p => p.Step = .49, p => p.Step = 4.01, p => p.Radius = .09, p => p.Radius = 3.01,
            p => p.Blocks = 0, p => p.Blocks = 257, p => { p.Step = 1; p.Blocks = 133; },
            p => p.Stone = 0, p => p.Stone = 1001, p => p.Origin = P(0, 10.01), p => p.Foot = P(double.NaN, 0),
        };
        foreach (var change in bad)
        {
            var p = Pier();
            change(p);
            Assert.False(BridgeRules.Valid(p));
        }
        Assert.False(BridgeRules.Valid(null));
    }

    [Fact]
    public void StoneCostSumsAndRefusesOverflow()
    {
        Assert.Equal(0, BridgeRules.StoneCost(null));
        // 5 blocks × 6 stone + 3 × 4 = 42.
        Assert.Equal(42, BridgeRules.StoneCost(new[] { Pier(), new Pier { Blocks = 3, Stone = 4 } }));
        // Each pier costs 2^20 × 2^10 = 2^30, so two sum to 2^31, past int's range.
        var huge = new Pier { Blocks = 1 << 20, Stone = 1 << 10 };
        Assert.Throws<OverflowException>(() => BridgeRules.StoneCost(new[] { huge, huge }));
    }

    class RoundedDouble : IEqualityComparer<double>
    {
        /// <summary>
        /// Differences below 1e-9 count as equal; the hash is constant so that near-equal values
        /// always hash alike.
        /// </summary>
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double a) => 0;
    }
}

public class PlanningRuleTests
{
    static Primitive Piece(string name, params V[] points)
    {
        // The length is the sum of the distances between consecutive points.
        double length = 0;
        for (int i = 1; i < points.Length; i++) length += (points[i] - points[i - 1]).Length;
        return new Primitive { Prefab = name, Points = points, Length = length };
    }

    // Each shape is also added reversed, as the plug-in does.
    static List<Primitive> Library(bool curves = true)
    {
        // A 4 m straight, and a curve running 2 m forward then 2 m turned by 22.5 degrees.
        var shapes = new List<Primitive> { Piece("straight", P(0, 0), P(0, 4)) };
        if (curves) shapes.Add(Piece("curve", P(0, 0), P(0, 2), P(0, 2) + P(0, 2).Rotate(22.5)));
        // Each shape is followed by its reverse, so index 2 is the forward curve.
        return shapes.SelectMany(s => new[] { s, Piece(s.Prefab, s.Points.Reverse().ToArray()) }).ToList();
    }

    /// <summary>
    /// Every plan starts at the origin facing +z.
    /// </summary>
    static List<Segment> Plan(List<Primitive> pieces, int maxSegments, params Goal[] goals) =>
        RoutePlanner.Plan(P(0, 0), P(0, 1), goals, pieces, 20000, maxSegments);

    static Goal To(double x, double z) => new Goal { Position = P(x, z) };

    static void Near(V expected, V actual) => Assert.True((expected - actual).Length < 1e-6, $"{actual.x}, {actual.z}");

    [Fact]
    public void PlanRunsStraightToAStraightGoal()
    {
        // 20 m is five 4 m straights.
        var route = Plan(Library(), 512, To(0, 20));
        Assert.Equal(5, route.Count);
        Assert.All(route, s => Assert.Equal("straight", s.Prefab));
        Near(P(0, 20), route[4].End);
    }

    [Fact]
    public void PlanTurnsToMeetAGoalDirection()
    {
        V at = P(0, 0), facing = P(0, 1);
        var curve = Library()[2];
        // Four 22.5-degree curves turn the heading through 90 degrees, which the test checks
        // against the goal's (1, 0).
        for (int i = 0; i < 4; i++) { var s = curve.Place(at, facing); at = s.End; facing = s.Direction; }
        var route = Plan(Library(), 512, new Goal { Position = at, Direction = P(1, 0), MatchDirection = true });
        Assert.Equal(4, route.Count);
        Assert.All(route, s => Assert.Equal("curve", s.Prefab));
        Near(at, route[3].End);
        Near(P(1, 0), route[3].Direction);
    }

    [Fact]
    public void PlanFailsWhenNoPieceReachesTheGoal()
    {
        // With straights only, a goal 5 m to the side cannot be reached, and a goal 3001 m ahead
        // is refused with its own key.
        RuleCheck.Fails("raa_route_005", () => Plan(Library(false), 512, To(5, 20)));
        RuleCheck.Fails("raa_route_004", () => Plan(Library(false), 512, To(0, 3001)));
    }

    [Fact]
    public void PlanCountsSegmentsOverAllLegs()
    {
        // The 8 m and 12 m legs take 2 + 3 = 5 straights, so a limit of 4 fails even though each
        // leg fits alone.
        Assert.Equal(5, Plan(Library(false), 5, To(0, 8), To(0, 20)).Count);
        RuleCheck.Fails("raa_route_002", () => Plan(Library(false), 4, To(0, 8), To(0, 20)));
        // With straights only, a goal 0.1 m ahead fails with 003 under a limit of 4.
        RuleCheck.Fails("raa_route_003", () => Plan(Library(false), 4, To(0, .1)));
    }

    static readonly V[] A = { P(0, 0), P(0, 10) }, B = { P(0, 10), P(0, 20) };

    /// <summary>
    /// Marks every line as usable, one flag per line.
    /// </summary>
    static Goal Anchor(V at, V heading, bool start, params V[][] lines) =>
        RailAnchors.Select(at, heading, lines, lines.Select(l => true).ToArray(), start);

    [Fact]
    public void AnchorsContinueFromTheFreeEnd()
    {
        // The start at z 9.5 is on A, which joins B at z 10, so the goal is B's free end at z 20
        // and B is the one line passed.
        var g = Anchor(P(0, 9.5), P(0, 1), true, A, B);
        Near(P(0, 20), g.Position);
        Near(P(0, 1), g.Direction);
        Assert.Equal((false, .24, 10.0), (g.MatchDirection, g.Tolerance, g.ExistingLength));
        Assert.Same(B, Assert.Single(g.Passed));

        // An end goal lands on a free end, arriving against its outward direction.
        g = Anchor(P(0, 21), P(0, 1), false, A, B);
        Near(P(0, 20), g.Position);
        Near(P(0, -1), g.Direction);
        Assert.True(g.MatchDirection);

        // Away from track the marker itself is the goal.
        g = Anchor(P(2, 5), P(1, 0), true, A);
        Assert.Equal((2.0, 5.0, 1.25), (g.Position.x, g.Position.z, g.Tolerance));
    }

    [Fact]
    public void AnchorsRefuseALoopOrAFork()
    {
        var east = new[] { P(0, 0), P(0, 10), P(10, 10), P(10, 0) };
        var back = new[] { P(10, 0), P(10, -10), P(0, -10), P(0, 0) };
        // East and back close into a loop, refused with 006.
        RuleCheck.Fails("raa_railanchors_006", () => Anchor(P(0, .5), P(0, 1), true, east, back));
        var branch = new[] { P(0, 10), P(2, 20) };
        // The branch makes a third line meet at (0, 10), a fork refused with 007.
        RuleCheck.Fails("raa_railanchors_007", () => Anchor(P(0, 9.5), P(0, 1), true, A, B, branch));
    }

    [Fact]
    public void AnchorsRefuseAPointOnARail()
    {
        // A point 1 m beside a rail fails with a message built from three keys in turn.
        var e = Assert.Throws<InvalidOperationException>(() => Anchor(P(1, 5), P(0, 1), true, A));
        Assert.Equal(L.Key("raa_railanchors_002") + L.Key("raa_railanchors_003") + L.Key("raa_railanchors_005"), e.Message);
        // Joined ends are no free end for an end goal.
        RuleCheck.Fails("raa_railanchors_004", () => Anchor(P(0, 10), P(0, 1), false, A, B));
        // A start facing back into the rail has no end to continue.
        RuleCheck.Fails("raa_railanchors_002", () => Anchor(P(0, -.5), P(0, 1), true, A));
        // A line of a single point is refused.
        RuleCheck.Fails("raa_railanchors_001", () => Anchor(P(0, 0), P(0, 1), true, new[] { P(0, 0) }));
    }
}
