// Stand-in for the Unity engine's renderers and animation: Renderer, SpriteRenderer, Camera, Animation with clips and events, Animator.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public int sortingOrder { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public class Animator : Behaviour { }

    /// <summary>
    /// Unity's AnimationEvent also has float, int, object-reference and message-option fields. This
    /// stub has only time, function name and string parameter.
    /// </summary>
    public sealed class AnimationEvent
    {
        public float time;
        public string functionName;
        public string stringParameter;
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        internal readonly List<AnimationEvent> m_events = new List<AnimationEvent>();

        public void AddEvent(AnimationEvent evt) { m_events.Add(evt); }
    }

    public class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public float time { get; set; }
        public bool enabled { get; set; }
        public float length { get { return clip.length; } }
    }

    /// <summary>Plays one clip at a time; as time passes its events are sent to the object by name, as the engine does.</summary>
    public class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationState> m_states = new Dictionary<string, AnimationState>();
        private int m_plays;

        public AnimationState this[string name]
        {
            get { return name != null && m_states.TryGetValue(name, out var s) ? s : null; }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            m_states[newName] = new AnimationState { clip = clip, name = newName };
        }

        public bool IsPlaying(string name) { return this[name] != null && this[name].enabled; }

        public bool Play(string animation)
        {
            var state = this[animation];
            if (state == null) return false;
            foreach (var s in m_states.Values) s.enabled = false;
            m_plays++;
            state.time = 0;
            state.enabled = true;
            return true;
        }

        /// <summary>Poses the object at the enabled states' times; there is nothing to draw here.</summary>
        public void Sample() { }

        private void Update()
        {
            foreach (var state in m_states.Values.Where(s => s.enabled).ToList())
            {
                float from = state.time;
                state.time += Time.deltaTime;
                bool ended = state.time >= state.length;
                int plays = m_plays;
                foreach (var evt in state.clip.m_events.Where(e => e.time >= from && (e.time < state.time || ended)).ToList())
                    gameObject.SendMessage(evt.functionName, evt.stringParameter);
                if (ended && plays == m_plays) state.enabled = false;
            }
        }
    }
}
