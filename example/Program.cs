// Example: a game object with an Animator under it gets the animation component, plays a clip bound
// to a resource id twice and falls back to its default tag. It does the engine's part itself: it
// runs the frames and prints what the Animator was handed.
using System;
using System.IO;
using System.Linq;
using AnimationComponent;
using UnityEngine;
using VLResFactory;

ResFactory.Instance.DownloadFolder = Path.Combine(AppContext.BaseDirectory, "clips");
ResFactory.Instance.LocalFolder = Directory.CreateTempSubdirectory("animation-example").FullName;

var hero = new GameObject("hero");
var animator = new GameObject("body", hero).AddComponent<Animator>();
var anim = AnimationHelper.Create(hero);
anim.Bind("idle", new AnimationClip { name = "idle", length = 2, isLooping = true });
anim.Bind("wave", "wave");
anim.SetDefault("idle");
anim.Play("wave", 2, () => Console.WriteLine("wave finished"));

for (int frame = 1; frame <= 12; frame++) {
    EngineLoop.RunFrame(0.25f);
    var shown = animator.shownClips.Where(clip => clip.weight > 0).Select(clip => $"{clip.clip.name} at {clip.time:0.00}s");
    Console.WriteLine($"frame {frame}: tag {anim.GetCurrentTag()}, animator shows {string.Join(", ", shown)}");
}
