// The player's side of the host: one input line is a console command, as typed into the game's console, or a
// player action done through the game's own methods. After each line, what changed on screen is printed.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimAviation.Host
{
    internal sealed class Actions
    {
        private const float Frame = 1f / 60f;

        private string _shownHover = "";
        private string _shownLabels = "";
        private string _shownBuild = "";
        private string _shownHealth = "";

        private static Player Player => Player.m_localPlayer;

        public void Run(string raw)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                return;
            }
            System.Console.WriteLine("> " + line);
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "wait": EngineLoop.Run(Number(w, 1)); break;
                    case "key": Key(w); break;
                    case "interact": Interact(w); break;
                    case "use": Use(w); break;
                    case "give": Give(w); break;
                    case "craft": Craft(w); break;
                    case "build": Build(w); break;
                    case "wheel": Wheel(w); break;
                    case "repair": Repair(); break;
                    case "remove": Remove(w); break;
                    case "tooltip": Tooltip(w); break;
                    case "equip": Equip(w); break;
                    case "move": NeedPlayer().TeleportTo(new Vector3(Number(w, 1), Number(w, 2), Number(w, 3)), Player.transform.rotation, false); break;
                    case "look": Look(w); break;
                    case "save": ZNet.instance.Save(false); Program.Say("world saved"); break;
                    case "inventory": Inventory(); break;
                    case "hover": Hover(w); break;
                    case "settings": Settings(w); break;
                    default: global::Console.instance.TryRunCommand(line); break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                // A mistyped line or a missing object: the player's error, not the game's.
                Program.Say(e.Message);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("[Error] HOST: '" + line + "' failed: " + e);
            }
            ReportScreen();
        }

        // key NAME down|up: a key of the keyboard (Unity's KeyCode names: E, W, Space, Mouse0...).
        private static void Key(string[] w)
        {
            if (w.Length < 3 || !Enum.TryParse(w[1], true, out KeyCode key) || (w[2] != "down" && w[2] != "up"))
            {
                throw new FormatException("key NAME down|up");
            }
            Input.SetKey(key, w[2] == "down");
        }

        // interact NAME [hold SECONDS]: uses (E) the object; holding repeats the use every frame.
        private static void Interact(string[] w)
        {
            GameObject target = Named(w, 1);
            NeedPlayer().Interact(target, false, false);
            if (w.Length >= 4 && w[2] == "hold")
            {
                for (float held = 0f; held < Number(w, 3); held += Frame)
                {
                    EngineLoop.Step(Frame);
                    Player.Interact(target, true, false);
                }
            }
        }

        // use ITEM on NAME: uses an inventory item on the object.
        private static void Use(string[] w)
        {
            if (w.Length < 4 || w[2] != "on")
            {
                throw new FormatException("use ITEM on NAME");
            }
            ItemDrop.ItemData item = Item(w[1]);
            NeedPlayer().SetHover(Named(w, 3));
            Player.UseItem(null, item, false);
            Player.SetHover(null);
        }

        // give ITEM N: puts N of the item prefab into the inventory.
        private static void Give(string[] w)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Word(w, 1));
            if (prefab == null)
            {
                throw new ArgumentException("no item prefab '" + w[1] + "'");
            }
            int count = w.Length > 2 ? (int)Number(w, 2) : 1;
            bool added = NeedPlayer().GetInventory().AddItem(prefab, count);
            Program.Say(added ? "gave " + count + " " + w[1] : "the inventory has no room for " + count + " " + w[1]);
        }

        // craft ITEM [VARIANT]: at the station its recipe needs (in reach), or by hand: select the recipe, pick the
        // style variant if given (else the panel's preselection), press craft.
        private static void Craft(string[] w)
        {
            string name = Word(w, 1);
            Player player = NeedPlayer();
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == name);
            if (recipe == null)
            {
                throw new ArgumentException("no recipe makes '" + name + "'");
            }
            CraftingStation station = recipe.m_craftingStation == null ? null : CraftingStation.GetAllStations()
                .FirstOrDefault(s => s != null && s.m_name == recipe.m_craftingStation.m_name && s.InUseDistance(player));
            if (recipe.m_craftingStation != null && station == null)
            {
                Program.Say("no " + recipe.m_craftingStation.m_name + " in reach");
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            gui.Show(station);
            int index = gui.IndexOfRecipe(name);
            if (index < 0)
            {
                Program.Say("the crafting panel does not list '" + name + "' (recipe not known here)");
                gui.Hide();
                return;
            }
            gui.SetRecipe(index, false);
            if (w.Length > 2)
            {
                gui.SetSelectedVariant((int)Number(w, 2));
            }
            gui.OnCraftPressed();
            EngineLoop.Run(gui.m_craftDuration + Frame);
            gui.Hide();
        }

        // build PIECE: selects the piece on the equipped build tool and presses attack: the game's placement update
        // places it where the player aims (next frame).
        private static void Build(string[] w)
        {
            PieceTable table = NeedPlayer().GetBuildTool();
            if (table == null)
            {
                Program.Say("no build tool equipped (give Hammer 1, equip Hammer)");
                return;
            }
            if (!table.SelectPiece(Word(w, 1)))
            {
                Program.Say("'" + w[1] + "' is not an available piece of " + table.name);
                return;
            }
            Player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            EngineLoop.Step(Frame);
        }

        // wheel N: turns the mouse wheel N notches (negative: the other way), one a frame; in build mode each turns the piece.
        private static void Wheel(string[] w)
        {
            int notches = (int)Number(w, 1);
            for (int i = 0; i < Math.Abs(notches); i++)
            {
                Input.SetMouseScrollDelta(new Vector2(0f, Math.Sign(notches)));
                EngineLoop.Step(Frame);
            }
        }

        // repair: the build tool's repair mode on the aimed piece.
        private static void Repair()
        {
            PieceTable table = NeedPlayer().GetBuildTool();
            Piece repair = table == null ? null : table.m_pieces.Select(p => p != null ? p.GetComponent<Piece>() : null)
                .FirstOrDefault(p => p != null && p.m_repairPiece);
            if (repair == null)
            {
                Program.Say("no build tool with a repair mode equipped");
                return;
            }
            Player.Repair(Player.GetRightItem(), repair);
        }

        // remove NAME: the build tool's remove mode on a built piece: it goes and its recoverable resources drop.
        private static void Remove(string[] w)
        {
            Piece piece = Named(w, 1).GetComponentInParent<Piece>();
            WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
            if (NeedPlayer().GetBuildTool() == null || wear == null || !piece.m_canBeRemoved)
            {
                Program.Say("no build tool equipped, or '" + w[1] + "' is not a removable piece");
                return;
            }
            wear.Remove();
        }

        // tooltip ITEM: the tooltip the inventory shows for a carried item.
        private static void Tooltip(string[] w)
        {
            string text = Localization.instance.Localize(Item(Word(w, 1)).GetTooltip());
            System.Console.WriteLine("TOOLTIP: " + text.Replace("\n", " | "));
        }

        // equip ITEM: equips an inventory item (a Hammer makes its pieces buildable).
        private static void Equip(string[] w)
        {
            ItemDrop.ItemData item = Item(Word(w, 1));
            bool equipped = NeedPlayer().EquipItem(item);
            Program.Say(equipped ? "equipped " + w[1] : "could not equip " + w[1]);
        }

        // look X Y Z | look NAME: turns the view to a point or an object; the camera follows over a few frames.
        private static void Look(string[] w)
        {
            Vector3 target = w.Length >= 4 ? new Vector3(Number(w, 1), Number(w, 2), Number(w, 3)) : Centre(Named(w, 1));
            LookAt(target);
            GameObject hovered = Player.GetHoverObject();
            Program.Say("looking at " + target + (hovered != null ? ", hovering " + hovered.name : ", hovering nothing"));
        }

        // hover NAME: looks at the object and prints the hover text the HUD shows.
        private void Hover(string[] w)
        {
            LookAt(Centre(Named(w, 1)));
            _shownHover = HoverText();
            System.Console.WriteLine("HOVER: " + (_shownHover.Length == 0 ? "(nothing)" : _shownHover.Replace("\n", " | ")));
        }

        // settings [click NAME | close]: the settings window on its controls tab, printed row by row (label, key);
        // click presses the button of a row (the next key pressed binds it) or another named button; close saves.
        private static void Settings(string[] w)
        {
            if (w.Length > 1 && w[1] == "close")
            {
                global::Settings.instance?.Close();
                EngineLoop.Step(Frame);
                Program.Say("settings closed");
                return;
            }
            global::Settings settings = global::Settings.instance ?? GameWorldScreens.OpenSettings();
            EngineLoop.Step(Frame);
            if (w.Length > 1 && w[1] == "click")
            {
                Transform target = settings.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == Word(w, 2))
                    ?? throw new ArgumentException("no settings button '" + w[2] + "'");
                target.GetComponentInChildren<UnityEngine.UI.Button>(true).onClick.Invoke();
                EngineLoop.Step(Frame);
            }
            foreach (KeySetting key in settings.m_keyboardMouseSettings.GetKeys())
            {
                UnityEngine.UI.Button button = key.m_keyTransform.GetComponentInChildren<UnityEngine.UI.Button>(true);
                string label = key.m_keyTransform.GetComponentsInChildren<TMPro.TMP_Text>(true).First(t => !t.transform.IsChildOf(button.transform)).text;
                System.Console.WriteLine("SETTINGS: " + label + " " + button.GetComponentInChildren<TMPro.TMP_Text>(true).text);
            }
        }

        private static void Inventory()
        {
            foreach (ItemDrop.ItemData item in NeedPlayer().GetInventory().GetAllItems())
            {
                string name = Localization.instance.Localize(item.m_shared.m_name);
                string data = item.m_customData.Count == 0 ? "" : " {" + string.Join(", ", item.m_customData.Select(p => p.Key + "=" + p.Value)) + "}";
                System.Console.WriteLine("INVENTORY: " + name + " x" + item.m_stack + " (" + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?")
                    + ", quality " + item.m_quality + ", variant " + item.m_variant + (item.m_equipped ? ", equipped" : "") + ")" + data);
            }
        }

        // The game's camera sits behind the eye on the look line, raised by its offset, so looking from that point
        // makes its ray pass through the target. It follows the eye a frame late: a few frames settle it, one more
        // lets the player aim along it, and one after that the HUD (updated before the player) show what is hovered.
        private static void LookAt(Vector3 target)
        {
            Player player = NeedPlayer();
            GameCamera camera = GameCamera.instance;
            for (int i = 0; i < 8; i++)
            {
                Vector3 pivot = player.GetEyePoint() + (camera != null ? camera.transform.rotation * camera.m_offset : Vector3.zero);
                player.SetLookDir(target - pivot);
                EngineLoop.Step(Frame);
                if (camera == null || Vector3.Angle(camera.transform.forward, target - camera.transform.position) < 0.2f)
                {
                    break;
                }
            }
            EngineLoop.Step(Frame);
            EngineLoop.Step(Frame);
        }

        // What changed on screen: the hover text, the build panel, the health bar and the GUI labels of the last frame.
        private void ReportScreen()
        {
            string hover = HoverText();
            if (hover != _shownHover)
            {
                _shownHover = hover;
                System.Console.WriteLine("HUD hover: " + (hover.Length == 0 ? "(none)" : hover.Replace("\n", " | ")));
            }
            string build = BuildPanel();
            if (build != _shownBuild)
            {
                _shownBuild = build;
                System.Console.WriteLine("HUD build: " + (build.Length == 0 ? "(none)" : build));
            }
            string health = HealthBar();
            if (health != _shownHealth)
            {
                _shownHealth = health;
                System.Console.WriteLine("HUD health bar: " + (health.Length == 0 ? "(none)" : health));
            }
            string labels = string.Join(" | ", GUI.DrawnLabels.Where(l => !string.IsNullOrEmpty(l)).Select(l => l.Replace("\n", " / ")));
            if (labels != _shownLabels)
            {
                _shownLabels = labels;
                System.Console.WriteLine("HUD labels: " + (labels.Length == 0 ? "(none)" : labels));
            }
        }

        // The build panel: the selected piece and its shown requirement tiles (name, have/need).
        private static string BuildPanel()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_buildHud == null || !hud.m_buildHud.activeInHierarchy || hud.m_buildSelection == null
                || hud.m_buildSelection.text.Length == 0)
            {
                return "";
            }
            var tiles = hud.m_buildHud.GetComponentsInChildren<Transform>()
                .Select(t => (name: t.Find("res_name")?.GetComponent<TMPro.TMP_Text>(), amount: t.Find("res_amount")?.GetComponent<TMPro.TMP_Text>()))
                .Where(t => t.name != null && t.amount != null && t.name.gameObject.activeInHierarchy)
                .Select(t => (t.name.text + " " + t.amount.text).Trim());
            return hud.m_buildSelection.text + ": " + string.Join(", ", tiles);
        }

        // The aimed piece's health bar, while shown: how full it is.
        private static string HealthBar()
        {
            RectTransform root = Hud.instance != null ? Hud.instance.m_pieceHealthRoot : null;
            GuiBar bar = root != null && root.gameObject.activeInHierarchy ? root.GetComponent<GuiBar>() : null;
            return bar != null ? Mathf.RoundToInt(bar.GetValue() * 100f) + "%" : "";
        }

        private static string HoverText()
        {
            return Hud.instance != null && Hud.instance.m_hoverName != null ? Hud.instance.m_hoverName.text ?? "" : "";
        }

        private static Player NeedPlayer()
        {
            return Player ?? throw new InvalidOperationException("no local player");
        }

        // The live object of that name (or its "(Clone)") nearest the player; the build tool's placement ghost is not one.
        private static GameObject Named(string[] w, int index)
        {
            string name = Word(w, index);
            Vector3 near = NeedPlayer().transform.position;
            int ghost = LayerMask.NameToLayer("ghost");
            GameObject found = UnityEngine.Object.FindObjectsOfType<Transform>()
                .Where(t => (t.name == name || t.name == name + "(Clone)") && t.gameObject.layer != ghost)
                .OrderBy(t => (t.position - near).sqrMagnitude)
                .Select(t => t.gameObject)
                .FirstOrDefault();
            return found ?? throw new ArgumentException("no object named '" + name + "'");
        }

        // Where to aim at an object: the middle of its colliders, else of its renderers, else its origin.
        private static Vector3 Centre(GameObject go)
        {
            Collider collider = go.GetComponentInChildren<Collider>();
            if (collider != null)
            {
                return collider.bounds.center;
            }
            Renderer renderer = go.GetComponentInChildren<Renderer>();
            return renderer != null ? renderer.bounds.center : go.transform.position;
        }

        // An inventory item by prefab name or by (localised) item name.
        private static ItemDrop.ItemData Item(string name)
        {
            ItemDrop.ItemData item = NeedPlayer().GetInventory().GetAllItems().FirstOrDefault(i =>
                (i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, name, StringComparison.OrdinalIgnoreCase))
                || string.Equals(i.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Localization.instance.Localize(i.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase));
            return item ?? throw new ArgumentException("no '" + name + "' in the inventory");
        }

        private static string Word(string[] w, int index)
        {
            return index < w.Length ? w[index] : throw new FormatException("'" + w[0] + "' needs more words");
        }

        private static float Number(string[] w, int index)
        {
            return float.Parse(Word(w, index), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
