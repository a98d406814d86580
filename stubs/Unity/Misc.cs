// Stand-in for the Unity engine's Resources and RequireComponent, written from this plug-in's
// calls; not the real engine.

using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type: GameObjects and components (active or not) and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object.assets.RemoveAll(w => !w.TryGetTarget(out var o) || !o);
            var assets = Object.assets.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<T>();
            var gameObjects = Scene.Objects().Where(g => g).OfType<T>();
            return gameObjects.Concat(Scene.Find<T>(true)).Concat(assets).ToArray();
        }
    }

    /// <summary>Names the component types a MonoBehaviour needs on its GameObject (read by reflection).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
}
