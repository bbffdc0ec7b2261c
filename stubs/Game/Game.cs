// Stand-in for the game's own assembly (global namespace): network objects (ZDO, ZNetView, ZNetScene),
// zones and terrain, players, containers, pieces and the few UI hooks the plug-in patches. Plain
// behaviour only, so that the plug-in's code runs; the host program plays the rest of the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (FNV-1a over UTF-16 units).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked { uint h = 2166136261; foreach (var c in s) { h ^= c; h *= 16777619; } return (int)h; }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_inUse = "inUse".GetStableHashCode(),
        s_health = "health".GetStableHashCode(), s_support = "support".GetStableHashCode(), s_TCData = "TCData".GetStableHashCode(),
        s_scaleHash = "scale".GetStableHashCode(), s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent, Distant;
    public ObjectType Type;
    internal bool valid = true;
    readonly Dictionary<int, object> values = new Dictionary<int, object>();
    Vector3 position; Quaternion rotation = Quaternion.identity; int prefab; long owner;
    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
    public void SetPosition(Vector3 p) { position = p; }
    public void SetRotation(Quaternion q) { rotation = q; }
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) { prefab = hash; }
    public long GetOwner() => owner;
    public void SetOwner(long id) { owner = id; }
    public bool IsOwner() => owner == ZNet.GetUID();
    public bool IsValid() => valid;
    T Get<T>(int key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    public void Set(int key, string v) { values[key] = v; }
    public void Set(int key, int v, bool okForNotOwner = false) { values[key] = v; }
    public void Set(int key, long v) { values[key] = v; }
    public void Set(int key, float v) { values[key] = v; }
    public void Set(int key, bool v) { values[key] = v ? 1 : 0; }
    public void Set(int key, byte[] v) { values[key] = v; }
    public string GetString(int key, string fallback = "") => Get(key, fallback);
    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public long GetLong(int key, long fallback = 0) => Get(key, fallback);
    public float GetFloat(int key, float fallback = 0) => Get(key, fallback);
    public bool GetBool(int key, bool fallback = false) => Get(key, fallback ? 1 : 0) != 0;
    public byte[] GetByteArray(int key, byte[] fallback = null) => Get(key, fallback);
    public Vector3 GetVec3(int key, Vector3 fallback) => Get(key, fallback);
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint next;
    public ZDOMan() { instance = this; }
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++next) };
        zdo.SetPosition(position); zdo.SetPrefab(prefab); zdo.SetOwner(ZNet.GetUID());
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public IEnumerable<ZDO> GetObjects() => m_objectsByID.Values;
    public void DestroyZDO(ZDO zdo) { zdo.valid = false; m_objectsByID.Remove(zdo.m_uid); }
}

/// <summary>An engine object, so that the engine's truth test applies.</summary>
public sealed class ZNet : Object
{
    public static ZNet instance;
    public static long m_uid = 1;
    public bool m_isServer = true;
    public double m_time;
    public ZNet() { instance = this; }
    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_time;
}

public sealed class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer; readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data) { stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0; writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public void Write(int v) { writer.Write(v); }
    public void Write(ushort v) { writer.Write(v); }
    public void Write(float v) { writer.Write(v); }
    public void Write(string v) { writer.Write(v); }
    public int ReadInt() => reader.ReadInt32();
    public ushort ReadUShort() => reader.ReadUInt16();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by whoever instantiates an object for a ZDO, read by the next Awake.</summary>
    public static ZDO m_initZDO;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();
    void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        m_initZDO = null;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }
    void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) { rpcs[name] = f; }
    /// <summary>One peer: the call reaches this object's handler at once, sent by the local peer.</summary>
    public void InvokeRPC(string method, params object[] args)
    {
        if (rpcs.TryGetValue(method, out var f)) f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(args).ToArray());
    }
}

/// <summary>An engine object, so that the engine's truth test applies.</summary>
public sealed class ZNetScene : Object
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public ZNetScene() { instance = this; }
    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject FindInstance(ZDOID id) { var zdo = ZDOMan.instance.GetZDO(id); return zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v.gameObject : null; }
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }
    /// <summary>Loads an object for a ZDO: a clone of its prefab whose ZNetView takes that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
    }
    /// <summary>The game loads every object within range of the player that has no instance yet.</summary>
    public void CreateObjects(Vector3 center, float range)
    {
        foreach (var zdo in ZDOMan.instance.GetObjects().ToArray())
            if (!m_instances.ContainsKey(zdo) && Vector3.Distance(zdo.GetPosition(), center) <= range) CreateObject(zdo);
    }
}

/// <summary>An engine object, so that the engine's truth test applies.</summary>
public sealed class ZoneSystem : Object
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30, m_zoneSize = 64;
    public GameObject m_zonePrefab;
    public ZoneSystem() { instance = this; }
    public static Vector2s GetZone(Vector3 p) => new Vector2s((int)Math.Floor((p.x + 32) / 64), (int)Math.Floor((p.z + 32) / 64));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * 64, 0, zone.y * 64);
    /// <summary>The world is generated within about a kilometre of its centre.</summary>
    bool IsZoneGenerated(Vector2s zone) => GetZonePos(zone).magnitude <= 1000;
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    readonly List<float[]> areas = new List<float[]>();
    public float m_baseHeight = 32;
    public WorldGenerator() { instance = this; }
    /// <summary>Ground is H high over the rectangle; a later rectangle wins.</summary>
    public void SetHeight(float x1, float z1, float x2, float z2, float h) { areas.Add(new[] { Math.Min(x1, x2), Math.Min(z1, z2), Math.Max(x1, x2), Math.Max(z1, z2), h }); }
    public float GetHeight(float x, float z) { for (var i = areas.Count - 1; i >= 0; i--) { var a = areas[i]; if (x >= a[0] && z >= a[1] && x <= a[2] && z <= a[3]) return a[4]; } return m_baseHeight; }
    public float GetHeight(float x, float z, out Color mask) { mask = new Color(0, 0, 0, 0); return GetHeight(x, z); }
}

public sealed class Heightmap : MonoBehaviour
{
    public int m_width = 64; public float m_scale = 1;
    public GameObject m_terrainCompilerPrefab;
    /// <summary>No zone is loaded around the host's player: the plug-in works on stored terrain data.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => null;
    /// <summary>The ground where the player would stand: the world generator's height there.</summary>
    public static bool GetHeight(Vector3 point, out float height) { height = WorldGenerator.instance.GetHeight(point.x, point.z); return true; }
    public bool GetWorldHeight(Vector3 point, out float height) { height = 0; return false; }
    public float GetHeight(int x, int z) => 0;
    public void Regenerate() { }
    public TerrainComp GetAndCreateTerrainCompiler() => null;
}

public sealed class HeightmapBuilder
{
    public static HeightmapBuilder instance = new HeightmapBuilder();
    public sealed class HMBuildData { public List<float> m_baseHeights = new List<float>(); }
    /// <summary>The zone's (width + 1)² base heights from the world generator, row by row.</summary>
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator generator)
    {
        var data = new HMBuildData();
        for (var z = 0; z <= width; z++) for (var x = 0; x <= width; x++)
            data.m_baseHeights.Add(generator.GetHeight(center.x + (x - width * 0.5f) * scale, center.z + (z - width * 0.5f) * scale));
        return data;
    }
}

public sealed class TerrainComp : MonoBehaviour
{
    public static TerrainComp FindTerrainCompiler(Vector3 point) => null;
    void CheckLoad() { }
}

public sealed class TerrainModifier : MonoBehaviour { public float m_radius = 4; public float GetRadius() => m_radius; }
public sealed class ClutterSystem : MonoBehaviour { public static ClutterSystem instance; public void ResetGrass(Vector3 center, float radius) { } }

public static class Utils
{
    public static byte[] Compress(byte[] data) { var o = new MemoryStream(); using (var g = new GZipStream(o, CompressionLevel.Optimal)) g.Write(data, 0, data.Length); return o.ToArray(); }
    public static byte[] Decompress(byte[] data) { var o = new MemoryStream(); using (var g = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) g.CopyTo(o); return o.ToArray(); }
}

public sealed class Game
{
    public static Game instance = new Game();
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 0.5f;
}

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center }
    /// <summary>What the player was shown; the host prints and clears it.</summary>
    public static readonly List<string> Shown = new List<string>();
}

public class Character : MonoBehaviour { public virtual bool IsDead() => false; }
public class Humanoid : Character { }
public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> players = new List<Player>();
    public long m_playerID;
    void Awake() { players.Add(this); }
    void OnDestroy() { players.Remove(this); }
    public static List<Player> GetAllPlayers() => players;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// The stub ignores the message type, amount and icon and records only the text. The game
    /// passes all of these to its on-screen message display.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null) { MessageHud.Shown.Add(text); }
    /// <summary>Whether the player's keys reach the game this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !InventoryGui.IsVisible() && !TextInput.IsVisible();
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public sealed class ItemData
    {
        public sealed class SharedData { public string m_name = ""; public int m_maxStackSize = 50; }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public void Save(ZPackage pkg) { pkg.Write(m_dropPrefab ? m_dropPrefab.name : ""); pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_quality); }
        /// <summary>Reads what Save wrote: the prefab name and the item.</summary>
        public static Tuple<string, ItemData> Load(ZPackage pkg, Version.Item version)
        {
            var name = pkg.ReadString();
            var item = new ItemData { m_stack = pkg.ReadInt(), m_durability = pkg.ReadSingle(), m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()), m_quality = pkg.ReadInt() };
            return Tuple.Create(name, item);
        }
    }
}

public static class Version { public enum Item { Current = 110 } }

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    readonly int width, height;
    public Inventory(string name, Sprite background, int w, int h) { width = w; height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) items.Remove(item);
        return true;
    }
    /// <summary>Fills stacks of the same item, then free slots; false when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        foreach (var i in items.Where(i => i.m_dropPrefab == prefab)) { var n = Math.Min(amount, data.m_shared.m_maxStackSize - i.m_stack); i.m_stack += n; amount -= n; }
        for (var slot = 0; amount > 0 && slot < width * height; slot++)
        {
            if (items.Any(i => i.m_gridPos.x + i.m_gridPos.y * width == slot)) continue;
            var n = Math.Min(amount, data.m_shared.m_maxStackSize);
            var item = data.Clone(); item.m_stack = n; item.m_dropPrefab = prefab; item.m_gridPos = new Vector2i(slot % width, slot / width);
            items.Add(item); amount -= n;
        }
        return amount == 0;
    }
    public void Save(ZPackage pkg) { pkg.Write((int)Version.Item.Current); pkg.Write((ushort)items.Count); foreach (var i in items) i.Save(pkg); }
    public void Load(ZPackage pkg)
    {
        items.Clear();
        var version = pkg.ReadInt(); int count = pkg.ReadUShort();
        for (var i = 0; i < count; i++) { var entry = ItemDrop.ItemData.Load(pkg, (Version.Item)version); var prefab = ObjectDB.instance.GetItemPrefab(entry.Item1); if (!prefab) continue; entry.Item2.m_dropPrefab = prefab; entry.Item2.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared; items.Add(entry.Item2); }
    }
}

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public ObjectDB() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement { public ItemDrop m_resItem; public int m_amount, m_amountPerLevel; public bool m_recover; }
    public string m_name = "", m_description = "", m_category = "";
    public Requirement[] m_resources = new Requirement[0];
    public long GetCreator() { var v = GetComponent<ZNetView>(); return v && v.IsValid() ? v.GetZDO().GetLong(ZDOVars.s_creator, 0) : 0; }
    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
}

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 100;
    float m_support;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_support = GetMaxSupport(); }
    /// <summary>The game checks support as it runs; a piece left without support breaks.</summary>
    void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateSupport();
        if (!HaveSupport()) ZNetScene.instance.Destroy(gameObject);
    }
    float GetMaxSupport() => 100;
    /// <summary>Plain rule: full support standing on the ground, none in the air.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        var p = transform.position;
        m_support = p.y <= WorldGenerator.instance.GetHeight(p.x, p.z) + 0.5f ? GetMaxSupport() : 0;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSupport() => m_support > 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupport() => m_support;
}

public sealed class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 4, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_inUse;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory(m_name, null, m_width, m_height); Load(); }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    void Load()
    {
        var data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data != null && data.Length > 0) m_inventory.Load(new ZPackage(data));
    }
    /// <summary>Writes the inventory to the ZDO, as the game does when a chest's contents change.</summary>
    public void Save() { var pkg = new ZPackage(); m_inventory.Save(pkg); m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray()); }
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Open";
    /// <summary>Opens the chest's storage for the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        SetInUse(true);
        InventoryGui.instance.m_currentContainer = this;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius = 32;
    /// <summary>Access is refused only inside another player's ward; no ward stands, no refusal.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false) =>
        !Resources.FindObjectsOfTypeAll<PrivateArea>().Any(w => w.gameObject.activeInHierarchy && Vector3.Distance(w.transform.position, point) <= w.m_radius + radius);
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    string language = "English";
    public string GetSelectedLanguage() => language;
    public void SetLanguage(string name) { language = name; }
    /// <summary>Replaces each $token with the selected language's word for it.</summary>
    public string Localize(string text)
    {
        var words = m_words.TryGetValue(language, out var w) ? w : new Dictionary<string, string>();
        return System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => words.TryGetValue(m.Groups[1].Value, out var s) ? s : "[" + m.Groups[1].Value + "]");
    }
}

public sealed class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;
    /// <summary>Escape opens the game's menu, unless a storage takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (Input.GetKeyDown(KeyCode.Escape) && !IsVisible() && !InventoryGui.IsVisible()) m_visible = true; }
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_currentContainer;
    /// <summary>Escape closes an open storage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || !m_currentContainer) return;
        m_currentContainer.SetInUse(false); m_currentContainer = null;
    }
}

public sealed class GameCamera : MonoBehaviour
{
    void Update() { UpdateMouseCapture(); }
    /// <summary>The camera captures the cursor unless a menu or storage is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        var free = Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.visible = free;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool visible;
    public static void Show() { visible = true; }
}

public sealed class TextInput
{
    public static TextInput instance = new TextInput();
    public TextReceiver m_queuedSign;
    public string m_topic;
    public static bool IsVisible() => instance.m_queuedSign != null;
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queuedSign = sign; m_topic = topic; }
    /// <summary>The player's answer goes to the object that asked.</summary>
    public void Enter(string text) { var sign = m_queuedSign; m_queuedSign = null; sign?.SetText(text); }
}

public sealed class TreeBase : MonoBehaviour { }
public sealed class TreeLog : MonoBehaviour { }
public sealed class MineRock : MonoBehaviour { public GameObject m_areaRoot; public bool m_removeWhenDestroyed = true; void UpdateVisability() { } }
public sealed class MineRock5 : MonoBehaviour { public float m_health = 100; void CheckForUpdate() { } }
public enum DestructibleType { None, Default, Tree, Character }
public sealed class Destructible : MonoBehaviour { public DestructibleType m_destructibleType = DestructibleType.Default; }
public sealed class Pickable : MonoBehaviour { }
public sealed class TeleportWorld : MonoBehaviour { }
