/*
 * Registers the mod's buildable pieces with Jotunn and defines how they behave at runtime.
 * Register clones a wooden chest into an 8×8 construction site that carries a Site component. It
 * also clones a wooden pole into three route markers (start, waypoint, end), told apart by a
 * coloured arrow. RouteMarker lets the creator name a marker and stores the name in the piece's
 * ZDO. Site receives the RA_Command RPC and, on the server that owns it, checks the sender and
 * passes the command to Engine.Command, recording any failure message in the ZDO.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RailroadsAutomation
{
    internal static class Registry
    {
        internal const string Camp = "raa_construction_site";
        internal const string Start = "raa_route_start";
        internal const string End = "raa_route_end";
        internal const string Way = "raa_route_waypoint";
        /// <summary>
        /// Stable hashes of the prefab names, which IsMarker and IsOurs use to recognise these
        /// pieces by hash.
        /// </summary>
        internal static readonly int CampHash = Camp.GetStableHashCode();
        internal static readonly int StartHash = Start.GetStableHashCode();
        internal static readonly int EndHash = End.GetStableHashCode();
        internal static readonly int WayHash = Way.GetStableHashCode();
        internal static bool IsMarker(int hash) { return hash == StartHash || hash == EndHash || hash == WayHash; }
        internal static bool IsOurs(int hash) { return hash == CampHash || IsMarker(hash); }

        internal static void Register()
        {
            CustomPiece p = new CustomPiece(Camp, "piece_chest_wood", Config(L.Key("raa_registry_001"), L.Key("raa_registry_002"), 10, 5));
            Container c = p.PiecePrefab.GetComponent<Container>();
            c.m_width = 8;
            c.m_height = 8;
            p.PiecePrefab.AddComponent<Site>();
            PieceManager.Instance.AddPiece(p);
            Marker(Start, L.Key("raa_registry_003"), L.Key("raa_registry_004"), new Color(0.2f, 0.8f, 0.4f));
            Marker(Way, L.Key("raa_registry_005"), L.Key("raa_registry_006"), new Color(0.3f, 0.6f, 1f));
            Marker(End, L.Key("raa_registry_007"), L.Key("raa_registry_008"), new Color(1f, 0.5f, 0.2f));
            // Unsubscribes itself, so a later raise of the event does not add the same pieces a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static PieceConfig Config(string name, string text, int wood, int stone)
        {
            PieceConfig c = new PieceConfig();
            c.Name = L.Native(name);
            c.Description = L.Native(text);
            c.PieceTable = "Hammer";
            c.Category = "Misc";
            c.Usage = new[] { "Transport" };
            c.CraftingStation = "";
            c.AllowedInDungeons = false;
            // Both requirements are marked recoverable, so deconstructing the piece refunds the
            // wood and stone.
            c.Requirements = new[] { new RequirementConfig("Wood", wood, 0, true), new RequirementConfig("Stone", stone, 0, true) };
            return c;
        }

        private static void Marker(string name, string title, string description, Color color)
        {
            CustomPiece p = new CustomPiece(name, "wood_pole", Config(title, description, 1, 1));
            p.PiecePrefab.AddComponent<RouteMarker>();
            GameObject arrow = GameObject.CreatePrimitive(PrimitiveType.Cube);
            arrow.name = "RouteArrow";
            // The collider is removed so the arrow adds no collision to the marker.
            Object.DestroyImmediate(arrow.GetComponent<Collider>());
            // Passing worldPositionStays false makes the local position and scale below relative
            // to the pole prefab.
            arrow.transform.SetParent(p.PiecePrefab.transform, false);
            arrow.transform.localPosition = new Vector3(0f, 1.8f, 0.3f);
            arrow.transform.localScale = new Vector3(0.12f, 0.12f, 0.8f);
            // Copies the pole's first renderer material before tinting it, so the shared pole
            // material keeps its colour and each marker type gets its own colour.
            Material m = new Material(p.PiecePrefab.GetComponentInChildren<Renderer>().sharedMaterial);
            m.color = color;
            arrow.GetComponent<Renderer>().sharedMaterial = m;
            PieceManager.Instance.AddPiece(p);
        }
    }

    public sealed class RouteMarker : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        private ZNetView view;
        private void Awake() { view = GetComponent<ZNetView>(); }
        public string GetHoverName() { return Localization.instance.Localize(GetComponent<Piece>().m_name); }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText() { return L.Render(GetHoverName() + "\n" + GetText() + L.Key("raa_registry_010")); }

        public bool Interact(Humanoid who, bool hold, bool alt)
        {
            if (hold) return false;
            // Returns true without opening the dialog for non-players, for anyone but the creator
            // and for players without ward access, which consumes the interaction.
            if (!(who as Player) || !GetComponent<Piece>().IsCreator() || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            TextInput.instance.RequestText(this, L.Render(L.Key("raa_registry_011")), 40);
            return true;
        }

        public bool UseItem(Humanoid who, ItemDrop.ItemData item) { return false; }
        /// <summary>
        /// Unnamed markers fall back to a default name. Waypoint instances, recognised because
        /// their object name starts with the waypoint prefab name, get a default ending in :1.
        /// Returns an empty string when the network view is not valid.
        /// </summary>
        public string GetText() { return view && view.IsValid() ? view.GetZDO().GetString(Keys.Name, gameObject.name.StartsWith(Registry.Way, System.StringComparison.Ordinal) ? "Линия1:1" : "Линия1") : ""; }
        public void SetText(string text)
        {
            try
            {
                // JobRules.Line runs before the permission check, so its exceptions appear as
                // on-screen messages. Ownership is claimed before the write so the ZDO is changed
                // by its owner.
                string name = JobRules.Line(text);
                if (!view || !view.IsValid() || !GetComponent<Piece>().IsCreator()) return;
                view.ClaimOwnership();
                view.GetZDO().Set(Keys.Name, name);
            }
            catch (System.Exception e) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Render(e.Message)); }
        }
    }

    public sealed class Site : MonoBehaviour
    {
        internal ZNetView View;
        private void Awake()
        {
            View = GetComponent<ZNetView>();
            // The handler is only registered when the view is valid, so an instance without a
            // valid ZDO never receives commands.
            if (View && View.IsValid()) View.Register<string, string>("RA_Command", Command);
        }
        private void Command(long sender, string command, string line)
        {
            // Only the server that owns the site runs commands; every other peer ignores the call.
            if (!View.IsOwner() || !ZNet.instance.IsServer()) return;
            // Finds the sending player by matching the owner of each player's ZDO. That player
            // must be within 12 m and be the site's creator.
            Player p = Player.GetAllPlayers().Find(x => { var z = x.GetComponent<ZNetView>().GetZDO(); return z != null && z.GetOwner() == sender; });
            if (!p || Vector3.Distance(p.transform.position, transform.position) > 12f || View.GetZDO().GetLong(ZDOVars.s_creator, 0) != p.GetPlayerID()) return;
            // On success the stored error is cleared. On failure the base exception message is
            // stored for clients to read and is logged in English.
            try { Engine.Command(View.GetZDO(), command, line); View.GetZDO().Set(Keys.Error, ""); }
            catch (System.Exception e) { string message = e.GetBaseException().Message; View.GetZDO().Set(Keys.Error, message); Plugin.Log?.LogWarning(L.Render("Line «" + line + "», command " + command + ": " + message, "English")); }
        }
    }
}
