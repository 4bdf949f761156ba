/*
 * Plays animation clips by tag through a two-input mixer that feeds the behaviour's own playable,
 * keeping one slot for the current clip and one for the previous or a filler clip. A Play call
 * validates the tag against the StateInfoManager and waits for the clip to load if needed. It then
 * rewires and reweights the mixer, and SyncInfo records the tag and finish callback. Each frame,
 * PrepareFrame ends a pending delay, repeats or finishes the current clip by the shared play count
 * and wrap mode, and starts the default tag after a finished play. SetStateInfoMgr must be called
 * before any Play, and SetDefault supplies the clip that fills delays and follows finished plays.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace AnimationComponent
{
    internal class CustomAnimationPlayable : PlayableBehaviour, IAnimationController
    {
        #region IAnimationController
        /// <summary>
        /// Tag of the last successful Play; load callbacks compare against it to ignore plays that
        /// have since been replaced.
        /// </summary>
        protected string _currentTag = "";
        /// <summary>
        /// Tag that was current before the last tag change; NormalPlay uses it to recognise a
        /// return to the previous clip during a delay.
        /// </summary>
        protected string _preTag = "";
        /// <summary>
        /// Remaining plays of a non-looping clip, counted down by OnNewDetected; -1 repeats
        /// forever. It belongs to whichever clip SetPlayableInfo handled last.
        /// </summary>
        protected int _playCount = 1;
        /// <summary>
        /// Once for a non-looping current clip, Loop for a looping one; decides whether
        /// OnNewDetected rewinds or finishes.
        /// </summary>
        protected WrapMode _clipWrap = WrapMode.Once;
        /// <summary>
        /// Set by OnDone and consumed next frame by OnTriggerDefault; any play reaching NormalPlay
        /// clears it, so a play started from a finish callback is not replaced by the default.
        /// </summary>
        protected bool _isTriggerDefault = false;
        protected Action _onDone = null;
        protected Action onDone { get { return _onDone; } set { _onDone = value; } }
        /// <summary>
        /// Invoked by SyncInfo on every successful Play, before the new finish callback replaces
        /// the old one.
        /// </summary>
        protected Action onBreak = null;
        /// <summary>
        /// Delay means the current clip waits on a start delay while the previous or default clip
        /// carries the output.
        /// </summary>
        protected enum ChangeMode
        {
            None, Delay,
        }

        protected ChangeMode _mode = ChangeMode.None;

        /// <summary>
        /// IsValid rejects every tag while no manager is set.
        /// </summary>
        public void SetStateInfoMgr(StateInfoManager mgr)
        {
            _mgr = mgr;
        }

        public override void OnPlayableCreate(Playable playable)
        {
            _sourcePlayable = playable;
            _graph = playable.GetGraph();
            // One slot holds the current clip and the other the previous or filler clip;
            // _currentIndex tells which.
            _mix = AnimationMixerPlayable.Create(_graph, 2);

            // The behaviour's playable gets a single fully weighted input, so its output is the
            // mixer's.
            playable.SetInputCount(1);
            playable.SetInputWeight(0, 1);
            _graph.Connect(_mix, 0, playable, 0);
        }

        public override void PrepareFrame(Playable playable, FrameData info)
        {
            // Order matters: the delay switch runs first, then completion is checked, and a
            // completion flagged in this frame can start the default tag at once.
            OnDelayMode();
            OnDetected();
            OnTriggerDefault();
        }

        protected void OnDetected()
        {
            OnNewDetected();
        }

        protected bool isTriggerDefault { get { return _isTriggerDefault; } set { _isTriggerDefault = value; } }
        protected void OnTriggerDefault()
        {
            if (isTriggerDefault)
            {
                PlayDefault();
                isTriggerDefault = false;
            }
        }

        public string GetCurrentTag()
        {
            return _currentTag;
        }

        public bool IsPause()
        {
            // Reflects only the behaviour's playable, which Pause sets; the graph keeps running.
            return _sourcePlayable.GetPlayState() == PlayState.Paused;
        }

        public bool Play(string tag, Action finish)
        {
            // IsValid and PlayImpl must both succeed before SyncInfo runs, so a rejected call
            // leaves the current tag and callback unchanged.
            if (IsValid(tag))
            {
                if (PlayImpl(tag, 0, 1))
                {
                    SyncInfo(tag, finish);
                    return true;
                }
            }
            return false;
        }

        public bool Play(string tag, int count, Action finish)
        {
            if (IsValid(tag) && count > 0)
            {
                if (PlayImpl(tag, 0, count))
                {
                    SyncInfo(tag, finish);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Count -1 loops without end, and no finish callback is kept.
        /// </summary>
        public bool Play(string tag)
        {
            if (IsValid(tag))
            {
                if (PlayImpl(tag, 0, -1))
                {
                    SyncInfo(tag, null);
                    return true;
                }
            }
            return false;
        }

        public bool Play(string tag, float delayTime, Action finish)
        {
            if (IsValid(tag) && delayTime >= 0)
            {
                if (PlayImpl(tag, delayTime, 1))
                {
                    SyncInfo(tag, finish);
                    return true;
                }
            }
            return false;
        }



        public bool Play(string tag, float delayTime, int count, Action finish)
        {
            if (IsValid(tag) && delayTime >= 0 && count > 0)
            {
                if (PlayImpl(tag, delayTime, count))
                {

                    SyncInfo(tag, finish);
                    return true;
                }
            }
            return false;
        }

        public bool Play(string tag, float delayTime)
        {
            if (IsValid(tag) && delayTime >= 0)
            {
                if (PlayImpl(tag, delayTime, -1))
                {
                    SyncInfo(tag, null);
                    return true;
                }
            }
            return false;
        }

        public void Stop()
        {
            // The current clip is rewound and its done flag cleared before the graph stops, so a
            // later Play() starts it from the beginning.
            Reset();
            _graph.Stop();
        }

        protected void Reset()
        {
            if (_current.IsValid())
            {
                _current.SetTime(0);
                _current.SetDone(false);
            }
        }

        protected void SyncInfo(string tag, Action callback)
        {
            // _preTag changes only with the tag, so replaying the same tag keeps the older
            // previous tag.
            if (_currentTag != tag)
            {
                _preTag = _currentTag;
                _currentTag = tag;
            }
            // The old finish callback is dropped here without being called.
            onBreak?.Invoke();
            onDone = callback;
        }

        public void Pause()
        {
            _sourcePlayable.Pause();
        }

        public void Play()
        {
            // Starts the graph if stopped, then clears done and resumes the behaviour's playable.
            if (!_graph.IsPlaying())
            {
                _graph.Play();
            }

            _sourcePlayable.SetDone(false);
            _sourcePlayable.Play();
        }

        #endregion

        #region CustomAnimationPlayable Method
        private PlayableGraph _graph;
        private AnimationMixerPlayable _mix;
        /// <summary>
        /// Always the slot opposite _currentIndex, the one holding the previous clip.
        /// </summary>
        private int _preIndex
        {
            get
            {
                if (_currentIndex == 0)
                {
                    return 1;
                }
                return 0;
            }
        }

        private int _currentIndex = 0;
        private void SwitchCurrent()
        {
            if (_currentIndex == 0)
            {
                _currentIndex = 1;
            }
            else
            {
                _currentIndex = 0;
            }
        }

        private StateInfoManager _mgr;
        private Playable _sourcePlayable;
        private AnimationClipPlayable _pre;
        private AnimationClipPlayable _current;

        /// <summary>
        /// Its clip follows finished plays and fills the previous slot while a delayed clip waits.
        /// </summary>
        protected string _defaultTag;

        #region Play

        protected bool PlayImpl(string tag, float delayTime, int count)
        {
            return NewPlayImpl(tag, delayTime, count);
        }


        /// <summary>
        /// A failed load counts as completion, so the finish callback still runs and the default
        /// tag follows.
        /// </summary>
        protected void OnPlayError(string tag)
        {
            OnDone();
        }

        protected void OnDone()
        {
            isTriggerDefault = true;

            // If the callback started a new Play with its own callback, onDone differs afterwards
            // and is kept; otherwise it is cleared so it runs once.
            Action callback = onDone;
            onDone?.Invoke();
            if (callback == onDone)
            {
                onDone = null;
            }
        }

        protected void OnBreak()
        {
        }

        protected bool IsValid(string tag)
        {
            bool flag = false;
            // Valid means bound and either already loaded or holding a resource ID to load from.
            if (!String.IsNullOrEmpty(tag) && _mgr != null && _mgr.IsBind(tag))
            {
                var state = _mgr[tag];
                if (state != null && state.info != null)
                {
                    if (!state.IsLoaded())
                    {
                        flag = !String.IsNullOrEmpty(state.info.resID);
                    }
                    else
                    {
                        flag = true;
                    }
                }
            }
            if (!flag)
            {
                Debug.LogFormat("<color=red> Tag: {0} Is InValid </color>", tag);
            }
            return flag;
        }


        public bool NewPlay(string tag, float delay, int count)
        {
            return NewPlayImpl(tag, delay, count);
        }

        protected void OnDelayMode()
        {
            if (_mode == ChangeMode.Delay)
            {
                // Once the delay has passed, full weight moves to the current clip and the delay
                // mode ends.
                if (!_current.IsDelayed())
                {
                    if (_pre.IsValid())
                    {
                        _mix.SetInputWeight(_pre, 0);
                    }
                    _mix.SetInputWeight(_current, 1);

                    _mode = ChangeMode.None;
                }
                else
                {
                    // While still waiting, a finished previous clip is rewound so it keeps playing
                    // through the wait.
                    if (_pre.IsValid() && _pre.IsDone())
                    {
                        _pre.SetTime(0);
                        _pre.SetDone(false);
                    }
                }
            }
        }

        protected void OnNewDetected()
        {

            // Example, non-looping with count 3: the first end rewinds and leaves 2, the second
            // leaves 1, the third calls OnDone; a count of 0 does neither. A looping clip's
            // duration already spans every loop, so its end is the finish.
            if (_current.IsValid() && _current.IsDone())
            {
                if (_clipWrap == WrapMode.Once)
                {
                    if (_playCount < 0)
                    {
                        _current.SetTime(0);
                        _current.SetDone(false);
                    }
                    else
                    {
                        if (_playCount > 1)
                        {
                            _current.SetTime(0);
                            _current.SetDone(false);

                            _playCount--;
                        }
                        else if (_playCount == 1)
                        {
                            OnDone();
                        }
                    }
                }
                else
                {
                    OnDone();
                }
            }
        }


        protected void CancleDelay(float delayTime, int count)
        {
            // The references and slot index swap back, so the clip that was waiting becomes the
            // previous one again.
            var temp = _current;
            _current = _pre;
            _pre = temp;
            SwitchCurrent();

            if (!_current.IsValid())
            {
                return;
            }
            // Passing true keeps the playing position when it is below the new duration, so the
            // clip continues instead of restarting.
            SetPlayableInfo(ref _current, _current.GetAnimationClip(), count, true);
            if (delayTime > 0)
            {
                _mode = ChangeMode.Delay;
                _current.SetDelay(delayTime);
            }
            else
            {
                _current.SetDelay(0);
                _mode = ChangeMode.None;
            }
        }

        protected void NormalPlay(string tag, float delayTime, int count)
        {
            // Asking for the previous tag while a delay is pending cancels the switch instead of
            // starting a new one.
            if (_mode == ChangeMode.Delay)
            {
                if (_preTag == tag)
                {
                    CancleDelay(delayTime, count);
                    return;
                }
            }
            StateInfo info = _mgr[tag];

            isTriggerDefault = false;
            // 0 means already current, 1 was the previous clip, 2 is new, 3 is new and replaces a
            // still-delayed current.
            int flag = PlayImpl(ref info.playable);

            if (flag == 0)
            {
                // Same clip again: SetPlayableInfo with false sets its time to 0, so it restarts,
                // and a finished clip also has its done flag cleared.
                if (_current.IsDone())
                {
                    SetPlayableInfo(ref _current, info.info.clip, count, false);
                    _current.SetDone(false);
                }
                else
                {
                    SetPlayableInfo(ref _current, info.info.clip, count, false);
                }



                if (delayTime > 0)
                {
                    _mode = ChangeMode.Delay;
                    _current.SetDelay(delayTime);

                    // Without a previous clip, the loaded default clip is connected into the free
                    // slot and looped forever to carry the output during the delay.
                    if (!_pre.IsValid())
                    {
                        var state = _mgr[_defaultTag];
                        if (state != null && state.IsLoaded())
                        {
                            _pre = state.playable;
                            _graph.Connect(state.playable, 0, _mix, _preIndex);
                            SetPlayableInfo(ref _pre, state.info.clip, -1, false);
                            // The default's info replaced the shared count and wrap mode, so the
                            // current clip's are set again.
                            SetPlayableInfo(ref _current, info.info.clip, count, false);
                        }
                    }

                    if (_pre.IsValid())
                    {
                        _pre.SetDone(false);
                        _mix.SetInputWeight(_pre, 1);
                    }
                    else
                    {
                        Debug.Log("<color=red>the pre is invalid</color>: " + tag);
                    }
                    if (_current.IsValid())
                    {
                        // The waiting clip keeps a tiny weight beside the previous clip's full
                        // weight until OnDelayMode swaps them.
                        _mix.SetInputWeight(_current, 0.0001f);
                    }
                    else
                    {
                        Debug.Log("<color=red> the current is invalid </color>" + tag);
                    }
                }
            }
            else if (flag >= 1)
            {
                if (delayTime > 0)
                {
                    _mode = ChangeMode.Delay;
                    _current.SetDelay(delayTime);
                    _mix.SetInputWeight(_current, 1);

                    if (!_pre.IsValid())
                    {
                        var state = _mgr[_defaultTag];
                        if (state != null && state.IsLoaded())
                        {
                            _pre = state.playable;
                            _graph.Connect(state.playable, 0, _mix, _preIndex);
                            SetPlayableInfo(ref _pre, state.info.clip, -1, false);
                        }
                    }
                    if (_pre.IsValid())
                    {
                        _pre.SetDone(false);
                        _mix.SetInputWeight(_pre, 1);
                    }
                    _mix.SetInputWeight(_current, 0.0001f);
                }
                else
                {
                    if (!_current.IsValid())
                    {
                        // Debug.Break pauses the Editor when the clip to show is missing.
                        Debug.Break();
                    }

                    _mix.SetInputWeight(_current, 1);
                    if (_pre.IsValid())
                    {
                        _mix.SetInputWeight(_pre, 0);
                    }

                    _mode = ChangeMode.None;
                }
                // Applied last so the shared count and wrap mode belong to the current clip, not
                // to the filler set up above.
                SetPlayableInfo(ref _current, info.info.clip, count, false);
            }
        }

        protected bool NewPlayImpl(string tag, float delayTime, int count)
        {
            StateInfo state = _mgr[tag];
            if (state != null)
            {
                if (!state.IsLoaded())
                {
                    // An unloaded state defers the play to a one-shot load callback and reports
                    // success now, so the caller's SyncInfo still records this tag and callback.
                    state.AddLoadOnceCallback(
                        state.info.resID,
                    (flag) =>
                    {
                        // The result is used only if no other tag was played meanwhile; the retry
                        // skips SyncInfo, so the recorded finish callback stays.
                        if (tag == _currentTag)
                        {
                            if (flag)
                            {
                                NewPlayImpl(tag, delayTime, count);
                            }
                            else
                            {
                                OnPlayError(tag);
                                Debug.Log("play error: " + tag);
                            }
                        }
                        else
                        {
                            Debug.Log("this tag is over: " + tag);
                        }
                    });

                    return true;
                }
                else
                {
                    // A loaded state that is not ready makes the play fail.
                    if (state.IsReady())
                    {
                        NormalPlay(tag, delayTime, count);
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Sets the shared _playCount and _clipWrap as well as the playable. Example: a looping 2 s
        /// clip with count 3 gets a 6 s duration; an existing time is kept while it is below the
        /// duration and restarts at 0 otherwise.
        /// </summary>
        protected void SetPlayableInfo(ref AnimationClipPlayable playable, AnimationClip clip, int count, bool isPlaying)
        {
            _playCount = count;
            double time = 0;
            // Only CancleDelay passes true, to keep the playing position.
            if (isPlaying)
            {
                time = playable.GetTime();
            }
            if (clip.isLooping)
            {
                _clipWrap = WrapMode.Loop;
                if (count > 0)
                {

                    float length = count * clip.length;
                    time = time < length ? time : 0;
                    playable.SetDuration(length);
                }
                else
                {
                    // A count of 0 or less on a looping clip gives an endless duration, so it
                    // never reports done.
                    playable.SetDuration(Double.PositiveInfinity);
                }
                playable.SetTime(time);
            }
            else
            {
                // The count does not lengthen a non-looping clip; OnNewDetected handles repeats by
                // rewinding.
                _clipWrap = WrapMode.Once;
                float length = clip.length;
                time = time < length ? time : 0;

                playable.SetDuration(length);
                playable.SetTime(time);
            }
        }

        #endregion


        /// <summary>
        /// Return int : 
        /// 0 : is the same
        ///     invalid or current
        /// 1 : is the pre
        ///     invalid or return pre or sample connection;
        ///     
        /// 2 : is new (already intialize)
        /// 3 : is new (already intialize but current is delay)
        /// </summary>
        protected int PlayImpl(ref AnimationClipPlayable playable)
        {
            int flag = SwitchPlay(ref playable);
            SyncConnection(ref playable, flag);
            return flag;
        }

        protected int SwitchPlay(ref AnimationClipPlayable playable)
        {
            // Equals compares playable handles.
            if (!_current.Equals(playable))
            {
                if (_pre.Equals(playable))
                {
                    // The requested clip was the previous one, so only the references swap; both
                    // stay connected.
                    _pre = _current;
                    _current = playable;
                    return 1;
                }
                else
                {

                    // A current clip still waiting on its delay is dropped for the new one,
                    // keeping the previous clip that carries the output.
                    if (_mode == ChangeMode.Delay && _current.GetDelay() > 0)
                    {
                        _current = playable;

                        return 3;
                    }
                    else
                    {
                        _pre = _current;
                        _current = playable;
                        return 2;
                    }
                }
            }
            return 0;
        }


        protected void SyncConnection(ref AnimationClipPlayable playable, int code)
        {
            if (_mix.IsValid())
            {
                if (code > 0)
                {
                    // Code 1 only flips the index; code 2 puts the new clip into the old previous
                    // clip's slot and makes that slot current; code 3 replaces the current slot in
                    // place.
                    if (code == 1)
                    {
                        SwitchCurrent();
                    }
                    else if (code == 2)
                    {
                        Replace(ref playable, _preIndex);
                        SwitchCurrent();
                    }
                    else if (code == 3)
                    {
                        Replace(ref playable, _currentIndex);
                    }
                }
            }
        }

        protected int Replace(ref AnimationClipPlayable playable, int index)
        {
            // Disconnects only when another playable occupies the slot, and connects only into an
            // occupied or empty slot.
            int flag = IsSample(ref playable, index);
            if (flag == 1)
            {
                _graph.Disconnect(_mix, index);
            }

            if (flag >= 1)
            {
                _graph.Connect(playable, 0, _mix, index);
            }
            return flag;
        }

        protected int IsSample(ref AnimationClipPlayable playable, int index)
        {
            // Returns -1 for an out-of-range slot, 0 when the playable is already there, 1 when
            // another valid playable occupies it, 2 when it is empty.
            if (index >= _mix.GetInputCount())
            {
                return -1;
            }

            Playable tempPlayable = _mix.GetInput(index);
            if (tempPlayable.Equals(playable))
            {
                return 0;
            }
            else if (tempPlayable.IsValid())
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }

        #region Trigger

        public bool SetDefault(string tag)
        {
            if (!IsValid(tag))
            {
                return false;
            }
            _defaultTag = tag;
            // The default starts at once only when neither slot holds a valid clip; otherwise it
            // waits for the current play to finish.
            if (IsNothingPlaying())
            {
                PlayDefault();
            }
            return true;
        }

        protected void PlayDefault()
        {
            // Count -1 keeps the default looping until another Play, and the graph is started if
            // stopped.
            Play(_defaultTag);

            if (!_graph.IsPlaying())
            {
                _graph.Play();
            }
        }
        protected bool IsNothingPlaying()
        {
            return !_current.IsValid() && !_pre.IsValid();
        }


        #endregion

        #endregion
    }

}
