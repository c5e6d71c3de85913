/*
 * Exposes a string-keyed table of QA handlers that drive and inspect the running game through
 * reflection plus a few direct Unity and Photon calls. Bootstrap builds the table, either at Unity
 * startup via RuntimeBootstrap or lazily on the first Invoke or KnownCheats call, and each rebuild
 * also drops the cached Type, FieldInfo and MethodInfo handles. Handlers reach game singletons
 * through their public static "s" field using the Get* helpers, which resolve types by full name
 * across loaded assemblies and store handles in static fields shared by all handlers. Most
 * handlers return an anonymous object carrying ok and cheat members, or pass through a game
 * method's own return value, and Invoke turns any thrown exception into a cheat-threw result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalritor.QA
{
    /// <summary>
    /// Maps harness-visible cheat IDs (e.g. "spawnBotDeathmatch") to handlers that reach
    /// into the base game's existing debug/cheat surface and invoke it on the running
    /// scene, returning a JSON-ready result. Everything is reflection-tolerant: a
    /// missing assembly or symbol yields a structured error result, and a throwing
    /// handler is reported as a "cheat-threw" result.
    /// </summary>
    public static class CheatRegistry
    {
        /// <summary>
        /// Handlers take no arguments, so every input a cheat uses, such as the chat probe text,
        /// the team name or the map index, is fixed inside its body.
        /// </summary>
        public delegate object CheatHandler();

        /// <summary>
        /// Ordinal keys make IDs case-sensitive, so "killClient" matches but "KillClient" does not.
        /// Bootstrap clears and refills this table, so entries added through Register before a
        /// rebuild are lost.
        /// </summary>
        private static readonly Dictionary<string, CheatHandler> handlers =
            new Dictionary<string, CheatHandler>(StringComparer.Ordinal);
        /// <summary>
        /// EnsureBootstrapped and RuntimeBootstrap set this once Bootstrap has filled the table.
        /// ClearForTests resets it so that the next Invoke or KnownCheats call rebuilds the table.
        /// </summary>
        private static bool _bootstrapped;

        public static void Register(string cheatId, CheatHandler handler)
        {
            // A null or empty ID and a null handler are dropped silently rather than raising an
            // error.
            if (string.IsNullOrEmpty(cheatId) || handler == null) return;
            // Indexer assignment replaces any existing entry, so registering the same ID twice
            // keeps the last handler.
            handlers[cheatId] = handler;
        }

        private static void EnsureBootstrapped()
        {
            // Skips the rebuild when RuntimeBootstrap already ran at startup. Otherwise the first
            // Invoke or KnownCheats call pays for building the table.
            if (_bootstrapped) return;
            Bootstrap();
            // The flag is set only after Bootstrap returns, so if Bootstrap throws, the next call
            // tries the whole build again.
            _bootstrapped = true;
        }

        /// <summary>Attempt to run the handler for cheatId; returns null if unknown.</summary>
        public static object Invoke(string cheatId)
        {
            // Returning null here and for unknown IDs lets the caller tell "no such cheat" apart
            // from a handler's own failure object, which is never null for the built-in failure
            // paths.
            if (string.IsNullOrEmpty(cheatId)) return null;
            EnsureBootstrapped();
            // The lookup runs after bootstrapping, so the first call can find IDs that only
            // Bootstrap registers.
            if (!handlers.TryGetValue(cheatId, out CheatHandler handler)) return null;
            try
            {
                // Handlers that pass a game method's result straight through return whatever
                // MethodInfo.Invoke gave, which is null when that target method is void.
                return handler();
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps a target's exception in TargetInvocationException,
                // possibly several levels deep. The loop walks down to the innermost one, so the
                // reported type and message are the game's own, for example NullReferenceException
                // instead of the wrapper.
                Exception root = ex;
                while (root is TargetInvocationException tie && tie.InnerException != null)
                    root = tie.InnerException;
                // The failure object keeps the same ok and cheat members as handler results, so a
                // caller can branch on ok alone.
                return new
                {
                    ok = false,
                    cheat = cheatId,
                    error = "cheat-threw",
                    type = root.GetType().Name,
                    message = root.Message,
                    stack = root.StackTrace,
                };
            }
        }

        public static IReadOnlyCollection<string> KnownCheats()
        {
            EnsureBootstrapped();
            // Returns a copied list, so a later Register or Bootstrap does not change a collection
            // that was already handed out. Order follows dictionary enumeration and is not sorted.
            return new List<string>(handlers.Keys);
        }

        /// <summary>Clear handlers and bootstrapped state; for unit tests only.</summary>
        public static void ClearForTests()
        {
            // Only the handler table and the flag are reset here. Cached reflection handles remain
            // until the next Bootstrap, which the next Invoke triggers.
            handlers.Clear();
            _bootstrapped = false;
        }

        // -------- helpers --------

        /// <summary>
        /// Coerces a decoded JSON arg (Dictionary value) to int, falling back on type
        /// mismatch or missing key. Callers should gate/clamp the range.
        /// </summary>
        private static int AsInt(object value, int fallback)
        {
            // A key missing from a decoded dictionary arrives as null and takes the fallback.
            if (value == null) return fallback;
            if (value is int vint) return vint;
            if (value is long vlong) return (int)vlong;
            // Floating-point values truncate toward zero, so 3.9 becomes 3 and -2.7 becomes -2.
            if (value is double vdouble) return (int)vdouble;
            if (value is float vfloat) return (int)vfloat;
            // Any other type goes through its string form. A string "12" gives 12, while "abc" or
            // "12.5" gives the fallback.
            return int.TryParse(value.ToString(), out int parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Searches every loaded assembly in GetAssemblies order and returns the first type with
        /// this full name, or null when none has it. Passing false makes Assembly.GetType return
        /// null on a miss instead of throwing.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Cache for FindTypeByName that stores misses as null too. Bootstrap does not clear it, so
        /// a short name keeps its first answer for the life of the domain.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeByShortName =
            new Dictionary<string, Type>(StringComparer.Ordinal);

        private static Type FindTypeByName(string shortName)
        {
            if (_typeByShortName.TryGetValue(shortName, out Type cached))
                return cached;
            // Tries the name as a full name first, then under the Zalritor namespace. For example,
            // "mgProjectile" is looked up as "mgProjectile" and then as "Zalritor.mgProjectile".
            Type t = ResolveType(shortName) ?? ResolveType("Zalritor." + shortName);
            if (t == null)
            {
                // As a last resort, scans every type of every assembly for a matching simple name
                // and takes the first hit. Two types with the same name in different namespaces
                // therefore resolve to whichever comes first in GetAssemblies order.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (Type candidate in asm.GetTypes())
                    {
                        if (candidate.Name != shortName) continue;
                        t = candidate;
                        break;
                    }
                    // The inner break only leaves the type loop, so this check is what stops the
                    // assembly loop after a hit.
                    if (t != null) break;
                }
            }
            // Because a null result is cached too, a type that loads later is not picked up under
            // this name.
            _typeByShortName[shortName] = t;
            return t;
        }

        private static Type _editorType;
        private static FieldInfo _editorSField;

        private static object GetEditor()
        {
            // The lookup only repeats while the type is unresolved. A missing type is searched
            // again on every call, but once the type is found, a missing "s" field stays missing
            // until Bootstrap resets these handles.
            if (_editorType == null)
            {
                _editorType = ResolveType("Zalritor.GameEditor");
                if (_editorType != null)
                    _editorSField = _editorType.GetField("s", BindingFlags.Public | BindingFlags.Static);
            }
            // Yields null when the type, the field or the instance is absent. A non-null editor
            // therefore means _editorType is resolved, which the handlers below rely on after
            // their null check.
            return _editorSField?.GetValue(null);
        }

        /// <summary>
        /// These handles are filled lazily, either by their Get* helper or by the roster handlers,
        /// and Bootstrap resets every one of them to null.
        /// </summary>
        private static Type _gameManagerType;
        private static FieldInfo _gameManagerSField;
        private static MethodInfo _leaveRoomMethod;

        private static Type _gameType;
        private static FieldInfo _gameSField;
        private static FieldInfo _gameOtherPlayersField;
        private static FieldInfo _gameClientField;
        /// <summary>
        /// The player field handles come from the runtime type of the first player seen. They are
        /// then reused for every later player, and they are shared between getRosterCount and
        /// getRoster.
        /// </summary>
        private static FieldInfo _playerActorIdField;
        private static FieldInfo _playerIsBotField;
        private static FieldInfo _playerNicknameField;
        private static FieldInfo _playerTeamNameField;
        private static FieldInfo _playerIsClientField;

        private static Type _chatType;
        private static FieldInfo _chatSField;
        private static FieldInfo _chatMessagesField;
        private static FieldInfo _chatInputField;
        private static MethodInfo _chatSendMethod;

        private static Type _netPlayerType;
        private static Type _photonViewType;

        private static Type _pauseMenuPanelType;
        private static FieldInfo _pauseMenuPanelSField;
        private static MethodInfo _pauseMenuOpenMethod;
        private static MethodInfo _pauseMenuReturnToLobbyMethod;

        /// <summary>
        /// Resolving GameManager also caches LeaveRoom. leaveRoomNow and switchTeam read that
        /// handle, so they call this helper first.
        /// </summary>
        private static object GetGameManager()
        {
            if (_gameManagerType == null)
            {
                _gameManagerType = ResolveType("Zalritor.GameManager");
                if (_gameManagerType != null)
                {
                    _gameManagerSField = _gameManagerType.GetField("s", BindingFlags.Public | BindingFlags.Static);
                    _leaveRoomMethod = _gameManagerType.GetMethod("LeaveRoom", BindingFlags.Public | BindingFlags.Instance);
                }
            }
            return _gameManagerSField?.GetValue(null);
        }

        /// <summary>
        /// Resolving Game also caches otherPlayers and the _client field, and getRosterCount and
        /// getRoster depend on this call running before they read those handles.
        /// </summary>
        private static object GetGame()
        {
            if (_gameType == null)
            {
                _gameType = ResolveType("Zalritor.Game");
                if (_gameType != null)
                {
                    _gameSField = _gameType.GetField("s", BindingFlags.Public | BindingFlags.Static);
                    _gameOtherPlayersField =
                        _gameType.GetField("otherPlayers", BindingFlags.Public | BindingFlags.Instance);
                    // The client player is read from a non-public field, so this lookup needs
                    // NonPublic rather than Public.
                    _gameClientField = _gameType.GetField("_client",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            return _gameSField?.GetValue(null);
        }

        /// <summary>
        /// Resolving mgChat also caches messages, inputField and SendChat. SendChat is searched
        /// with both public and non-public flags, so it is found whatever its access level.
        /// </summary>
        private static object GetChat()
        {
            if (_chatType == null)
            {
                _chatType = ResolveType("Zalritor.mgChat");
                if (_chatType != null)
                {
                    _chatSField = _chatType.GetField("s", BindingFlags.Public | BindingFlags.Static);
                    _chatMessagesField =
                        _chatType.GetField("messages", BindingFlags.Public | BindingFlags.Instance);
                    _chatInputField = _chatType.GetField("inputField",
                        BindingFlags.Public | BindingFlags.Instance);
                    _chatSendMethod = _chatType.GetMethod("SendChat",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            return _chatSField?.GetValue(null);
        }

        /// <summary>
        /// The handle is cached once found. While the type is missing, each call searches all
        /// assemblies again.
        /// </summary>
        private static Type GetNetPlayerType()
        {
            if (_netPlayerType == null)
                _netPlayerType = ResolveType("Zalritor.mgNetPlayer");
            return _netPlayerType;
        }

        /// <summary>
        /// PhotonView is resolved by its bare name, so it is only found in the global namespace.
        /// </summary>
        private static Type GetPhotonViewType()
        {
            if (_photonViewType == null)
                _photonViewType = ResolveType("PhotonView");
            return _photonViewType;
        }

        /// <summary>
        /// Supplies the level index that createRoom passes to MainMenu.createRoom and echoes in its
        /// result.
        /// </summary>
        private static int ResolveFirstBuildEnabledMapIndex()
        {
            return 0;
        }

        private static object GetPauseMenuPanel()
        {
            if (_pauseMenuPanelType == null)
            {
                _pauseMenuPanelType = ResolveType("Zalritor.PauseMenuPanel");
                if (_pauseMenuPanelType != null)
                {
                    _pauseMenuPanelSField =
                        _pauseMenuPanelType.GetField("s", BindingFlags.Public | BindingFlags.Static);
                    _pauseMenuOpenMethod =
                        _pauseMenuPanelType.GetMethod("OpenPauseMenu", BindingFlags.Public | BindingFlags.Instance);
                    _pauseMenuReturnToLobbyMethod = _pauseMenuPanelType.GetMethod("ReturnToLobby",
                        BindingFlags.Public | BindingFlags.Instance);
                }
            }
            return _pauseMenuPanelSField?.GetValue(null);
        }

        // Registers a cheat that calls a zero-argument public instance method on
        // Zalritor.GameEditor, keyed by cheatId. The method is looked up lazily on first use.
        private static void RegisterEditorCheat(string cheatId, string methodName)
        {
            // The MethodInfo is captured per cheat, so each registered cheat caches its own method
            // after the first successful lookup. A Bootstrap rebuild creates fresh closures that
            // start empty.
            MethodInfo method = null;
            Register(cheatId, () =>
            {
                object editor = GetEditor();
                // Unlike the other handlers, this failure result omits the cheat ID.
                if (editor == null) return new { ok = false, error = "no-editor" };
                if (method == null)
                {
                    // _editorType is non-null here because GetEditor only returns an instance
                    // after resolving that type.
                    method = _editorType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
                }
                if (method == null) return new { ok = false, error = "no-method", cheat = cheatId };
                // Any return value of the target is discarded, so the result only confirms that
                // the call ran without throwing.
                method.Invoke(editor, null);
                return new { ok = true, cheat = cheatId };
            });
        }

        /// <summary>
        /// Unity calls this after assemblies load and before the first scene, so the table is
        /// normally ready before any Invoke.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void RuntimeBootstrap()
        {
            Bootstrap();
            _bootstrapped = true;
        }

        private static void Bootstrap()
        {
            // A second run, whether after ClearForTests or in a domain that kept its static state,
            // starts from an empty table.
            handlers.Clear();
            // Dropping the cached handles forces the Get* helpers to resolve types and members
            // again instead of reusing handles from an earlier run.
            _editorType = null;
            _editorSField = null;
            _gameManagerType = null;
            _gameManagerSField = null;
            _leaveRoomMethod = null;
            _gameType = null;
            _gameSField = null;
            _gameOtherPlayersField = null;
            _gameClientField = null;
            _playerActorIdField = null;
            _playerIsBotField = null;
            _playerNicknameField = null;
            _playerTeamNameField = null;
            _playerIsClientField = null;
            _chatType = null;
            _chatSField = null;
            _chatMessagesField = null;
            _chatInputField = null;
            _chatSendMethod = null;
            _netPlayerType = null;
            _photonViewType = null;
            _pauseMenuPanelType = null;
            _pauseMenuPanelSField = null;
            _pauseMenuOpenMethod = null;
            _pauseMenuReturnToLobbyMethod = null;

            // -------------------------- GameEditor zero-argument cheats --------------------
            RegisterEditorCheat("killClient", "KillClient");
            // Each of these entries maps a harness ID onto the GameEditor method with the same
            // name in PascalCase and returns only ok and cheat.
            RegisterEditorCheat("toggleClientKinematic", "ToggleClientKinematic");
            RegisterEditorCheat("hurtClient", "HurtClient");
            RegisterEditorCheat("makeClientInvincible", "MakeClientInvincible");
            RegisterEditorCheat("toggleBots", "ToggleBots");
            RegisterEditorCheat("togglePretendSlowFPS", "TogglePretendSlowFPS");
            RegisterEditorCheat("toggleBotShooting", "ToggleBotShooting");
            RegisterEditorCheat("forceEndRound", "ForceEndRound");
            RegisterEditorCheat("grabEnemyFlag", "GrabEnemyFlag");
            RegisterEditorCheat("toggleInfiniTurbo", "ToggleInfiniTurbo");
            RegisterEditorCheat("maxUpgrades", "MaxUpgrades");
            RegisterEditorCheat("toggleConsole", "ToggleConsole");
            RegisterEditorCheat("clearConsole", "ClearConsole");
            RegisterEditorCheat("teleportToEnemyBase", "TeleportToEnemyBase");
            RegisterEditorCheat("killAllBots", "KillAllBots");

            // GameEditor methods whose own result is returned to the harness. Methods with a
            // single optional parameter are invoked with Type.Missing so their default applies.
            Register("spawnBotDeathmatch", () =>
            {
                // Each handler in this group re-resolves its method on every call rather than
                // caching it the way RegisterEditorCheat does.
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "spawnBotDeathmatch", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("SpawnBotDeathmatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "spawnBotDeathmatch", error = "no-method" };
                // Passing null arguments matches a parameterless method. The game method's return
                // value becomes the handler's result unchanged.
                return method.Invoke(editor, null);
            });

            Register("spawnBotTeamMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "spawnBotTeamMatch", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("SpawnBotTeamMatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "spawnBotTeamMatch", error = "no-method" };
                // Type.Missing in the slot of an optional parameter makes reflection supply its
                // declared default. The array needs exactly one element per parameter.
                return method.Invoke(editor, new object[] { Type.Missing });
            });

            Register("spawnBotTeamMatchFull", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "spawnBotTeamMatchFull", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("SpawnBotTeamMatchFullCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "spawnBotTeamMatchFull", error = "no-method" };
                return method.Invoke(editor, null);
            });

            // ---------------- Agent match harness ---------------

            Register("startAgentMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "startAgentMatch", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("StartAgentMatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "startAgentMatch", error = "no-method" };
                return method.Invoke(editor, null);
            });

            // This registry imposes no order between the start, begin, stop and state agent-match
            // calls. Each one just forwards to its own GameEditor method.
            Register("beginAgentMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "beginAgentMatch", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("BeginAgentMatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "beginAgentMatch", error = "no-method" };
                return method.Invoke(editor, null);
            });

            Register("stopAgentMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "stopAgentMatch", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("StopAgentMatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "stopAgentMatch", error = "no-method" };
                return method.Invoke(editor, null);
            });

            Register("getAgentMatchState", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "getAgentMatchState", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("GetAgentMatchStateCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "getAgentMatchState", error = "no-method" };
                return method.Invoke(editor, null);
            });

            Register("spawnBotsVsDummy", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "spawnBotsVsDummy", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("SpawnBotsVsDummyCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "spawnBotsVsDummy", error = "no-method" };
                // Same optional-parameter pattern as spawnBotTeamMatch, so the game method's
                // default applies.
                return method.Invoke(editor, new object[] { Type.Missing });
            });

            Register("getBotState", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "getBotState", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("GetBotStateCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "getBotState", error = "no-method" };
                return method.Invoke(editor, null);
            });

            // -------------------- GameManager instance -----
            // LeaveRoom(bool switchTeam): false leaves the room, true leaves to switch team.
            Register("leaveRoomNow", () =>
            {
                // Calling GetGameManager first also fills _leaveRoomMethod, which the next check
                // reads.
                object mgr = GetGameManager();
                if (mgr == null) return new { ok = false, cheat = "leaveRoomNow", error = "no-gamemanager" };
                if (_leaveRoomMethod == null) return new { ok = false, cheat = "leaveRoomNow", error = "no-method" };
                // Whatever LeaveRoom returns is dropped, and ok only means that the call returned
                // without throwing.
                _leaveRoomMethod.Invoke(mgr, new object[] { false });
                return new { ok = true, cheat = "leaveRoomNow" };
            });

            Register("switchTeam", () =>
            {
                object mgr = GetGameManager();
                if (mgr == null) return new { ok = false, cheat = "switchTeam", error = "no-gamemanager" };
                if (_leaveRoomMethod == null) return new { ok = false, cheat = "switchTeam", error = "no-method" };
                // Same LeaveRoom call with true. Both handlers share the single cached MethodInfo.
                _leaveRoomMethod.Invoke(mgr, new object[] { true });
                return new { ok = true, cheat = "switchTeam" };
            });

            // -------------------- GameEditor: network peers ------------------
            Register("spawnNetworkBot", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "spawnNetworkBot", error = "no-editor" };
                // Resolved fresh on each call, and the editor method's return value is returned as
                // is.
                MethodInfo method = _editorType.GetMethod("SpawnNetworkBotCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "spawnNetworkBot", error = "no-method" };
                return method.Invoke(editor, null);
            });

            Register("pingPeer", () =>
            {
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "pingPeer", error = "no-editor" };
                MethodInfo method = _editorType.GetMethod("PingPeerCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "pingPeer", error = "no-method" };
                return method.Invoke(editor, null);
            });

            // -------------------- Game state readback
            // Summarizes Game.otherPlayers by actor ID and nickname so duplicate seats show up.
            Register("getRosterCount", () =>
            {
                // GetGame must run before the field check, because it is what fills
                // _gameOtherPlayersField.
                object game = GetGame();
                if (game == null) return new { ok = false, cheat = "getRosterCount", error = "no-game" };
                if (_gameOtherPlayersField == null)
                    return new { ok = false, cheat = "getRosterCount", error = "no-otherplayers-field" };
                // The as cast yields null for a null value or a non-enumerable one, and an empty
                // roster is then summarized.
                System.Collections.IEnumerable list =
                    _gameOtherPlayersField.GetValue(game) as System.Collections.IEnumerable;
                var roster = new List<(int actorID, bool isBot, string nickname)>();
                if (list != null)
                {
                    foreach (object player in list)
                    {
                        // Null entries are skipped and are not counted in any total.
                        if (player == null) continue;
                        Type pt = player.GetType();
                        // Each handle is looked up only while it is still null. Once the first
                        // player has set it, later players reuse it whatever their runtime type.
                        if (_playerActorIdField == null) _playerActorIdField = pt.GetField("actorID",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (_playerIsBotField == null) _playerIsBotField = pt.GetField("isBot",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (_playerNicknameField == null) _playerNicknameField = pt.GetField("nickname",
                            BindingFlags.Public | BindingFlags.Instance);
                        // An absent actorID field or a null value gives 0, an absent isBot gives
                        // false, and an absent nickname gives "". For example, a player with
                        // actorID 5, isBot true and nickname "Bot1" becomes the tuple (5, true,
                        // "Bot1").
                        int actorId = _playerActorIdField != null
                            ? (int)(_playerActorIdField.GetValue(player) ?? 0)
                            : 0;
                        bool isBot = _playerIsBotField != null &&
                                     (bool)(_playerIsBotField.GetValue(player) ?? false);
                        string nickname = _playerNicknameField != null
                            ? _playerNicknameField.GetValue(player) as string ?? ""
                            : "";
                        roster.Add((actorId, isBot, nickname));
                    }
                }
                // Only Game.otherPlayers is read here. getRoster also includes the player held in
                // _client.
                RosterSummary.Result summary = RosterSummary.Summarize(roster);
                return new
                {
                    ok = true,
                    cheat = "getRosterCount",
                    total = summary.total,
                    humans = summary.humans,
                    bots = summary.bots,
                    distinctActors = summary.distinctActors,
                    hasDuplicateActor = summary.hasDuplicateActor,
                    distinctNames = summary.distinctNames,
                    hasDuplicateName = summary.hasDuplicateName,
                };
            });

            // Sets GameEditor.dbResultsScreen, then sorts the player list and shows the results
            // screen through GameManager.
            Register("debugShowResults", () =>
            {
                // Both the editor and GameManager must be live. The GameManager check also
                // guarantees that _gameManagerType is resolved for the lookups below.
                object editor = GetEditor();
                if (editor == null) return new { ok = false, cheat = "debugShowResults", error = "no-editor" };
                object mgr = GetGameManager();
                if (mgr == null) return new { ok = false, cheat = "debugShowResults", error = "no-gamemanager" };
                FieldInfo dbResultsField = _editorType.GetField("dbResultsScreen",
                    BindingFlags.Public | BindingFlags.Instance);
                if (dbResultsField == null) return new { ok = false, cheat = "debugShowResults", error = "no-dbresultsscreen-field" };
                // The flag is set before the sort and show calls, so those calls run with it
                // already true.
                dbResultsField.SetValue(editor, true);
                MethodInfo sortMethod = _gameManagerType.GetMethod("sortThePlayerList",
                    BindingFlags.Public | BindingFlags.Instance);
                // A missing sort or show method is skipped through ?. and the handler still
                // reports ok.
                sortMethod?.Invoke(mgr, null);
                MethodInfo showMethod = _gameManagerType.GetMethod("doShowResults",
                    BindingFlags.Public | BindingFlags.Instance);
                showMethod?.Invoke(mgr, new object[] { "QA: results screen probe" });
                return new { ok = true, cheat = "debugShowResults" };
            });

            Register("getResultsState", () =>
            {
                object game = GetGame();
                if (game == null) return new { ok = false, cheat = "getResultsState", error = "no-game" };
                Type gt = game.GetType();
                // ToString gives the value's text, such as an enum member name. The result is
                // "unknown" when the field or its value is missing.
                string gameState = gt.GetField("gameState",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(game)?.ToString() ?? "unknown";
                // -1.0 marks a missing field or a null value. A missing winningTeam likewise
                // becomes "".
                double curTimeLeft = (double)(gt.GetField("curTimeLeft",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(game) ?? -1.0);
                string winningTeam = (string)(gt.GetField("winningTeam",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(game) ?? "");
                // ResultsScreen is found by simple name through FindTypeByName, so no namespace is
                // assumed. That lookup is cached, including when it misses.
                UnityEngine.MonoBehaviour resultsScreen = FindTypeByName("ResultsScreen")?.GetField("s",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as UnityEngine.MonoBehaviour;
                // resultsScreenActive is false whenever the screen does not exist.
                // activeInHierarchy also requires every parent object to be active.
                return new
                {
                    ok = true,
                    cheat = "getResultsState",
                    gameState,
                    curTimeLeft,
                    winningTeam,
                    resultsScreenExists = resultsScreen != null,
                    resultsScreenActive = resultsScreen != null && resultsScreen.gameObject.activeInHierarchy,
                };
            });

            // Projectile-observation read-back from mgProjectile's static QA fields.
            Register("getShellProbe", () =>
            {
                // Cached by FindTypeByName, so a missing type keeps returning this error for the
                // rest of the domain's life.
                Type t = FindTypeByName("mgProjectile");
                if (t == null) return new { ok = false, cheat = "getShellProbe", error = "no-mgprojectile-type" };
                // Each static field is read on its own. A missing field gives -1 for the float
                // values and 0 for the counters, instead of an error.
                float travel = (float)(t.GetField("lastTravelDist",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? -1.0f);
                float fireTime = (float)(t.GetField("lastFireTime",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? -1.0f);
                int count = (int)(t.GetField("qaFireCount",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? 0);
                int explodeCount = (int)(t.GetField("qaExplodeCount",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? 0);
                // age is measured on Unity's scene clock. For example, lastFireTime 10.0 and
                // Time.time 12.5 give 2.5 seconds, while an unrecorded fire of -1 gives -1 rather
                // than a meaningless age.
                return new { ok = true, cheat = "getShellProbe",
                             lastTravelDist = travel,
                             age = fireTime < 0.0f ? -1.0f : UnityEngine.Time.time - fireTime,
                             count, explodeCount };
            });

            Register("getRoster", () =>
            {
                object game = GetGame();
                if (game == null) return new { ok = false, cheat = "getRoster", error = "no-game" };
                // _gameOtherPlayersField is only known after the GetGame call above has resolved
                // Game.
                if (_gameOtherPlayersField == null)
                    return new { ok = false, cheat = "getRoster", error = "no-otherplayers-field" };
                var entries = new List<object>();
                var roster = new List<(int actorID, bool isBot, string nickname)>();

                // The local function writes to both entries and roster, adding one row to each per
                // player, so count and the summary describe the same set of players.
                void Describe(object player)
                {
                    if (player == null) return;
                    Type pt = player.GetType();
                    if (_playerActorIdField == null) _playerActorIdField = pt.GetField("actorID",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_playerIsBotField == null) _playerIsBotField = pt.GetField("isBot",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_playerNicknameField == null) _playerNicknameField = pt.GetField("nickname",
                        BindingFlags.Public | BindingFlags.Instance);
                    // teamName and isClient are cached only by this handler. They share the
                    // first-player lookup rule with the other player fields.
                    if (_playerTeamNameField == null) _playerTeamNameField = pt.GetField("teamName",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_playerIsClientField == null) _playerIsClientField = pt.GetField("isClient",
                        BindingFlags.Public | BindingFlags.Instance);
                    int actorId = _playerActorIdField != null
                        ? (int)(_playerActorIdField.GetValue(player) ?? 0)
                        : 0;
                    bool isBot = _playerIsBotField != null &&
                                 (bool)(_playerIsBotField.GetValue(player) ?? false);
                    bool isClient = _playerIsClientField != null &&
                                    (bool)(_playerIsClientField.GetValue(player) ?? false);
                    string nickname = _playerNicknameField != null
                        ? _playerNicknameField.GetValue(player) as string ?? ""
                        : "";
                    string teamName = _playerTeamNameField != null
                        ? _playerTeamNameField.GetValue(player) as string ?? ""
                        : "";
                    entries.Add(new
                    {
                        actorID = actorId,
                        nickname,
                        teamName,
                        isBot,
                        isClient,
                    });
                    roster.Add((actorId, isBot, nickname));
                }

                FieldInfo clientField = _gameClientField;
                // The client is described first, so it becomes the first entry when present. A
                // null client is skipped inside Describe.
                Describe(clientField?.GetValue(game));
                System.Collections.IEnumerable list =
                    _gameOtherPlayersField.GetValue(game) as System.Collections.IEnumerable;
                if (list != null)
                    foreach (object player in list)
                        Describe(player);

                // count includes the client row. For example, a client plus three other players
                // gives 4.
                RosterSummary.Result summary = RosterSummary.Summarize(roster);
                return new
                {
                    ok = true,
                    cheat = "getRoster",
                    count = entries.Count,
                    players = entries,
                    distinctActors = summary.distinctActors,
                    hasDuplicateActor = summary.hasDuplicateActor,
                    distinctNames = summary.distinctNames,
                    hasDuplicateName = summary.hasDuplicateName,
                };
            });

            // -------------------- MainMenu / CanvasGame flow
            Register("loadChosenMap", () =>
            {
                // MainMenu is resolved on every call and never cached in a field, unlike the Get*
                // helpers.
                Type menuType = ResolveType("Zalritor.MainMenu");
                if (menuType == null) return new { ok = false, cheat = "loadChosenMap", error = "no-mainmenu-type" };
                object menu = menuType.GetField("s", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (menu == null) return new { ok = false, cheat = "loadChosenMap", error = "no-mainmenu-instance" };
                MethodInfo method = menuType.GetMethod("loadChosenMap", BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "loadChosenMap", error = "no-method" };
                method.Invoke(menu, null);
                return new { ok = true, cheat = "loadChosenMap" };
            });

            // Picks the red team, but only while the team picker panel is shown.
            Register("chooseTeamRed", () =>
            {
                Type canvasType = ResolveType("Zalritor.CanvasGame");
                if (canvasType == null) return new { ok = false, cheat = "chooseTeamRed", error = "no-canvasgame-type" };
                object canvas = canvasType.GetField("s", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (canvas == null) return new { ok = false, cheat = "chooseTeamRed", error = "no-canvasgame-instance" };
                MethodInfo method = canvasType.GetMethod("chooseTeam", BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "chooseTeamRed", error = "no-method" };
                UnityEngine.GameObject panel = canvasType.GetField("chooseTeamPanel",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(canvas) as UnityEngine.GameObject;
                // A hidden or missing picker is reported as ok with a note rather than as an
                // error, and chooseTeam is not called in that case.
                if (panel == null || !panel.activeInHierarchy)
                    return new { ok = true, cheat = "chooseTeamRed", team = "red", note = "picker-not-shown" };
                method.Invoke(canvas, new object[] { "red" });
                // note is set explicitly to null so that both success results carry the same
                // members.
                return new { ok = true, cheat = "chooseTeamRed", team = "red", note = (string)null };
            });

            // MainMenu.createRoom(int numLevel) with the first map index.
            Register("createRoom", () =>
            {
                Type menuType = ResolveType("Zalritor.MainMenu");
                if (menuType == null) return new { ok = false, cheat = "createRoom", error = "no-mainmenu-type" };
                object menu = menuType.GetField("s", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (menu == null) return new { ok = false, cheat = "createRoom", error = "no-mainmenu-instance" };
                // The signature filter selects the overload that takes exactly one int, so other
                // createRoom overloads do not make the lookup ambiguous.
                MethodInfo method = menuType.GetMethod("createRoom",
                    BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null);
                if (method == null) return new { ok = false, cheat = "createRoom", error = "no-method" };
                int numLevel = ResolveFirstBuildEnabledMapIndex();
                method.Invoke(menu, new object[] { numLevel });
                return new { ok = true, cheat = "createRoom", numLevel };
            });

            // MainMenu.JoinRoomByName(roomId, mapName, minLevel, maxLevel) on a room chosen from
            // the Photon room list by RoomListSelector.
            Register("joinListedRoom", () =>
            {
                Type menuType = ResolveType("Zalritor.MainMenu");
                if (menuType == null) return new { ok = false, cheat = "joinListedRoom", error = "no-mainmenu-type" };
                object menu = menuType.GetField("s", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (menu == null) return new { ok = false, cheat = "joinListedRoom", error = "no-mainmenu-instance" };
                MethodInfo method = menuType.GetMethod("JoinRoomByName", BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return new { ok = false, cheat = "joinListedRoom", error = "no-method" };
                // Reads the room list that Photon currently holds on this client. A null list ends
                // the cheat before any selection happens.
                RoomInfo[] rooms = PhotonNetwork.GetRoomList();
                if (rooms == null) return new { ok = false, cheat = "joinListedRoom", error = "no-rooms" };
                var candidates = new List<RoomListSelector.Candidate>(rooms.Length);
                foreach (RoomInfo room in rooms)
                {
                    if (room == null) continue;
                    // mapName is null when levelName is absent or is not a string. Through AsInt,
                    // minLevel falls back to 0 and maxLevel to -1 when missing or unparseable.
                    candidates.Add(new RoomListSelector.Candidate
                    {
                        roomId = room.Name,
                        mapName = room.CustomProperties["levelName"] as string,
                        minLevel = AsInt(room.CustomProperties["minLevel"], 0),
                        maxLevel = AsInt(room.CustomProperties["maxLevel"], -1),
                        playerCount = room.PlayerCount,
                    });
                }
                // Null when the client is not in a room. RoomListSelector receives it either way.
                string currentRoom = PhotonNetwork.room?.Name;
                // On failure, the selector's reason string becomes the error, together with the
                // number of candidate rooms seen.
                if (!RoomListSelector.TrySelect(candidates, currentRoom, out RoomListSelector.Candidate chosen, out string selectReason))
                    return new
                    {
                        ok = false,
                        cheat = "joinListedRoom",
                        error = selectReason,
                        rooms = candidates.Count,
                        currentRoom,
                    };
                // The argument order must match JoinRoomByName's parameters: room ID, map name,
                // minimum level, maximum level.
                method.Invoke(menu, new object[] { chosen.roomId, chosen.mapName, chosen.minLevel, chosen.maxLevel });
                return new
                {
                    ok = true,
                    cheat = "joinListedRoom",
                    roomId = chosen.roomId,
                    mapName = chosen.mapName,
                    playerCount = chosen.playerCount,
                    rooms = candidates.Count,
                };
            });

            // -------------------- Chat
            Register("getChatState", () =>
            {
                object chat = GetChat();
                if (chat == null) return new { ok = false, cheat = "getChatState", error = "no-chat" };
                // The as cast gives null when the field is absent or holds a different collection
                // type, which is reported as no-messages-field.
                System.Collections.Generic.List<string> messages = _chatMessagesField?.GetValue(chat) as System.Collections.Generic.List<string>;
                if (messages == null) return new { ok = false, cheat = "getChatState", error = "no-messages-field" };
                // An empty list reports "" as the last message instead of indexing past the end.
                return new
                {
                    ok = true,
                    cheat = "getChatState",
                    messageCount = messages.Count,
                    lastMessage = messages.Count > 0 ? messages[messages.Count - 1] : "",
                };
            });

            // Types a probe message into the chat input field and calls mgChat.SendChat with
            // the first message kind.
            Register("sendChat", () =>
            {
                object chat = GetChat();
                if (chat == null) return new { ok = false, cheat = "sendChat", error = "no-chat" };
                // Both handles were filled by the GetChat call above.
                if (_chatInputField == null || _chatSendMethod == null)
                    return new { ok = false, cheat = "sendChat", error = "no-send-path" };
                object typedField = _chatInputField.GetValue(chat);
                if (typedField == null) return new { ok = false, cheat = "sendChat", error = "no-inputfield" };
                // text is looked up on the runtime type of the input object, so any component with
                // a public text property works here.
                PropertyInfo textProp = typedField.GetType().GetProperty("text",
                    BindingFlags.Public | BindingFlags.Instance);
                if (textProp == null) return new { ok = false, cheat = "sendChat", error = "no-text-prop" };
                // The probe text is written into the input before SendChat is invoked.
                textProp.SetValue(typedField, "qa-probe-chat");
                ParameterInfo[] sendParams = _chatSendMethod.GetParameters();
                // When SendChat takes a single enum parameter, Enum.ToObject builds the value
                // whose number is 0. Otherwise a boxed int 0 is passed as the single argument.
                object chatMsgZero = sendParams.Length == 1 && sendParams[0].ParameterType.IsEnum
                    ? Enum.ToObject(sendParams[0].ParameterType, 0)
                    : (object)0;
                _chatSendMethod.Invoke(chat, new object[] { chatMsgZero });
                return new { ok = true, cheat = "sendChat" };
            });

            // Live-scene tank inventory: every mgNetPlayer and the owner ID of its PhotonView,
            // so duplicate tanks for one owner are reported.
            Register("getSceneTankCount", () =>
            {
                Type tankType = GetNetPlayerType();
                if (tankType == null) return new { ok = false, cheat = "getSceneTankCount", error = "no-netplayer-type" };
                Type viewType = GetPhotonViewType();
                if (viewType == null) return new { ok = false, cheat = "getSceneTankCount", error = "no-photonview-type" };
                // FindObjectsSortMode.None returns the matches in no particular order. This
                // overload leaves out inactive objects.
                UnityEngine.Object[] instances = UnityEngine.Object.FindObjectsByType(tankType,
                    UnityEngine.FindObjectsSortMode.None);
                if (instances == null) return new { ok = false, cheat = "getSceneTankCount", error = "find-failed" };
                PropertyInfo ownerProp = viewType.GetProperty("owner",
                    BindingFlags.Public | BindingFlags.Instance);
                // The owner ID field is cached only for this call, taken from the first owner
                // object that has one.
                FieldInfo playerIdField = null;
                var ownerIds = new List<int>();
                int actorlessInstanceCount = 0;
                for (int i = 0; i < instances.Length; i++)
                {
                    UnityEngine.Component comp = instances[i] as UnityEngine.Component;
                    if (comp == null) continue;
                    UnityEngine.Component view = comp.GetComponent(viewType);
                    // No PhotonView, no owner property, or a null owner all leave ownerId at 0.
                    object player = view != null ? ownerProp?.GetValue(view) : null;
                    int ownerId = 0;
                    if (player != null)
                    {
                        if (playerIdField == null)
                            playerIdField = player.GetType().GetField("ID",
                                BindingFlags.Public | BindingFlags.Instance);
                        if (playerIdField != null)
                            ownerId = (int)(playerIdField.GetValue(player) ?? 0);
                    }
                    // Only positive IDs count as owner-bound. Every other instance is counted as
                    // actorless.
                    if (ownerId > 0) ownerIds.Add(ownerId);
                    else actorlessInstanceCount++;
                }
                // For example, owner IDs [1, 2, 2] plus one actorless tank give instanceCount 4,
                // ownerBoundCount 3, distinctTanks 2 and duplicateTanksFound true.
                int distinctTanks = new System.Collections.Generic.HashSet<int>(ownerIds).Count;
                bool duplicateTanksFound = ownerIds.Count != distinctTanks;
                return new
                {
                    ok = true,
                    cheat = "getSceneTankCount",
                    instanceCount = instances.Length,
                    ownerBoundCount = ownerIds.Count,
                    actorlessInstanceCount = actorlessInstanceCount,
                    distinctTanks = distinctTanks,
                    duplicateTanksFound = duplicateTanksFound,
                };
            });

            // -------------------- Pause menu
            Register("openPauseMenu", () =>
            {
                object pauseMenu = GetPauseMenuPanel();
                if (pauseMenu == null) return new { ok = false, cheat = "openPauseMenu", error = "no-pausemenupanel" };
                // GetPauseMenuPanel caches both pause-menu methods. Each handler checks only the
                // one it calls.
                if (_pauseMenuOpenMethod == null) return new { ok = false, cheat = "openPauseMenu", error = "no-method" };
                _pauseMenuOpenMethod.Invoke(pauseMenu, null);
                return new { ok = true, cheat = "openPauseMenu" };
            });

            Register("returnToLobby", () =>
            {
                object pauseMenu = GetPauseMenuPanel();
                if (pauseMenu == null) return new { ok = false, cheat = "returnToLobby", error = "no-pausemenupanel" };
                // Like openPauseMenu, whatever the method returns is discarded and ok means it did
                // not throw.
                if (_pauseMenuReturnToLobbyMethod == null) return new { ok = false, cheat = "returnToLobby", error = "no-method" };
                _pauseMenuReturnToLobbyMethod.Invoke(pauseMenu, null);
                return new { ok = true, cheat = "returnToLobby" };
            });

            Register("quitGame", () =>
            {
                // Application.Quit only requests shutdown and is ignored in the Unity editor, so
                // the handler still returns. quitIssued reports the request, not that the process
                // ended.
                UnityEngine.Application.Quit();
                return new { ok = true, cheat = "quitGame", quitIssued = true };
            });
        }
    }
}
