// Stand-in for the game's map: small or large, pins with their UI elements on the large map, the
// map's offset and zoom, the conversions between world, map and screen, and the game's own
// handling of mouse and keys on the large map.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    private readonly List<PinData> m_pins = new List<PinData>();
    private Vector3 m_mapOffset;
    private readonly Dictionary<PinType, Sprite> m_sprites = new Dictionary<PinType, Sprite>();
    private bool m_dragged;
    private float m_lastClick = -1f;
    public static Minimap instance { get; private set; }
    public MapMode m_mode = MapMode.Small;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_pinSizeLarge = 32f;
    public RectTransform m_pinRootLarge;
    public RawImage m_mapImageLarge;
    public GameObject m_pinPrefab;
    public float LargeZoom { get; set; } = 0.1f;

    private void Awake()
    {
        instance = this;
        var canvas = new GameObject("MapCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        var image = new GameObject("MapLarge", typeof(RectTransform), typeof(RawImage));
        image.transform.SetParent(canvas.transform, false);
        m_mapImageLarge = image.GetComponent<RawImage>();
        m_mapImageLarge.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
        m_pinRootLarge = (RectTransform)new GameObject("PinRootLarge", typeof(RectTransform)).transform;
        m_pinRootLarge.SetParent(image.transform, false);
        m_pinPrefab = new GameObject("PinPrefab", typeof(RectTransform), typeof(Image));
        m_pinPrefab.SetActive(false);
        ((RectTransform)m_pinPrefab.transform).sizeDelta = new Vector2(m_pinSizeLarge, m_pinSizeLarge);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_mapImageLarge.gameObject.SetActive(mode == MapMode.Large);
        if (mode != MapMode.Large) foreach (PinData p in m_pins) DestroyPinUI(p);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinUI(pin);
        m_pins.Remove(pin);
    }

    private static void DestroyPinUI(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData?.PinNameGameObject != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
    }

    private Sprite GetSprite(PinType type)
    {
        if (!m_sprites.TryGetValue(type, out Sprite s))
            m_sprites[type] = s = Sprite.Create(new Texture2D(32, 32) { name = "mapicon_" + type }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        return s;
    }

    private float WorldSize => m_textureSize * m_pixelSize;
    private Vector3 Centre => (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero) + m_mapOffset;

    private void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / WorldSize + 0.5f;
        my = p.z / WorldSize + 0.5f;
    }

    /// <summary>A map point's place on the large map image, from the image's centre; the image shows LargeZoom of the map from top to bottom.</summary>
    private Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect r = img.rectTransform.rect;
        WorldToMapPoint(Centre, out float cx, out float cy);
        float w = LargeZoom * r.width / r.height, h = LargeZoom;
        return new Vector2((mx - cx) / w * r.width, (my - cy) / h * r.height);
    }

    /// <summary>The world point under a screen point (pixels, y from the bottom) on the large map.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        Rect r = m_mapImageLarge.rectTransform.rect;
        Vector3 local = m_mapImageLarge.transform.InverseTransformPoint(screen);
        WorldToMapPoint(Centre, out float cx, out float cy);
        float mx = cx + local.x / r.height * LargeZoom, my = cy + local.y / r.height * LargeZoom;
        return new Vector3((mx - 0.5f) * WorldSize, 0f, (my - 0.5f) * WorldSize);
    }

    /// <summary>Half a large pin, in metres at the current zoom.</summary>
    private float PinInteractRadius => m_pinSizeLarge / 2f * LargeZoom * WorldSize / m_mapImageLarge.rectTransform.rect.height;

    /// <summary>The map key, Escape and B switch the mode unless the map's text input holds the keys; a text box shown takes all input.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        bool takeInput = !TextInput.IsVisible();
        if (takeInput && !InTextInput() && (ZInput.GetButtonDown("Map") || (m_mode == MapMode.Large && (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateMap(player, Time.deltaTime, takeInput);
        UpdatePins();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InTextInput() => TextInput.IsVisible();

    /// <summary>The large map's mouse: press, click, double and middle click, right click, drag to pan, wheel to zoom.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode != MapMode.Large || !takeInput) return;
        if (Input.GetMouseButtonDown(0)) { m_dragged = false; OnMapLeftDown(); }
        if (Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) && MouseDelta.sqrMagnitude > 0f)
        {
            m_dragged = true;
            float metresPerPixel = LargeZoom * WorldSize / m_mapImageLarge.rectTransform.rect.height;
            m_mapOffset -= new Vector3(MouseDelta.x, 0f, MouseDelta.y) * metresPerPixel;
        }
        if (Input.GetMouseButtonUp(0) && !m_dragged)
        {
            if (m_lastClick >= 0f && Time.time - m_lastClick < 0.3f) { m_lastClick = -1f; OnMapDblClick(); }
            else { m_lastClick = Time.time; OnMapLeftClick(); }
        }
        if (Input.GetMouseButtonUp(2)) OnMapMiddleClick();
        if (Input.GetMouseButtonUp(1)) RemovePinUnderPointer();
        if (Input.mouseScrollDelta.y != 0f) LargeZoom = Mathf.Clamp(LargeZoom * (1f - Input.mouseScrollDelta.y * 0.1f), m_minZoom, m_maxZoom);
    }

    /// <summary>How far the mouse moved this frame, in pixels; the host sets it.</summary>
    public static Vector2 MouseDelta;

    private PinData PinUnderPointer() =>
        m_pins.Where(p => Utils.DistanceXZ(p.m_pos, ScreenToWorldPoint(ZInput.pointerPosition)) < PinInteractRadius)
              .OrderBy(p => Utils.DistanceXZ(p.m_pos, ScreenToWorldPoint(ZInput.pointerPosition))).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftDown() { }

    /// <summary>The game ticks a pin off (or on) with a click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        PinData p = PinUnderPointer();
        if (p != null) p.m_checked = !p.m_checked;
    }

    /// <summary>The game places a new pin with a double click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick() => AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "", true, false);

    /// <summary>The game pings the map with a middle click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapMiddleClick() => AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Ping, "", false, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePinUnderPointer()
    {
        PinData p = PinUnderPointer();
        if (p != null) RemovePin(p);
    }

    /// <summary>Gives every pin on the large map a UI element at its place (icon and name), and none elsewhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        if (m_mode != MapMode.Large) return;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                var go = new GameObject("Pin", typeof(RectTransform), typeof(Image));
                pin.m_uiElement = (RectTransform)go.transform;
                pin.m_uiElement.SetParent(m_pinRootLarge, false);
                pin.m_uiElement.sizeDelta = new Vector2(m_pinSizeLarge, m_pinSizeLarge);
                pin.m_iconElement = go.GetComponent<Image>();
                var nameGo = new GameObject("PinName", typeof(RectTransform));
                nameGo.transform.SetParent(m_pinRootLarge, false);
                pin.m_NamePinData = new PinNameData { PinNameGameObject = nameGo };
            }
            pin.m_uiElement.gameObject.SetActive(true);
            pin.m_iconElement.sprite = pin.m_icon;
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            Vector2 at = MapPointToLocalGuiPos(mx, my, m_mapImageLarge);
            pin.m_uiElement.anchoredPosition = at;
            pin.m_NamePinData.PinNameGameObject.SetActive(!string.IsNullOrEmpty(pin.m_name));
            ((RectTransform)pin.m_NamePinData.PinNameGameObject.transform).anchoredPosition = at + new Vector2(0f, -m_pinSizeLarge);
        }
    }
}
