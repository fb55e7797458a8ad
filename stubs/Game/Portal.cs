// Stand-in for the game's portal: its tag RPC, hover text, the use interaction (the game's tag
// dialog), its pairing by equal tags and its trigger, which teleports a player to the paired
// portal; and the fading effect object that holds the portal's light and particles.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectFade : MonoBehaviour
{
    private ParticleSystem[] m_particles;
    private void Awake() => m_particles = GetComponentsInChildren<ParticleSystem>(true);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Color m_colorTargetfound = new Color(1f, 0.6f, 0.2f, 1f);
    public EffectFade m_target_found;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_target_found = GetComponentInChildren<EffectFade>(true);
        m_nview.Register<string, string>("RPC_SetTag", RPC_SetTag);
    }

    private void RPC_SetTag(long sender, string tag, string author)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
        m_nview.GetZDO().Set(ZDOVars.s_tagauthor, author);
    }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);
    public void SetText(string text) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, m_nview.GetZDO().m_uid, "RPC_SetTag", text, "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        "$piece_portal $piece_portal_tag:\"" + GetText() + "\"  [" + (TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected") +
        "]\n[<color=yellow><b>E</b></color>] $piece_portal_settag");

    /// <summary>Use opens the game's tag dialog.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    private ZDO Target()
    {
        string id = m_nview.GetZDO().GetString("target");
        foreach (ZDO z in ZDOMan.instance.GetPortalList()) if (z.m_uid.ToString() == id) return z;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => Target() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => Target() != null;

    /// <summary>The game's teleport: to the paired portal, when there is one.</summary>
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null || !TargetFound()) return;
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return;
        GetComponentInParent<TeleportWorld>()?.Teleport(player);
    }
}
