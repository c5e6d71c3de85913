// Stand-in for Unity's engine: Instantiate — clones a GameObject hierarchy (or a ScriptableObject)
// and remaps the references that pointed inside the original to the clone.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                Serializer.CopyState(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }

            // An original that is not a ScriptableObject, GameObject or component fails this cast
            // with an exception, whereas Unity's Instantiate also copies other objects such as
            // materials.
            GameObject sourceRoot = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject cloneRoot = null;
            Engine.Deferred(() =>
            {
                cloneRoot = CloneObjects(sourceRoot, map);
                foreach (var pair in map)
                    if (pair.Key is Component c && !(c is Transform))
                        Serializer.CopyState(c, pair.Value, map);
                cloneRoot.name = sourceRoot.name + "(Clone)";
                Transform t = cloneRoot.transform;
                if (parent != null) t.SetParent(parent, worldSpace);
                if (position.HasValue) t.position = position.Value;
                if (rotation.HasValue) t.rotation = rotation.Value;
            });
            return original is GameObject ? cloneRoot : map[original];
        }

        private static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType());
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.tag = source.tag;
            clone.layer = source.layer;
            map[source] = clone;
            map[source.transform] = clone.transform;
            Serializer.CopyState(source.transform, clone.transform, map);
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                map[c] = Engine.AttachComponent(clone, c.GetType(), false);
            }
            foreach (Transform child in source.transform.m_Children)
                CloneObjects(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }
    }
}
