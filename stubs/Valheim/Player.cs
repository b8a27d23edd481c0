// Stand-in for the game (not available here): the player — controls, looking and interacting, sitting
// (attach), building and repairing with a tool, crafting requirements, known recipes, messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NoRayHits,
        PrivateZone
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public Transform m_eye;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_maxStamina = 100f;
    public string m_playerName = "Viking";

    // Seat / attach state.
    private bool m_attached;
    private bool m_attachedToShip;
    private Transform m_attachPoint;
    private Transform m_attachPointCamera;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private Collider[] m_attachColliders;

    // Knowledge.
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private bool m_noPlacementCost;

    // Building.
    private int m_removeRayMask;
    private int m_placeRayMask;
    private int m_interactMask;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private Piece m_placementGhostSource;
    private PlacementStatus m_placementStatus = PlacementStatus.NoRayHits;
    private Vector3 m_placePos;
    private Quaternion m_placeRot = Quaternion.identity;
    private int m_placeRotation;
    private bool m_placeRequested;
    private Piece m_hoveringPiece;

    // Actions and stats.
    private CraftingStation m_currentStation;
    private float m_stamina = 100f;
    private float m_lastHoldInteract;
    private GameObject m_hoverOverride;
    private float m_knownUpdateTimer;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        if (m_eye == null)
        {
            m_eye = transform.Find("EyePos");
        }
        m_stamina = m_maxStamina;
        m_inventory.m_onChanged += UpdateKnownRecipesList;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
        }
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public long GetPlayerID() => ZNet.GetUID();
    public string GetPlayerName() => m_playerName;
    /// <summary>
    /// This is always false here because the stub has no intro sequence. The game reports true
    /// while the opening intro plays.
    /// </summary>
    public bool InIntro() => false;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildTool() => m_buildPieces;
    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;
    /// <summary>Nothing queues timed actions (equipping, eating) here.</summary>
    public int GetActionQueueCount() => 0;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public float GetStamina() => m_stamina;

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.7f;

    /// <summary>
    /// Spent stamina never comes back, since nothing in this stub regenerates it. In the game,
    /// stamina regenerates after a short delay.
    /// </summary>
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    /// <summary>The player has no eitr here (it comes from food this world lacks), so there is none to spend.</summary>
    public void UseEitr(float v)
    {
    }

    /// <summary>Turns the body to the horizontal look direction.</summary>
    public void FaceLookDirection()
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
        }
    }

    /// <summary>Moves the player to a point at once (the game's teleport).</summary>
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The move happens at once and distantTeleport changes nothing. The game's teleport waits
        // for the destination area to load and shows its teleport screen first.
        if (m_attached)
        {
            AttachStop();
        }
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.rotation = rot;
            m_body.linearVelocity = Vector3.zero;
        }
        SetLookDir(rot * Vector3.forward);
    }

    // Cheats -------------------------------------------------------------------------------

    public bool NoCostCheat() => m_noPlacementCost;
    public void ToggleNoPlacementCost() => m_noPlacementCost = !m_noPlacementCost;

    // Knowledge ----------------------------------------------------------------------------

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int known) && known >= level;

    public void AddKnownStation(CraftingStation station)
    {
        int level = station.GetLevel();
        if (!m_knownStations.TryGetValue(station.m_name, out int known) || known < level)
        {
            m_knownStations[station.m_name] = level;
            UpdateKnownRecipesList();
        }
    }

    // A material is known once it has been carried; a recipe or piece once all its materials are
    // known (and, for recipes, its station has been seen).
    private void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
        if (ObjectDB.instance != null)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                    && HaveRequirements(recipe, true, 0, 1))
                {
                    m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
                }
            }
        }
        PieceTable table = m_buildPieces;
        if (table != null)
        {
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
                {
                    m_knownRecipes.Add(piece.m_name);
                }
            }
            table.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        }
    }

    // Frame loop ---------------------------------------------------------------------------

    private void Update()
    {
        if (this != m_localPlayer || m_dead)
        {
            return;
        }
        UpdateHover();
        UpdateStations();
        m_knownUpdateTimer -= Time.deltaTime;
        if (m_knownUpdateTimer <= 0f)
        {
            m_knownUpdateTimer = 1f;
            UpdateKnownRecipesList();
        }
        bool uiBlocked = InventoryGui.IsVisible() || Console.IsVisible() || Menu.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        if (!uiBlocked && m_hovering != null)
        {
            if (ZInput.GetButtonDown("Use"))
            {
                Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
            }
            else if (ZInput.GetButton("Use"))
            {
                Interact(m_hovering, true, ZInput.GetButton("AltPlace"));
            }
        }
        UpdatePlacement(!uiBlocked, Time.deltaTime);
    }

    protected override void FixedUpdate()
    {
        if (this == m_localPlayer && !m_dead)
        {
            Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 move = Vector3.zero;
            if (ZInput.GetButton("Forward")) move += forward;
            if (ZInput.GetButton("Backward")) move -= forward;
            if (ZInput.GetButton("Right")) move += right;
            if (ZInput.GetButton("Left")) move -= right;
            bool attack = ZInput.GetButtonDown("Attack");
            bool attackHold = ZInput.GetButton("Attack");
            bool secondary = ZInput.GetButtonDown("SecondaryAttack");
            bool secondaryHold = ZInput.GetButton("SecondaryAttack");
            bool block = ZInput.GetButtonDown("Block");
            bool blockHold = ZInput.GetButton("Block");
            SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold,
                ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, false);
        }
        if (m_attached)
        {
            UpdateAttach();
            return;
        }
        base.FixedUpdate();
        // The body turned to the look; the eye (its child) keeps looking where the player looks.
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
        }
    }

    private void LateUpdate()
    {
        if (m_attached)
        {
            UpdateAttach();
        }
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
        }
    }

    /// <summary>The controls of one physics step: movement, attacks and the rest of the buttons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Moving, jumping or crouching gets the player up from a seat.
        if (m_attached && (movedir.magnitude > 0.1f || jump || crouch || dodge))
        {
            AttachStop();
        }
        // Only movement, run, jump and the build-mode attack have an effect here. Secondary
        // attack, block, autoRun and dodge do nothing except get the player up from a seat,
        // whereas the game attacks, blocks and dodges from these inputs.
        m_moveDir = movedir;
        m_run = run;
        if (jump && !m_attached && m_body != null && IsOnGround())
        {
            Vector3 velocity = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(velocity.x, 8f, velocity.z);
        }
        if (attack && InPlaceMode())
        {
            m_placeRequested = true;
        }
    }

    // Looking ------------------------------------------------------------------------------

    // What the player looks at within reach: the hovered object and, in build mode, the piece.
    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringPiece = null;
        if (m_hoverOverride != null)
        {
            m_hovering = m_hoverOverride;
            Piece pinned = m_hoverOverride.GetComponentInParent<Piece>();
            if (pinned != null && Vector3.Distance(GetEyePoint(), pinned.transform.position) <= m_maxPlaceDistance + 1f)
            {
                m_hoveringPiece = pinned;
            }
            return;
        }
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (view == null)
        {
            return;
        }
        RaycastHit[] hits = Physics.RaycastAll(view.position, view.forward, 50f, m_interactMask, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || (hit.collider.attachedRigidbody != null && hit.collider.attachedRigidbody == m_body)
                || hit.collider.GetComponentInParent<Player>() == this)
            {
                continue;
            }
            if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxInteractDistance)
            {
                break;
            }
            if (hit.collider.GetComponentInParent<Hoverable>() != null || hit.collider.GetComponentInParent<Interactable>() != null)
            {
                Component target = hit.collider.GetComponentInParent<Interactable>() as Component ?? hit.collider.GetComponentInParent<Hoverable>() as Component;
                m_hovering = target != null ? target.gameObject : hit.collider.gameObject;
            }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (piece != null && Vector3.Distance(GetEyePoint(), hit.point) <= m_maxPlaceDistance)
            {
                m_hoveringPiece = piece;
            }
            if (!hit.collider.isTrigger)
            {
                break;
            }
        }
    }

    /// <summary>Stand-in only: pins what the player looks at (the host's way of aiming); null returns to the crosshair.</summary>
    public void SetHover(GameObject go)
    {
        m_hoverOverride = go;
        m_hovering = go;
    }

    /// <summary>Looking also turns the eye (and so the camera) at once.</summary>
    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        base.SetLookDir(dir, transitionTime);
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
        }
    }

    private void UpdateStations()
    {
        foreach (CraftingStation station in CraftingStation.GetAllStations())
        {
            if (station != null && station.InUseDistance(this))
            {
                AddKnownStation(station);
            }
        }
    }

    // Interaction --------------------------------------------------------------------------

    /// <summary>Uses (E) an object: its Interactable gets the press; holding repeats a few times a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || m_dead)
        {
            return;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null)
        {
            return;
        }
        if (hold)
        {
            if (Time.time - m_lastHoldInteract < 0.2f)
            {
                return;
            }
        }
        m_lastHoldInteract = Time.time;
        interactable.Interact(this, hold, alt);
    }

    // Sitting ------------------------------------------------------------------------------

    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public Transform GetAttachPoint() => m_attachPoint;

    /// <summary>Seats the player at an attach point; the colliders under colliderRoot stop colliding with the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null)
        {
            return;
        }
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_attachPointCamera = cameraPos;
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, true);
        }
        if (colliderRoot != null && m_collider != null)
        {
            m_attachColliders = colliderRoot.GetComponentsInChildren<Collider>();
            foreach (Collider c in m_attachColliders)
            {
                Physics.IgnoreCollision(m_collider, c, true);
            }
        }
        if (m_body != null)
        {
            m_body.useGravity = false;
            m_body.linearVelocity = Vector3.zero;
        }
        m_moveDir = Vector3.zero;
        UpdateAttach();
    }

    private void UpdateAttach()
    {
        if (m_attachPoint == null)
        {
            // The seat is gone: stand up where the player is.
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null)
        {
            m_body.position = m_attachPoint.position;
            m_body.rotation = m_attachPoint.rotation;
            Rigidbody seatBody = m_attachPoint.GetComponentInParent<Rigidbody>();
            m_body.linearVelocity = seatBody != null ? seatBody.GetPointVelocity(m_attachPoint.position) : Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>Gets up: the player is put at the detach offset from the attach point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            Vector3 exit = m_attachPoint.TransformPoint(m_detachOffset);
            transform.position = exit;
            if (m_body != null)
            {
                m_body.position = exit;
            }
        }
        if (m_attachColliders != null && m_collider != null)
        {
            foreach (Collider c in m_attachColliders)
            {
                if (c != null)
                {
                    Physics.IgnoreCollision(m_collider, c, false);
                }
            }
        }
        m_attachColliders = null;
        if (m_body != null)
        {
            m_body.useGravity = true;
        }
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, false);
        }
        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
        m_attachPointCamera = null;
    }

    // Death ----------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        // This only marks the player dead and shows the message. The game also leaves a tombstone
        // holding the inventory and plays its death effects.
        m_dead = true;
        Debug.Log("Player died: " + m_playerName);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    // Messages -------------------------------------------------------------------------------

    /// <summary>Shows a message to the local player (printed by the message HUD).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this != m_localPlayer)
        {
            return;
        }
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon, localize);
        }
        else
        {
            Console.WriteMessage(localize && Localization.instance != null ? Localization.instance.Localize(msg) : msg);
        }
    }

    // Tools ----------------------------------------------------------------------------------

    /// <summary>Equipping a tool with build pieces enters build mode.</summary>
    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool equipped = base.EquipItem(item, triggerEquipEffects);
        UpdateBuildTool();
        return equipped;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        UpdateBuildTool();
    }

    private void UpdateBuildTool()
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table == m_buildPieces)
        {
            return;
        }
        m_buildPieces = table;
        DestroyGhost();
        if (table != null)
        {
            UpdateKnownRecipesList();
        }
    }

    private float GetBuildStamina()
    {
        return m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 10f;
    }

    // Building -------------------------------------------------------------------------------

    /// <summary>Places the selected piece in front of the player when the attack button is pressed; the wheel turns it by 22.5° a notch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            m_placeRequested = false;
            DestroyGhost();
            return;
        }
        float wheel = takeInput ? ZInput.GetMouseScrollWheel() : 0f;
        if (wheel != 0f)
        {
            m_placeRotation += wheel > 0f ? 1 : -1;
        }
        Piece selected = m_buildPieces.GetSelectedPiece();
        UpdatePlacementGhost(selected);
        if (takeInput && m_placeRequested)
        {
            m_placeRequested = false;
            if (selected == null)
            {
                return;
            }
            if (selected.m_repairPiece)
            {
                Repair(m_rightItem, selected);
            }
            else
            {
                TryPlacePiece(selected);
            }
        }
    }

    private void DestroyGhost()
    {
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
        }
        m_placementGhost = null;
        m_placementGhostSource = null;
    }

    // Where the piece would go: the aimed surface within reach, turned to the player's yaw.
    private void UpdatePlacementGhost(Piece selected)
    {
        if (selected == null || selected.m_repairPiece)
        {
            DestroyGhost();
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        if (m_placementGhostSource != selected)
        {
            DestroyGhost();
            ZNetView.m_forceDisableInit = true;
            try
            {
                m_placementGhost = Instantiate(selected.gameObject);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            m_placementGhost.name = selected.gameObject.name;
            m_placementGhostSource = selected;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = ghostLayer;
            }
            foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }
            foreach (Rigidbody body in m_placementGhost.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
            }
        }
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        Vector3 origin = view != null ? view.position : GetEyePoint();
        Vector3 direction = view != null ? view.forward : m_lookDir;
        m_placementStatus = PlacementStatus.NoRayHits;
        RaycastHit[] hits = Physics.RaycastAll(origin, direction, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() != null)
            {
                continue;
            }
            if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance)
            {
                break;
            }
            // The piece goes exactly at the hit point. The game also snaps to the snap points of
            // nearby pieces and checks for overlap and support before allowing a placement.
            m_placePos = hit.point;
            Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
            float yaw = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat.normalized).eulerAngles.y : 0f;
            m_placeRot = Quaternion.Euler(0f, yaw + m_placeRotation * 22.5f, 0f);
            WaterVolume volume = null;
            bool inWater = Floating.GetWaterLevel(m_placePos, ref volume) > m_placePos.y;
            m_placementStatus = selected.m_noInWater && inWater ? PlacementStatus.Invalid
                : !PrivateArea.CheckAccess(m_placePos, 0f, false) ? PlacementStatus.PrivateZone
                : PlacementStatus.Valid;
            break;
        }
        if (m_placementGhost != null)
        {
            m_placementGhost.SetActive(m_placementStatus != PlacementStatus.NoRayHits);
            m_placementGhost.transform.position = m_placePos;
            m_placementGhost.transform.rotation = m_placeRot;
        }
    }

    /// <summary>Places a piece at the current placement point after the requirement and station checks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(piece);
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.PrivateZone ? "$msg_privatezone" : "$msg_invalidplacement");
            return false;
        }
        return PlacePiece(piece, m_placePos, m_placeRot, true, false);
    }

    /// <summary>Builds the piece: a new instance at the point, its place effect, and the cost taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool fromRemote)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.name = piece.gameObject.name + "(Clone)";
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
        }
        piece.m_placeEffect?.Create(pos, rot, go.transform);
        bool free = m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
        // Placing a piece here spends no stamina and no tool durability, unlike the game, where
        // each placement costs both.
        if (!free)
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
        }
        if (doAttack && m_rightItem != null)
        {
            FaceLookDirection();
            m_zanim?.SetTrigger(m_rightItem.m_shared.m_attack.m_attackAnimation);
        }
        Debug.Log("Placed piece " + piece.gameObject.name + " at " + pos);
        return true;
    }

    /// <summary>Takes the requirements (times the multiplier) out of the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null)
        {
            return;
        }
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement?.m_resItem == null)
            {
                continue;
            }
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    /// <summary>Whether a piece can be built (station in range, materials carried), is known, or is nearly affordable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        if (mode == RequirementMode.IsKnown)
        {
            return piece.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        }
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild)
        {
            bool noWorkbench = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            if (!noWorkbench && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            {
                return false;
            }
        }
        if (m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement?.m_resItem == null)
            {
                continue;
            }
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether a recipe can be crafted now (station and level, materials times the amount), or is known (discover).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null)
        {
            return false;
        }
        if (discover)
        {
            if (recipe.m_craftingStation != null && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel))
            {
                return false;
            }
            return recipe.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        }
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required != null)
        {
            if (m_currentStation == null || m_currentStation.m_name != required.m_name
                || m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel))
            {
                return false;
            }
        }
        if (m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
        {
            return true;
        }
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement?.m_resItem == null)
            {
                continue;
            }
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < need)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Repairs the aimed-at piece with a tool: full health, stamina and tool durability spent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (!InPlaceMode() || toolItem == null)
        {
            return;
        }
        Piece hovering = GetHoveringPiece();
        if (hovering == null)
        {
            return;
        }
        WearNTear wear = hovering.GetComponent<WearNTear>();
        if (wear == null || !PrivateArea.CheckAccess(hovering.transform.position))
        {
            return;
        }
        string name = Localization.instance != null ? Localization.instance.Localize(hovering.m_name) : hovering.m_name;
        if (!wear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, name + " $msg_doesnotneedrepair");
            return;
        }
        FaceLookDirection();
        m_zanim?.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
        hovering.m_placeEffect?.Create(hovering.transform.position, hovering.transform.rotation);
        Message(MessageHud.MessageType.TopLeft, Localization.instance != null ? Localization.instance.Localize("$msg_repaired", name) : name + " repaired");
        UseStamina(GetBuildStamina());
        UseEitr(toolItem.m_shared.m_attack.m_attackEitr);
        if (toolItem.m_shared.m_useDurability)
        {
            toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
    }
}
