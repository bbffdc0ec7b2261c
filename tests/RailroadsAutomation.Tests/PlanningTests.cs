/*
 * Plans routes from the site's console and checks the planned job read back from the site's
 * object. Tests cover the sections and materials, the visiting order of waypoints, piers over
 * gaps, slopes on rising ground, continuing track already placed, refused marker setups, the
 * settings from a settings file and Auto Grade. Terrain is shaped with host commands before
 * planning, and the status line is the main result checked.
 */
using System.Linq;
using RailroadsAutomation;
using Xunit;

/// <summary>Planning a route from the site's console, played through the host.</summary>
public class PlanningTests
{
    /// <summary>
    /// Reads the job currently stored on the site's object.
    /// </summary>
    static Job Plan(string site) => Engine.Read(Play.Object(site));

    /// <summary>
    /// Index of the first segment ending within 1.5 m of (x, z). Using the segment's own y leaves
    /// height out, and -1 means no segment ends there.
    /// </summary>
    static int Visit(Job job, float x, float z) =>
        job.Segments.FindIndex(s => (s.End - new V(x, s.End.y, z)).Length < 1.5);

    [Fact]
    public void FlatGroundPlansFromStartToEndWithItsMaterials()
    {
        using var play = new Play();
        var site = play.Line("Line A", 60);
        var shown = play.Run("click Plan", "show");
        // 60 m on flat ground is 32 + 16 + 8 + 4, so it is four sections and no waypoints.
        Assert.Contains("Status: Planned 4 sections, 60 m; waypoints 0 / 0, numbered order. Press Start.", shown);
        // Needs 60 wood, one per metre, while the chest holds none yet.
        Assert.Contains("Wood: 60 / 0", shown);
        // The four straights have 33 + 17 + 9 + 5 = 64 points; at y 32.5 the preview lies 0.25 m
        // above the piece origins, which are at 32.25.
        Assert.Contains("Preview: 64 points from 5.0 32.5 0.0 to 5.0 32.5 60.0", shown);
        Assert.Equal(new V(5, 32.25, 60), Plan(site).Segments.Last().End);
        Assert.Equal(34, RailBridge.Primitives.Count);
    }

    [Fact]
    public void WaypointsAreVisitedAlongTheLineOrByNumber()
    {
        using var play = new Play();
        var near = play.Mark("raa_route_waypoint", 12, 25, "L");
        var far = play.Mark("raa_route_waypoint", -2, 45, "L");
        var site = play.Line("L", 80);
        play.Run("click Plan");
        Assert.Contains("waypoints 2 / 2, automatic order", play.Shows("Status"));
        var job = Plan(site);
        // Without numbers, waypoints are ordered along the line, so the near one at z 25 comes
        // before the one at z 45.
        Assert.True(0 <= Visit(job, 12, 25) && Visit(job, 12, 25) < Visit(job, -2, 45));
        // Numbering the waypoints L:1 and L:2 switches to numbered order; here the order is the
        // same as before.
        play.Run("key Escape", "use " + near, "text L:1", "use " + far, "text L:2", "use " + site, "click Plan");
        Assert.Contains("waypoints 2 / 2, numbered order", play.Shows("Status"));
        job = Plan(site);
        Assert.True(0 <= Visit(job, 12, 25) && Visit(job, 12, 25) < Visit(job, -2, 45));
        // With one waypoint numbered and the other not, the plan is refused.
        play.Run("key Escape", "use " + near, "text L", "use " + site, "click Plan");
        Assert.Equal("A line's waypoints must be either all numbered or all unnumbered.", play.Shows("Status"));
        play.Run("key Escape", "use " + near, "text L:2", "use " + site, "click Plan");
        // Two waypoints with the same number are refused, and both of their positions are given.
        Assert.Equal("Two waypoints are named «L:2»: at 12, 25 and at -2, 45.", play.Shows("Status"));
    }

    [Fact]
    public void GapsAreBridgedOnPiersAndSlopesFollowTheGround()
    {
        using var play = new Play();
        // A dip to height 27 between z 30 and 60 makes a gap, so the line must cross it on piers.
        play.Run("terrain -100 30 100 60 27");
        // Four bands start 8 m further apart and 0.5 m higher each time, giving rising ground for
        // the slope pieces.
        for (var i = 1; i <= 4; i++) play.Run($"terrain -100 {70 + 8 * i} 100 300 {32 + 0.5 * i}");
        var site = play.Line("Line A", 140);
        var shown = play.Run("click Plan", "show");
        Assert.Contains("Status: Planned", shown);
        var job = Plan(site);
        // The stone expected is the sum over every pier of its blocks times the stone per block;
        // segments without piers add 0.
        var stone = job.Segments.Sum(s => s.Piers?.Sum(p => p.Blocks * p.Stone) ?? 0);
        Assert.True(stone > 0);
        Assert.Contains("Stone: " + stone + " / 0", shown);
        Assert.Contains(job.Segments, s => s.Prefab.Contains("slope"));
    }

    [Fact]
    public void StartNearExistingTrackContinuesIt()
    {
        using var play = new Play();
        // Two 16 m straights are placed end to end and end at z 32; the start marker stands on the
        // second one.
        play.Place("bf_track_straight_16", 5, 0);
        play.Place("bf_track_straight_16", 5, 16);
        var site = play.Place("raa_construction_site", -3, 16);
        play.Mark("raa_route_start", 5, 16, "L");
        play.Mark("raa_route_end", 5, 80, "L");
        play.Run("use " + site, "type L", "click Rename", "click Plan");
        Assert.Contains("extends existing track (16 m)", play.Shows("Status"));
        // The new route starts at z 32, where the existing track ends, not at the marker.
        Assert.Equal(new V(5, 32.25, 32), Plan(site).Segments[0].Start);
    }

    [Fact]
    public void MissingMarkersAndUnreachableEndsAreRefused()
    {
        using var play = new Play();
        var site = play.Place("raa_construction_site", -3, 0);
        var start = play.Mark("raa_route_start", 5, 0, "L");
        play.Run("use " + site, "type L", "click Rename", "click Plan");
        Assert.Equal("Line «L» needs exactly one start marker and one end marker.", play.Shows("Status"));
        play.Run("key Escape");
        // An end 3100 m away is more than the 3000 m limit.
        play.Mark("raa_route_end", 5, 3100, "L");
        play.Run("use " + site, "click Plan");
        Assert.Equal("A route point is invalid or too far away (over 3000 m).", play.Shows("Status"));
        // A high ridge at z 20 to 24 lies between a start and an end renamed to line M, so the
        // search finds no route.
        play.Run("terrain -100 20 100 24 70", "key Escape", "use " + start, "text M");
        play.Mark("raa_route_end", 5, 60, "M");
        play.Run("use " + site, "type M", "click Rename", "click Plan");
        Assert.Equal("No route found; add waypoints or raise Search Nodes.", play.Shows("Status"));
        play.Run("key Escape");
        // A second start marker for M makes the line ambiguous again.
        play.Mark("raa_route_start", 0, 5, "M");
        play.Run("use " + site, "click Plan");
        Assert.Equal("Line «M» needs exactly one start marker and one end marker.", play.Shows("Status"));
    }

    [Fact]
    public void SettingsFileTurnsTerrainFollowingOffAndLimitsCuts()
    {
        // The settings file lines are given to the host: terrain following is off and cuts or
        // fills are limited to 3 m.
        using var play = new Play("[Earthworks]", "Follow Terrain = false", "Maximum Cut Or Fill = 3");
        for (var i = 1; i <= 3; i++) play.Run($"terrain -100 {20 + 8 * i} 100 {76 - 8 * i} {32 + 0.5 * i}");
        var site = play.Line("Line A", 80);
        play.Run("click Plan");
        Assert.StartsWith("Planned", play.Shows("Status"));
        // With terrain following off, the stepped rise is graded flat and no slope piece is used.
        Assert.DoesNotContain(Plan(site).Segments, s => s.Prefab.Contains("slope"));
        // A band raised to 36 needs a 4 m cut, one more than the limit allows.
        play.Run("terrain -100 50 100 54 36");
        play.Run("click Plan");
        Assert.Equal("Cut or fill too deep at 3, 50: 4 m needed, the limit is 3 m (Maximum Cut Or Fill).", play.Shows("Status"));
    }

    [Fact]
    public void AutoGradeOffRefusesTrackUnderTheGround()
    {
        using var play = new Play("[Earthworks]", "Auto Grade = false");
        // A bump to 33.5 rises above the flat track's level, so with grading off the track would
        // run through the ground.
        play.Run("terrain -60 20 60 26 33.5");
        var site = play.Line("Bump", 50);
        play.Run("click Plan", "put " + site + " Wood 100", "click Start");
        Assert.Equal("The track would go underground and Auto Grade is off.", play.Await("The track"));
        // The refusal comes before anything is placed: no track piece appears in the world.
        Assert.DoesNotContain("bf_track", play.Run("list"));
    }
}
