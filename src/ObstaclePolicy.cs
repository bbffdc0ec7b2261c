/*
 * Sorts a world object into an obstacle kind from its component flags and its name. Checks run in
 * order and the first match decides. Names are lowercased and reduced to letters and digits, so
 * "Bush01_Heath(Clone)" becomes "bush01heathclone" and matches the "bush01" prefix. Tree or rock
 * flags, and harvestable objects with natural prefixes, win over the Piece flag. The later
 * substring fallback runs only after the Piece flag check.
 */
using System;
using System.Linq;
namespace RailroadsAutomation;

public static class ObstaclePolicy {
  public static ObstacleKind Classify(string name,ObstacleFeatures f) {
    if((f&ObstacleFeatures.Character)!=0)return ObstacleKind.Ignore;
    if((f&ObstacleFeatures.Container)!=0)return ObstacleKind.Container;
    if((f&ObstacleFeatures.Portal)!=0)return ObstacleKind.Building;
    string n=new string((name??"").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    bool harvest=(f&(ObstacleFeatures.Destructible|ObstacleFeatures.Pickable))!=0;
    // Observed natural forageables which do not expose a Pickable component;
    // the exact prefab matches only the shrimp trap.
    bool knownPickables=n=="bcawildchilipepper"||n=="bcawildtomato";
    bool vanillaPickables=n=="pickableshrimptraprtd";
    bool natural=harvest&&(knownPickables||vanillaPickables||new[]{"shrub","firtreesmall","bush01","bush02","raspberrybush","blueberrybush","cloudberrybush","sapling","pickablestone","pickablebranch","pickableflint","pickablemushroom","pickablethistle","pickabledandelion"}.Any(p=>n.StartsWith(p)));
    if((f&(ObstacleFeatures.Tree|ObstacleFeatures.Rock))!=0||natural)return ObstacleKind.Natural;
    if((f&ObstacleFeatures.Piece)!=0)return ObstacleKind.Building;
    // The word test comes after the Piece check, so a player piece named with "stone" stays a
    // Building.
    if(harvest && !n.Contains("runestone") && !n.Contains("dungeon") &&
      new[]{"stub","stump","bush","beech","firtree","pinetree","oak","rock","stone","branch","thistle","dandelion","mushroom"}.Any(n.Contains))return ObstacleKind.Natural;
    // Unmatched objects that cannot be destroyed are ignored, and destructible ones are Unknown.
    if((f&ObstacleFeatures.Destructible)==0)return ObstacleKind.Ignore;
    return ObstacleKind.Unknown;
  }
}
