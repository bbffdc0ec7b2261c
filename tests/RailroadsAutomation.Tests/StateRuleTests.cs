/*
 * Shared helpers and tests for saved state: the order book of line jobs, the job's text form,
 * crash recovery, line names, terrain bytes and localized text. Most checks round-trip through
 * Write and then Read, so a bound is tested where a save is read back. Rejects and Accepts each
 * change one field of a fresh sample job before that round trip. L.Key builds the key markers that
 * Render later turns into text in a given language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RailroadsAutomation;
using Xunit;

/// <summary>
/// Imported with "using static" elsewhere, so P and Sample are called there without a prefix.
/// </summary>
static class RuleCheck
{
    /// <summary>Asserts that the action throws the error whose message carries the given key.</summary>
    public static void Fails(string key, Action action) =>
        Assert.Contains(L.Key(key), Assert.Throws<InvalidOperationException>(action).Message);

    /// <summary>
    /// The height comes last, so P(x, z) describes a point on the ground plan.
    /// </summary>
    public static V P(double x, double z, double y = 0) => new V(x, y, z);

    /// <summary>
    /// A 4 m track section pointing +z.
    /// </summary>
    public static Segment Section() => new Segment { Prefab = "track", Length = 4, Direction = P(0, 1) };

    /// <summary>A valid job: two sections, the second reserved by a Pending.</summary>
    public static Job Sample(string line = "Line1") => new Job
    {
        Line = line, PlanRevision = Job.CurrentPlanRevision, Index = 1,
        Segments = new List<Segment> { Section(), Section() },
        Estimate = new List<Cost> { new Cost { Prefab = "Wood", Amount = 6 } },
        Pending = new Pending { Index = 1, Before = "a", After = "b", Costs = new List<Cost> { new Cost { Prefab = "Wood", Amount = 3 } } },
    };
}

public class SavedStateRuleTests
{
    /// <summary>
    /// A fresh sample for each call keeps one change from leaking into the next check.
    /// </summary>
    static void Rejects(string key, Action<Job> change)
    {
        var job = RuleCheck.Sample();
        change(job);
        RuleCheck.Fails(key, () => Job.Read(job.Write()));
    }

    static void Accepts(Action<Job> change)
    {
        var job = RuleCheck.Sample();
        change(job);
        Job.Read(job.Write());
    }

    [Fact]
    public void OrderBookReadsALegacyJobAsItsOnlyLine()
    {
        var old = RuleCheck.Sample("Old line");
        // A single saved job, read as a book, becomes its only line and its selection.
        var book = OrderBook.Read(old.Write(), "Fallback");
        Assert.Equal("Old line", book.Selected);
        Assert.Equal(2, Assert.Single(book.Jobs).Segments.Count);
        Assert.Equal(old.Id, book.Current.Id);

        // An empty old save does not keep its stale name.
        var empty = new Job { Line = "Old line" };
        // An empty old job takes the fallback name instead of its own.
        Assert.Equal("Fallback", OrderBook.Read(empty.Write(), "Fallback").Current.Line);
    }

    [Fact]
    public void OrderBookReadsABookAndChecksItsShape()
    {
        var book = OrderBook.Read("", "Line1");
        book.Select("Line2");
        // The selection is written in lowercase, yet it reads back as "Line2".
        book.Selected = "line2";
        var read = OrderBook.Read(book.Write(), "Fallback");
        Assert.Equal(new[] { "Line1", "Line2" }, read.Jobs.Select(j => j.Line));
        Assert.Equal("Line2", read.Current.Line);

        book.Selected = "Line3";
        // A selection naming no job fails with 005.
        RuleCheck.Fails("raa_orderbook_005", () => OrderBook.Read(book.Write(), "x"));
        book.Selected = "Line1";
        book.Format = 3;
        RuleCheck.Fails("raa_orderbook_002", () => OrderBook.Read(book.Write(), "x"));
        book.Format = 2;
        book.Jobs.Clear();
        RuleCheck.Fails("raa_orderbook_002", () => OrderBook.Read(book.Write(), "x"));
        // 524289 characters, one past 512 KiB, is refused before parsing.
        RuleCheck.Fails("raa_orderbook_001", () => OrderBook.Read(new string(' ', 524289), "x"));
    }

    [Fact]
    public void SelectCreatesUpToThirtyTwoLines()
    {
        var book = OrderBook.Read("", "Line1");
        // Names are trimmed, and a name differing only in case selects the same line without
        // adding one.
        book.Select("  Line2 ");
        Assert.Equal("Line2", book.Selected);
        book.Select("line2");
        Assert.Equal("Line2", book.Selected);
        Assert.Equal(2, book.Jobs.Count);

        for (int i = 3; i <= 32; i++) book.Select("Line" + i);
        RuleCheck.Fails("raa_orderbook_007", () => book.Select("Line33"));
        Assert.Equal(32, book.Jobs.Count);
        Assert.Equal("Line32", book.Selected);
    }

    [Fact]
    public void PutReplacesAKnownLineOnly()
    {
        var book = OrderBook.Read("", "Line1");
        var job = RuleCheck.Sample("LINE1");
        // "LINE1" replaces the Line1 job, matched case-insensitively.
        book.Put(job);
        Assert.Same(job, Assert.Single(book.Jobs));
        // An unknown line is refused and the book keeps its one job.
        RuleCheck.Fails("raa_orderbook_008", () => book.Put(new Job { Line = "Line2" }));
        Assert.Single(book.Jobs);
    }

    [Fact]
    public void OrderBookRefusesDuplicateNamesAndTwoRunningJobs()
    {
        var book = OrderBook.Read("", "Line1");
        book.Jobs.Add(new Job { Line = "LINE1" });
        // Names differing only in case are duplicates.
        RuleCheck.Fails("raa_orderbook_004", () => OrderBook.Read(book.Write(), "x"));

        book.Jobs = new List<Job> { RuleCheck.Sample("Line1"), RuleCheck.Sample("Line2") };
        // Both samples carry a Pending, so two lines would be running at once.
        RuleCheck.Fails("raa_orderbook_006", () => OrderBook.Read(book.Write(), "x"));
        book.Jobs[1].Pending = null;
        Assert.Equal(2, OrderBook.Read(book.Write(), "x").Jobs.Count);
    }

    [Fact]
    public void JobReadRefusesOversizedFormatAndRevision()
    {
        Accepts(j => { });
        // 131073 characters, one past 128 KiB, is refused.
        RuleCheck.Fails("raa_job_002", () => Job.Read(new string(' ', 131073)));
        Rejects("raa_job_003", j => j.Format = 2);
        Rejects("raa_job_003", j => j.PlanRevision = Job.CurrentPlanRevision + 1);
        Rejects("raa_job_003", j => j.PlanRevision = -1);
        Rejects("raa_job_003", j => j.Id = "");
    }

    [Fact]
    public void JobReadKeepsIndexAndPendingConsistent()
    {
        // Without a Pending, Index may equal the section count of 2, but not 3.
        Accepts(j => { j.Pending = null; j.Index = 2; });
        Rejects("raa_job_003", j => { j.Pending = null; j.Index = 3; });
        Rejects("raa_job_003", j => j.Index = -1);
        // A Pending at another section than Index is refused.
        Rejects("raa_job_003", j => j.Pending.Index = 0);
        // A Pending on a finished line points at no section.
        Rejects("raa_job_004", j => j.Index = j.Pending.Index = 2);
        Rejects("raa_job_004", j => j.Pending.Before = null);
        Rejects("raa_job_004", j => j.Pending.Costs = null);
        // An infinite Next is refused.
        Rejects("raa_job_004", j => j.Next = double.PositiveInfinity);
    }

    [Fact]
    public void JobReadBoundsEachSection()
    {
        // A section may be up to 200 m long, and must be longer than 0.
        Accepts(j => j.Segments[0].Length = 200);
        Rejects("raa_job_005", j => j.Segments[0].Length = 0);
        Rejects("raa_job_005", j => j.Segments[0].Length = 200.01);
        Rejects("raa_job_005", j => j.Segments[0].Start = RuleCheck.P(double.NaN, 0));
        Rejects("raa_job_005", j => j.Segments[0].Prefab = null);
    }

    [Fact]
    public void JobReadChecksSavedPiers()
    {
        var pier = BridgeRuleTests.Pier();
        // Up to 64 piers per section; 65, or a pier with default values, is refused.
        Accepts(j => j.Segments[0].Piers = Enumerable.Repeat(pier, 64).ToList());
        Rejects("raa_bridge_saved", j => j.Segments[0].Piers = Enumerable.Repeat(pier, 65).ToList());
        Rejects("raa_bridge_saved", j => j.Segments[1].Piers = new List<Pier> { pier, new Pier() });
    }

    [Fact]
    public void JobReadChecksCosts()
    {
        // Amounts run from 0 to 1000000, and a cost needs a prefab name.
        Accepts(j => j.Estimate[0].Amount = 1000000);
        Rejects("raa_job_006", j => j.Estimate[0].Amount = -1);
        Rejects("raa_job_006", j => j.Pending.Costs[0].Amount = 1000001);
        Rejects("raa_job_006", j => j.Pending.Costs[0].Prefab = "");
    }

    [Fact]
    public void JobWriteRefusesMoreThanReadAccepts()
    {
        // A status of 131072 characters makes the written text too long, so Write refuses what
        // Read would refuse.
        var job = new Job { Status = new string('x', 131072) };
        RuleCheck.Fails("raa_job_007", () => job.Write());
    }

    [Fact]
    public void RecoverDecidesFromInventoryAndPiece()
    {
        var p = new Pending { Before = "before", After = "after" };
        // With no Pending there is nothing to recover, so the step is retried.
        Assert.Equal(Recovery.Retry, JobRules.Recover("x", null, true));
        // Matching After with the piece present commits; After without the piece creates it;
        // Before with the piece debits; Before without it retries; anything else blocks.
        Assert.Equal(Recovery.Commit, JobRules.Recover("after", p, true));
        Assert.Equal(Recovery.Create, JobRules.Recover("after", p, false));
        Assert.Equal(Recovery.Debit, JobRules.Recover("before", p, true));
        Assert.Equal(Recovery.Retry, JobRules.Recover("before", p, false));
        Assert.Equal(Recovery.Blocked, JobRules.Recover("other", p, true));
        // With nothing to pay the debit counts as done.
        Assert.Equal(Recovery.Create, JobRules.Recover("same", new Pending { Before = "same", After = "same" }, false));
    }

    [Fact]
    public void LineNamesAreTrimmedAndBounded()
    {
        // Names are trimmed first, then limited to 40 characters; null, blank, line breaks and
        // angle brackets are refused.
        Assert.Equal("My line", JobRules.Line("  My line \t"));
        Assert.Equal(40, JobRules.Line(" " + new string('a', 40) + " ").Length);
        foreach (var bad in new[] { null, "   ", new string('a', 41), "a\nb", "a\rb", "<a", "a>" })
            RuleCheck.Fails("raa_job_008", () => JobRules.Line(bad));
    }

    static TerrainData Terrain()
    {
        // Three cells: cell 1 is levelled and smoothed, cell 2 painted.
        var t = new TerrainData(3) { Operations = 7, X = 1, Y = 2, Z = 3, Radius = 32 };
        t.Modified[1] = true; t.Level[1] = 2.5f; t.Smooth[1] = -1;
        t.Painted[2] = true; t.Colors[2] = new[] { .1f, .2f, .3f, 1f };
        return t;
    }

    [Fact]
    public void TerrainDataRoundTripsExactly()
    {
        // Floats come back exactly, and null bytes read as no modified cells.
        var r = TerrainData.Read(Terrain().Write(), 3);
        Assert.Equal((7, 1f, 2f, 3f, 32f), (r.Operations, r.X, r.Y, r.Z, r.Radius));
        Assert.Equal(new[] { false, true, false }, r.Modified);
        Assert.Equal(new[] { 0, 2.5f, 0 }, r.Level);
        Assert.Equal(new[] { 0, -1f, 0 }, r.Smooth);
        Assert.Equal(new[] { false, false, true }, r.Painted);
        Assert.Equal(new[] { .1f, .2f, .3f, 1f }, r.Colors[2]);
        Assert.Null(r.Colors[0]);
        Assert.DoesNotContain(true, TerrainData.Read(null, 3).Modified);
    }

    [Fact]
    public void TerrainDataRefusesAnyOtherLayout()
    {
        var bytes = Terrain().Write();
        var version = (byte[])bytes.Clone();
        // The first byte is the layout version, and 2 is refused; a cell count other than 3, a
        // trailing byte or a NaN level each fails with its own key.
        version[0] = 2;
        RuleCheck.Fails("raa_terraindata_001", () => TerrainData.Read(version, 3));
        RuleCheck.Fails("raa_terraindata_002", () => TerrainData.Read(bytes, 4));
        RuleCheck.Fails("raa_terraindata_005", () => TerrainData.Read(bytes.Concat(new byte[1]).ToArray(), 3));
        var t = Terrain();
        t.Level[1] = float.NaN;
        RuleCheck.Fails("raa_terraindata_003", () => TerrainData.Read(t.Write(), 3));
    }

    [Fact]
    public void RenderReplacesKeysInText()
    {
        // Keys with plain values between them render in either language.
        string text = L.Key("raa_earthworks_006") + "3, 50" + L.Key("raa_earthworks_007") + 4 + L.Key("raa_earthworks_008") + 3 + L.Key("raa_earthworks_009");
        Assert.Equal("Cut or fill too deep at 3, 50: 4 m needed, the limit is 3 m (Maximum Cut Or Fill).", L.Render(text, "English"));
        Assert.Equal("Слишком большая выемка или насыпь в точке 3, 50: нужно 4 м при пределе 3 м (настройка Maximum Cut Or Fill).", L.Render(text, "Russian"));
        // A key with no text renders as its name in brackets.
        Assert.Equal("a[raa_missing]b", L.Render("a" + L.Key("raa_missing") + "b", "Russian"));
        // Native makes a "$key" token of a lone key only; a text that begins and ends with a key is rendered.
        Assert.Equal(L.Render(text), L.Native(text));
        // An opening marker with no closing one stays as it is.
        Assert.Equal("Not planned yet. \uE000raa_job_001", L.Render(L.Key("raa_job_001") + " \uE000raa_job_001", "English"));
    }

    [Fact]
    public void RenderTranslatesLegacyRussianText()
    {
        // A legacy Russian sentence renders in English or stays as it is in Russian; other plain
        // text is left alone.
        Assert.Equal("Not planned yet.", L.Render("Линия ещё не спланирована.", "English"));
        Assert.Equal("Линия ещё не спланирована.", L.Render("Линия ещё не спланирована.", "Russian"));
        Assert.Equal("Plain text", L.Render("Plain text", "Russian"));
    }
}
