// Stand-in for the Unity engine (namespace UnityEngine.Playables): graphs and playables as handles,
// only the members that src/ calls, plus the walk that one frame makes. It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables {
    public enum PlayState {
        Paused,
        Playing,
    }

    /// <summary>
    /// Empty in this stub, so PrepareFrame learns nothing about the frame; Unity's FrameData
    /// carries the frame's deltaTime, weight and speed.
    /// </summary>
    public struct FrameData {
    }

    /// <summary>
    /// Only OnPlayableCreate and PrepareFrame exist here, and PrepareFrame is the only call made
    /// each frame; Unity's PlayableBehaviour has further callbacks, such as ProcessFrame and
    /// OnBehaviourPlay.
    /// </summary>
    public abstract class PlayableBehaviour {
        public virtual void OnPlayableCreate(Playable playable) {
        }

        public virtual void PrepareFrame(Playable playable, FrameData info) {
        }
    }

    /// <summary>What the three kinds of playable handle share.</summary>
    public interface IPlayable {
        Playable AsPlayable();
    }

    internal class GraphData {
        public bool playing;
        public bool destroyed;
        public readonly List<OutputData> outputs = new List<OutputData>();
    }

    internal class OutputData {
        public Animator animator;
        public Playable source;
    }

    internal class PlayableNode {
        public GraphData graph;
        public bool destroyed;
        public PlayState state = PlayState.Playing;
        public double time;
        public double delay;
        public double speed = 1;
        public double duration = double.PositiveInfinity;
        public bool done;
        public PlayableNode parent;
        public readonly List<PlayableNode> inputs = new List<PlayableNode>();
        public readonly List<float> weights = new List<float>();
        public PlayableBehaviour behaviour;
        public AnimationClip clip;

        public bool alive => !destroyed && !graph.destroyed;

        public void SetInputCount(int count) {
            for (int port = count; port < inputs.Count; port++) {
                if (inputs[port] != null) inputs[port].parent = null;
            }
            if (count < inputs.Count) {
                inputs.RemoveRange(count, inputs.Count - count);
                weights.RemoveRange(count, weights.Count - count);
            }
            while (inputs.Count < count) {
                inputs.Add(null);
                weights.Add(0);
            }
        }

        /// <summary>
        /// A paused or invalid playable is skipped with everything under it; a delay is used up
        /// before time moves. Each clip reached is added with the product of the weights on its path.
        /// </summary>
        public void Walk(float deltaTime, float weight, List<(AnimationClip, double, float)> reached) {
            if (!alive || state == PlayState.Paused) return;
            if (delay > 0) {
                delay = Math.Max(0, delay - deltaTime);
            }
            else {
                time += deltaTime * speed;
                if (time >= duration) done = true;
            }
            behaviour?.PrepareFrame(new Playable(this), new FrameData());
            // The time reported is the playable's own time, with the clip's length and looping not
            // looked at, so it keeps growing past the clip's end; Unity samples a looping clip at
            // that time wrapped into its length.
            if (clip != null) reached.Add((clip, time, weight));
            for (int port = 0; port < inputs.Count; port++) {
                inputs[port]?.Walk(deltaTime, weight * weights[port], reached);
            }
        }
    }

    public struct Playable : IPlayable {
        internal readonly PlayableNode node;

        internal Playable(PlayableNode node) {
            this.node = node;
        }

        public Playable AsPlayable() {
            return this;
        }

        /// <summary>Two handles are equal when they name the same playable.</summary>
        public bool Equals(Playable other) {
            return node == other.node;
        }
    }

    public struct ScriptPlayable<T> : IPlayable where T : PlayableBehaviour, new() {
        readonly Playable handle;

        ScriptPlayable(Playable handle) {
            this.handle = handle;
        }

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount) {
            var node = graph.AddNode(inputCount);
            if (node == null) return default;
            node.behaviour = new T();
            node.behaviour.OnPlayableCreate(new Playable(node));
            return new ScriptPlayable<T>(new Playable(node));
        }

        public T GetBehaviour() {
            return handle.Node()?.behaviour as T;
        }

        public Playable AsPlayable() {
            return handle;
        }

        public static implicit operator Playable(ScriptPlayable<T> playable) {
            return playable.handle;
        }
    }

    public struct PlayableOutput {
        readonly OutputData data;

        internal PlayableOutput(OutputData data) {
            this.data = data;
        }

        public Playable GetSourcePlayable() {
            return data == null ? default : data.source;
        }
    }

    public struct PlayableGraph {
        static readonly List<GraphData> created = new List<GraphData>();
        readonly GraphData graph;

        internal PlayableGraph(GraphData graph) {
            this.graph = graph;
        }

        public static PlayableGraph Create() {
            var graph = new GraphData();
            created.Add(graph);
            return new PlayableGraph(graph);
        }

        public bool IsValid() {
            return graph != null && !graph.destroyed;
        }

        public void Destroy() {
            if (IsValid()) {
                graph.destroyed = true;
                created.Remove(graph);
            }
        }

        public bool IsPlaying() {
            return IsValid() && graph.playing;
        }

        public void Play() {
            if (IsValid()) graph.playing = true;
        }

        public void Stop() {
            if (IsValid()) graph.playing = false;
        }

        public PlayableOutput GetOutput(int index) {
            return IsValid() ? new PlayableOutput(graph.outputs[index]) : default;
        }

        /// <summary>Returns false and changes nothing when the source's output is already joined.</summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable {
            var from = source.Node();
            var to = destination.Node();
            if (from == null || to == null || from.parent != null) return false;
            Disconnect(destination, destinationInputPort);
            to.inputs[destinationInputPort] = from;
            from.parent = to;
            return true;
        }

        /// <summary>Empties the port and keeps its weight.</summary>
        public void Disconnect<U>(U playable, int inputPort) where U : struct, IPlayable {
            var node = playable.Node();
            var input = node?.inputs[inputPort];
            if (input != null) {
                input.parent = null;
                node.inputs[inputPort] = null;
            }
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable {
            var node = playable.Node();
            if (node == null) return;
            if (node.parent != null) {
                Disconnect(new Playable(node.parent), node.parent.inputs.IndexOf(node));
            }
            node.destroyed = true;
        }

        internal PlayableNode AddNode(int inputCount) {
            if (!IsValid()) return null;
            var node = new PlayableNode { graph = graph };
            node.SetInputCount(inputCount);
            return node;
        }

        internal OutputData AddOutput(Animator animator) {
            if (!IsValid()) return null;
            var output = new OutputData { animator = animator };
            graph.outputs.Add(output);
            return output;
        }

        /// <summary>
        /// Walks every playing graph from each output's source, and hands the output's Animator,
        /// when enabled, what the walk reached.
        /// </summary>
        internal static void RunFrame(float deltaTime) {
            foreach (var graph in created.ToList()) {
                foreach (var output in graph.outputs.ToList()) {
                    if (!graph.playing || graph.destroyed) break;
                    var reached = new List<(AnimationClip, double, float)>();
                    output.source.node?.Walk(deltaTime, 1, reached);
                    if (output.animator != null && output.animator.enabled) output.animator.shownClips = reached;
                }
            }
        }
    }

    /// <summary>
    /// The operations on every kind of playable handle. On an invalid handle an operation does
    /// nothing and a query returns the type's default.
    /// </summary>
    public static class PlayableExtensions {
        internal static PlayableNode Node<T>(this T playable) where T : struct, IPlayable {
            var node = playable.AsPlayable().node;
            return node != null && node.alive ? node : null;
        }

        public static bool IsValid<T>(this T playable) where T : struct, IPlayable {
            return playable.Node() != null;
        }

        public static PlayableGraph GetGraph<T>(this T playable) where T : struct, IPlayable {
            return new PlayableGraph(playable.Node()?.graph);
        }

        public static void Play<T>(this T playable) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.state = PlayState.Playing;
        }

        public static void Pause<T>(this T playable) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.state = PlayState.Paused;
        }

        public static PlayState GetPlayState<T>(this T playable) where T : struct, IPlayable {
            return playable.Node()?.state ?? default;
        }

        public static double GetTime<T>(this T playable) where T : struct, IPlayable {
            return playable.Node()?.time ?? 0;
        }

        public static void SetTime<T>(this T playable, double time) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.time = time;
        }

        public static void SetSpeed<T>(this T playable, double speed) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.speed = speed;
        }

        public static void SetDuration<T>(this T playable, double duration) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.duration = duration;
        }

        public static bool IsDone<T>(this T playable) where T : struct, IPlayable {
            return playable.Node()?.done ?? false;
        }

        public static void SetDone<T>(this T playable, bool done) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.done = done;
        }

        public static void SetDelay<T>(this T playable, double delay) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.delay = delay;
        }

        public static double GetDelay<T>(this T playable) where T : struct, IPlayable {
            return playable.Node()?.delay ?? 0;
        }

        public static bool IsDelayed<T>(this T playable) where T : struct, IPlayable {
            return playable.GetDelay() > 0;
        }

        public static void SetInputCount<T>(this T playable, int count) where T : struct, IPlayable {
            playable.Node()?.SetInputCount(count);
        }

        public static int GetInputCount<T>(this T playable) where T : struct, IPlayable {
            return playable.Node()?.inputs.Count ?? 0;
        }

        public static Playable GetInput<T>(this T playable, int port) where T : struct, IPlayable {
            return new Playable(playable.Node()?.inputs[port]);
        }

        public static void SetInputWeight<T>(this T playable, int port, float weight) where T : struct, IPlayable {
            var node = playable.Node();
            if (node != null) node.weights[port] = weight;
        }

        public static void SetInputWeight<T, V>(this T playable, V input, float weight) where T : struct, IPlayable where V : struct, IPlayable {
            var port = playable.Node()?.inputs.IndexOf(input.Node()) ?? -1;
            if (input.Node() != null && port >= 0) playable.SetInputWeight(port, weight);
        }
    }
}
