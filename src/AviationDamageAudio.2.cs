/*
 * Holds two readonly three-slot arrays of damage clips, light and heavy, alongside two three-entry
 * lists of clip names.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimAviation
{
    public static class AviationDamageAudio
    {
        public static readonly AudioClip[] Light=new AudioClip[3];
        public static readonly AudioClip[] Heavy=new AudioClip[3];
        public static readonly string[] LightClipNames={"AIR_Damage_Light_01","AIR_Damage_Light_02","AIR_Damage_Light_03"};
        public static readonly string[] HeavyClipNames={"AIR_Damage_Heavy_01","AIR_Damage_Heavy_02","AIR_Damage_Heavy_03"};
        /// <summary>
        /// Clear sets every slot to null and keeps the arrays themselves, which are readonly.
        /// </summary>
        public static void Clear()
        {
            for(int i=0;i<Light.Length;i++) Light[i]=null;
            for(int i=0;i<Heavy.Length;i++) Heavy[i]=null;
        }
    }
}
