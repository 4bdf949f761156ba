/*
 * Drives an Animator through a PlayableGraph. Init builds the graph, a StateInfoManager that holds
 * tagged clips, and a CustomAnimationPlayable script behaviour wired to an AnimationPlayableOutput
 * on the animator, and hands the manager to the behaviour. Bind calls go to the manager, while
 * playback and query calls go to the behaviour. Each tag-based Play that succeeds then restarts
 * the graph through ResumGraph. Init must run before any other call, because the graph, manager
 * and behaviour fields are unset until then; Destroy tears the graph down once and lets Init build
 * it again.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using System;


namespace AnimationComponent
{
    internal class AnimationComponent : MonoBehaviour, IAnimation
    {
        PlayableGraph _graph;
        Animator _animator;
        /// <summary>
        /// The behaviour inside the script playable; Init gives it _mgr, so clips bound through
        /// this component are the ones it can play.
        /// </summary>
        CustomAnimationPlayable _playable;
        StateInfoManager _mgr;


        /// <summary>
        /// Guards Init: a second call returns true without building a second graph, until Destroy
        /// clears the flag.
        /// </summary>
        bool _init = false;
        public bool Init(Animator animator) {
            if (!_init) {
                _animator = animator;
                _graph = PlayableGraph.Create();
                _mgr = new StateInfoManager(_graph);
                var output = AnimationPlayableOutput.Create(_graph, "Animation", animator);
                // The script playable is created with one input port.
                var playable = ScriptPlayable<CustomAnimationPlayable>.Create(_graph, 1);
                _playable = playable.GetBehaviour();
                _playable.SetStateInfoMgr(_mgr);

                // Cached handle to the playable the output reads from; sourcePlayable re-reads it
                // from the graph if this handle becomes invalid.
                _realPlayable = playable;

                output.SetSourcePlayable(_realPlayable);
                // The output is fed from port 0 of the script playable.
                output.SetSourceInputPort(0);
                _init = true;
                _isDestroy = false;
            }
            return _init;
        }

        protected Playable _realPlayable;
        /// <summary>
        /// Falls back to the source playable of output 0 when the cached handle is no longer valid,
        /// which relies on the graph still existing.
        /// </summary>
        protected Playable sourcePlayable
        {
            get
            {
                if (_realPlayable.IsValid() == false) {
                    _realPlayable = _graph.GetOutput(0).GetSourcePlayable();
                }
                return _realPlayable;
            }
        }


        public bool Bind(string tag, string resID) {
            return _mgr.Bind(tag, resID);
        }
        public bool Bind(string tag, AnimationClip clip) {
            return _mgr.Bind(tag, clip);
        }

        public bool IsBind(string tag) {
            return _mgr.IsBind(tag);
        }

        public bool IsBindComplete(string tag, Action<bool> callback) {
            return _mgr.IsBindComplete(tag, callback);
        }

        public string GetCurrentTag() {
            return _playable.GetCurrentTag();
        }

        /// <summary>
        /// Checks the script playable's own state rather than the graph, so it can report paused
        /// while IsPlaying is also true.
        /// </summary>
        public bool IsPause() {
            return sourcePlayable.GetPlayState() == PlayState.Paused;
        }

        public bool IsPlaying() {
            return _graph.IsPlaying();
        }

        public bool IsStop() {
            return !_graph.IsPlaying();
        }

        public bool IsValid() {
            // Unity's overloaded null check is false once the component has been destroyed, so
            // this returns false instead of querying the graph.
            if (this != null) return _graph.IsValid();
            return false;
        }

        public bool SetDefault(string tag) {
            return _playable.SetDefault(tag);
        }

        public bool Play(string tag, Action finish) {
            var ret = _playable.Play(tag, finish);
            if (ret)
                ResumGraph();
            return ret;
   
        }

        public bool Play(string tag, int count, Action finish) {
            var ret = _playable.Play(tag, count, finish);
            if (ret)
                ResumGraph();
            return ret;
          
        }

        public bool Play(string tag) {
            var ret = _playable.Play(tag);
            if (ret)
                ResumGraph();
            return ret;
        }

        public bool Play(string tag, float delayTime, Action finish) {
            var ret = _playable.Play(tag, delayTime, finish);
            if (ret)
                ResumGraph();
            return ret;
        }

        public bool Play(string tag, float delayTime, int count, Action finish) {
            var ret = _playable.Play(tag, delayTime, count, finish);
            if (ret)
                ResumGraph();
            return ret;
        }

        public bool Play(string tag, float delayTime) {
            var ret = _playable.Play(tag, delayTime);
            if (ret)
                ResumGraph();
            return ret;
        }

        /// <summary>
        /// Pause, Stop and the tagless Play only reach the behaviour and, unlike the tag overloads,
        /// leave the graph and animator as they are.
        /// </summary>
        public void Pause() {
            _playable.Pause();
        }

        public void Stop() {
            _playable.Stop();
        }

        public void Play() {
            _playable.Play();
        }

        protected bool _isDestroy = false;
        /// <summary>
        /// Explicit Destroy followed by OnDestroy would run this twice; _isDestroy makes the second
        /// call a no-op, and Init clears it again.
        /// </summary>
        public void Destroy() {
            if (!_isDestroy) {
                if (_graph.IsValid()) {
                    _graph.Destroy();
                }
                _mgr = null;
                _init = false;
                _isDestroy = true;
            }
        }

        protected void OnDestroy() {
            Destroy();
        }




        /// <summary>
        /// Re-enables the animator, restarts the graph with Stop then Play whether or not it was
        /// running, and resumes the script playable if an earlier Pause left it paused, so a
        /// freshly started clip is not held back.
        /// </summary>
        protected void ResumGraph() {
            _animator.enabled = true;
            if (_graph.IsValid()) {
                _graph.Stop();
                _graph.Play();

                if (sourcePlayable.GetPlayState() == PlayState.Paused) {
                    sourcePlayable.Play();
                }
            }
        }
    }
}
