/*
 * Checks the site and marker pieces in the hammer menu, marker naming, who may open the site's
 * console, the selection of lines and their names, Pause and RemoveMarkers, and how the open
 * console takes the keyboard. Each test drives the host with text commands and reads what the host
 * prints. The hammer menu prints each piece as "prefab | name | category | costs |".
 */
using Xunit;

/// <summary>The pieces, the markers' names and the site's console, played through the host.</summary>
public class ConsoleTests
{
    [Fact]
    public void HammerOffersTheSiteAndMarkersInTheGamesLanguage()
    {
        using var play = new Play();
        var menu = play.Run("hammer");
        Assert.Contains("raa_construction_site | Construction Site | Misc | Wood 10, Stone 5 |", menu);
        foreach (var marker in new[] { "raa_route_start | Start Marker", "raa_route_waypoint | Waypoint Marker", "raa_route_end | End Marker" })
            Assert.Contains(marker + " | Misc | Wood 1, Stone 1 |", menu);
        // After switching the game's language, the same prefab is listed under its translated
        // name.
        Assert.Contains("raa_route_end | Маркер конца | Misc", play.Run("language Russian", "hammer"));
    }

    [Fact]
    public void MarkerTakesItsNameFromThePromptAndRefusesAnEmptyOne()
    {
        using var play = new Play();
        var marker = play.Place("raa_route_start", 5, 0);
        Assert.Contains("prompt: Line name", play.Run("use " + marker));
        // The padded input is stored as "Line A", with its spaces trimmed.
        play.Run("text  Line A ");
        Assert.Contains("Start Marker\nLine A\n[E] Rename", play.Run("hover " + marker));
        // An empty name is refused, and the name the marker had stays.
        Assert.Contains("message: A line name must be 1 to 40 characters", play.Run("use " + marker, "text"));
        Assert.Contains("Line A", play.Run("hover " + marker));
    }

    [Fact]
    public void SiteOpensTheConsoleForItsCreatorAndTheStorageOnAlt()
    {
        using var play = new Play();
        var site = play.Place("raa_construction_site", -3, 0);
        Assert.Contains("Construction Site\n[E] Construction console", play.Run("hover " + site));
        Assert.Contains("console opened", play.Run("use " + site));
        Assert.Contains("Status: Not planned yet.", play.Run("show"));
        var store = play.Run("click Store");
        Assert.Contains("console closed", store);
        Assert.Contains("storage opened", store);
        // Store hands over to the chest, and the chest is marked as in use.
        Assert.True(Play.Object(site).GetInt(ZDOVars.s_inUse) == 1);
        Assert.Contains("storage closed", play.Run("wait 2", "key Escape"));
        Assert.Contains("storage opened", play.Run("use " + site + " alt"));
        // Opening the storage with alt and then closing it does not bring the console back.
        Assert.DoesNotContain("console opened", play.Run("key Escape", "wait 1"));
        // Once the creator is set to another player's ID, using the site no longer opens the
        // console.
        Play.Object(site).Set(ZDOVars.s_creator, 7L);
        Assert.DoesNotContain("console opened", play.Run("use " + site));
    }

    [Fact]
    public void LinesAreSelectedByNameAndSteppedThrough()
    {
        using var play = new Play();
        // Three lines now exist: Beta from this marker, Alpha from Line, and the site's own
        // fallback name Линия1, which is listed third.
        play.Mark("raa_route_start", 5, 0, "Beta");
        play.Line("Alpha", 40);
        Assert.Equal("Alpha · 1 / 3 · active: 0", play.Shows("SelectedLine"));
        play.Run("click NextLine");
        Assert.Equal("Beta · 2 / 3 · active: 0", play.Shows("SelectedLine"));
        // From Beta (2), Previous goes to Alpha (1) and then wraps round to 3 / 3.
        play.Run("click PreviousLine", "click PreviousLine");
        Assert.Equal("Линия1 · 3 / 3 · active: 0", play.Shows("SelectedLine"));
        // The name has been typed but not applied, so Plan is refused.
        play.Run("type Gamma", "click Plan");
        Assert.Equal("The typed line name is not applied yet; press Apply first.", play.Shows("Status"));
        play.Run("type  ", "click Rename");
        Assert.Equal("A line name must be 1 to 40 characters, without line breaks or < >.", play.Shows("Status"));
        // A refused rename leaves the selected line as it was.
        Assert.Equal("Линия1 · 3 / 3 · active: 0", play.Shows("SelectedLine"));
    }

    [Fact]
    public void PauseStopsTheLineAndRemoveMarkersKeepsRailsAndOtherLines()
    {
        using var play = new Play();
        var other = play.Mark("raa_route_waypoint", 0, 5, "Other");
        var site = play.Line("Main", 40);
        play.Run("put " + site + " Wood 100", "click Plan", "click Start", "wait 2");
        Assert.StartsWith("Building · 1 / ", play.Shows("Progress"));
        play.Run("click Pause");
        Assert.Equal("Paused.", play.Shows("Status"));
        play.Run("click RemoveMarkers");
        // Only the markers of line Main are removed; the waypoint of line Other and the built
        // track stay.
        Assert.Equal("Removed markers of line «Main»: starts 1, ends 1, waypoints 0. Track and materials are kept; plan the line again before starting.", play.Shows("Status"));
        var world = play.Run("list");
        Assert.DoesNotContain("raa_route_start", world);
        Assert.Contains("#" + other + " raa_route_waypoint", world);
        Assert.Contains("bf_track_straight_32", world);
        play.Run("click Start");
        // With its markers gone, the saved plan no longer matches the world and has to be made
        // again.
        Assert.Equal("This plan is outdated; plan the line again.", play.Shows("Status"));
    }

    [Fact]
    public void OpenConsoleTakesTheKeysUntilEscapeOrWalkingAway()
    {
        using var play = new Play();
        var site = play.Line("Main", 40);
        // While the console is open, the menu is visible and the cursor is free.
        Assert.Contains("(the game takes no input now)", play.Run("use 3"));
        Assert.True(Menu.IsVisible());
        Assert.Equal(UnityEngine.CursorLockMode.None, ZCursor.LockState);
        var escape = play.Run("key Escape");
        Assert.Contains("console closed", escape);
        // Escape closes only the console; it does not also open the game menu.
        Assert.DoesNotContain("game menu opened", escape);
        play.Run("wait 1");
        Assert.Equal(UnityEngine.CursorLockMode.Locked, ZCursor.LockState);
        play.Run("use " + site, "language Russian");
        Assert.Equal("Спланировать", play.Shows("Plan"));
        Assert.Contains("console closed", play.Run("use 4"));
        // With the console closed, Escape once more reaches the game and opens its menu.
        Assert.Contains("game menu opened", play.Run("wait 1", "key Escape"));
    }
}
