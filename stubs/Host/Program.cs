// Stand-in for the game program itself: it sets up a small world through the game stand-in, loads
// the plug-ins in its folder as the mod loader does, raises the "game prefabs available" event, and
// then plays the player: one action a line from standard input, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    public static int Main()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        using var session = new Session(Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null) session.Run(line);
        return 0;
    }
}

public sealed class Session : IDisposable
{
    public const long PlayerId = 1001;
    static readonly int LineKey = "local.raa.line".GetStableHashCode(), JobKey = "local.raa.job".GetStableHashCode(), IndexKey = "local.raa.segment".GetStableHashCode();
    readonly TextWriter output;
    readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
    readonly List<string> pieces = new List<string>();
    readonly GameObject prefabs;
    readonly Player player;

    public Session(TextWriter output)
    {
        this.output = output;
        new ZDOMan(); new ZNet(); new ZNetScene(); new ZoneSystem(); new WorldGenerator(); new ObjectDB();
        Localization.instance.SetLanguage("English");
        Chainloader.PluginInfos.Clear(); MessageHud.Shown.Clear(); TextInput.instance.m_queuedSign = null;
        foreach (var (language, wood, stone) in new[] { ("English", "Wood", "Stone"), ("Russian", "Древесина", "Камень") })
        {
            if (!Localization.instance.m_words.TryGetValue(language, out var words)) Localization.instance.m_words[language] = words = new Dictionary<string, string>();
            words["item_wood"] = wood; words["item_stone"] = stone;
        }
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        prefabs = new GameObject("GamePrefabs");
        prefabs.SetActive(false);
        CreatePrefabs();
        var body = new GameObject("Player");
        body.transform.position = new Vector3(0, Ground(0, 0), 0);
        body.AddComponent<ZNetView>();
        player = body.AddComponent<Player>();
        player.m_playerID = PlayerId;
        Player.m_localPlayer = player;
        LoadPlugins(AppContext.BaseDirectory);
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    GameObject Prefab(string name, params Type[] components)
    {
        var o = new GameObject(name);
        o.transform.SetParent(prefabs.transform, false);
        o.AddComponent<ZNetView>();
        foreach (var t in components) o.AddComponent(t);
        if (o.GetComponent<Piece>()) pieces.Add(name);
        if (!o.GetComponent<ItemDrop>()) ZNetScene.instance.AddPrefab(o);
        return o;
    }

    static Piece.Requirement[] Cost(string item, int amount) => new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount } };

    /// <summary>The game's prefabs that the plug-ins build on, and a few things to build around.</summary>
    void CreatePrefabs()
    {
        foreach (var (item, token) in new[] { ("Wood", "$item_wood"), ("Stone", "$item_stone") })
        {
            var o = Prefab(item, typeof(ItemDrop));
            o.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
            ObjectDB.instance.m_items.Add(o);
        }
        var chest = Prefab("piece_chest_wood", typeof(Container), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        chest.GetComponent<Piece>().m_name = "Chest"; chest.GetComponent<Piece>().m_resources = Cost("Wood", 10);
        chest.GetComponent<BoxCollider>().center = new Vector3(0, 0.5f, 0);
        var pole = Prefab("wood_pole", typeof(Piece));
        pole.GetComponent<Piece>().m_name = "Wood pole"; pole.GetComponent<Piece>().m_resources = Cost("Wood", 1);
        var model = new GameObject("model");
        model.transform.SetParent(pole.transform, false);
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var pillar = Prefab("stone_pillar", typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        pillar.GetComponent<Piece>().m_name = "Stone pillar"; pillar.GetComponent<Piece>().m_resources = Cost("Stone", 5);
        pillar.GetComponent<BoxCollider>().center = new Vector3(0, 1, 0); pillar.GetComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        var wall = Prefab("wood_wall", typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        wall.GetComponent<Piece>().m_name = "Wood wall"; wall.GetComponent<Piece>().m_resources = Cost("Wood", 2);
        wall.GetComponent<BoxCollider>().center = new Vector3(0, 1, 0); wall.GetComponent<BoxCollider>().size = new Vector3(2, 2, 0.2f);
        var compiler = Prefab("_TerrainCompiler", typeof(TerrainComp));
        var zone = new GameObject("_Zone");
        zone.transform.SetParent(prefabs.transform, false);
        var map = new GameObject("Terrain");
        map.transform.SetParent(zone.transform, false);
        map.AddComponent<Heightmap>().m_terrainCompilerPrefab = compiler;
        ZoneSystem.instance.m_zonePrefab = zone;
        var tree = Prefab("Beech1", typeof(TreeBase), typeof(CapsuleCollider));
        tree.GetComponent<CapsuleCollider>().center = new Vector3(0, 4, 0); tree.GetComponent<CapsuleCollider>().height = 8;
        Prefab("Bush01", typeof(Destructible), typeof(Pickable), typeof(SphereCollider)).GetComponent<SphereCollider>().center = new Vector3(0, 0.5f, 0);
        var rock = Prefab("rock4_coast", typeof(MineRock5));
        for (var i = 0; i < 3; i++)
        {
            var part = new GameObject("part" + i);
            part.transform.SetParent(rock.transform, false);
            part.transform.localPosition = new Vector3(i - 1, 0.5f, 0);
            part.AddComponent<BoxCollider>();
        }
    }

    /// <summary>The mod loader: plug-ins in dependency order, each refused while a hard dependency is missing.</summary>
    void LoadPlugins(string folder)
    {
        var found = new List<Type>();
        foreach (var path in Directory.GetFiles(folder, "*.dll"))
        {
            try { found.AddRange(Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)); }
            catch (Exception) { }
        }
        // Only hard dependencies gate or order loading here, and soft dependencies are ignored,
        // while BepInEx also loads a present soft dependency first; otherwise plug-ins load in the
        // order their types were found.
        bool Ready(Type t) => t.GetCustomAttributes<BepInDependency>().All(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) == 0
            || Chainloader.PluginInfos.TryGetValue(d.DependencyGUID, out var info) && info.Metadata.Version >= d.MinimumVersion);
        for (var next = found.FirstOrDefault(Ready); next != null; next = found.FirstOrDefault(Ready))
        {
            found.Remove(next);
            var metadata = next.GetCustomAttribute<BepInPlugin>();
            // Each plug-in gets its own object named after its GUID, whereas BepInEx adds every
            // plug-in as a component of one shared manager object.
            var plugin = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(next);
            Chainloader.PluginInfos[metadata.GUID] = plugin.Info;
            plugins.Add(plugin);
            output.WriteLine("loaded " + metadata.Name + " " + metadata.Version + (plugin.enabled ? "" : " (disabled itself)"));
        }
        foreach (var t in found) output.WriteLine("refused " + t.GetCustomAttribute<BepInPlugin>().Name + ": a hard dependency is missing");
    }

    static float Ground(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

    /// <summary>One frame of 0.1 s: the clock advances, the game loads what is near the player, every behaviour updates.</summary>
    void Frame()
    {
        // The clock steps by exactly 0.1 s per frame, whereas the game advances by the time each
        // real frame took.
        Time.unscaledTime += 0.1f;
        ZNet.instance.m_time += 0.1;
        ZNetScene.instance.CreateObjects(player.transform.position, 128);
        Component.UpdateAll();
        Input.Pressed.Clear();
    }

    static ZDO Find(string id) => ZDOMan.instance.GetObjects().FirstOrDefault(z => z.m_uid.ID.ToString() == id);
    string Name(ZDO zdo) => ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name ?? (zdo == player.GetComponent<ZNetView>().GetZDO() ? "Player" : zdo.GetPrefab().ToString());
    static string At(Vector3 p) => p.x.ToString("F1") + " " + p.y.ToString("F1") + " " + p.z.ToString("F1");
    static GameObject Console() => Resources.FindObjectsOfTypeAll<Canvas>().Select(c => c.gameObject).FirstOrDefault(o => o.name == "RailroadsAutomation" && o.activeInHierarchy);

    GameObject Approach(string id)
    {
        var zdo = Find(id);
        if (zdo == null) { output.WriteLine("no object " + id); return null; }
        var p = zdo.GetPosition();
        // The player is moved straight to the ground 1.5 units toward negative z from the object,
        // and the area around that spot is loaded at once, where in the game the player would walk
        // there over many frames.
        player.transform.position = new Vector3(p.x, Ground(p.x, p.z - 1.5f), p.z - 1.5f);
        ZNetScene.instance.CreateObjects(player.transform.position, 128);
        return ZNetScene.instance.FindInstance(zdo.m_uid);
    }

    /// <summary>Runs one action as the player would, then one frame; prints what the player sees.</summary>
    public void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        output.WriteLine("> " + line);
        var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = line.Substring(word[0].Length).Trim();
        float F(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
        bool wasOpen = Console() != null, menu = Menu.instance.m_visible, storage = InventoryGui.IsVisible();
        switch (word[0])
        {
            case "terrain": WorldGenerator.instance.SetHeight(F(1), F(2), F(3), F(4), F(5)); break;
            case "hammer":
                foreach (var name in pieces.Concat(PieceManager.Instance.Pieces.Select(p => p.PiecePrefab.name)))
                {
                    var piece = ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
                    output.WriteLine(name + " | " + Localization.instance.Localize(piece.m_name) + " | " + piece.m_category + " | "
                        + string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)) + " | " + Localization.instance.Localize(piece.m_description));
                }
                break;
            case "place":
            {
                var prefab = ZNetScene.instance.GetPrefab(word[1]);
                if (!prefab) { output.WriteLine("no prefab " + word[1]); break; }
                var position = new Vector3(F(2), Ground(F(2), F(3)), F(3));
                player.transform.position = position;
                // The object is built directly from a new ZDO and no materials are taken from the
                // player, whereas building in the game consumes the piece's requirements unless
                // no-cost mode is on.
                var zdo = ZDOMan.instance.CreateNewZDO(position, word[1].GetStableHashCode());
                zdo.SetRotation(Quaternion.Euler(0, word.Length > 4 ? F(4) : 0, 0));
                if (prefab.GetComponent<Piece>()) zdo.Set(ZDOVars.s_creator, PlayerId);
                ZNetScene.instance.CreateObject(zdo);
                output.WriteLine("placed " + word[1] + " #" + zdo.m_uid.ID + " at " + At(position));
                break;
            }
            case "use":
            {
                var target = Approach(word[1]);
                var thing = target ? target.GetComponents<Interactable>().FirstOrDefault() : null;
                if (thing == null) output.WriteLine("nothing to use");
                else if (!player.TakeInput()) output.WriteLine("(the game takes no input now)");
                else thing.Interact(player, false, word.Length > 2 && word[2] == "alt");
                if (TextInput.IsVisible()) output.WriteLine("prompt: " + TextInput.instance.m_topic);
                break;
            }
            case "text": TextInput.instance.Enter(rest); break;
            case "hover":
            {
                var target = Approach(word[1]);
                var thing = target ? target.GetComponents<Hoverable>().FirstOrDefault() : null;
                output.WriteLine(thing == null ? "nothing to hover" : Localization.instance.Localize(thing.GetHoverText()));
                break;
            }
            case "put":
            {
                var target = Approach(word[1]);
                var chest = target ? target.GetComponent<Container>() : null;
                var item = ObjectDB.instance.GetItemPrefab(word[2]);
                if (!chest || !item) { output.WriteLine("cannot put that there"); break; }
                output.WriteLine(chest.GetInventory().AddItem(item, int.Parse(word[3])) ? "put " + word[3] + " " + word[2] : "it does not all fit");
                chest.Save();
                break;
            }
            case "type":
            {
                var field = Resources.FindObjectsOfTypeAll<InputField>().FirstOrDefault(f => f.gameObject.activeInHierarchy);
                if (field) field.text = rest; else output.WriteLine("no text field open");
                break;
            }
            case "click":
            {
                var button = Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault(b => b.gameObject.name == rest && b.gameObject.activeInHierarchy);
                if (button) button.onClick.Invoke(); else output.WriteLine("no button " + rest);
                break;
            }
            case "key": Input.Pressed.Add(Enum.Parse<KeyCode>(rest)); break;
            // Time passes only in whole 0.1 s frames: wait 0.25 runs Math.Round(2.5) = 2 frames,
            // since .NET rounds halves to even, and no extra frame follows, while in the game time
            // flows continuously.
            case "wait": for (var i = 0; i < Math.Round(F(1) * 10); i++) Frame(); break;
            case "show": Show(); break;
            case "list":
                foreach (var zdo in ZDOMan.instance.GetObjects())
                    output.WriteLine("#" + zdo.m_uid.ID + " " + Name(zdo) + " at " + At(zdo.GetPosition()) + (zdo.GetString(LineKey) != "" ? " line " + zdo.GetString(LineKey) : "")
                        + (zdo.GetString(JobKey) != "" ? " job " + zdo.GetString(JobKey).Substring(0, 8) + "/" + zdo.GetInt(IndexKey, -1) : ""));
                break;
            case "language": Localization.instance.SetLanguage(rest); break;
            default: output.WriteLine("unknown action " + word[0]); break;
        }
        if (word[0] != "wait") Frame();
        foreach (var message in MessageHud.Shown) output.WriteLine("message: " + message);
        MessageHud.Shown.Clear();
        bool open = Console() != null;
        if (open != wasOpen) output.WriteLine(open ? "console opened" : "console closed");
        if (Menu.instance.m_visible != menu) output.WriteLine(Menu.instance.m_visible ? "game menu opened" : "game menu closed");
        if (InventoryGui.IsVisible() != storage) output.WriteLine(InventoryGui.IsVisible() ? "storage opened" : "storage closed");
    }

    /// <summary>The console's texts, top to bottom, and the route preview when one is drawn.</summary>
    void Show()
    {
        var root = Console();
        if (!root) { output.WriteLine("console closed"); return; }
        foreach (var text in root.GetComponentsInChildren<Text>())
        {
            var box = text.gameObject.name == "Caption" || text.gameObject.name == "Text" ? text.transform.parent.gameObject : text.gameObject;
            output.WriteLine(box.name + ": " + (box.GetComponent<InputField>() ? box.GetComponent<InputField>().text : text.text));
        }
        var preview = Resources.FindObjectsOfTypeAll<LineRenderer>().FirstOrDefault(l => l.gameObject.activeInHierarchy);
        if (preview) output.WriteLine("Preview: " + preview.positionCount + " points from " + At(preview.GetPosition(0)) + " to " + At(preview.GetPosition(preview.positionCount - 1)));
    }

    /// <summary>The game quits: the plug-ins are destroyed, then the world.</summary>
    public void Dispose()
    {
        foreach (var plugin in Enumerable.Reverse(plugins)) Object.Destroy(plugin.gameObject);
        foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>()) if (o && o.transform.parent == null) Object.Destroy(o);
        ZDOMan.instance = null; Player.m_localPlayer = null;
    }
}
