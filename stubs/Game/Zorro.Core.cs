// Stand-in for the game's Zorro.Core library: the scene singleton, the asset singleton and the optional value,
// with only the members BingBongAI calls (and the setters a stand-in game needs).
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>The one live component of type T in the scene (the last one awoken), or null.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T s_instance;

        public static T Instance => s_instance;

        protected virtual void Awake() => s_instance = (T)this;
    }

    /// <summary>A game asset of which there is one, made on first use.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject, new()
    {
        private static T s_instance;

        public static T Instance => s_instance ??= ScriptableObject.CreateInstance<T>();
    }

    /// <summary>A value or none.</summary>
    public readonly struct Optionable<T>
    {
        private Optionable(T value) { IsSome = true; Value = value; }

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T>(value);
        public bool IsSome { get; }
        public T Value { get; }
    }
}
