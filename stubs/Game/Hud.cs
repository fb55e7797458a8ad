// Stand-in for the game's screens and input: the hud with its loading screen, the text input box,
// button and key input by name (keyboard and gamepad), the GUI scale, chat, console, menu and
// inventory (none of them open here), and the message hud's kinds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    private CanvasGroup m_loadingScreen;
    public static Hud instance { get; private set; }
    private void Awake()
    {
        instance = this;
        m_loadingScreen = new GameObject("LoadingScreen").AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
    }
    internal CanvasGroup LoadingScreen => m_loadingScreen;
    public static bool IsUserHidden() => false;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text field of the text input box.</summary>
public class InputField : Selectable
{
    public string text = "";
    public bool isFocused { get; private set; }
    public void ActivateInputField() => isFocused = true;
}

public class TextInput : MonoBehaviour
{
    private GameObject m_panel;
    private InputField m_inputField;
    private bool m_visibleFrame;
    private TextReceiver m_queuedSign;
    private int m_limit;
    public string m_topic;
    public static TextInput instance { get; private set; }

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("TextInputPanel");
        m_panel.SetActive(false);
        m_inputField = m_panel.AddComponent<InputField>();
    }

    public static bool IsVisible() => instance != null && instance.m_visibleFrame;

    /// <summary>Shows the box with the receiver's text; Enter hands the typed text back.</summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_limit = charLimit;
        m_inputField.text = sign.GetText() ?? "";
        m_panel.SetActive(true);
    }

    public void Hide() => m_panel.SetActive(false);

    /// <summary>Typed characters go into the field while the box shows; Enter sets, Escape cancels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_visibleFrame = m_panel.activeSelf;
        if (!m_visibleFrame) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        if (Input.GetKeyDown(KeyCode.Return))
        {
            Hide();
            m_queuedSign?.SetText(m_inputField.text);
            return;
        }
        foreach (char c in ZInput.TypedThisFrame)
            if (m_inputField.text.Length < m_limit) m_inputField.text += c;
    }
}

/// <summary>The game's input: keys and buttons by name, the gamepad and the pointer.</summary>
public class ZInput
{
    private static readonly HashSet<string> Held = new HashSet<string>(), Down = new HashSet<string>(), Up = new HashSet<string>();
    private static readonly Dictionary<string, KeyCode> Keys = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Map", KeyCode.M }, { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse1 },
    };
    private static readonly HashSet<string> Reset = new HashSet<string>();
    private static bool s_gamepad;
    private static float s_stickX, s_stickY;
    internal static string TypedThisFrame = "";

    public static Vector2 pointerPosition => Input.mousePosition;

    /// <summary>Presses a gamepad button for one frame (the host's pad command).</summary>
    public static void PressButton(string name, bool gamepad = true) { Held.Add(name); Down.Add(name); s_gamepad |= gamepad; }
    public static void SetStick(float x, float y) { s_stickX = x; s_stickY = y; s_gamepad = true; }
    public static void MouseMoved() => s_gamepad = false;
    public static void Typed(string text) => TypedThisFrame += text;

    /// <summary>Releases the frame's button presses; the host calls it after each frame.</summary>
    public static void EndFrame()
    {
        Up.Clear();
        foreach (string b in Down) Up.Add(b);
        Held.Clear();
        Down.Clear();
        Reset.Clear();
        TypedThisFrame = "";
    }

    private static bool KeyOf(string name, System.Func<KeyCode, bool> test) => Keys.TryGetValue(name, out KeyCode k) && test(k);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => !Reset.Contains(name) && (Down.Contains(name) || KeyOf(name, Input.GetKeyDown));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => !Reset.Contains(name) && (Held.Contains(name) || KeyOf(name, Input.GetKey));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => !Reset.Contains(name) && (Up.Contains(name) || KeyOf(name, Input.GetKeyUp));
    public static void ResetButtonStatus(string name) => Reset.Add(name);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool IsGamepadActive() => s_gamepad;
    public static float GetJoyRightStickX() => s_stickX;
    public static float GetJoyRightStickY() => s_stickY;
}

public class GuiScaler : MonoBehaviour
{
    private static float m_largeGuiScale = 1f;
    public static float PlatformDefaultScaling => 1f;
    public static void SetScale(float scale) => m_largeGuiScale = scale;
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    private void Awake() => instance = this;
    public bool HasFocus() => false;
}

public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}
