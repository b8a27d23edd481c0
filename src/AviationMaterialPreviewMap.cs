/*
 * Holds a hand-written table that gives each preview material role one donor source and each named
 * aircraft part an ordered list of role slots. Alongside it sit the lists of added, relocated,
 * reshaped and shaped parts, anchor names, and numeric limits grouped by part family. All of it is
 * static readonly or const data, and the lists refer to each other by exact path strings. Validate
 * walks the tables in a fixed sequence and returns the first broken rule as a message, or null
 * when all hold, using ExpectedGroupForName for the group rule. Run Validate after any table edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimAviation
{
    /// <summary>
    /// Material preview contract: one native donor per role, the role slots of
    /// every mapped part and the shaping lists, checked together by Validate.
    /// </summary>
    internal static class AviationMaterialPreviewMap
    {
        internal const string MarkerName = "MaterialPreviewMarker";

        /// <summary>
        /// Exactly one entry per PreviewRole value is required. Validate compares this array's
        /// length with the enum's value count and then counts each role, so with the 28 entries
        /// here the enum must have 28 values. Entries may share a source: eleven use Iron / model /
        /// iron, four use Tin / model / tinbar, four use wood_beam / new / woodwall, three use
        /// bar_copper_stack and two use Scythe, because only Role must be unique. Prefab,
        /// MaterialName, ShaderName and Why must be non-empty, while ChildPath only has to be
        /// non-null.
        /// </summary>
        internal static readonly PreviewDonorSpec[] Donors =
        {
            new PreviewDonorSpec
            {
                // Entry order is free. Validate looks donors up by Role, never by index, so a
                // donor may be inserted anywhere as long as its role appears in no other entry.
                Role = PreviewRole.Timber,
                Prefab = "wood_beam", ChildPath = "new", MaterialName = "woodwall",
                ShaderName = "Custom/Piece",
                Why = "the game's own building timber (Planks5c_low 128px albedo + normal): " +
                      "dark weathered planks with horizontal grain, the same texture the Karve planks use",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.Fabric,
                Prefab = "Karve", ChildPath = "ship/mast/Karve_Sail/Karve_Sail",
                MaterialName = "sail_white", ShaderName = "Custom/Vegetation",
                Why = "the Karve's white sail (sail_white 128px albedo): quiet off-white mottled " +
                      "canvas with seam rows on the tile edge, double-sided; its sail_normal (dark " +
                      "crease fans at the tile sides) is switched off on the clone",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.Hide,
                Prefab = "DeerHide", ChildPath = "model",
                MaterialName = "deerhide", ShaderName = "Custom/Creature",
                Why = "the deer hide item (hide02 64px + normal): tan-brown fur; the image has a " +
                      "transparent outline and blotchy dark patches, so only its quietest warm " +
                      "opaque 24x20 px region is sampled through a fixed UV window, normal relief reduced",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.Iron,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar (iron 64px + iron_n): grey forged-metal grain; " +
                      "darkened and dulled on the owned copy for dark iron",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.Copper,
                Prefab = "piece_MeadCauldron", ChildPath = "new/default",
                MaterialName = "MeadCauldron_MAT", ShaderName = "Standard",
                Why = "the Mead Ketill's copper bowl (MeadCauldron_MAT: meadcauldron_d 128px " +
                      "mottled copper + iron band, meadcauldron_n hammered grain and a rivet " +
                      "row, metallic 1, smoothness 0.48): the warm shine and surface variation of " +
                      "the kettle the user chose; used as the game made it, only the tank's " +
                      "UVs select the bowl's copper region",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.Tin,
                Prefab = "Tin", ChildPath = "model",
                MaterialName = "tinbar", ShaderName = "Standard",
                Why = "the tin bar item's own material (tinbar: no textures, colour 0.765 grey, " +
                      "metallic 1, smoothness 0.5, Standard shader): the game's native tin; owned " +
                      "clone lightened and made slightly less metallic so it reads as bright, lightly " +
                      "worn silvery tin rather than dark iron or chrome (since the persistent " +
                      "ignition switch the owned clone is the bright metal TOGGLE of the switch, " +
                      "Wing_CabaneStopLever, its only user; the earlier tin housing is gone)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.SwitchBlack,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar's own material as a separate owned clone for the ignition " +
                      "switch HOUSING only: satin black with a hint of wear (colour about 0.12 on the " +
                      "quiet-window iron albedo, no metallic, low normal relief); the shared game " +
                      "material and every other iron role are never changed",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.SwitchPanelRed,
                Prefab = "Tin", ChildPath = "model",
                MaterialName = "tinbar", ShaderName = "Standard",
                Why = "the tin bar's own material (tinbar: Standard, no albedo texture) as a " +
                      "separate owned clone for the red ON panel of the ignition switch: a flat muted " +
                      "red enamel (colour 0.76 / 0.18 / 0.13, metallic 0.05, smoothness 0.25: lifted and " +
                      "matt so the blue sky is not mirrored over it, still no emission): with no albedo " +
                      "texture the colour renders exactly as set (the iron donor's grey albedo had " +
                      "multiplied the earlier red into a near-black maroon); the shared game material " +
                      "is never changed",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.SwitchPanelBlack,
                Prefab = "Tin", ChildPath = "model",
                MaterialName = "tinbar", ShaderName = "Standard",
                Why = "the tin bar's own material (tinbar: Standard, no albedo texture) as a " +
                      "separate owned clone for the black enamel OFF panel of the ignition switch: a " +
                      "flat deep black (colour 0.035 / 0.035 / 0.04, metallic 0.10, smoothness 0.55) " +
                      "that reads against the satin black housing and the metal faceplate; the shared " +
                      "game material is never changed",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.SwitchMetal,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar's own material as a separate owned clone for the switch's " +
                      "metal FACEPLATE and TOGGLE: the engine body's accepted metal response (colour " +
                      "about 1.39 on the quiet iron window = the casing's light steel tone, metallic " +
                      "0.50, smoothness 0.50, faint native normal 0.15: the CasingSteel* numbers) " +
                      "on the quiet iron window UVs, without the casing-specific baked grime " +
                      "texture or unwrap; the shared game material, the CasingWeathered clone and every " +
                      "other iron role are never changed",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.SwitchKnobRed,
                Prefab = "Tin", ChildPath = "model",
                MaterialName = "tinbar", ShaderName = "Standard",
                Why = "the tin bar's own material (tinbar: Standard, no albedo texture) as a " +
                      "separate owned clone for the red KNOB of the ignition toggle: a flat muted red " +
                      "enamel (colour 0.72 / 0.17 / 0.12, metallic 0.05, smoothness 0.30, no " +
                      "emission) that reads against the wooden shaft, the metal faceplate and the black " +
                      "housing; the wires' red, the panel clones and the shared game material are " +
                      "never changed",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.HandleRed,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar's own material again, as a separate owned clone tinted a " +
                      "muted brick red (painted metal handle of the cut-off lever), low metallic, soft sheen",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.WireRed,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar's own material as a separate owned clone tinted a weathered " +
                      "muted red (one of the two thin cut-off wires: cloth-wrapped, matt)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.EngineCasing,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar material again, as a separate owned clone for the ENGINE " +
                      "casing only: a medium neutral grey (colour about 1.4-1.56 on the quiet-window " +
                      "iron albedo, calibrated to the approved mock-up's tone and below the rejected " +
                      "1.6 metal; low metallic so it does not render black without reflections); the " +
                      "parts sample only a quiet window of the albedo so the stone-like " +
                      "mottling of the full texture never shows; the shared game material and " +
                      "the Iron role of the rest of the aircraft are never changed",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.EngineFins,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar material as a separate owned clone for the engine's finned " +
                      "cylinders, ancillaries and exhaust: visibly darker than the casing but not " +
                      "near-black (colour about 0.66-0.72, metallic enough for the fin edges to " +
                      "catch a highlight)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.EngineLeads,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar material as a separate owned clone for the spark-plug leads: " +
                      "dark rubber (colour about 0.05, no metallic, matt)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.EngineCrankcase,
                Prefab = "Scythe", ChildPath = "attach/handle",
                MaterialName = "scythe_mat", ShaderName = "Custom/Creature",
                Why = "the scythe's steel (scythe_mat, Custom/Creature: scythe_d 64 px atlas " +
                      "with the handle strip and the blade, scythe_m metallic map white on the blade, " +
                      "metallic 1, smoothness 0.68) as an owned clone for the engine's STEEL parts: " +
                      "the casing, the shaft with its flange and coupling, the engine mounting plate " +
                      "and the six shaft-coupling bolts (slot 1 of the hardware); the parts' UVs " +
                      "sample the quiet steel window of the blade (albedo 197 grey, which is the " +
                      "blade's own tone: nothing is darkened, tinted or brightened: the earlier 0.50 " +
                      "colour multiplier that the user found too dark is removed), the native " +
                      "colour, metallic, smoothness and normal are kept; the cylinders, exhaust copper " +
                      "and the other fittings are untouched",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.ExhaustIron,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the game's own iron bar material (Iron / model / iron / Standard: iron 64 px " +
                      "albedo + iron_n 64 px normal, _NORMALMAP, metallic 1, smoothness 0.885) as ITS " +
                      "OWN owned clone for the exhaust EXTERIOR only (slot 0 of Engine_Exhaust): tuned " +
                      "exactly like the accepted cylinders (dark iron colour 0.66 / 0.68 / 0.72, metallic 0.55, " +
                      "smoothness 0.58, normal 0.22) and sampling the same quiet iron window, so the " +
                      "exhaust reads as the cylinders' dark iron; the shared game material, the " +
                      "EngineFins role and the soot-dark bore slot are untouched",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.TankCopper,
                Prefab = "bar_copper_stack", ChildPath = "New/pile",
                MaterialName = "copper", ShaderName = "Standard",
                Why = "the same copper-stack copper as a separate owned clone for the fuel TANK body " +
                      "only (the filler neck keeps the Mead Ketill copper role, the lid the tin role): " +
                      "native values kept, the tank's UVs only scale the normal grain",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.PropellerWoodLight,
                Prefab = "wood_beam", ChildPath = "new",
                MaterialName = "woodwall", ShaderName = "Custom/Piece",
                Why = "the game's own building timber as an owned clone for the propeller's light " +
                      "timber (hub and blades): warmer and lighter than the aircraft's planks (colour " +
                      "about 2.05 / 1.55 / 1.12 on the plank albedo), the Custom/Piece vertex ripple " +
                      "switched off like the Timber role (a spinning part must not wobble)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.PropellerWoodDark,
                Prefab = "wood_beam", ChildPath = "new",
                MaterialName = "woodwall", ShaderName = "Custom/Piece",
                Why = "the same building timber as an owned clone for the propeller's restrained " +
                      "darker laminations (about 0.73 of the light timber: subtle, not stark stripes), " +
                      "ripple off",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.PropellerTipRed,
                Prefab = "wood_beam", ChildPath = "new",
                MaterialName = "woodwall", ShaderName = "Custom/Piece",
                Why = "the same building timber as an owned clone for the painted blade tips: a " +
                      "muted worn red (the plank grain shows through the paint), matt, ripple off",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.SteelFitting,
                Prefab = "Scythe", ChildPath = "attach/handle",
                MaterialName = "scythe_mat", ShaderName = "Custom/Creature",
                Why = "the scythe's steel (scythe_mat, Custom/Creature) as a second owned clone, " +
                      "exactly as the engine steel: native colour, metallic 1, smoothness 0.68 and " +
                      "normal kept (nothing is darkened or tinted), the " +
                      "parts' UVs sample the quiet steel window of the blade; used by the propeller hub's metal " +
                      "mounting plate and the fuel-cap lid, rim and grip only (the " +
                      "cap's neck and collar keep the kettle copper)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.FuelLineCopper,
                Prefab = "bar_copper_stack", ChildPath = "New/pile",
                MaterialName = "copper", ShaderName = "Standard",
                Why = "the same copper-stack copper as the exhaust (colour 1 / 0.659 / 0.456, no " +
                      "albedo texture, normal gouacherock_n bump 0.3, metallic 1, smoothness 0.812) as " +
                      "ITS OWN owned clone for the copper fuel line (three tubes, the support clip and " +
                      "the inlet fitting): native values kept, the UVs use the exhaust's normal-grain tile",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.CasingWeathered,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the game's own iron bar material (Iron / model / iron / Standard: iron 64 px " +
                      "albedo, iron_n 64 px normal, _NORMALMAP, metallic 1, smoothness 0.885) as an " +
                      "owned clone for the MAIN CASING ONLY: the native normal map and keyword " +
                      "are kept at a faint scale (0.15, native 0.1) for the surface texture; the " +
                      "albedo is the project's own baked light-steel texture with restrained " +
                      "recess / underside grime (the native mottled albedo of the ingot " +
                      "candidate is gone); metallic 0.50 and smoothness 0.50 give a light, quiet " +
                      "steel (not chrome); nothing emissive, tinted or baked-light",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.ExhaustBore,
                Prefab = "bar_copper_stack", ChildPath = "New/pile",
                MaterialName = "copper", ShaderName = "Standard",
                Why = "the copper stack's copper (bar_copper_stack / New/pile / copper / Standard) " +
                      "as its own owned clone for the soot-dark INTERIOR of the exhaust mouth only " +
                      "(slot 1 of Engine_Exhaust): colour 0.045 / 0.040 / 0.036, metallic 0.1, " +
                      "smoothness 0.15, everything else native; the exterior is the ExhaustIron " +
                      "clone (dark native iron)",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.WheelIron,
                Prefab = "Cart", ChildPath = "load/barrel",
                MaterialName = "barrel_iron", ShaderName = "Custom/Piece",
                Why = "the game's own barrel-hoop iron (barrel_iron, Custom/Piece: atlas of " +
                      "red-brown staves with four painted grey hoops, a metallic map white on " +
                      "the hoops) as an owned clone for the wheel tyre, hub bands and axle caps " +
                      "only: the UV window picks the plain hoop band, the vertex ripple and " +
                      "value noise are forced off (a rolling part must not wobble), the " +
                      "native metallic and smoothness are kept",
            },
            new PreviewDonorSpec
            {
                Role = PreviewRole.WireBlue,
                Prefab = "Iron", ChildPath = "model",
                MaterialName = "iron", ShaderName = "Standard",
                Why = "the iron bar's own material as a separate owned clone tinted a faded blue " +
                      "(the second thin cut-off wire: weathered, matt)",
            },
        };

        /// <summary>
        /// Maps each exact object path to its material slots; array index n is slot n of that part,
        /// so order inside Slots matters and several Validate rules pin it. For example,
        /// Engine_Exhaust must be ExhaustIron then ExhaustBore, and each wheel must be Timber then
        /// WheelIron. Order across the array does not matter, but each Path must be unique,
        /// non-empty and free of '*', '?' or '%'; a '/' is allowed, as in the wheel paths. The 28
        /// entries written as new PreviewRole[1] hold one slot set to default(PreviewRole), and
        /// each of them is on ShapedParts or ShapedMembers.
        /// </summary>
        internal static readonly PreviewPartSpec[] Parts =
        {
            new PreviewPartSpec { Path = "Wing_Lower_Main", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Wing_Upper_TipStub_L", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Wing_Upper_TipStub_R", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Wing_Lower_TipStub_L", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Wing_Lower_TipStub_R", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Tail_Stabilizer", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Tail_Fin_R", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Tail_Elevator_L", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Tail_Elevator_R", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Tail_Rudder_R", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Wing_Upper_Aileron_L", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Wing_Upper_Aileron_R", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Wing_Lower_Aileron_L", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Wing_Lower_Aileron_R", Slots = new[] { PreviewRole.Timber, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Tail_StabilizerHinges", Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Tail_FinHinges", Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Frame_TankFillerCap", Slots = new[] { PreviewRole.Copper, PreviewRole.SteelFitting } },
            new PreviewPartSpec { Path = "Tail_StabilizerSpars", Slots = new[] { PreviewRole.Timber, PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Tail_StabilizerSpars_L", Slots = new[] { PreviewRole.Timber, PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Wing_CabaneStopSwitch", Slots = new[] { PreviewRole.SwitchBlack, PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Wing_CabaneStopStrap", Slots = new[] { PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Wing_CabaneStopPanelRed", Slots = new[] { PreviewRole.SwitchPanelRed } },
            new PreviewPartSpec { Path = "Wing_CabaneStopPanelBlack", Slots = new[] { PreviewRole.SwitchPanelBlack } },
            new PreviewPartSpec { Path = AviationMaterialPreviewMap.EngineLeverObjectName, Slots = new[] { PreviewRole.Timber, PreviewRole.SwitchKnobRed } },
            new PreviewPartSpec { Path = "Wing_CabaneStopFaceplate", Slots = new[] { PreviewRole.SwitchMetal } },
            new PreviewPartSpec { Path = "Wing_CabaneStopWire_Red", Slots = new[] { PreviewRole.WireRed } },
            new PreviewPartSpec { Path = "Wing_CabaneStopWire_Blue", Slots = new[] { PreviewRole.WireBlue } },
            new PreviewPartSpec { Path = "Wing_CabaneStopClips", Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Engine_Crankcase", Slots = new[] { PreviewRole.CasingWeathered } },
            new PreviewPartSpec { Path = "Engine_Cylinder_1", Slots = new[] { PreviewRole.EngineFins } },
            new PreviewPartSpec { Path = "Engine_Cylinder_2", Slots = new[] { PreviewRole.EngineFins } },
            new PreviewPartSpec { Path = "Engine_Cylinder_3", Slots = new[] { PreviewRole.EngineFins } },
            new PreviewPartSpec { Path = "Engine_Cylinder_4", Slots = new[] { PreviewRole.EngineFins } },
            // Slot 0 = the dark iron exterior (ExhaustIron), slot 1 = the soot-dark bore (ExhaustBore).
            new PreviewPartSpec { Path = "Engine_Exhaust", Slots = new[] { PreviewRole.ExhaustIron, PreviewRole.ExhaustBore } },
            new PreviewPartSpec { Path = "Engine_Shaft", Slots = new[] { PreviewRole.EngineCrankcase } },
            new PreviewPartSpec { Path = "Engine_Detail_Hardware", Slots = new[] { PreviewRole.EngineCasing, PreviewRole.EngineCrankcase } },
            new PreviewPartSpec { Path = "Engine_Detail_Leads", Slots = new[] { PreviewRole.EngineLeads } },
            new PreviewPartSpec { Path = "Engine_Detail_Ancillaries", Slots = new[] { PreviewRole.EngineFins } },
            new PreviewPartSpec { Path = "Frame_EngineCradle_Mounts", Slots = new[] { PreviewRole.EngineCrankcase } },
            new PreviewPartSpec { Path = "Propeller_Blade_1", Slots = new[] { PreviewRole.PropellerWoodLight, PreviewRole.PropellerWoodDark, PreviewRole.PropellerTipRed } },
            new PreviewPartSpec { Path = "Propeller_Blade_2", Slots = new[] { PreviewRole.PropellerWoodLight, PreviewRole.PropellerWoodDark, PreviewRole.PropellerTipRed } },
            new PreviewPartSpec { Path = "Propeller_Hub", Slots = new[] { PreviewRole.PropellerWoodLight } },
            new PreviewPartSpec { Path = "Propeller_Detail_HubPlate", Slots = new[] { PreviewRole.SteelFitting } },
            new PreviewPartSpec { Path = "Wing_Upper_Seams", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Wing_Lower_Seams", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Tail_Stabilizer_Seams", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Frame_Longeron_BL", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_Longeron_BR", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatCrossbar_Front", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatCrossbar_Rear", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatPan", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatBack", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_FootPlatform", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatBackBrace_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatBackBrace_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_NosePost_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_NosePost_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatLeg_0", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatLeg_1", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatLeg_2", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_SeatLeg_3", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_BoomRootBrace_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_BoomRootBrace_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_BoomSpreader", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_Bulkhead_Rear_0", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_TankCradle_Cross", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_TankCradle_Diag_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Frame_TankCradle_Diag_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Wing_CabaneStrut_Front_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Wing_CabaneStrut_Front_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Wing_CabaneStrut_Rear_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Wing_CabaneStrut_Rear_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Tail_Boom_L", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Tail_Boom_R", Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = "Tail_BoomBands", Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Wing_CabaneBands", Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Frame_JointBands", Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = "Frame_SeatLashings", Slots = new[] { PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Wing_Upper_Main", Slots = new[] { PreviewRole.Fabric } },
            new PreviewPartSpec { Path = "Gear_Wheel_L/WheelVisual", Slots = new[] { PreviewRole.Timber, PreviewRole.WheelIron } },
            new PreviewPartSpec { Path = "Gear_Wheel_R/WheelVisual", Slots = new[] { PreviewRole.Timber, PreviewRole.WheelIron } },
            new PreviewPartSpec { Path = "Frame_FuelTank_Copper", Slots = new[] { PreviewRole.TankCopper } },
            new PreviewPartSpec { Path = "Frame_TubeTankToWaypoint", Slots = new[] { PreviewRole.FuelLineCopper } },
            new PreviewPartSpec { Path = "Frame_TubeWaypointToBulkhead", Slots = new[] { PreviewRole.FuelLineCopper } },
            new PreviewPartSpec { Path = AviationMaterialPreviewMap.FuelLineTerminalPart, Slots = new[] { PreviewRole.FuelLineCopper } },
            new PreviewPartSpec { Path = "Frame_TubeSupportClip", Slots = new[] { PreviewRole.FuelLineCopper } },
            new PreviewPartSpec { Path = AviationMaterialPreviewMap.FuelLineInletPart, Slots = new[] { PreviewRole.FuelLineCopper } },
            new PreviewPartSpec { Path = "Frame_SeatCushion", Slots = new[] { PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Frame_SeatBackPad", Slots = new[] { PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Frame_SeatBackStrap_L", Slots = new[] { PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Frame_SeatBackStrap_R", Slots = new[] { PreviewRole.Hide } },
            new PreviewPartSpec { Path = "Frame_SeatStitching", Slots = new[] { PreviewRole.Hide } },
        };

        /// <summary>
        /// Eighteen parts. Validate requires each one to be mapped in Parts, listed only once here,
        /// and absent from ShapedMembers, ReshapedEngineParts and ReshapedPropellerParts.
        /// Frame_SeatPan, Frame_SeatBack and Frame_FootPlatform are the three entries whose Parts
        /// slot is the default role; the others carry Fabric alone or Timber plus Iron.
        /// </summary>
        internal static readonly string[] ShapedParts =
        {
            "Wing_Upper_Main", "Wing_Lower_Main",
            "Wing_Upper_TipStub_L", "Wing_Upper_TipStub_R",
            "Wing_Lower_TipStub_L", "Wing_Lower_TipStub_R",
            "Tail_Stabilizer", "Tail_Fin_R",
            "Tail_Elevator_L", "Tail_Elevator_R", "Tail_Rudder_R",
            "Wing_Upper_Aileron_L", "Wing_Upper_Aileron_R",
            "Wing_Lower_Aileron_L", "Wing_Lower_Aileron_R",
            "Frame_SeatPan", "Frame_SeatBack", "Frame_FootPlatform",
        };

        /// <summary>
        /// Twenty-five structural members, each mapped in Parts with the single default-role slot.
        /// Validate rejects a repeat within this list, an overlap with ShapedParts, or an overlap
        /// with the reshaped engine or propeller lists.
        /// </summary>
        internal static readonly string[] ShapedMembers =
        {
            "Frame_Longeron_BL", "Frame_Longeron_BR",
            "Frame_SeatCrossbar_Front", "Frame_SeatCrossbar_Rear",
            "Frame_SeatBackBrace_L", "Frame_SeatBackBrace_R",
            "Frame_NosePost_L", "Frame_NosePost_R",
            "Frame_SeatLeg_0", "Frame_SeatLeg_1", "Frame_SeatLeg_2", "Frame_SeatLeg_3",
            "Frame_BoomRootBrace_L", "Frame_BoomRootBrace_R", "Frame_BoomSpreader",
            "Frame_Bulkhead_Rear_0",
            "Frame_TankCradle_Cross", "Frame_TankCradle_Diag_L", "Frame_TankCradle_Diag_R",
            "Wing_CabaneStrut_Front_L", "Wing_CabaneStrut_Front_R",
            "Wing_CabaneStrut_Rear_L", "Wing_CabaneStrut_Rear_R",
            "Tail_Boom_L", "Tail_Boom_R",
        };

        internal const float MemberMaxBoundsChange = 0.02f;
        /// <summary>
        /// The per-mesh and total budgets do not multiply out. 25 shaped members at 400 triangles
        /// each would reach 10000, above the 4000 total, so if both limits are enforced, not every
        /// member can use its full per-mesh allowance at once.
        /// </summary>
        internal const int MaxMemberTriangles = 400;
        internal const int MaxMemberTrianglesTotal = 4000;
        /// <summary>
        /// ShapedParts follows the same pattern: 18 parts at 3000 triangles each would be 54000,
        /// more than three times the 16000 total below.
        /// </summary>
        internal const int MaxShapedTrianglesPerMesh = 3000;
        internal const int MaxShapedTrianglesTotal = 16000;

        /// <summary>
        /// The project's own new preview geometry: their roles already exist in
        /// <see cref="Parts"/>, and their groups are cross-checked by Validate.
        /// </summary>
        internal static readonly PreviewAddedSpec[] AddedParts =
        {
            new PreviewAddedSpec { Path = "Frame_SeatCushion", Group = "Frame" },
            new PreviewAddedSpec { Path = "Frame_SeatBackPad", Group = "Frame" },
            new PreviewAddedSpec { Path = "Frame_SeatBackStrap_L", Group = "Frame" },
            new PreviewAddedSpec { Path = "Frame_SeatBackStrap_R", Group = "Frame" },
            new PreviewAddedSpec { Path = "Frame_SeatStitching", Group = "Frame" },
            new PreviewAddedSpec { Path = "Wing_Upper_Seams", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_Lower_Seams", Group = "LowerWing" },
            new PreviewAddedSpec { Path = "Tail_Stabilizer_Seams", Group = "Tail" },
            new PreviewAddedSpec { Path = "Tail_BoomBands", Group = "Tail" },
            new PreviewAddedSpec { Path = "Wing_CabaneBands", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Frame_JointBands", Group = "Frame" },
            new PreviewAddedSpec { Path = "Frame_SeatLashings", Group = "Frame" },
            new PreviewAddedSpec { Path = "Tail_StabilizerHinges", Group = "Tail" },
            new PreviewAddedSpec { Path = "Tail_FinHinges", Group = "Tail" },
            new PreviewAddedSpec { Path = "Tail_StabilizerSpars", Group = "Tail" },
            new PreviewAddedSpec { Path = "Tail_StabilizerSpars_L", Group = "Tail" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopSwitch", Group = "UpperWing" },
            new PreviewAddedSpec { Path = EngineLeverObjectName, Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopWire_Red", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopWire_Blue", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopClips", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopStrap", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopPanelRed", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopPanelBlack", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Wing_CabaneStopFaceplate", Group = "UpperWing" },
            new PreviewAddedSpec { Path = "Engine_Detail_Hardware", Group = "Engine" },
            new PreviewAddedSpec { Path = "Engine_Detail_Leads", Group = "Engine" },
            new PreviewAddedSpec { Path = "Engine_Detail_Ancillaries", Group = "Engine" },
            new PreviewAddedSpec { Path = "Frame_EngineCradle_Mounts", Group = "Engine" },
            new PreviewAddedSpec { Path = "Propeller_Detail_HubPlate", Group = "Propeller" },
            new PreviewAddedSpec { Path = FuelLineInletPart, Group = "Frame" },
        };

        internal const string FuelCapAnchorName = "FuelCapAnchor";
        /// <summary>
        /// The names listed here are consts, so this array can use EngineHubAnchorName and the
        /// others even though they are declared further down; const values are fixed at compile
        /// time and do not depend on static initialisation order. Validate requires the casing,
        /// exhaust and interaction anchor names to remain in this array.
        /// </summary>
        internal static readonly string[] AddedAnchors =
        {
            FuelCapAnchorName, EngineHubAnchorName, EngineStopAnchorName,
            EngineLeverOnPoseName, EngineExhaustAnchorName,
            EngineInteractionAnchorName, EngineCasingAnchorName,
        };

        internal const string EngineHubAnchorName = "EngineHubAnchor";

        internal const string EngineStopAnchorName = "EngineStopAnchor";

        /// <summary>
        /// Seven engine parts. Validate requires each one to be in Parts and on none of
        /// ShapedParts, ShapedMembers or RelocatedParts, and ReshapedPropellerParts must not
        /// overlap this list either. Engine_Crankcase is the only part allowed the CasingWeathered
        /// role, while Engine_Shaft is one of the three EngineCrankcase users.
        /// </summary>
        internal static readonly string[] ReshapedEngineParts =
        {
            "Engine_Crankcase", "Engine_Cylinder_1", "Engine_Cylinder_2",
            "Engine_Cylinder_3", "Engine_Cylinder_4", "Engine_Exhaust",
            "Engine_Shaft",
        };

        internal const string EngineExhaustAnchorName = "EngineExhaustAnchor";

        /// <summary>
        /// All three reshaped propeller parts must be mapped in Parts and must stay off
        /// ShapedParts, ShapedMembers, RelocatedParts and ReshapedEngineParts.
        /// </summary>
        internal static readonly string[] ReshapedPropellerParts =
        {
            "Propeller_Blade_1", "Propeller_Blade_2", "Propeller_Hub",
        };

        /// <summary>
        /// Validate requires every added part whose path starts with "Propeller_" to be listed
        /// here, and every added part listed here to start with that prefix; entries must also be
        /// mapped in Parts. Propeller_Detail_HubPlate is the only entry, and it is one of the two
        /// SteelFitting users alongside the fuel cap.
        /// </summary>
        internal static readonly string[] PropellerChildParts = { "Propeller_Detail_HubPlate" };

        /// <summary>
        /// Both wheel visuals must be in Parts with exactly Timber then WheelIron, and no path
        /// outside this array may carry WheelIron. Validate looks these up with FirstOrDefault, so
        /// a missing wheel yields a message rather than an exception.
        /// </summary>
        internal static readonly string[] ReshapedWheelParts =
        {
            "Gear_Wheel_L/WheelVisual", "Gear_Wheel_R/WheelVisual",
        };

        internal const float WheelAcceptedRadius = 0.36f;

        internal const float WheelAcceptedHalfWidth = 0.06f;
        internal const float WheelMaxCoveredFraction = 0.5f;

        internal const float WheelGapBandInner = 0.1f;
        internal const float WheelGapBandOuter = 0.3f;
        internal const float WheelMinOpenGapDegrees = 12f;
        internal const int WheelSpokeCount = 12;

        /// <summary>
        /// Two wheels at the 1000 per-mesh ceiling add up to exactly the 2000 total, so both wheels
        /// can use their full per-mesh allowance at the same time.
        /// </summary>
        internal const int MaxWheelTrianglesPerMesh = 1_000;
        internal const int MaxWheelTrianglesTotal = 2000;

        internal const string PropellerRootName = "Propeller_Assembly_Root";
        /// <summary>
        /// Unlike PropellerRootName, this prefix has no underscore directly after "Propeller", so
        /// ExpectedGroupForName would place names built from it in Frame rather than Propeller.
        /// </summary>
        internal const string PropellerSweepGaugePrefix = "PropellerSweep_Blade_";
        internal const float PropellerAcceptedRadius = 1.025f;
        internal const float PropellerAcceptedRootRadius = 0.084f;
        internal const float PropellerAcceptedHalfChord = 0.11f;
        internal const float PropellerAcceptedHalfThickness = 0.0175f;
        internal const float PropellerSweepTolerance = 0.001f;
        internal const float PropellerMarginRadial = 0.02f;
        internal const float PropellerMarginTangential = 0.02f;
        internal const float PropellerMarginAxial = 0.04f;
        internal const float PropellerHubRadius = 0.09f;
        internal const float PropellerHubHalfDepth = 0.09f;
        internal const float PropellerPlateMaxProudMeters = 0.008f;
        internal const int MaxPropellerTrianglesPerMesh = 650;
        /// <summary>
        /// The three reshaped propeller parts at 650 triangles each would come to 1950, which is
        /// over this 1800 total.
        /// </summary>
        internal const int MaxPropellerTrianglesTotal = 1800;

        internal const string EngineInteractionAnchorName = "EngineInteractionAnchor";
        internal const string EngineCasingAnchorName = "EngineCasingAnchor";
        internal const float EngineEnvelopeGrowMeters = 0.2f;
        internal const float EngineCasingMaxHalfExtent = 0.17f;
        internal const float EngineCasingCentreToleranceMeters = 0.06f;
        internal const float EngineCasingLengthToleranceMeters = 0.05f;
        internal const int MaxEngineTrianglesPerMesh = 800;
        /// <summary>
        /// The seven ReshapedEngineParts at 800 triangles each come to 5600, ten below this 5610
        /// total.
        /// </summary>
        internal const int MaxEngineTrianglesTotal = 5610;
        internal const float EngineVibrationEnvelopeMeters = 0.004f;
        internal const float ShaftMinOverlapMeters = 0.012f;
        internal const float ShaftMinRadiusMeters = 0.048f;
        internal const float ShaftMinBladeClearanceMeters = 0.02f;

        /// <summary>
        /// Both fuel-line names are consts because Parts, AddedParts and FuelLineTubeParts refer to
        /// them, so a rename reaches all of them at once. The literal tube names, by contrast, must
        /// be edited in Parts and FuelLineTubeParts together.
        /// </summary>
        internal const string FuelLineTerminalPart = "Frame_TubeBulkheadToEngine";
        internal const string FuelLineInletPart = "Frame_TubeEngineInlet";

        /// <summary>
        /// The four tube parts; the inlet is kept separate. Validate requires the set of
        /// FuelLineCopper users to equal these four plus FuelLineInletPart, compared after sorting
        /// so order is free, and each of these four to carry FuelLineCopper as its only slot.
        /// </summary>
        internal static readonly string[] FuelLineTubeParts =
        {
            "Frame_TubeTankToWaypoint", "Frame_TubeWaypointToBulkhead",
            FuelLineTerminalPart, "Frame_TubeSupportClip",
        };

        internal const float FuelLineMinOverlapMeters = 0.012f;
        internal const float FuelLineMinClearanceMeters = 0.02f;
        internal const float FuelLineMinBladeClearanceMeters = 0.03f;
        internal const float FuelLineMaxBulkheadShiftMeters = 0.001f;
        internal const float FuelLineUvTileMeters = 0.15f;
        internal const int FuelLineMaxInletTriangles = 120;

        internal const int CasingGrimeTextureSize = 256;
        internal const float CasingGrimeMaxTexelMillimetres = 8f;
        /// <summary>
        /// Validate requires this minimum to stay below 14.4 and the maximum on the next line to
        /// stay above it. The current values pass (8.6 &lt; 14.4 &lt; 24.5); raising the minimum to
        /// 15 would make the casing tuning check return its message.
        /// </summary>
        internal const float CasingNativeTexelMinMillimetres = 8.6f;
        internal const float CasingNativeTexelMaxMillimetres = 24.5f;

        /// <summary>
        /// Validate keeps this value between 0.1 and 0.25 and both following values between 0.3 and
        /// 0.7. The SwitchMetal donor's Why text quotes the same 0.15, 0.50 and 0.50, so changing
        /// them here leaves that text out of step.
        /// </summary>
        internal const float CasingSteelBumpScale = 0.15f;
        internal const float CasingSteelMetallic = 0.5f;
        internal const float CasingSteelSmoothness = 0.5f;

        internal const float CanvasGlossiness = 0.07f;

        internal static readonly float[] CanvasTint = { 0.93f, 0.865f, 0.725f };

        internal const float ExhaustBoreMinDepthMeters = 0.15f;

        internal const float ExhaustBoreCapFreeMeters = 0.12f;
        internal const float ExhaustBoreMaxAreaFraction = 0.3f;
        /// <summary>
        /// These three components and the metallic and smoothness values below match the numbers
        /// written in the ExhaustBore donor's Why text (0.045 / 0.040 / 0.036, 0.1, 0.15). The
        /// donor entry stores no numbers itself, so an edit here must be mirrored in that text by
        /// hand.
        /// </summary>
        internal const float ExhaustBoreColorR = 0.045f;
        internal const float ExhaustBoreColorG = 0.04f;
        internal const float ExhaustBoreColorB = 0.036f;
        internal const float ExhaustBoreMetallic = 0.1f;
        internal const float ExhaustBoreSmoothness = 0.15f;

        /// <summary>
        /// This name is used as a path in both Parts and AddedParts and in the toggle check in
        /// Validate, so the toggle's name lives in one place. It groups as UpperWing because it
        /// starts with "Wing_Cabane".
        /// </summary>
        internal const string EngineLeverObjectName = "Wing_CabaneStopLever";

        internal const float SwitchStrapMaxTriangles = 460f;

        internal const float SwitchStrapMaxSnugGapMeters = 0.002f;
        internal const float SwitchStrapMinLeverClearanceMeters = 0.012f;
        internal const float SwitchStrapMinWireDistanceMeters = 0.010f;
        internal const float SwitchHousingMinArmClearanceMeters = 0.0015f;

        internal const float SwitchPanelMinLeverClearanceMeters = 0.012f;
        internal const int SwitchStrapBandCount = 2;

        internal const string EngineLeverOnPoseName = "EngineStopLeverOnPose";

        internal const float EngineLeverTravelDegrees = 60f;

        internal const float EngineHubTargetRadius = 0.15f;

        internal const float EngineStopTargetRadius = 0.09f;

        internal const float FuelCapTargetWidth = 0.116f;
        internal const float FuelCapTargetLength = 0.14f;

        internal const float FuelCapTargetCentreZ = -0.0445f;

        /// <summary>
        /// Validate requires each relocated part to be mapped in Parts and no reshaped engine or
        /// propeller part to appear here. Frame_TankFillerCap carries Copper in slot 0 and
        /// SteelFitting in slot 1.
        /// </summary>
        internal static readonly string[] RelocatedParts = { "Frame_TankFillerCap" };

        internal const int MaxCapTriangles = 300;
        internal const float CapNeighbourhood = 0.1f;

        /// <summary>
        /// Built from AddedParts during static initialisation. C# runs static field initialisers in
        /// textual order, so this works only while AddedParts is declared above it; otherwise
        /// AddedParts would still be null and Select would throw. The result is a separate array of
        /// the path strings, so reassigning an entry's Path later is not reflected here.
        /// </summary>
        internal static readonly string[] AddedPaths =
            AddedParts.Select(a => a.Path).ToArray();

        /// <summary>
        /// Part-name prefixes in scope for the coverage check.
        /// </summary>
        internal static readonly string[] CoverageScopePrefixes = { "Wing_", "Tail_" };

        /// <summary>
        /// In-scope parts kept on the shared blockout skin on purpose; listing one
        /// in <see cref="Parts"/> as well makes Validate fail.
        /// </summary>
        internal static readonly string[] KeptBlockoutInScope = { "Wing_InterplaneStrut_*" };

        /// <summary>Pure predicate for the scope check.</summary>
        internal static bool IsKeptBlockout(string name)
        {
            // Patterns ending in '*' match by prefix with the star removed; other patterns must
            // equal the name exactly. Comparisons are ordinal, so case matters. For example,
            // "Wing_InterplaneStrut_*" becomes the prefix "Wing_InterplaneStrut_", so
            // "Wing_InterplaneStrut_L" is kept but "Wing_InterplaneStrut" without the trailing
            // underscore is not.
            foreach (string c in KeptBlockoutInScope)
            {
                if (c.EndsWith("*", StringComparison.Ordinal)
                    ? name.StartsWith(c.Substring(0, c.Length - 1), StringComparison.Ordinal)
                    : name == c)
                {
                    // The first matching pattern decides. If KeptBlockoutInScope were empty, the
                    // loop would never run and every name would return false.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The group a part name falls into, for the new geometry's
        /// self-consistency check (group names only).
        /// </summary>
        internal static string ExpectedGroupForName(string name)
        {
            // The checks run in this order, all ordinal and case-sensitive, and the first matching
            // prefix wins. "Wing_Cabane" catches cabane parts that have no Upper_ segment, so
            // "Wing_CabaneStopLever" becomes UpperWing.
            if (name.StartsWith("Wing_Upper_", StringComparison.Ordinal) ||
                name.StartsWith("Wing_Cabane", StringComparison.Ordinal))
            {
                return "UpperWing";
            }
            // Only Wing_Lower_ names reach LowerWing. Any other Wing_ name, such as
            // "Wing_InterplaneStrut_L", falls through every branch to Frame.
            if (name.StartsWith("Wing_Lower_", StringComparison.Ordinal))
            {
                return "LowerWing";
            }
            // The underscore is part of the prefix, so "Propeller_Assembly_Root" maps to
            // Propeller, but a name like "PropellerSweep_Blade_1" does not match and ends up in
            // Frame.
            if (name.StartsWith("Propeller_", StringComparison.Ordinal))
            {
                return "Propeller";
            }
            // Frame_EngineCradle_Mounts is matched as an exact name. "Frame_TubeEngineInlet"
            // contains Engine but does not start with "Engine_", so it stays Frame, which is the
            // group its AddedParts entry declares.
            if (name.StartsWith("Engine_", StringComparison.Ordinal) ||
                name == "Frame_EngineCradle_Mounts")
            {
                return "Engine";
            }
            // Frame_Boom names, such as the root braces and the spreader, are pulled into Tail
            // here even though they start with Frame_.
            if (name.StartsWith("Tail_", StringComparison.Ordinal) ||
                name.StartsWith("Frame_Boom", StringComparison.Ordinal))
            {
                return "Tail";
            }
            // Default for everything else, including all remaining Frame_ names and any unknown
            // prefix.
            return "Frame";
        }

        /// <summary>First issue found in the contract (null = valid).</summary>
        internal static string Validate()
        {
            // Checks run in a fixed sequence and return at the first failure, so a table with
            // several problems reports only the earliest one; correct it and run again to see the
            // next. Roles are read from the enum itself, so adding a PreviewRole value without a
            // donor fails here.
            PreviewRole[] roles = (PreviewRole[])Enum.GetValues(typeof(PreviewRole));
            // The length test and the per-role count below together force a one-to-one match.
            // Replacing the WireBlue donor with a second Iron donor keeps the length equal, but
            // the loop then finds a count of 2 or 0 at whichever of the two roles comes first in
            // the enum.
            if (Donors.Length != roles.Length)
            {
                return "one donor per role is required";
            }
            foreach (PreviewRole role in roles)
            {
                if (Donors.Count(d => d.Role == role) != 1)
                {
                    return "role " + role + " must have exactly one donor";
                }
            }
            foreach (PreviewDonorSpec d in Donors)
            {
                // ChildPath is tested only for null, so an empty ChildPath passes; the other four
                // strings must be non-empty.
                if (string.IsNullOrEmpty(d.Prefab) || d.ChildPath == null ||
                    string.IsNullOrEmpty(d.MaterialName) || string.IsNullOrEmpty(d.ShaderName) ||
                    string.IsNullOrEmpty(d.Why))
                {
                    return "incomplete donor " + d.Role;
                }
            }
            // partSeen collects every mapped path and is reused by most checks below, so this loop
            // must run before them.
            var partSeen = new HashSet<string>();
            foreach (PreviewPartSpec p in Parts)
            {
                // A one-element default array, as used for the frame members, passes this test;
                // only a null or zero-length slot array fails.
                if (string.IsNullOrEmpty(p.Path) || p.Slots == null || p.Slots.Length == 0)
                {
                    return "incomplete part";
                }
                if (p.Path.IndexOfAny(new[] { '*', '?', '%' }) >= 0)
                {
                    return "part paths are exact names, never patterns: " + p.Path;
                }
                // HashSet.Add returns false for a path already seen, which is how duplicates are
                // detected. Because duplicates stop here, the later Single lookups by path can
                // never find two matches.
                if (!partSeen.Add(p.Path))
                {
                    return "duplicate part " + p.Path;
                }
            }
            // Each added part must lie in the group its name implies and must also have a role
            // mapping in Parts. For example, "Frame_EngineCradle_Mounts" is declared Engine, and
            // ExpectedGroupForName returns Engine for that exact name.
            foreach (PreviewAddedSpec a in AddedParts)
            {
                if (ExpectedGroupForName(a.Path) != a.Group)
                {
                    return "added part " + a.Path + " would not group as " + a.Group +
                           " in AviationBreakup.GroupOf";
                }
                if (!partSeen.Contains(a.Path))
                {
                    return "added part " + a.Path + " is not mapped";
                }
            }
            foreach (string relocated in RelocatedParts)
            {
                if (!partSeen.Contains(relocated))
                {
                    return "relocated part " + relocated + " is not mapped";
                }
            }
            // Applies the same membership test as for relocated parts to the seven reshaped engine
            // parts.
            foreach (string reshaped in ReshapedEngineParts)
            {
                if (!partSeen.Contains(reshaped))
                {
                    return "reshaped engine part " + reshaped + " is not mapped";
                }
            }
            // The three names are consts already placed in AddedAnchors, so this check fails only
            // if one of those entries is removed from that array.
            if (!AddedAnchors.Contains(EngineCasingAnchorName) ||
                !AddedAnchors.Contains(EngineExhaustAnchorName) ||
                !AddedAnchors.Contains(EngineInteractionAnchorName))
            {
                return "the engine's gameplay anchors (casing centre, exhaust mouth, interaction point) are not all listed";
            }
            // Intersect compares exact strings, so any name shared between the reshaped engine
            // list and one of these three lists fails.
            if (ReshapedEngineParts.Intersect(ShapedParts).Any() ||
                ReshapedEngineParts.Intersect(ShapedMembers).Any() ||
                ReshapedEngineParts.Intersect(RelocatedParts).Any())
            {
                return "a reshaped engine part is also on another shaping list";
            }
            // Three conditions: exactly one part uses ExhaustIron, Engine_Exhaust has two slots,
            // and its slot 0 is ExhaustIron. If Engine_Exhaust is missing from Parts, the Single
            // calls throw InvalidOperationException instead of returning a message.
            if (Parts.Where(p => p.Slots.Contains(PreviewRole.ExhaustIron)).Select(p => p.Path).ToArray().Length != 1 ||
                Parts.Single(p => p.Path == "Engine_Exhaust").Slots.Length != 2 ||
                Parts.Single(p => p.Path == "Engine_Exhaust").Slots[0] != PreviewRole.ExhaustIron)
            {
                return "ExhaustIron (the dark iron exterior) is exhaust-only (slot 0 of Engine_Exhaust)";
            }
            // TankCopper must appear on exactly one part, and Frame_FuelTank_Copper must hold it
            // as its only slot; together these pin the role to that tank.
            if (Parts.Where(p => p.Slots.Contains(PreviewRole.TankCopper)).Select(p => p.Path).ToArray().Length != 1 ||
                !Parts.Single(p => p.Path == "Frame_FuelTank_Copper").Slots.SequenceEqual(new[] { PreviewRole.TankCopper }))
            {
                return "TankCopper is tank-only";
            }
            // The user list is sorted before comparison, so order in Parts does not matter. The
            // expected array is not sorted, though, so it must stay written in sorted order:
            // Engine_Detail_Hardware, Engine_Shaft, Frame_EngineCradle_Mounts.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.EngineCrankcase)).Select(p => p.Path).OrderBy(n => n).SequenceEqual(new[] { "Engine_Detail_Hardware", "Engine_Shaft", "Frame_EngineCradle_Mounts" }))
            {
                return "EngineCrankcase (the engine's scythe steel) is for the shaft, the mounting plate and the coupling bolts only (the casing has its own isolated roles)";
            }
            // The single expected user is compared without sorting, which works because only one
            // part is allowed.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.CasingWeathered)).Select(p => p.Path).SequenceEqual(new[] { "Engine_Crankcase" }) ||
                !Parts.Single(p => p.Path == "Engine_Crankcase").Slots.SequenceEqual(new[] { PreviewRole.CasingWeathered }))
            {
                return "CasingWeathered is for the main casing only (one slot; the shaft, mounts and bolts keep EngineCrankcase)";
            }
            // Gathers the tuning constants so the range test can read them by index: [0] bump
            // 0.15, [1] metallic 0.5, [2] smoothness 0.5, and [4] 8.6 and [5] 24.5, which must lie
            // either side of 14.4.
            var casingTuning = new[]
            {
                CasingSteelBumpScale, CasingSteelMetallic, CasingSteelSmoothness, 1f,
                CasingNativeTexelMinMillimetres, CasingNativeTexelMaxMillimetres,
            };
            // With the current values every test holds: 0.15 is within 0.1 to 0.25, 0.5 is within
            // 0.3 to 0.7 for both metallic and smoothness, and 8.6 < 14.4 < 24.5. Raising
            // CasingSteelMetallic to 0.8 would return the message below.
            if (!(casingTuning[0] >= 0.1f && casingTuning[0] <= 0.25f &&
                  casingTuning[1] >= 0.3f && casingTuning[1] <= 0.7f &&
                  casingTuning[2] >= 0.3f && casingTuning[2] <= 0.7f &&
                  casingTuning[4] < 14.4f && 14.4f < casingTuning[5]))
            {
                return "the light-steel casing tuning must stay quiet: faint relief (0.1-0.25, the rejected ingot relief was 0.55), restrained metallic and smoothness (0.3-0.7, not the native mirror 1 / 0.885), a fine native normal grain";
            }
            // Requires Engine_Exhaust to be the only ExhaustBore user and its slots to be exactly
            // ExhaustIron then ExhaustBore; this also re-checks the slot-0 rule tested earlier.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.ExhaustBore)).Select(p => p.Path).SequenceEqual(new[] { "Engine_Exhaust" }) ||
                !Parts.Single(p => p.Path == "Engine_Exhaust").Slots.SequenceEqual(new[] { PreviewRole.ExhaustIron, PreviewRole.ExhaustBore }))
            {
                return "ExhaustBore is the interior slot (slot 1) of Engine_Exhaust only, after the copper exterior";
            }
            // Both sides are sorted, so listing order in Parts and in FuelLineTubeParts is free.
            // The set must be the four tubes plus the inlet, five paths in all.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.FuelLineCopper)).Select(p => p.Path).OrderBy(n => n)
                    .SequenceEqual(FuelLineTubeParts.Concat(new[] { FuelLineInletPart }).OrderBy(n => n)))
            {
                return "FuelLineCopper is for the copper fuel tubes and the inlet fitting only (the exhaust keeps its own clone)";
            }
            // Parts.Single throws if a tube name is missing from Parts. The inlet is not covered
            // by this per-slot test.
            if (!FuelLineTubeParts.All(t => Parts.Single(p => p.Path == t).Slots
                    .SequenceEqual(new[] { PreviewRole.FuelLineCopper })))
            {
                return "every fuel tube carries exactly the FuelLineCopper role";
            }
            // A sorted comparison, so the expected list must stay in sorted order.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.SteelFitting)).Select(p => p.Path).OrderBy(n => n)
                    .SequenceEqual(new[] { "Frame_TankFillerCap", "Propeller_Detail_HubPlate" }))
            {
                return "SteelFitting is for the propeller hub plate and the fuel-cap lid only";
            }
            // Rejects Tin on the fuel cap or on any Engine_ or Propeller_ part. The next check
            // then rejects Tin on any part at all, so a Tin user anywhere fails at one of the two.
            if (Parts.Any(p => p.Slots.Contains(PreviewRole.Tin) &&
                              (p.Path == "Frame_TankFillerCap" || p.Path.StartsWith("Engine_") ||
                               p.Path.StartsWith("Propeller_"))))
            {
                return "the Tin role stays with the switch housing (no cap, engine or propeller part)";
            }
            // The Tin role has no part: its donor stays defined for the flat-colour switch clones.
            if (Parts.Any(p => p.Slots.Contains(PreviewRole.Tin)))
            {
                return "the Tin role has no part since the metal faceplate (its donor stays defined: the two switch panels are flat-colour clones of the same tin material)";
            }
            // SwitchMetal must have Wing_CabaneStopFaceplate as its only user, and that part must
            // hold it as its only slot.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.SwitchMetal)).Select(p => p.Path).SequenceEqual(new[] { "Wing_CabaneStopFaceplate" }) ||
                !Parts.Single(p => p.Path == "Wing_CabaneStopFaceplate").Slots.SequenceEqual(new[] { PreviewRole.SwitchMetal }))
            {
                return "SwitchMetal is the metal faceplate (Wing_CabaneStopFaceplate) only, one slot (the toggle is wood and red since the markers slice)";
            }
            // The lever path comes from EngineLeverObjectName, so this check follows any rename of
            // the toggle. Its slots must be exactly Timber then SwitchKnobRed.
            if (!Parts.Where(p => p.Slots.Contains(PreviewRole.SwitchKnobRed)).Select(p => p.Path).SequenceEqual(new[] { EngineLeverObjectName }) ||
                !Parts.Single(p => p.Path == EngineLeverObjectName).Slots.SequenceEqual(new[] { PreviewRole.Timber, PreviewRole.SwitchKnobRed }))
            {
                return "the toggle (Wing_CabaneStopLever) carries the frame Timber (slot 0, the shaft) and SwitchKnobRed (slot 1, the knob); SwitchKnobRed has no other user";
            }
            // HandleRed has no user; a future part must not restart it silently.
            if (Parts.Any(p => p.Slots.Contains(PreviewRole.HandleRed)))
            {
                return "the old red lever role HandleRed has no user since the persistent ignition switch (its donor stays defined for rollback only)";
            }
            // Pins both housing slots in order and limits the strap to a single Hide slot; Single
            // throws if either part is missing.
            if (!Parts.Single(p => p.Path == "Wing_CabaneStopSwitch").Slots.SequenceEqual(new[] { PreviewRole.SwitchBlack, PreviewRole.Iron }) ||
                !Parts.Single(p => p.Path == "Wing_CabaneStopStrap").Slots.SequenceEqual(new[] { PreviewRole.Hide }))
            {
                return "the ignition switch housing is SwitchBlack (slot 0) + Iron fittings (slot 1) and its bands are the Hide role";
            }
            if (!Parts.Single(p => p.Path == "Wing_CabaneStopPanelRed").Slots.SequenceEqual(new[] { PreviewRole.SwitchPanelRed }) ||
                !Parts.Single(p => p.Path == "Wing_CabaneStopPanelBlack").Slots.SequenceEqual(new[] { PreviewRole.SwitchPanelBlack }))
            {
                return "the two switch panels are single-slot parts (SwitchPanelRed, SwitchPanelBlack)";
            }
            // These counts finish the switch rules: SwitchBlack appears on one part only, and the
            // two panel roles appear on exactly two parts between them, so adding either panel
            // role to any other part fails.
            if (Parts.Count(p => p.Slots.Contains(PreviewRole.SwitchBlack)) != 1 ||
                Parts.Count(p => p.Slots.Contains(PreviewRole.SwitchPanelRed) || p.Slots.Contains(PreviewRole.SwitchPanelBlack)) != 2)
            {
                return "the switch roles are used by the switch parts only";
            }
            // FirstOrDefault is used here, so a missing wheel returns a message instead of
            // throwing.
            foreach (string wheel in ReshapedWheelParts)
            {
                PreviewPartSpec mapped = Parts.FirstOrDefault(p => p.Path == wheel);
                if (mapped == null)
                {
                    return "reshaped wheel part " + wheel + " is not mapped";
                }
                if (!mapped.Slots.SequenceEqual(new[] { PreviewRole.Timber, PreviewRole.WheelIron }))
                {
                    return "wheel part " + wheel + " must carry the Timber and WheelIron roles";
                }
            }
            // The reverse direction: no part outside ReshapedWheelParts may use WheelIron.
            if (Parts.Any(p => p.Slots.Contains(PreviewRole.WheelIron) &&
                              !ReshapedWheelParts.Contains(p.Path)))
            {
                return "the WheelIron role is wheel-only";
            }
            // Concat covers the three reshaped propeller parts and the hub plate in a single pass
            // against partSeen.
            foreach (string prop in ReshapedPropellerParts.Concat(PropellerChildParts))
            {
                if (!partSeen.Contains(prop))
                {
                    return "propeller part " + prop + " is not mapped";
                }
            }
            if (ReshapedPropellerParts.Intersect(ShapedParts).Any() ||
                ReshapedPropellerParts.Intersect(ShapedMembers).Any() ||
                ReshapedPropellerParts.Intersect(RelocatedParts).Any() ||
                ReshapedPropellerParts.Intersect(ReshapedEngineParts).Any())
            {
                return "a reshaped propeller part is also on another shaping list";
            }
            // For each added part, having the Propeller_ prefix and being listed in
            // PropellerChildParts must agree. Propeller_Detail_HubPlate passes because both are
            // true; an added Frame_ part passes because both are false.
            foreach (PreviewAddedSpec a in AddedParts)
            {
                if (a.Path.StartsWith("Propeller_", StringComparison.Ordinal) !=
                    PropellerChildParts.Contains(a.Path))
                {
                    return "added propeller part " + a.Path + " is not consistent with PropellerChildParts";
                }
            }
            // Every name on either shaping list must be mapped in Parts.
            foreach (string shaped in ShapedParts.Concat(ShapedMembers))
            {
                if (!partSeen.Contains(shaped))
                {
                    return "shaped part " + shaped + " is not mapped";
                }
            }
            // Distinct().Count() equals Length only when ShapedMembers has no repeats; a name that
            // appears on both shaping lists fails as well.
            if (ShapedMembers.Distinct().Count() != ShapedMembers.Length ||
                ShapedParts.Intersect(ShapedMembers).Any())
            {
                return "a part is on both shaping lists or twice on one";
            }
            if (ShapedParts.Distinct().Count() != ShapedParts.Length)
            {
                return "duplicate shaped part";
            }
            // Applies the same trailing-star rule as IsKeptBlockout to every mapped path, so
            // mapping any path that starts with Wing_InterplaneStrut_ fails; an entry without a
            // star would match only its own exact name.
            foreach (string kept in KeptBlockoutInScope)
            {
                foreach (PreviewPartSpec p in Parts)
                {
                    bool patternHit = kept.EndsWith("*", StringComparison.Ordinal)
                        ? p.Path.StartsWith(kept.Substring(0, kept.Length - 1), StringComparison.Ordinal)
                        : p.Path == kept;
                    if (patternHit)
                    {
                        return "part " + p.Path + " is both mapped and listed as kept blockout";
                    }
                }
            }
            // Reached only when every check above has passed; null, not an empty string, signals
            // success.
            return null;
        }

        /// <summary>
        /// A plain data record with public fields, filled by object initialisers in AddedParts. It
        /// does no checking of its own, so Path and Group are kept consistent only when Validate
        /// runs.
        /// </summary>
        internal sealed class PreviewAddedSpec
        {
            /// <summary>
            /// The exact part path; Validate requires it to appear in Parts as well.
            /// </summary>
            public string Path;
            /// <summary>
            /// Must equal ExpectedGroupForName(Path), which returns one of UpperWing, LowerWing,
            /// Propeller, Engine, Tail or Frame.
            /// </summary>
            public string Group;
        }
    }
}
