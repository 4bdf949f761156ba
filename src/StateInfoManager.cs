/*
 * Keeps a map from tag to StateInfo for one PlayableGraph and binds each tag to a resource ID or
 * an AnimationClip. CustomAnimationPlayable reads states through the indexer to validate tags,
 * find their playables and register load callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace AnimationComponent
{
    internal class StateInfoManager : IAnimationBinder
    {
        private StateInfo _current;
        private PlayableGraph _graph;
        private Dictionary<string, StateInfo> states = new Dictionary<string, StateInfo>();

        public StateInfoManager(PlayableGraph graph)
        {
            _graph = graph;
        }

        public StateInfo this[string tag]
        {
            get
            {
                // Null or empty tags and unknown tags give null instead of throwing.
                if (String.IsNullOrEmpty(tag) || !states.ContainsKey(tag))
                {
                    return null;
                }
                return states[tag];
            }
        }

        public bool Bind(string tag, string resID)
        {
            if ( String.IsNullOrEmpty(tag) || String.IsNullOrEmpty(resID))
            {
                return false;
            }
            StateInfo info;
            // An already bound tag keeps its StateInfo and only has its source replaced; a new tag
            // gets a StateInfo built on the shared graph.
            if (!states.TryGetValue(tag, out info) || info == null)
            {
                var data = AnimationInfo.Create(tag, resID);
            states[tag] = StateInfo.Create(data, _graph);
            }
            else
            {
                info.Replace(resID);
            
            }
            return true;
        }
        public bool Bind(string tag, AnimationClip clip)
        {
            if (String.IsNullOrEmpty(tag) || clip == null)
            {
                return false;
            }
            
            StateInfo info;
            if (!states.TryGetValue(tag, out info) || info == null)
            {
                var data = AnimationInfo.Create(tag, clip);
                states[tag] = StateInfo.Create(data, _graph);
            }
            else
            {
                info.Replace(clip);
            }
            return true;
        }

        public bool IsBind(string tag)
        {
            if (String.IsNullOrEmpty(tag))
            {
                return false;
            }

            StateInfo info;
            return states.TryGetValue(tag, out info) && info != null;
        }

        public bool IsBindComplete(string tag, Action<bool> callback)
        {
            if (String.IsNullOrEmpty(tag) || !states.ContainsKey(tag))
            {
                callback?.Invoke(false);
                return false;
            }
            var state = states[tag];
            if (state == null)
            {
                callback?.Invoke(false);
                return false;

            }

            // A loaded state answers true at once; otherwise the callback waits for the load. A
            // missing tag answers false at once and is the only case returning false.
            if (state.IsLoaded())
            {
                callback?.Invoke(true);
            }
            else
            {
                state.AddLoadOnceCallback(state.info.resID, callback);
            }
            return true;
        }


    }

}
