using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Plays the host program's session as a player would, and reads what it printed.</summary>
sealed class Play : IDisposable
{
    const string ConfigFile = "BepInEx/config/local.railroads.automation.cfg";
    readonly StringWriter output = new StringWriter();
    readonly Session session;

    /// <summary>Settings lines, "[Section]" and "Key = Value", are written to the plug-in's file first.</summary>
    public Play(params string[] settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        if (settings.Length > 0) File.WriteAllLines(ConfigFile, settings); else File.Delete(ConfigFile);
        session = new Session(output);
    }

    public string Run(params string[] lines)
    {
        var start = output.GetStringBuilder().Length;
        foreach (var line in lines) session.Run(line);
        var shown = output.ToString().Substring(start);
        Assert.DoesNotContain("[raa_", shown);
        return shown;
    }

    /// <summary>Places a prefab and answers with the new object's id.</summary>
    public string Place(string prefab, float x, float z, float yaw = 0) =>
        Regex.Match(Run(FormattableString.Invariant($"place {prefab} {x} {z} {yaw}")), @"#(\d+)").Groups[1].Value;

    public string Mark(string prefab, float x, float z, string name, float yaw = 0)
    {
        var id = Place(prefab, x, z, yaw);
        Run("use " + id, "text " + name);
        return id;
    }

    /// <summary>A site beside a line running north from (x, 0) to (x, length), its console open on that line.</summary>
    public string Line(string name, float length, float x = 5)
    {
        var site = Place("raa_construction_site", x - 8, 0);
        Mark("raa_route_start", x, 0, name);
        Mark("raa_route_end", x, length, name);
        Run("use " + site, "type " + name, "click Rename");
        return site;
    }

    /// <summary>What the console shows on one of its labels.</summary>
    public string Shows(string label) => Run("show").Split('\n').FirstOrDefault(l => l.StartsWith(label + ": "))?.Substring(label.Length + 2).TrimEnd() ?? "";

    /// <summary>Lets the game run, a frame at a time, until the console's status begins with the text.</summary>
    public string Await(string status, int frames = 400)
    {
        var shown = Shows("Status");
        for (var i = 0; i < frames && !shown.StartsWith(status); i++) shown = Shows("Status");
        return shown;
    }

    public static ZDO Object(string id) => ZDOMan.instance.GetObjects().First(z => z.m_uid.ID.ToString() == id);

    public void Dispose()
    {
        session.Dispose();
        File.Delete(ConfigFile);
    }
}
