/*
 * Declares the contracts of a tag-based animation component: binding tags to clips or resource
 * IDs, playing by tag with optional delay, count and finish callback, and querying play state.
 * IAnimation joins all three.
 */
using System;
using UnityEngine;

namespace AnimationComponent
{
    public interface IAnimation : IAnimationController,IAnimationBinder,IAnimationState
    {
        bool SetDefault(string tag);
        bool IsValid();
        void Destroy();
    }

    public interface IAnimationBinder
    {
        bool Bind(string tag, string resID);

        bool Bind(string tag, AnimationClip clip);
        bool IsBind(string tag);

        /// <summary>
        /// The callback may run at once or only after the tag's clip has loaded.
        /// </summary>
        bool IsBindComplete(string tag,Action<bool> callback);
    }

    public interface IAnimationController
    {
        bool Play(string tag, Action finish);
        bool Play(string tag, int count, Action finish);
        bool Play(string tag);

        bool Play(string tag, float delayTime, Action finish);
        bool Play(string tag, float delayTime, int count, Action finish);
        bool Play(string tag, float delayTime);

        void Play();
        void Pause();
        void Stop();
    }

    public interface IAnimationState
    {
        bool IsPlaying();
        bool IsStop();
        bool IsPause();
        string GetCurrentTag();
    }
}
