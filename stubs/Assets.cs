// Stand-in for the Unity engine's asset, rendering and physics types (UnityEngine) and for its
// Addressables package (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement). Nothing is
// drawn; what the plug-in reads back (image size, bounds, line casts, load status) is computed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        /// <summary>
        /// Format and mip chain are ignored and no pixels are kept, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are dropped here, while Unity builds the sprite from that part of the
        /// texture around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Only a PNG header is read, for its size. Unity's LoadImage also accepts JPG and
            // replaces the texture's pixels with the decoded image.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.width = Read(16);
            texture.height = Read(20);
            return texture.width > 0 && texture.height > 0;
        }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public sealed class ParticleSystem : Component
    {
        public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        public MainModule main => new(this);

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
        }
    }

    public class Renderer : Component
    {
        public Bounds localBounds = new(Vector3.zero, Vector3.one);
        public Bounds bounds => new(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.extents * 2f, transform.localScale));
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class Rigidbody : Component { }

    public class Collider : Component
    {
        public Vector3 size = Vector3.one;
        public Bounds bounds => new(transform.position, Vector3.Scale(size, transform.localScale));
    }

    public enum QueryTriggerInteraction { Ignore }

    public static class Physics
    {
        /// <summary>True when the segment meets the bounds of an active collider on a layer of the mask.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            World.Active<Collider>().Any(c => (layerMask & (1 << c.gameObject.layer)) != 0 && c.bounds.IntersectsSegment(start, end));
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<T> : IEnumerator
    {
        internal sealed class Operation { internal T result; internal AsyncOperationStatus status; internal bool valid = true; }
        internal readonly Operation operation;
        internal AsyncOperationHandle(Operation operation) => this.operation = operation;

        public T Result => operation.result;
        public AsyncOperationStatus Status => operation.status;
        public bool IsDone => operation.status != AsyncOperationStatus.None;
        public bool IsValid() => operation is { valid: true };

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>The installed game's assets by key, filled by the stand-in game.</summary>
        internal static readonly Dictionary<object, Func<Object>> catalog = new();
        static readonly Dictionary<object, Object> loaded = new();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // The handle is already finished when it is returned. In Addressables the load
            // completes later, and Result is read once the handle is done.
            var op = new AsyncOperationHandle<T>.Operation { status = AsyncOperationStatus.Failed };
            if (catalog.TryGetValue(key, out var make))
            {
                if (!loaded.TryGetValue(key, out var asset) || !asset) loaded[key] = asset = make();
                if (asset is T typed) (op.result, op.status) = (typed, AsyncOperationStatus.Succeeded);
            }
            return new AsyncOperationHandle<T>(op);
        }

        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
            if (!handle.IsValid()) throw new InvalidOperationException("Releasing an invalid handle.");
            handle.operation.valid = false;
        }

        internal static void Reset() { catalog.Clear(); loaded.Clear(); }
    }
}
