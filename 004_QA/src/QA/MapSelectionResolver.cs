namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Pure resolver for the bridge-driven map vote: validates a (index|name) request
    /// against the cloud-sourced map catalog before the lobby casts the native
    /// <c>voteForMap</c>. The native vote keys on the exact developer order, so the
    /// chosen map's catalog index must be the one submitted — with favorites/recent
    /// groups reordering the picker, a hardcoded row index would vote the wrong map.
    ///
    /// No UnityEngine dependency: EditMode-testable.
    /// </summary>
    public static class MapSelectionResolver
    {
        public struct MapEntry
        {
            public string name;
            public bool buildEnabled;

            public MapEntry(string name, bool buildEnabled)
            {
                this.name = name;
                this.buildEnabled = buildEnabled;
            }
        }

        public struct Result
        {
            public bool ok;
            public int mapIndex;        // developer order index; valid when ok
            public string mapName;      // resolved canonical name; valid when ok
            public string error;        // machine-readable code when !ok; null otherwise
            public string[] validChoices; // buildEnabled names; populated on every failure
        }

        /// <summary>
        /// Resolve a map request. Either selector may be the only one supplied
        /// (pass <c>mapIndex=-1</c> to select by name). Name match is case-insensitive
        /// and returns the first exact match. The returned index is what must be passed
        /// to <c>CustomGameMachine.voteForMap</c>.
        /// </summary>
        public static Result Resolve(IReadOnlyList<MapEntry> catalog, int mapIndex, string name)
        {
            if (catalog == null) catalog = Array.Empty<MapEntry>();
            bool hasIndex = mapIndex >= 0;
            bool hasName = !string.IsNullOrEmpty(name);
            if (!hasIndex && !hasName) return Fail("no-target", catalog);

            int resolvedIndex;
            if (hasIndex)
            {
                if (mapIndex >= catalog.Count) return Fail("index-out-of-range", catalog);
                resolvedIndex = mapIndex;
            }
            else
            {
                resolvedIndex = -1;
                for (int i = 0; i < catalog.Count; i++)
                {
                    if (string.Equals(catalog[i].name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        resolvedIndex = i;
                        break;
                    }
                }
                if (resolvedIndex < 0) return Fail("unknown-map-name", catalog);
            }

            // Cloud may carry newly published maps that this client build cannot run yet
            // (missing scene/prefab) — reject rather than voting a map that can't load.
            MapEntry entry = catalog[resolvedIndex];
            if (!entry.buildEnabled) return Fail("map-not-build-enabled", catalog);

            return new Result
            {
                ok = true,
                mapIndex = resolvedIndex,
                mapName = entry.name,
                error = null,
                validChoices = null,
            };
        }

        static Result Fail(string error, IReadOnlyList<MapEntry> catalog)
        {
            var choices = new List<string>();
            foreach (MapEntry e in catalog)
            {
                if (e.buildEnabled) choices.Add(e.name);
            }
            return new Result
            {
                ok = false,
                mapIndex = -1,
                mapName = null,
                error = error,
                validChoices = choices.ToArray(),
            };
        }
    }
}
