// Stand-in for the game (not available here): the input layer — named buttons bound to key paths, read from
// UnityEngine.Input, with saved rebinds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZInput
{
    public static ZInput instance;

    /// <summary>True while a key is being captured for a rebind.</summary>
    public static bool s_IsRebindActive;

    /// <summary>One named button and its current binding path (e.g. "&lt;Keyboard&gt;/w").</summary>
    public class ButtonDef
    {
        public string Name;
        public bool m_altKey;
        public bool m_showHints;
        public bool m_rebindable;
        public float m_repeatDelay;
        public float m_repeatInterval;

        private readonly string m_defaultPath;
        private string m_path;

        public ButtonDef(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval)
        {
            Name = name;
            m_defaultPath = path ?? "";
            m_path = m_defaultPath;
            m_altKey = altKey;
            m_showHints = showHints;
            m_rebindable = rebindable;
            m_repeatDelay = repeatDelay;
            m_repeatInterval = repeatInterval;
        }

        public void Rebind(string path) => m_path = path ?? "";
        public void ResetBinding() => m_path = m_defaultPath;
        public string GetActionPath(bool emptyIfNone = false) => string.IsNullOrEmpty(m_path) ? (emptyIfNone ? "" : null) : m_path;

        internal KeyCode Key => PathToKeyCode(m_path);
    }

    private Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    // The game's own keyboard buttons (the ones its settings tab lists), in their order.
    private readonly List<string> m_gameButtons = new List<string>();

    /// <summary>Creates the input layer: default keyboard buttons, then saved bindings.</summary>
    public static void Initialize()
    {
        instance = new ZInput();
        instance.ResetKBMButtons();
        instance.Load();
    }

    /// <summary>Stand-in only: drops the input layer (world teardown).</summary>
    public static void Shutdown()
    {
        instance = null;
        s_IsRebindActive = false;
    }

    private void AddButton(string name, string path, bool altKey = false, bool showHints = true, bool rebindable = true, float repeatDelay = 0f, float repeatInterval = 0f)
    {
        m_buttons[name] = new ButtonDef(name, path, altKey, showHints, rebindable, repeatDelay, repeatInterval);
    }

    private void UnsubscribeButton(ButtonDef def)
    {
        // Nothing listens to a button here beyond the table; removal from it is the caller's.
    }

    public ButtonDef GetButtonDef(string name) => name != null && m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    /// <summary>Rebuilds the keyboard and mouse buttons with their default keys.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ResetKBMButtons()
    {
        m_buttons.Clear();
        m_gameButtons.Clear();
        AddButton("Forward", KeyCodeToPath(KeyCode.W, false));
        AddButton("Backward", KeyCodeToPath(KeyCode.S, false));
        AddButton("Left", KeyCodeToPath(KeyCode.A, false));
        AddButton("Right", KeyCodeToPath(KeyCode.D, false));
        AddButton("Jump", KeyCodeToPath(KeyCode.Space, false));
        AddButton("Crouch", KeyCodeToPath(KeyCode.LeftControl, false));
        AddButton("Run", KeyCodeToPath(KeyCode.LeftShift, false));
        AddButton("AutoRun", KeyCodeToPath(KeyCode.Q, false));
        AddButton("ToggleWalk", KeyCodeToPath(KeyCode.C, false));
        AddButton("Sit", KeyCodeToPath(KeyCode.X, false));
        AddButton("Use", KeyCodeToPath(KeyCode.E, false));
        AddButton("AltPlace", KeyCodeToPath(KeyCode.LeftShift, false));
        AddButton("Hide", KeyCodeToPath(KeyCode.R, false));
        AddButton("Attack", KeyCodeToPath(KeyCode.Mouse0, false));
        AddButton("SecondaryAttack", KeyCodeToPath(KeyCode.Mouse2, false));
        AddButton("Block", KeyCodeToPath(KeyCode.Mouse1, false));
        AddButton("BuildMenu", KeyCodeToPath(KeyCode.Mouse1, false));
        AddButton("Inventory", KeyCodeToPath(KeyCode.Tab, false));
        AddButton("Map", KeyCodeToPath(KeyCode.M, false));
        AddButton("Menu", KeyCodeToPath(KeyCode.Escape, false));
        AddButton("Chat", KeyCodeToPath(KeyCode.Return, false));
        AddButton("Console", KeyCodeToPath(KeyCode.F5, false));
        m_gameButtons.AddRange(m_buttons.Keys);
    }

    /// <summary>The game's own keyboard buttons, in the order its settings tab lists them.</summary>
    public IEnumerable<ButtonDef> GetGameButtonDefs() => m_gameButtons.Select(GetButtonDef).Where(d => d != null);

    /// <summary>Applies the saved keyboard bindings ("kbmBinding_&lt;name&gt;").</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Load()
    {
        foreach (ButtonDef def in m_buttons.Values)
        {
            string key = "kbmBinding_" + def.Name;
            if (PlatformPrefs.HasKey(key))
            {
                def.Rebind(PlatformPrefs.GetString(key, ""));
            }
        }
    }

    /// <summary>Saves every rebindable button's binding.</summary>
    public void Save()
    {
        foreach (ButtonDef def in m_buttons.Values)
        {
            if (def.m_rebindable)
            {
                PlatformPrefs.SetString("kbmBinding_" + def.Name, def.GetActionPath(true));
            }
        }
    }

    /// <summary>The binding path of a key: "&lt;Keyboard&gt;/w", "&lt;Keyboard&gt;/leftShift", "&lt;Mouse&gt;/leftButton".</summary>
    public static string KeyCodeToPath(KeyCode kc, bool emptyNoneKey = false)
    {
        switch (kc)
        {
            case KeyCode.None: return emptyNoneKey ? "" : "<Keyboard>/none";
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
            case KeyCode.Return: return "<Keyboard>/enter";
        }
        string name = kc.ToString();
        if (name.StartsWith("Alpha", StringComparison.Ordinal))
        {
            name = name.Substring(5);
        }
        else if (name.StartsWith("Keypad", StringComparison.Ordinal))
        {
            name = "numpad" + name.Substring(6);
        }
        name = name.Replace("Control", "Ctrl");
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    private static Dictionary<string, KeyCode> s_pathToKey;

    private static KeyCode PathToKeyCode(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return KeyCode.None;
        }
        if (s_pathToKey == null)
        {
            Dictionary<string, KeyCode> map = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                string keyPath = KeyCodeToPath(key, true);
                if (keyPath.Length > 0 && !map.ContainsKey(keyPath))
                {
                    map[keyPath] = key;
                }
            }
            s_pathToKey = map;
        }
        return s_pathToKey.TryGetValue(path, out KeyCode code) ? code : KeyCode.None;
    }

    private static KeyCode KeyOf(string name)
    {
        ButtonDef def = instance?.GetButtonDef(name);
        return def != null ? def.Key : KeyCode.None;
    }

    /// <summary>The button is held.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        KeyCode key = KeyOf(name);
        return key != KeyCode.None && Input.GetKey(key);
    }

    /// <summary>The button went down this frame.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        KeyCode key = KeyOf(name);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }

    /// <summary>The button went up this frame.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        KeyCode key = KeyOf(name);
        return key != KeyCode.None && Input.GetKeyUp(key);
    }

    /// <summary>The display name of the key bound to a button ("E", "LeftShift"); unbound: "" or "None".</summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        ButtonDef def = GetButtonDef(name);
        KeyCode key = def != null ? def.Key : KeyCode.None;
        if (key == KeyCode.None)
        {
            return emptyStringOnMissing ? "" : "None";
        }
        return key.ToString();
    }

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
