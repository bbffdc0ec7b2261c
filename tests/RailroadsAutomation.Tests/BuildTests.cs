/*
 * Plays whole build runs through the host: a line is planned, the chest at the site is stocked,
 * Start is pressed and the test waits in game time before reading the console and the world.
 * Obstacle clearing and blocking, terrain not yet generated, the recovery of a step interrupted
 * halfway and the support setting are each checked through the status text and the object list. In
 * the console's "Wood: A / B" lines, A is what the plan needs and B is what the chest holds.
 */
using System;
using System.Linq;
using RailroadsAutomation;
using Xunit;

/// <summary>Building a planned line from the chest's stock, played through the host.</summary>
public class BuildTests
{
    [Fact]
    public void LineIsBuiltOverTheValleyFromTheEstimatedStock()
    {
        using var play = new Play();
        // A lowered band and a raised band of ground, plus a tree, a bush and a rock on the route,
        // make the 100 m line need piers and grading and clear those objects on the way.
        play.Run("terrain -40 40 40 70 26", "terrain -40 10 40 16 32.6", "place Beech1 5 20", "place Bush01 6 25", "place rock4_coast 4 30");
        var site = play.Line("Line A", 100);
        play.Run("click Plan", "put " + site + " Wood 200", "put " + site + " Stone 400", "click Start", "wait 3");
        // After 3 s some wood has already left the chest (200 is no longer shown), but the line is
        // not yet finished.
        Assert.Contains("Wood: 100 / ", play.Run("show"));
        Assert.DoesNotContain("Wood: 100 / 200", play.Run("show"));
        play.Run("wait 90");
        var shown = play.Run("show");
        Assert.Contains("Status: Line complete.", shown);
        // The chest ends with its stock less exactly the estimate: 200 − 100 = 100 wood and 400 −
        // 140 = 260 stone.
        Assert.Contains("Wood: 100 / 100\nStone: 140 / 260", shown);
        var world = play.Run("list");
        Assert.DoesNotContain("Beech1", world);
        Assert.DoesNotContain("Bush01", world);
        Assert.DoesNotContain("rock4_coast", world);
        // Counts only the pier pieces tagged " job " in the list, so that pillars already in the
        // world would not be counted.
        Assert.Equal(28, world.Split('\n').Count(l => l.Contains("stone_pillar") && l.Contains(" job ")));
        Assert.Contains(" bf_track_straight_16 at 5.0 32.0 70.0 job ", world);
        // Every object that carries terrain data is decompressed and read as 65 × 65 entries. Each
        // must have some painted cell, and at least one must have a modified height.
        var graded = ZDOMan.instance.GetObjects().Where(z => z.GetByteArray(ZDOVars.s_TCData) != null)
            .Select(z => TerrainData.Read(Utils.Decompress(z.GetByteArray(ZDOVars.s_TCData)), 65 * 65)).ToList();
        Assert.NotEmpty(graded);
        Assert.All(graded, data => Assert.Contains(true, data.Painted));
        Assert.Contains(graded, data => data.Modified.Contains(true));
        // A finished line leaves nothing to build, so a second Start is refused instead of
        // starting again.
        play.Run("click Start");
        Assert.Equal("Nothing left to build; plan the line first.", play.Shows("Status"));
    }

    [Fact]
    public void StepsWaitOrRefuseWhileSomethingStandsInTheirWay()
    {
        using (var play = new Play())
        {
            // Thirty bushes, at z 2 to 31, stand on the first 32 m section, and the wall at z 40
            // stands on the next one.
            for (var z = 2; z < 32; z++) play.Run($"place Bush01 5 {z}");
            play.Run("place wood_wall 5 40");
            var site = play.Line("Line A", 60);
            play.Run("click Plan", "put " + site + " Wood 10", "click Start");
            // The 60 m line is planned as 32 + 16 + 8 + 4 m, and its first section needs 32 wood
            // while the chest holds only 10.
            Assert.Equal("Not enough materials in the chest: need Wood ×32", play.Await("Not enough"));
            Assert.Contains("Wood: 60 / 10", play.Run("show"));
            play.Run("put " + site + " Wood 90", "click Store", "wait 2");
            // Store leaves the chest open, and the step waits instead of taking the chest's
            // contents.
            Assert.Equal("Waiting: the chest is open.", L.Render(Engine.Read(Play.Object(site)).Status));
            play.Run("key Escape", "use " + site);
            Assert.Equal("Cleared 24 of 30 obstacles; clearing continues.", play.Await("Cleared"));
            Assert.Equal("Blocked by a building «wood_wall» near 5, 40.", play.Await("Blocked"));
            // 100 − 32 = 68: only the first 32 m section was paid for before the wall blocked the
            // next one.
            Assert.Contains("Wood: 60 / 68", play.Run("show"));
        }
        using (var far = new Play())
        {
            // The third argument places this line far enough away that its ground has not been
            // generated yet.
            var site = far.Line("Far", 40, 1100);
            far.Run("click Plan", "put " + site + " Wood 100", "click Start");
            Assert.Equal("Waiting: part of the section lies in terrain that has not been generated yet.", far.Await("Waiting"));
        }
    }

    [Fact]
    public void InterruptedStepRecoversWithoutLosingOrDoublingStock()
    {
        using var play = new Play();
        var site = play.Line("Line A", 60);
        play.Run("click Plan", "put " + site + " Wood 150", "click Start");
        var zdo = Play.Object(site);
        // Fakes a step that stopped halfway: it saves a Pending record that holds the chest text
        // from before, the text after the section's costs, and those costs. It then either writes
        // the debited contents to the chest ("debit") or runs a command. Finally it polls up to 30
        // × 0.1 s for the given condition and waits 0.7 s more before it returns the status.
        string Interrupt(int index, string then, Func<Job, bool> done)
        {
            var job = Engine.Read(zdo);
            var before = RailBridge.TextInventory(zdo);
            var costs = RailBridge.Costs(job.Segments[index]);
            job.Pending = new Pending { Index = index, Before = before, After = RailBridge.Debit(before, costs), Costs = costs };
            job.Index = index;
            Engine.Save(zdo, job);
            if (then == "debit") RailBridge.StoreInventory(zdo, job.Pending.After); else play.Run(then);
            for (var i = 0; i < 30 && !done(Engine.Read(zdo)); i++) play.Run("wait 0.1");
            play.Run("wait 0.7");
            return play.Shows("Status");
        }
        // Nothing was debited, so the step is rolled back and the chest keeps all 150 wood.
        Assert.Equal("Interrupted step undone; no materials were taken.", Interrupt(0, "show", j => j.Pending == null));
        Assert.Contains("Wood: 60 / 150", play.Run("show"));
        // The debit went through, so the step is finished: 150 − 32 = 118.
        Assert.Equal("Interrupted step completed.", Interrupt(0, "debit", j => j.Pending == null));
        Assert.Contains("Wood: 60 / 118", play.Run("show"));
        // The same setup without the debit now finishes the step and takes 32 more (118 → 86).
        Assert.Equal("Interrupted step completed.", Interrupt(0, "show", j => j.Pending == null));
        Assert.Contains("Wood: 60 / 86", play.Run("show"));
        Assert.Equal("Interrupted step completed.", Interrupt(0, "debit", j => j.Pending == null));
        Assert.Contains("Wood: 60 / 54", play.Run("show"));
        // However many times section 0 was finished, exactly one track object exists.
        Assert.Single(RailBridge.Tracks);
        // A chest changed by one wood no longer matches the Pending record's Before, so the job
        // stops. It takes nothing: 54 + 1 = 55.
        Assert.Equal("Paused: the chest contents changed during a construction step.", Interrupt(1, "put " + site + " Wood 1", j => !j.Active));
        Assert.Contains("Wood: 60 / 55", play.Run("show"));
        Assert.Single(RailBridge.Tracks);
    }

    [Fact]
    public void AutomatedTrackKeepsItsSupportWhileTheSettingIsOn()
    {
        using var play = new Play();
        play.Run("terrain -40 10 40 40 26");
        var site = play.Line("Line A", 50);
        play.Run("click Plan", "put " + site + " Wood 100", "put " + site + " Stone 400", "click Start", "wait 40");
        Assert.Contains("Status: Line complete.", play.Run("show"));
        // The wall gets lifted 3 m below, so its loss of support can be seen in the list.
        var wall = Play.Object(play.Place("wood_wall", -10, 5));
        var bridge = play.Run("list").Split('\n').Count(l => l.Contains(" job "));
        ZNetScene.instance.FindInstance(wall.m_uid).transform.position += new UnityEngine.Vector3(0, 3, 0);
        Assert.DoesNotContain("wood_wall", play.Run("wait 1", "list"));
        // With the setting on, no job piece is lost even though the unsupported wall disappears.
        Assert.Equal(bridge, play.Run("list").Split('\n').Count(l => l.Contains(" job ")));
        Plugin.IgnoreSupport.Value = false;
        var fallen = play.Run("wait 1", "list").Split('\n').Count(l => l.Contains(" job "));
        // The setting is put back before the assert, so a failure cannot leave the static setting
        // off for other tests.
        Plugin.IgnoreSupport.Value = true;
        Assert.True(fallen < bridge);
    }
}
