/*
 * Attaches or fetches the AnimationComponent on a GameObject, calls internal static methods of
 * Unity's animation assembly by reflection, and fills AnimationInfo.clip through ResFactory with a
 * shared loader. The loader first looks up a file path for the resource ID; when none comes back
 * it asks ResFactory for the asset file and loads from its local path. Every route, success or
 * error, ends by calling the weakly held Action<string> with the resource ID, so the caller finds
 * out through info.clip being set or still null.
 */
using System.Reflection;
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using VLResFactory;

namespace AnimationComponent {
    public static class AnimationHelper {
        static Assembly _asm;

        /// <summary>
        /// Reuses a component found anywhere under go; otherwise adds one to go itself, initialised
        /// with the first Animator found in go or its children, and returns null when there is no
        /// Animator.
        /// </summary>
        public static IAnimation Create(GameObject go) {
            IAnimation ret = go.GetComponentInChildren<AnimationComponent>();
            if (ret == null) {
                var animator = go.GetComponentInChildren<Animator>();
                if (animator != null) {
                    var com = go.AddComponent<AnimationComponent>();
                    com.Init(animator);
                    ret = com;
                }
            }
            return ret;
        }

        /// <summary>
        /// Never creates a component; it re-runs Init on an existing one, which does nothing unless
        /// Destroy has reset it.
        /// </summary>
        public static IAnimation Get(GameObject go) {
            var ret = go.GetComponentInChildren<AnimationComponent>();
            if (ret != null) {
                var animator = go.GetComponentInChildren<Animator>();
                if (animator != null) {
                    ret.Init(animator);
                }
            }
            return ret;
        }

        /// <summary>
        /// Lazily caches the assembly that defines AnimationClipPlayable, where the reflected
        /// internal types are looked up.
        /// </summary>
        static Assembly asm
        {
            get
            {
                if (_asm == null)
                {
                    _asm = Assembly.GetAssembly(typeof(AnimationClipPlayable));
                }
                return _asm;
            }
        }
        /// <summary>
        /// Any failure, such as an unknown type (GetType returns null), a missing non-public static
        /// method or an exception from the call, is caught and reported as false with ret set to
        /// null.
        /// </summary>
        internal static bool CallInnerStaticFunc(string className, string methodName, object[] args, out object ret) {
            try {
                var type = asm.GetType(className);
                var method = type.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static);
                ret = method.Invoke(null, args);
                return true;
            }
            catch (System.Exception) {
                ret = null;
                return false;
            }
        }

        internal static void SyncUpdateAndTimeMode(this PlayableGraph graph, Animator animator) {
            object[] args = { graph, animator };
            object ret;
            // The result is discarded, so a failed reflective call has no visible effect.
            CallInnerStaticFunc("UnityEngine.Animations.AnimationPlayableGraphExtensions", "InternalSyncUpdateAndTimeMode", args, out ret);
        }

        public static bool CrossPlay(this IAnimation anim, string tag, float time = 0.1f) {
            if (anim != null) {
                // The time argument goes to the delay overload of Play; a null anim gives false.
                return anim.Play(tag, time);
            }
            return false;
        }

    }
    internal class AnimationClipLoader {
        static AnimationClipLoader _instance = null;
        public static AnimationClipLoader GetLoader() {
            if (_instance == null) {
                _instance = new AnimationClipLoader();
            }
            return _instance;
        }

        /// <summary>
        /// A clip that is already present reports back at once with no loading.
        /// </summary>
        public void Load(AnimationInfo info, WeakReference reference) {
            if (info.clip != null) {
                reference?.Invoke(info.resID);
                return;
            }
            System.Action<string> load = (string path) => {
                ResFactory.Instance.LoadResByPath(LoaderResType.Rest_AnimationClip, path, downloadInfo => {

                    if (string.IsNullOrEmpty(downloadInfo.errorMsg)) {
                        // If the loaded asset is not an AnimationClip the cast leaves info.clip
                        // null, which the callback side treats as a failed load.
                        info.clip = downloadInfo.Get() as AnimationClip;
                    } else {
                        Debug.LogError(downloadInfo.errorMsg + "--- load clip: " + info.resID);
                    }

                    // Runs on both the success and error branches, so the caller is always
                    // notified once the load attempt ends.
                    reference?.Invoke(info.resID);
                }, null, false);
            };
            var tempPath = ResFactory.Instance.GetFilePathByResourceId(info.resID, "", "", "");
            if (string.IsNullOrEmpty(tempPath)) {
                ResFactory.Instance.GetAssetFile(info.resID, fileInfo => {
                    if (string.IsNullOrEmpty(fileInfo.Error)) {
                        load(fileInfo.LocalPath);
                    }
                    else {
                        Debug.LogError(fileInfo.Error + "--- download clip: " + info.resID);
                        reference?.Invoke(info.resID);
                    }
                }, null, false, "");
            }
            else {
                load(tempPath);
            }
        }
    }


    public static class HelperExtension {
        /// <summary>
        /// Target is null once the delegate has been collected or is not an Action&lt;string&gt;,
        /// in which case nothing is called.
        /// </summary>
        public static void Invoke(this WeakReference reference, string param) {
            var act = reference.Target as Action<string>;
            if (act == null) return;
            act(param);
        }
    }
}
