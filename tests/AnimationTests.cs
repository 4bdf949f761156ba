/*
 * Drives the animation component through its interface on a hero object whose child carries the
 * Animator, then runs engine frames of a quarter second each. After each run it checks which clip
 * weighs most in what the Animator was last handed, along with that clip's time. The constructor
 * gives every test a fresh object, component and pair of temporary resource folders. A resource id
 * resolves at once when its clip file sits in the local folder, and on the next frame when it sits
 * only in the download folder. A file in neither folder never loads.
 */
using System;
using System.IO;
using System.Linq;
using AnimationComponent;
using UnityEngine;
using VLResFactory;
using Xunit;

// The engine's frames and the resource folders are shared, so the tests run one at a time, in one class.
public class AnimationTests {
    readonly GameObject root = new GameObject("hero");
    readonly Animator animator;
    readonly IAnimation anim;

    public AnimationTests() {
        // The Animator sits on a child, not on root, so Create has to find it below the object it
        // is given.
        animator = new GameObject("body", root).AddComponent<Animator>();
        anim = AnimationHelper.Create(root);
        var folder = Directory.CreateTempSubdirectory("animation-tests").FullName;
        // ResFactory is one shared instance, so pointing it at this test's own folders keeps clip
        // files written by earlier tests from being found.
        ResFactory.Instance.LocalFolder = Path.Combine(folder, "local");
        ResFactory.Instance.DownloadFolder = Path.Combine(folder, "download");
        Directory.CreateDirectory(ResFactory.Instance.LocalFolder);
        Directory.CreateDirectory(ResFactory.Instance.DownloadFolder);
    }

    static AnimationClip Clip(string name, float length, bool loop = false) {
        return new AnimationClip { name = name, length = length, isLooping = loop };
    }

    /// <summary>
    /// Four frames make one second, so the times asserted below are multiples of 0.25. Each frame
    /// first runs queued work, such as downloads, and then the graphs.
    /// </summary>
    static void Frames(int count) {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame(0.25f);
    }

    /// <summary>The clip that weighs most in what the Animator was handed, and its time.</summary>
    (string, double) Shown() {
        // First throws when the Animator was handed nothing. Because OrderByDescending is stable,
        // a tie goes to the clip the walk reached first.
        var top = animator.shownClips.OrderByDescending(shown => shown.weight).First();
        return (top.clip.name, top.time);
    }

    [Fact]
    public void CreateAddsTheComponentOnlyWithAnAnimatorAndGetNeverAdds() {
        Assert.NotNull(anim);
        // A second Create hands back the same component instead of adding another.
        Assert.Same(anim, AnimationHelper.Create(root));
        Assert.Same(anim, AnimationHelper.Get(root));

        var bare = new GameObject("bare");
        Assert.Null(AnimationHelper.Create(bare));
        var unattached = new GameObject("unattached");
        unattached.AddComponent<Animator>();
        // The object has an Animator but no component, so a null here shows that Get never adds
        // one.
        Assert.Null(AnimationHelper.Get(unattached));
    }

    [Fact]
    public void BindingATagAgainReplacesItsClipAndBadBindingsAreRefused() {
        Assert.True(anim.Bind("walk", Clip("walk", 1)));
        Assert.True(anim.IsBind("walk"));
        anim.Play("walk");
        Frames(1);
        Assert.Equal(("walk", 0.25), Shown());

        Assert.True(anim.Bind("walk", Clip("run", 1)));
        anim.Play("walk");
        Frames(1);
        // The run clip shows at 0.25, not 0.5, so playing a rebound tag starts it again from zero.
        Assert.Equal(("run", 0.25), Shown());

        Assert.False(anim.Bind("", Clip("x", 1)));
        Assert.False(anim.Bind("x", (AnimationClip)null));
        // A refused Bind leaves the tag unbound.
        Assert.False(anim.IsBind("x"));
    }

    [Fact]
    public void IsBindCompleteReportsWhetherTheResourceLoaded() {
        File.WriteAllText(Path.Combine(ResFactory.Instance.LocalFolder, "here_res"), "1 once");
        File.WriteAllText(Path.Combine(ResFactory.Instance.DownloadFolder, "far_res"), "1 once");
        anim.Bind("here", "here_res");
        anim.Bind("far", "far_res");
        anim.Bind("lost", "lost_res");
        bool? here = null, far = null, lost = null;
        anim.IsBindComplete("here", ok => here = ok);
        anim.IsBindComplete("far", ok => far = ok);
        anim.IsBindComplete("lost", ok => lost = ok);
        // here_res is already local, so its callback runs before any frame, while far and lost
        // stay unanswered.
        Assert.True(here);
        Assert.Null(far);
        Assert.Null(lost);

        Frames(1);
        // The frame's queued download copies far_res in, and lost_res is in neither folder, so its
        // load fails.
        Assert.True(far);
        Assert.False(lost);
    }

    [Fact]
    public void PlayWithoutACallbackRepeatsTheClip() {
        anim.Bind("wave", Clip("wave", 1));
        anim.Play("wave");
        Frames(5);
        // Five frames make 1.25 s on a 1 s clip, and 0.25 shows that the clip started a new round
        // after one second.
        Assert.Equal(("wave", 0.25), Shown());
        Assert.Equal("wave", anim.GetCurrentTag());
    }

    [Fact]
    public void PlayWithACountRunsFinishOnceAfterTheLastRound() {
        anim.Bind("wave", Clip("wave", 1));
        int finished = 0;
        // A count of zero is refused.
        Assert.False(anim.Play("wave", 0, () => finished++));
        Assert.True(anim.Play("wave", 2, () => finished++));
        Frames(8);
        Assert.Equal(0, finished);
        Frames(1);
        // Two rounds of 1 s end at frame 8, when the time reaches 2.0; the finish callback shows
        // on the following frame, and only once.
        Assert.Equal(1, finished);
        Frames(8);
        Assert.Equal(1, finished);
    }

    [Fact]
    public void PlayOnALoopingClipFinishesAfterCountLengths() {
        anim.Bind("spin", Clip("spin", 1, loop: true));
        bool finished = false;
        anim.Play("spin", 2, () => finished = true);
        Frames(8);
        // A looping clip still counts rounds by its length: the time is 2.0 and the clip has not
        // finished yet.
        Assert.Equal(("spin", 2.0), Shown());
        Assert.False(finished);
        Frames(1);
        Assert.True(finished);
    }

    [Fact]
    public void DelayedPlayKeepsThePreviousClipUntilTheDelayEndsAndCanBeCancelled() {
        anim.Bind("a", Clip("a", 1));
        anim.Bind("b", Clip("b", 1));
        Assert.False(anim.Play("b", -1f));
        anim.Play("a");
        Frames(1);
        Assert.True(anim.CrossPlay("b", 0.5f));
        Frames(2);
        // The 0.5 s delay takes two frames, and a keeps running meanwhile, from 0.25 to 0.75.
        Assert.Equal(("a", 0.75), Shown());
        Frames(1);
        Assert.Equal(("b", 0.25), Shown());

        anim.Play("a", 0.5f);
        Frames(1);
        // During a pending delay, the clip already playing goes on: b moves from 0.25 to 0.5.
        Assert.Equal(("b", 0.5), Shown());
        anim.Play("b");
        Frames(3);
        // A plain Play of b drops the delayed a that was still waiting.
        Assert.Equal("b", anim.GetCurrentTag());
        Assert.Equal(("b", 0.25), Shown());
    }

    [Fact]
    public void DelayWithNothingBeforeShowsTheDefault() {
        anim.Bind("idle", Clip("idle", 2, loop: true));
        anim.Bind("a", Clip("a", 1));
        anim.Play("a");
        anim.SetDefault("idle");
        // SetDefault does not take over from a clip that is already playing.
        Assert.Equal("a", anim.GetCurrentTag());
        int finished = 0;
        anim.Play("a", 0.5f, 2, () => finished++);
        Frames(2);
        // During the delay the default shows, from zero: idle is at 0.5 after the two delay
        // frames.
        Assert.Equal(("idle", 0.5), Shown());
        Frames(1);
        Assert.Equal("a", Shown().Item1);
        Frames(7);
        Assert.Equal(0, finished);
        Frames(1);
        // The finish comes after 2 delay frames plus 8 frames of play, one frame later, at frame
        // 11.
        Assert.Equal(1, finished);
    }

    [Fact]
    public void TheDefaultStartsAtOnceAndTakesOverWhenAPlayFinishes() {
        anim.Bind("idle", Clip("idle", 2, loop: true));
        anim.Bind("wave", Clip("wave", 1));
        Assert.True(anim.SetDefault("idle"));
        // Setting a default starts it at once, before any frame runs.
        Assert.True(anim.IsPlaying());
        Assert.Equal("idle", anim.GetCurrentTag());

        bool finished = false;
        anim.Play("wave", () => finished = true);
        Frames(5);
        Assert.True(finished);
        Assert.Equal("idle", anim.GetCurrentTag());
        // idle shows at 0.25, so it was rewound when it took over and did not keep running behind
        // wave.
        Assert.Equal(("idle", 0.25), Shown());
    }

    [Fact]
    public void AResourceTagPlaysWhenItsClipArrivesOrFinishesWhenTheLoadFails() {
        File.WriteAllText(Path.Combine(ResFactory.Instance.DownloadFolder, "jump"), "1 once");
        anim.Bind("idle", Clip("idle", 2, loop: true));
        anim.SetDefault("idle");
        anim.Bind("jump", "jump");
        // Play accepts a tag whose clip is still downloading.
        Assert.True(anim.Play("jump", () => { }));
        Frames(1);
        // The download runs ahead of the graphs in the same frame, so jump has already advanced
        // one step.
        Assert.Equal(("jump", 0.25), Shown());

        anim.Bind("lost", "lost");
        bool finished = false;
        Assert.True(anim.Play("lost", () => finished = true));
        Frames(1);
        // A failed load still runs the finish callback, and the default takes over.
        Assert.True(finished);
        Assert.Equal("idle", anim.GetCurrentTag());
    }

    [Fact]
    public void AClipThatArrivesAfterAnotherTagWasPlayedIsNotStarted() {
        File.WriteAllText(Path.Combine(ResFactory.Instance.DownloadFolder, "jump"), "1 once");
        anim.Bind("jump", "jump");
        anim.Bind("a", Clip("a", 1));
        anim.Play("jump");
        anim.Play("a");
        Frames(1);
        Assert.Equal("a", anim.GetCurrentTag());
        // The jump clip that arrived late is not started over a tag played after it.
        Assert.Equal("a", Shown().Item1);
    }

    [Fact]
    public void AFailedRebindKeepsThePreviousClip() {
        anim.Bind("a", Clip("a", 1));
        anim.Bind("a", "lost");
        Frames(1);
        bool? loaded = null;
        anim.IsBindComplete("a", ok => loaded = ok);
        // The failed load of "lost" leaves the earlier clip in place, which still counts as
        // complete.
        Assert.True(loaded);
        anim.Play("a");
        Frames(1);
        Assert.Equal(("a", 0.25), Shown());
    }

    [Fact]
    public void UnboundTagsAreRefused() {
        bool? loaded = null;
        Assert.False(anim.IsBindComplete("nope", ok => loaded = ok));
        // The callback still runs, with false, for an unbound tag.
        Assert.False(loaded);
        Assert.False(anim.Play("nope"));
        Assert.False(anim.SetDefault("nope"));
        // An empty resource id is refused.
        Assert.False(anim.Bind("nope", ""));
    }

    [Fact]
    public void PauseHoldsTheClipTimeAndStopRewindsIt() {
        anim.Bind("idle", Clip("idle", 2, loop: true));
        anim.Play("idle");
        Frames(1);
        anim.Pause();
        Assert.True(anim.IsPause());
        Frames(3);
        anim.Play();
        Assert.False(anim.IsPause());
        Frames(1);
        // The three paused frames add nothing: 0.25 before the pause plus one frame after it gives
        // 0.5.
        Assert.Equal(("idle", 0.5), Shown());

        anim.Stop();
        Assert.True(anim.IsStop());
        Assert.False(anim.IsPlaying());
        anim.Play();
        Assert.True(anim.IsPlaying());
        Frames(1);
        // After Stop, Play starts the clip again from zero and keeps its tag.
        Assert.Equal(("idle", 0.25), Shown());
        Assert.Equal("idle", anim.GetCurrentTag());
    }

    [Fact]
    public void DestroyOrDestroyingTheObjectEndsTheComponent() {
        Assert.True(anim.IsValid());
        anim.Destroy();
        Assert.False(anim.IsValid());
        Assert.Same(anim, AnimationHelper.Get(root));
        // Get on a destroyed component hands back the same one and makes it valid again.
        Assert.True(anim.IsValid());
        UnityEngine.Object.Destroy(root);
        // Object.Destroy sends OnDestroy, which ends the component.
        Assert.False(anim.IsValid());

        var other = new GameObject("other");
        other.AddComponent<Animator>();
        var second = AnimationHelper.Create(other);
        UnityEngine.Object.Destroy(other);
        Assert.False(second.IsValid());
    }
}
