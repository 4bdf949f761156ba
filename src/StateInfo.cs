/*
 * AnimationInfo describes a tagged clip, given directly or as a resource ID to load, and StateInfo
 * pairs it with an AnimationClipPlayable in a graph and swaps that clip. Replace with a clip
 * applies it at once through Sync. Replace with a resource ID clears the clip and starts an
 * asynchronous load that ends in OnLoadFinish, which ignores results for superseded IDs, rolls
 * back to the previous ID on failure, or calls Sync on success. Callbacks waiting on a resource ID
 * are kept per ID in onLoadOnces and fired once when that ID finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace AnimationComponent {
    internal class AnimationInfo {
        public string tagName;
        /// <summary>
        /// Defaults to empty so Load reports false when neither a clip nor an ID was given.
        /// </summary>
        public string resID = "";
        public AnimationClip clip;
        public WrapMode mode;
        public float speed = 1f;
        public float length
        {
            get {
                if (clip != null) {
                    return clip.length;
                }
                return 0;
            }
        }

        public bool IsLoaded() {
            return clip != null;
        }

        /// <summary>
        /// Set by Sync to the ID of the clip last applied; OnLoadFinish restores resID from it when
        /// a newer load fails.
        /// </summary>
        internal string currentResID { get; set; }



        /// <summary>
        /// Returns false only when there is no clip and no resID; an existing clip calls finish
        /// synchronously, otherwise the loader holds finish through a WeakReference and calls it
        /// later.
        /// </summary>
        public bool Load(ref Action<string> finish) {
            if (IsLoaded()) {
                finish?.Invoke(resID);
            }
            else {
                if (string.IsNullOrEmpty(resID)) {
                    return false;
                }
                AnimationClipLoader.GetLoader().Load(this, new WeakReference(finish));
            }

            return true;
        }

        public static AnimationInfo Create(string tagName, string resID) {
            AnimationInfo info = new AnimationInfo();
            info.tagName = tagName;
            info.resID = resID;
            return info;
        }

        public static AnimationInfo Create(string tagName, AnimationClip clip) {
            // Goes through the implicit conversion below, so the info holds a copy of the clip,
            // then replaces the tag it set from the clip's name.
            AnimationInfo info = clip;
            info.tagName = tagName;
            return info;
        }

        public static implicit operator AnimationInfo(AnimationClip clip) {
            // Instantiate produces a separate clip object whose name gets a clone suffix, so the
            // original name is copied back.
            var temp = UnityEngine.Object.Instantiate(clip);
            temp.name = clip.name;
            clip = temp;

            AnimationInfo info = new AnimationInfo {
                tagName = clip.name,
                clip = clip,
                mode = clip.wrapMode,
                speed = 1f
            };
            return info;
        }
    }

    internal class StateInfo {
        PlayableGraph _graph;

        public AnimationInfo info;
        public AnimationClipPlayable playable;
        protected Action<string> onLoadFinish;
        protected AnimationClip current {
            get {
                if (playable.IsValid()) {
                    return playable.GetAnimationClip();
                }
                return null;
            }
        }



        protected Dictionary<string, Action<bool>> onLoadOnces = new Dictionary<string, Action<bool>>();
        protected StateInfo() { }


        /// <summary>
        /// Load holds onLoadFinish only weakly, so storing the delegate in this instance keeps it
        /// alive for as long as the StateInfo is reachable.
        /// </summary>
        public static StateInfo Create(AnimationInfo info, PlayableGraph graph) {
            var temp = new StateInfo() { info = info };
            temp.onLoadFinish = temp.OnLoadFinish;
            // With a clip already present, Load runs OnLoadFinish right away while _graph is still
            // unset, so its Sync sees an invalid graph and does nothing; the playable is created
            // below instead.
            if (!info.Load(ref temp.onLoadFinish)) {
                return null;
            }
            temp._graph = graph;
            // For a pending load the playable stays invalid, and IsReady false, until OnLoadFinish
            // succeeds and Sync creates it.
            if (temp.info.IsLoaded()) {
                temp.playable = AnimationClipPlayable.Create(graph, info.clip);
            }
            return temp;
        }
        public bool IsReady() {
            return playable.IsValid();
        }

        public bool IsLoaded() {
            return info.clip != null;
        }

        /// <summary>
        /// With a clip already present the callback fires at once with whether resID is the current
        /// ID and false is returned; an empty resID is dropped by the indexer and the callback is
        /// never stored.
        /// </summary>
        public bool AddLoadOnceCallback(string resID, Action<bool> callback) {
            if (IsLoaded()) {
                callback?.Invoke(resID.Equals(info.resID));
                return false;
            }

            this[resID] += callback;
            return true;
        }

        protected void ClearLoadOnceCallback(string resID) {
            this[resID] = null;
        }

        public bool Replace(AnimationClip clip) {
            // Clearing resID here means a later Replace with any non-empty ID will load even if it
            // equals the old one.
            if (clip != null && clip != info.clip) {
                info.clip = clip;
                info.resID = "";
                Sync();
                return true;
            }
            return false;
        }

        public bool Replace(string resID) {
            // Proceeds for a new ID, or for any ID while the current one is empty; e.g. with resID
            // "a", Replace("a") returns false, but after Replace(clip) has cleared it,
            // Replace("a") loads again.
            if (!string.IsNullOrEmpty(resID) && (!resID.Equals(info.resID) || string.IsNullOrEmpty(info.resID))) {
                info.resID = resID;
                // The clip is cleared so Load always goes to the loader; the playable keeps its
                // old clip until OnLoadFinish calls Sync.
                info.clip = null;
                info.Load(ref onLoadFinish);
                return true;
            }
            return false;
        }

        protected bool Sync() {
            if (_graph.IsValid()) {
                info.currentResID = info.resID;
                var time = 0;
                var isPlaying = false;
                if (playable.IsValid()) {
                    if (current == info.clip) {
                        return true;
                    }

                    // True while the old playable was still running. Because time is always 0, the
                    // new playable always starts from 0.
                    isPlaying = !playable.IsDone();
                    playable.GetGraph().DestroyPlayable(playable);
                }
                playable = AnimationClipPlayable.Create(_graph, info.clip);

                var len = info.length;
                // Callers reach this only after info.clip has been set; a non-looping clip gets a
                // duration equal to its length so IsDone turns true at its end.
                if (!info.clip.isLooping) {
                    playable.SetDuration(len);
                }

                time = isPlaying ? (time >= len ? 0 : time) : 0;
                playable.SetTime(time);
                playable.SetSpeed(info.speed);
                if (!playable.IsDone()) {
                    playable.Play();
                }
                return true;
            }

            return false;
        }

        protected void OnLoadFinish(string resID) {
            // The callbacks for this ID are read and cleared before anything else, so each fires
            // at most once.
            var act = this[resID];
            ClearLoadOnceCallback(resID);
            // A newer Replace has changed the ID since this load began, so the late result is
            // reported as false and leaves state untouched.
            if (resID != info.resID) {
                Debug.Log("this is old replace clip: " + resID);
                act?.Invoke(false);
            }
            else {
                if (info.clip == null) {
                    Debug.Log("Load clip Fail: " + resID);
                    // On failure the ID goes back to the one Sync last applied, and the clip is
                    // recovered from the live playable so info matches what is still playing.
                    info.resID = info.currentResID;
                    if (playable.IsValid()) {
                        info.clip = playable.GetAnimationClip();
                    }
                    
                    act?.Invoke(false);
                }
                else {
                    Sync();
                    act?.Invoke(true);
                }
            }
        }

        /// <summary>
        /// A null or empty key reads as no callbacks and writes are ignored; assigning null keeps
        /// the key with a null value.
        /// </summary>
        protected Action<bool> this[string resID] {
            get {
                if (string.IsNullOrEmpty(resID))
                    return null;

                Action<bool> action;
                onLoadOnces.TryGetValue(resID, out action);
                return action;
            }
            set {
                if (!string.IsNullOrEmpty(resID))
                    onLoadOnces[resID] = value;
            }
        }
    }
}
