// Stand-in for the game (not available here): text and console — localization, the console and its commands,
// chat, messages to the player, menus that capture input, tooltips and the health bar widget.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Translates "$token" words through a table; unknown tokens stay as they are.</summary>
public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    private static readonly Regex s_token = new Regex(@"\$[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);

    /// <summary>
    /// The words are fixed English text in this stub, with no choice of language; the game's
    /// Localization loads its words from its translation data for the selected language.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "msg_missingrequirement", "Missing requirements" },
        { "msg_missingstation", "Required crafting station is not in range" },
        { "msg_doesnotneedrepair", "does not need repair" },
        { "msg_repaired", "$1 repaired" },
        { "msg_inventoryfull", "Inventory full" },
        { "msg_noroom", "No room" },
        { "msg_added", "Added" },
        { "msg_cantuseon", "Can't use that here" },
        { "msg_privatezone", "This area is private" },
        { "msg_invalidplacement", "Invalid placement" },
        { "msg_youdied", "You died" },
        { "msg_noprocessableitems", "You have nothing that can be processed" },
        { "msg_stationlevel", "Level" },
        { "menu_none", "None" },
        { "KEY_Use", "E" },
        { "inventory_pickup", "Pick up" },
        { "piece_use", "Use" },
        { "piece_toofar", "Too far" },
        { "piece_cauldron", "Cauldron" },
        { "piece_workbench", "Workbench" },
        { "piece_forge", "Forge" },
        { "piece_fermenter", "Fermenter" },
        { "piece_fermenter_ready", "Ready" },
        { "piece_fermenter_fermenting", "Fermenting" },
        { "piece_fermenter_tap", "Tap" },
        { "piece_fermenter_add", "Add" },
        { "piece_container_empty", "Empty" },
        { "piece_itemstand_take", "Take" },
        { "piece_itemstand_empty", "Empty" },
        { "piece_repair", "Repair" },
        { "piece_fire", "Campfire" },
        { "item_hammer", "Hammer" },
        { "item_resin", "Resin" },
        { "item_helmet_leather", "Leather helmet" },
        { "item_iron", "Iron" },
        { "item_tin", "Tin" },
        { "item_copper", "Copper" },
        { "item_finewood", "Fine wood" },
        { "item_roundlog", "Core wood" },
        { "item_wood", "Wood" },
        { "item_elderbark", "Ancient bark" },
        { "item_leatherscraps", "Leather scraps" },
        { "item_deerhide", "Deer hide" },
        { "item_bronzenails", "Bronze nails" },
        { "item_coal", "Coal" },
        { "item_scythe", "Scythe" },
        { "item_raspberries", "Raspberries" },
        { "item_blueberries", "Blueberries" },
        { "item_cloudberries", "Cloudberries" },
        { "item_lingonberries", "Lingonberries" },
        { "item_vineberry", "Vineberry cluster" },
        { "item_carrot", "Carrot" },
        { "item_turnip", "Turnip" },
        { "item_poteitr", "Poteitr" },
        { "item_stack", "Stack" },
        { "item_weight", "Weight" },
        { "item_quality", "Quality" },
        { "item_durability", "Durability" },
        { "item_armor", "Armor" },
        { "item_food_health", "Health" },
        { "ship_karve", "Karve" },
        { "ship_raft", "Raft" },
        { "ship_longship", "Longship" },
        { "tool_cart", "Cart" },
        { "enemy_greydwarf", "Greydwarf" }
    };

    /// <summary>Replaces each known $token in the text with its translation.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }

    /// <summary>Localizes a text whose translation takes one word in place of "$1".</summary>
    public string Localize(string text, string word)
    {
        return Localize(text).Replace("$1", Localize(word));
    }
}

/// <summary>The command console: named commands in one table, cheats gated behind "devcommands".</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A command typed into the console.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool TryParameterFloat(int parameterIndex, out float value, float defaultValue = 0f)
        {
            value = defaultValue;
            return parameterIndex < Args.Length && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>A command; creating one registers it in the command table.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;

        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            commands[Command] = this;
        }

        /// <summary>
        /// Here the context argument and the IsNetwork, OnlyServer and AllowInDevBuild flags are
        /// ignored, so only the cheat flag, skipAllowedCheck and the global m_cheat decide. The
        /// game's check also weighs the network and server-only flags.
        /// </summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => !IsCheat || skipAllowedCheck || m_cheat;

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    /// <summary>Every registered command by name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>True after "devcommands": cheat commands may run.</summary>
    public static bool m_cheat;

    private static bool s_builtInsAdded;

    protected virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Adds the game's own commands once.</summary>
    public static void InitTerminal()
    {
        if (s_builtInsAdded)
        {
            return;
        }
        s_builtInsAdded = true;
        new ConsoleCommand("help", "Shows the available commands.", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret && c.IsValid(args.Context)).OrderBy(c => c.Command))
            {
                args.Context.AddString(c.Command + " - " + c.Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats.", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
            args.Context.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
        });
        new ConsoleCommand("spawn", "spawn [prefab] [amount] - spawns a prefab in front of the player.", Spawn, isCheat: true);
        new ConsoleCommand("nocost", "Toggles building and crafting without cost.", args =>
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.ToggleNoPlacementCost();
                args.Context.AddString("No placement cost: " + Player.m_localPlayer.NoCostCheat());
            }
        }, isCheat: true);
        new ConsoleCommand("env", "env [name] - forces a weather environment.", args =>
        {
            if (EnvMan.instance != null && args.Length >= 2)
            {
                EnvMan.instance.SetForceEnvironment(args[1]);
                args.Context.AddString("Setting debug environment: " + args[1]);
            }
        }, isCheat: true);
        new ConsoleCommand("resetenv", "Returns to the natural weather.", args =>
        {
            EnvMan.instance?.SetForceEnvironment("");
            args.Context.AddString("Reset environment override");
        }, isCheat: true);
        new ConsoleCommand("wind", "wind [angle] [intensity] - sets the wind.", args =>
        {
            if (EnvMan.instance != null && args.TryParameterFloat(1, out float angle) && args.TryParameterFloat(2, out float intensity))
            {
                EnvMan.instance.SetDebugWind(angle, intensity);
                args.Context.AddString("Wind set to angle " + angle + ", intensity " + intensity);
            }
        }, isCheat: true);
        new ConsoleCommand("resetwind", "Returns to the natural wind.", args =>
        {
            EnvMan.instance?.ResetDebugWind();
            args.Context.AddString("Reset wind");
        }, isCheat: true);
        new ConsoleCommand("setkey", "setkey [name] - sets a global key.", args =>
        {
            if (ZoneSystem.instance != null && args.Length >= 2)
            {
                ZoneSystem.instance.SetGlobalKey(args[1]);
                args.Context.AddString("Setting global key " + args[1]);
            }
        }, isCheat: true);
        new ConsoleCommand("removekey", "removekey [name] - removes a global key.", args =>
        {
            if (ZoneSystem.instance != null && args.Length >= 2)
            {
                ZoneSystem.instance.RemoveGlobalKey(args[1]);
                args.Context.AddString("Removing global key " + args[1]);
            }
        }, isCheat: true);
        new ConsoleCommand("listkeys", "Lists the global keys.", args =>
        {
            if (ZoneSystem.instance != null)
            {
                foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                {
                    args.Context.AddString(key);
                }
            }
        });
        new ConsoleCommand("goto", "goto [x] [z] - teleports to a point.", args =>
        {
            Player player = Player.m_localPlayer;
            if (player != null && ZoneSystem.instance != null && args.TryParameterFloat(1, out float x) && args.TryParameterFloat(2, out float z))
            {
                Vector3 target = new Vector3(x, 0f, z);
                target.y = ZoneSystem.instance.GetGroundHeight(target);
                player.TeleportTo(target, player.transform.rotation, true);
            }
        }, isCheat: true);
        new ConsoleCommand("skiptime", "skiptime [seconds] - moves the world clock forward (240 s by default).", args =>
        {
            if (ZNet.instance != null)
            {
                double seconds = args.TryParameterFloat(1, out float given) ? given : 240f;
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
                args.Context.AddString("Skipping " + seconds.ToString("0") + "s");
            }
        }, isCheat: true);
        new ConsoleCommand("pos", "Prints the player's position.", args =>
        {
            if (Player.m_localPlayer != null)
            {
                args.Context.AddString("Player position (X,Y,Z): " + Player.m_localPlayer.transform.position.ToString("F0"));
            }
        });
        new ConsoleCommand("save", "Saves the world.", args =>
        {
            if (ZNet.instance != null)
            {
                ZNet.instance.Save(false);
                args.Context.AddString("World saved");
            }
        });
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (args.Length < 2 || ZNetScene.instance == null || player == null)
        {
            return;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
        if (prefab == null)
        {
            args.Context.AddString("Missing object " + args[1]);
            return;
        }
        args.TryParameterInt(2, out int amount, 1);
        for (int i = 0; i < Mathf.Max(1, amount); i++)
        {
            Vector3 at = player.transform.position + player.transform.forward * 2f + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f * i;
            GameObject go = Instantiate(prefab, at, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_dropPrefab = prefab;
            }
        }
        args.Context.AddString("Spawning object " + args[1]);
    }

    /// <summary>Writes a line into the console (here: standard output).</summary>
    public void AddString(string text)
    {
        System.Console.WriteLine(text);
    }

    /// <summary>Runs a typed command line: looks the command up and runs it, refusing cheats without devcommands.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string line = (text ?? "").Trim();
        if (line.Length == 0)
        {
            return;
        }
        string name = line.Split(' ')[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + name);
            }
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            AddString("'" + name + "' is a cheat command - enable cheats with devcommands first");
            return;
        }
        command.RunAction(new ConsoleEventArgs(line, this));
    }

    /// <summary>Stand-in only: drops every registered command and turns cheats off (world teardown).</summary>
    public static void ResetCommands()
    {
        commands.Clear();
        s_builtInsAdded = false;
        m_cheat = false;
    }
}

/// <summary>The in-game console window.</summary>
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Nothing opens the console window here (the host runs its commands directly).</summary>
    public static bool IsVisible() => false;

    /// <summary>Stand-in only: prints a message line where no message HUD exists.</summary>
    public static void WriteMessage(string text) => System.Console.WriteLine("MESSAGE: " + text);
}

/// <summary>The chat window (captures the keyboard while typing).</summary>
public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Nothing types in the chat here.</summary>
    public bool HasFocus() => false;
}

/// <summary>Messages to the player: each shown message is printed as one "MESSAGE: text" line.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// The message type and icon are ignored here, and every message goes to standard output. The
    /// game draws messages on its HUD, with top-left ones in a list and center ones in the middle
    /// of the screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool localize = true)
    {
        string shown = localize && Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1)
        {
            shown += " x" + amount;
        }
        System.Console.WriteLine("MESSAGE: " + shown);
    }
}

// The windows below capture the keyboard while open; nothing opens them here.

/// <summary>The pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The trader's window.</summary>
public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The text entry dialog (signs, names).</summary>
public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The map (its pin-name field captures the keyboard).</summary>
public class Minimap : MonoBehaviour
{
    public static bool InTextInput() => false;
}

/// <summary>A tooltip text on a UI element.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>A horizontal bar whose fill width shows a value 0..1.</summary>
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;

    private float m_value = 1f;
    private float m_width;

    private void Awake()
    {
        if (m_bar != null)
        {
            m_width = m_bar.sizeDelta.x;
        }
    }

    public float GetValue() => m_value;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        if (m_bar != null)
        {
            if (m_width <= 0f)
            {
                m_width = m_bar.sizeDelta.x;
            }
            m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
        }
    }
}
