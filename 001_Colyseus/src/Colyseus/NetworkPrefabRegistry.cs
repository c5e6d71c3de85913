using System;
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Maps a network prefabName string to a Unity-side GameObject to spawn
    /// locally.
    /// </summary>
    [CreateAssetMenu(fileName = "NetworkPrefabRegistry", menuName = "Zalritor/Net/NetworkPrefabRegistry")]
    public class NetworkPrefabRegistry : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public string name;
            public GameObject prefab;
        }

        [SerializeField] private Entry[] _entries = Array.Empty<Entry>();

        /// <summary>
        /// Resolve a prefabName to its GameObject. Returns null + warns if no
        /// entry matches.
        /// </summary>
        public GameObject Resolve(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            for (int i = 0; i < _entries.Length; i++)
            {
                var e = _entries[i];
                if (e != null && e.name == prefabName) return e.prefab;
            }
            Debug.LogWarning($"[NetworkPrefabRegistry] no entry for '{prefabName}'. Add one in the registry asset.");
            return null;
        }
    }
}
