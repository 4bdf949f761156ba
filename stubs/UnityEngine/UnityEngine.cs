// Stand-in for the Unity engine (namespace UnityEngine): only the members that src/ calls, plus
// EngineLoop, which plays the engine's part of running frames. It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Playables;

namespace UnityEngine {
    public class Object {
        public string name { get; set; }

        /// <summary>Gives a copy of the object.</summary>
        public static T Instantiate<T>(T original) where T : Object {
            return (T)original.MemberwiseClone();
        }

        /// <summary>Sends OnDestroy to the object's MonoBehaviours, as the engine does.</summary>
        public static void Destroy(GameObject gameObject) {
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToList()) {
                behaviour.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        readonly List<GameObject> children = new List<GameObject>();

        public GameObject(string name, GameObject parent = null) {
            this.name = name;
            parent?.children.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        /// <summary>Looks at the object itself, then its children.</summary>
        public T GetComponentInChildren<T>() where T : class {
            return components.OfType<T>().FirstOrDefault()
                ?? children.Select(child => child.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour {
    }

    /// <summary>
    /// Stands in for the renderer too: shownClips is what the last frame handed it, each clip with
    /// its time and the product of the weights on its path.
    /// </summary>
    public class Animator : Behaviour {
        public IReadOnlyList<(AnimationClip clip, double time, float weight)> shownClips { get; internal set; } = new List<(AnimationClip, double, float)>();
    }

    public enum WrapMode {
        Once,
        Loop,
    }

    public class AnimationClip : Object {
        public float length { get; set; }
        public bool isLooping { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }

        public static void LogError(object message) {
            Console.Error.WriteLine(message);
        }

        public static void LogFormat(string format, params object[] args) {
            Console.WriteLine(format, args);
        }

        /// <summary>The engine pauses its editor here; there is no editor to pause.</summary>
        public static void Break() {
        }
    }

    /// <summary>The engine's frame loop: RunFrame runs one frame of the given length.</summary>
    public static class EngineLoop {
        static readonly List<Action> queued = new List<Action>();

        /// <summary>Queues work for the next frame, before its graphs run.</summary>
        public static void QueueForNextFrame(Action work) {
            queued.Add(work);
        }

        public static void RunFrame(float deltaTime) {
            var work = queued.ToList();
            queued.Clear();
            work.ForEach(action => action());
            PlayableGraph.RunFrame(deltaTime);
        }
    }
}
