// Stand-in for the Unity engine (namespace UnityEngine.Animations): only the members that src/
// calls. It is not Unity.
using UnityEngine.Playables;

namespace UnityEngine.Animations {
    public struct AnimationClipPlayable : IPlayable {
        readonly Playable handle;

        AnimationClipPlayable(Playable handle) {
            this.handle = handle;
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) {
            var node = graph.AddNode(0);
            if (node != null) node.clip = clip;
            return new AnimationClipPlayable(new Playable(node));
        }

        public AnimationClip GetAnimationClip() {
            return handle.Node()?.clip;
        }

        public Playable AsPlayable() {
            return handle;
        }

        public static implicit operator Playable(AnimationClipPlayable playable) {
            return playable.handle;
        }
    }

    public struct AnimationMixerPlayable : IPlayable {
        readonly Playable handle;

        AnimationMixerPlayable(Playable handle) {
            this.handle = handle;
        }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) {
            return new AnimationMixerPlayable(new Playable(graph.AddNode(inputCount)));
        }

        public Playable AsPlayable() {
            return handle;
        }
    }

    public struct AnimationPlayableOutput {
        readonly OutputData data;

        AnimationPlayableOutput(OutputData data) {
            this.data = data;
        }

        /// <summary>
        /// The name is ignored in this stub; Unity gives the new output that name.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) {
            return new AnimationPlayableOutput(graph.AddOutput(target));
        }

        public void SetSourcePlayable(Playable playable) {
            if (data != null) data.source = playable;
        }

        /// <summary>The stand-in's playables have one output port, so there is no other to pick.</summary>
        public void SetSourceInputPort(int port) {
        }
    }
}
