// Stand-in for the Jotunn modding library (not available here): the prefab manager (vanilla prefab lookup, clones, registration in ZNetScene).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Looks prefabs up by name (own registrations first, then the game's ZNetScene and ObjectDB),
    /// makes clones and empty prefabs that stay inactive under a hidden container, and registers
    /// added prefabs in the game's ZNetScene (see ItemManager.RaiseItemsRegistered).
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        private static GameObject s_container;
        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        /// <summary>Raised once the game's own prefabs can be looked up (see RaiseVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// Stand-in only: the host raises this once the game world (ZNetScene, ObjectDB) exists and
        /// the plug-in has woken, as the library does when the game's prefabs become available.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>Copies <paramref name="baseObject"/> (with its hierarchy) under the hidden inactive container and names it.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = Object.Instantiate(baseObject, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>A new GameObject named <paramref name="name"/> under the hidden inactive container, with a persistent ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        /// <summary>Keeps the prefab for lookup and for ZNetScene; a second prefab of the same name is refused with a warning.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            string name = customPrefab.Prefab.name;
            if (_prefabs.TryGetValue(name, out CustomPrefab existing) && existing.Prefab != null)
            {
                Debug.LogWarning("[Jotunn] Prefab '" + name + "' is already added - not adding it again.");
                return;
            }
            _prefabs[name] = customPrefab;
        }

        /// <summary>Puts every added prefab into the game's ZNetScene (prefab list and name lookup).</summary>
        internal void RegisterInZNetScene()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (CustomPrefab custom in _prefabs.Values)
            {
                if (custom.Prefab != null) scene.AddPrefab(custom.Prefab);
            }
        }

        internal static ItemDrop ResolveItemDrop(string prefabName)
        {
            GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : Instance.GetPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        internal static CraftingStation ResolveStation(string prefabName)
        {
            GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : Instance.GetPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        // Inactive, so clones under it do not wake up, and hidden from the scene.
        private static Transform Container
        {
            get
            {
                if (s_container == null)
                {
                    s_container = new GameObject("_JotunnPrefabContainer");
                    s_container.SetActive(false);
                    s_container.hideFlags = HideFlags.HideAndDontSave;
                    Object.DontDestroyOnLoad(s_container);
                }
                return s_container.transform;
            }
        }

        internal static void ResetState()
        {
            OnVanillaPrefabsAvailable = null;
            s_instance = null;
            if (s_container != null) Object.DestroyImmediate(s_container);
            s_container = null;
        }
    }
}
