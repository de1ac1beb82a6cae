// Stand-in for UnityEngine's animation and UI types (Animation, AnimationClip, RectTransform,
// Canvas, UI.RawImage): not the real engine. Animation keeps its clips and the playing one.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Animation only stores clips and the last name played; Sample is empty, though Unity's
    /// applies the current animation state.
    /// </summary>
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class AnimationClip : Object { public float length { get; set; } = 1f; public WrapMode wrapMode { get; set; } }
    public class AnimationState { public string name { get; internal set; } public AnimationClip clip { get; internal set; } public float time { get; set; } public float speed { get; set; } = 1f; }

    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> _states = new();
        public WrapMode wrapMode { get; set; }
        public AnimationCullingType cullingType { get; set; }
        /// <summary>The clip last played or faded to.</summary>
        public string Playing { get; private set; }
        public AnimationState this[string name] => _states.TryGetValue(name, out AnimationState s) ? s : null;
        public void AddClip(AnimationClip clip, string name) => _states[name] = new AnimationState { name = name, clip = clip };
        public bool Play(string name) { if (!_states.ContainsKey(name)) return false; Playing = name; _states[name].time = 0f; return true; }
        /// <summary>
        /// Ignores fadeLength and switches at once, unlike Unity, which blends over fadeLength
        /// seconds.
        /// </summary>
        public void CrossFade(string name, float fadeLength) => Play(name);
        public void Sample() { }
    }

    public class RectTransform : Transform { public Rect rect { get; set; } = new(0f, 0f, 100f, 100f); }

    public class Canvas : Behaviour { public RenderMode renderMode { get; set; } public Camera worldCamera { get; set; } }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => cam == null ? (Vector2)world : (Vector2)cam.WorldToScreenPoint(world);
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }
}
