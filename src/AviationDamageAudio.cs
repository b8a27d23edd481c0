using UnityEngine;

namespace ValheimAviation;

/// <summary>
/// Runtime slots for the three light and three heavy hull strike clips.
/// </summary>
public static class AviationDamageAudio
{
    /// <summary>
    /// Fixed length three. Index i pairs with LightClipNames[i] or HeavyClipNames[i].
    /// </summary>
    public static readonly AudioClip[] Light = new AudioClip[3];
    public static readonly AudioClip[] Heavy = new AudioClip[3];

    /// <summary>Clip names, in slot order.</summary>
    public static readonly string[] LightClipNames = { "AIR_Damage_Light_01", "AIR_Damage_Light_02", "AIR_Damage_Light_03" };
    public static readonly string[] HeavyClipNames = { "AIR_Damage_Heavy_01", "AIR_Damage_Heavy_02", "AIR_Damage_Heavy_03" };

    /// <summary>
    /// Empties the slots but keeps the array lengths, so name lookups by index stay aligned.
    /// </summary>
    public static void Clear()
    {
        for (int i = 0; i < Light.Length; i++) Light[i] = null!;
        for (int i = 0; i < Heavy.Length; i++) Heavy[i] = null!;
    }
}
