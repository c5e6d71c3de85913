using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalritor.UI.Modal
{
    /// <summary>
    /// A modal panel: while it is open the canvas groups under it take no input, keyboard focus stays
    /// inside it, and (unless it lets gameplay input through) gameplay input is blocked. Scopes stack;
    /// closing one restores the groups and the selection it found.
    /// </summary>
    public sealed class UiModalScope
    {
        static readonly List<UiModalScope> openScopes = new List<UiModalScope>();

        readonly GameObject panel;
        readonly List<(CanvasGroup group, bool interactable, bool blocksRaycasts)> blocked = new List<(CanvasGroup, bool, bool)>();
        readonly GameObject previousSelection;
        readonly bool allowsGameplayInput;
        GameObject focus;

        public bool IsClosed { get; private set; }
        public bool IsTop => !IsClosed && openScopes.Count > 0 && openScopes[openScopes.Count - 1] == this;

        /// <summary>True while an open scope blocks gameplay input.</summary>
        internal static bool BlocksGameplay
        {
            get
            {
                foreach (UiModalScope scope in openScopes.ToArray())
                {
                    if (!scope.panel) scope.Close();   // its panel was destroyed without closing it
                    else if (!scope.allowsGameplayInput && scope.panel.activeInHierarchy) return true;
                }
                return false;
            }
        }

        UiModalScope(GameObject panel, GameObject focus, bool allowsGameplayInput)
        {
            this.panel = panel;
            this.focus = focus;
            this.allowsGameplayInput = allowsGameplayInput;
            previousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        }

        public static UiModalScope Open(GameObject panel, IEnumerable<CanvasGroup> underlyingGroups, GameObject focus = null, bool allowsGameplayInput = false)
        {
            var scope = new UiModalScope(panel, focus, allowsGameplayInput);
            if (underlyingGroups != null)
            {
                foreach (CanvasGroup group in underlyingGroups)
                {
                    if (!group) continue;
                    scope.blocked.Add((group, group.interactable, group.blocksRaycasts));
                    group.interactable = false;
                    group.blocksRaycasts = false;
                }
            }
            openScopes.Add(scope);
            scope.Select(focus);
            return scope;
        }

        /// <summary>The active canvas groups that are neither in the panel nor above it.</summary>
        public static CanvasGroup[] FindUnderlyingCanvasGroups(GameObject panel)
        {
            var groups = new List<CanvasGroup>();
            foreach (CanvasGroup group in Object.FindObjectsOfType<CanvasGroup>())
            {
                if (!group.gameObject.activeInHierarchy) continue;
                if (IsUnder(group.transform, panel.transform) || IsUnder(panel.transform, group.transform)) continue;
                groups.Add(group);
            }
            return groups.ToArray();
        }

        public static void MoveTopFocus(GameObject target)
        {
            if (openScopes.Count > 0) openScopes[openScopes.Count - 1].MoveFocus(target);
        }

        public void MoveFocus(GameObject target)
        {
            if (IsClosed) return;
            focus = target;
            if (IsTop) Select(target);
        }

        /// <summary>Brings the selection back inside the panel when it has wandered off.</summary>
        public void MaintainFocus()
        {
            if (!IsTop || EventSystem.current == null) return;
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (selected == null || !IsUnder(selected.transform, panel.transform)) Select(focus);
        }

        /// <summary>Closes the scope; false when it was already closed.</summary>
        public bool Close()
        {
            if (IsClosed) return false;
            IsClosed = true;
            openScopes.Remove(this);
            foreach (var (group, interactable, blocksRaycasts) in blocked)
            {
                if (!group) continue;
                group.interactable = interactable;
                group.blocksRaycasts = blocksRaycasts;
            }
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(previousSelection);
            return true;
        }

        void Select(GameObject target)
        {
            if (target != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
        }

        static bool IsUnder(Transform child, Transform parent)
        {
            for (Transform t = child; t != null; t = t.parent)
                if (t == parent) return true;
            return false;
        }
    }

    /// <summary>Whether gameplay input (driving, aiming, firing) is blocked right now: a blocking modal is
    /// open, or the chat input has the keyboard.</summary>
    public static class GameplayInputGate
    {
        public static bool IsBlockedForCurrentGame => UiModalScope.BlocksGameplay || (Game.s != null && Game.s.isChatFocused);
    }
}
