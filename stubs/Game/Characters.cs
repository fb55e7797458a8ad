// Stand-in for the game's characters: the player (position, messages, the game's teleport with
// its timings, riding, death and respawn), tamed creatures and their AI, saddles and carts.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private ZNetView m_nview;
    private Rigidbody m_body;
    private float m_maxAirAltitude;
    public bool m_tamed;
    public bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public virtual bool IsAttached() => false;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public interface IDoodadController
{
    Character GetCharacter();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private long m_playerID;
    private string m_playerName = "Player";
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private bool m_teleportMoved;
    private IDoodadController m_doodadController;
    private GameObject m_hovering;
    private bool m_placeMode;
    /// <summary>Each message shown on the player's screen, in order.</summary>
    public readonly List<string> m_messages = new List<string>();

    public void SetIdentity(long id, string name) { m_playerID = id; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        m_messages.Add(Localization.instance.Localize(msg));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject go) => m_hovering = go;
    public bool InPlaceMode() => m_placeMode;
    public bool IsTeleporting() => m_teleporting;
    public bool IsTeleportable(bool allowAllItems = false) => m_inventory.IsTeleportable(allowAllItems);

    public bool IsRiding() => m_doodadController is Sadle;
    public IDoodadController GetDoodadController() => m_doodadController;
    public override bool IsAttached() => m_doodadController != null;
    public void StopDoodadControl()
    {
        if (m_doodadController is Sadle s) s.m_user = null;
        m_doodadController = null;
    }
    internal void StartDoodadControl(IDoodadController c) => m_doodadController = c;

    /// <summary>Starts the game's teleport; returns false while one is under way.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportMoved = false;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// The game's death: a grave pin named with the day (a day lasts 20 minutes, the first is
    /// day 1), then a respawn at the spawn point.
    /// </summary>
    public void Die()
    {
        Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday " + (1 + (int)(Time.time / 1200f)), true, false);
        m_teleporting = false;
        transform.position = Vector3.zero;
        GetComponent<ZNetView>()?.GetZDO()?.SetPosition(Vector3.zero);
        OnSpawned();
    }

    /// <summary>Use (or the pad's A) acts on what the player looks at, unless the text input or the large map shows.</summary>
    private void Update()
    {
        if ((ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonA")) && !TextInput.IsVisible() && !Minimap.IsOpen() && m_hovering != null)
            m_hovering.GetComponentInParent<TeleportWorld>()?.Interact(this, false, false);
        UpdateTeleport(Time.deltaTime);
    }

    /// <summary>
    /// The game's teleport: the loading screen fades in over 0.9 s, the player is moved at 2 s,
    /// and the teleport ends once 8 s have passed and the place has loaded with a floor under it.
    /// A near teleport moves at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        CanvasGroup loading = Hud.instance != null ? Hud.instance.LoadingScreen : null;
        if (!m_distantTeleport)
        {
            Move();
            m_teleporting = false;
            return;
        }
        if (loading != null) loading.alpha = Mathf.MoveTowards(loading.alpha, 1f, dt / 0.9f);
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f && !m_teleportMoved) Move();
        if (m_teleportTimer > 8f && ZNetScene.instance.IsAreaReady(m_teleportTargetPos) && ZoneSystem.instance.FindFloor(m_teleportTargetPos, out _))
        {
            m_teleporting = false;
            if (loading != null) loading.alpha = 0f;
        }
    }

    private void Move()
    {
        m_teleportMoved = true;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        GetComponent<ZNetView>()?.GetZDO()?.SetPosition(m_teleportTargetPos);
        // A saddle left behind is out of reach: the rider is off.
        StopDoodadControl();
    }
}

public class MonsterAI : MonoBehaviour
{
    private GameObject m_follow;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    /// <summary>Keeps within 3 m of whom it follows, while its area is loaded.</summary>
    private void Update()
    {
        if (m_follow == null || !ZNetScene.instance.IsAreaReady(transform.position)) return;
        Vector3 to = m_follow.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > 3f) transform.position += to.normalized * Mathf.Min(to.magnitude - 3f, 6f * Time.deltaTime);
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    internal Player m_user;
    public Character GetCharacter() => GetComponentInParent<Character>();
    public bool HaveValidUser() => m_user != null;

    /// <summary>Mounts the player when nobody rides.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || HaveValidUser() || !(character is Player p)) return false;
        m_user = p;
        p.StartDoodadControl(this);
        p.transform.position = transform.position;
        return true;
    }

    /// <summary>The mount carries its rider: it stays under them.</summary>
    private void Update()
    {
        if (m_user != null) GetCharacter().transform.position += m_user.transform.position - transform.position;
    }
}

public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();
    private ZNetView m_nview;
    private ConfigurableJoint m_attachJoin;
    private GameObject m_attachedObject;
    private Rigidbody[] m_bodies;
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public float m_detachDistance = 2f;
    public Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponentInChildren<Container>();
        m_bodies = GetComponentsInChildren<Rigidbody>();
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);

    /// <summary>The puller drags the hitch along; out of reach or tipped over, the cart comes loose.</summary>
    private void Update()
    {
        if (m_attachedObject == null) return;
        if (!CanAttach(m_attachedObject)) { Detach(); return; }
        Vector3 gap = m_attachedObject.transform.position + m_attachOffset - m_attachPoint.position;
        transform.position += new Vector3(gap.x, 0f, gap.z);
    }

    public bool IsAttached(Character character) => m_attachedObject != null && m_attachedObject == character.gameObject;

    /// <summary>The hitch is within the detach distance of the puller and the cart stands upright.</summary>
    private bool CanAttach(GameObject go) =>
        transform.up.y >= 0.1f && Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;

    private void AttachTo(GameObject go)
    {
        Detach();
        m_attachedObject = go;
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
    }

    private void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
    }
}
