// Stand-in for the Unity engine's cameras and rendering objects: Unity is not rebuilt; only what the
// SDK and its example host call. Cameras really project points and rays; everything that would draw
// (materials, shaders, textures, meshes, command buffers, compute) only keeps what is set: there is
// no GPU here and no pixels are drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1 }

    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }

    public enum StereoTargetEyeMask { None = 0, Both = 3 }

    public enum TextureFormat { RGBA32 = 4 }

    public enum RenderTextureFormat { RGB565 = 4, Default = 7 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static event CameraCallback onPreRender;
        public static event CameraCallback onPostRender;

        private static readonly List<Camera> s_enabled = new List<Camera>();
        private readonly List<KeyValuePair<CameraEvent, CommandBuffer>> m_commandBuffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();

        /// <summary>Enabled cameras on active objects, in depth order.</summary>
        public static Camera[] allCameras
        {
            get { return s_enabled.Where(c => Engine.IsLive(c) && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray(); }
        }

        /// <summary>The first enabled camera whose object is named "Main Camera" (there are no tags here).</summary>
        public static Camera main
        {
            get { return allCameras.FirstOrDefault(c => c.gameObject.name == "Main Camera"); }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>The target texture's size (the screen's without one) times the viewport rect.</summary>
        public int pixelWidth { get { return (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width); } }

        public int pixelHeight { get { return (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height); } }

        private float Aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }

        private float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }

        private float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        /// <summary>The aspect always follows the pixel size here, so there is nothing to reset.</summary>
        public void ResetAspect() { }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            m_commandBuffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer));
        }

        /// <summary>Raises onPreRender and onPostRender for this camera; no pixels are drawn.</summary>
        public void Render()
        {
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        // The camera looks along its local +Z; x right, y up; z of the result is the distance along
        // the view axis in world units.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfHeight, halfWidth;
            if (orthographic)
            {
                halfHeight = orthographicSize;
                halfWidth = orthographicSize * Aspect;
            }
            else
            {
                float w = local.z != 0f ? local.z : 1E-7f;
                float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                halfHeight = w * tan;
                halfWidth = w * tan * Aspect;
            }
            return new Vector3(0.5f + local.x / (2f * halfWidth), 0.5f + local.y / (2f * halfHeight), local.z);
        }

        /// <summary>Pixels, origin at the bottom left of the screen (or target texture).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(rect.x * TargetWidth + v.x * pixelWidth, rect.y * TargetHeight + v.y * pixelHeight, v.z);
        }

        /// <summary>A ray from the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float vx = pixelWidth > 0 ? (position.x - rect.x * TargetWidth) / pixelWidth : 0.5f;
            float vy = pixelHeight > 0 ? (position.y - rect.y * TargetHeight) / pixelHeight : 0.5f;
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            Transform t = transform;
            Quaternion rotation = t.rotation;
            if (orthographic)
            {
                Vector3 offset = new Vector3(nx * orthographicSize * Aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(t.position + rotation * offset, rotation * Vector3.forward);
            }
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            Vector3 dir = new Vector3(nx * tan * Aspect, ny * tan, 1f);
            return new Ray(t.position + rotation * (dir * nearClipPlane), rotation * dir);
        }

        internal override void Message(Msg msg)
        {
            if (msg == Msg.OnEnable && !s_enabled.Contains(this)) s_enabled.Add(this);
            else if (msg == Msg.OnDisable) s_enabled.Remove(this);
        }

        internal static void ResetStatics()
        {
            s_enabled.Clear();
            onPreRender = null;
            onPostRender = null;
        }
    }

    public class Renderer : Component
    {
        private Material m_shared;
        private bool m_instanced;

        /// <summary>Like Unity, the first read makes this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (!m_instanced && m_shared != null)
                {
                    m_shared = new Material(m_shared) { name = m_shared.name + " (Instance)" };
                    m_instanced = true;
                }
                return m_shared;
            }
            set
            {
                m_shared = value;
                m_instanced = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        public void RecalculateBounds() { }

        public void RecalculateNormals() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>A shader object with that name (one per name); there is no shader code here.</summary>
        public static Shader Find(string name)
        {
            lock (s_shaders)
            {
                if (!s_shaders.TryGetValue(name, out Shader shader) || shader == null)
                {
                    s_shaders[name] = shader = new Shader { name = name };
                }
                return shader;
            }
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Shader shader { get; set; }

        public Texture mainTexture { get; set; }
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public virtual int width { get { return m_width; } }

        public virtual int height { get { return m_height; } }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            Pixels[y * m_width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_width * m_height)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            colors.CopyTo(Pixels, 0);
        }

        /// <summary>There is no GPU to upload to: the pixels stay as set.</summary>
        public void Apply() { }

        private Color[] Pixels { get { return m_pixels ?? (m_pixels = new Color[m_width * m_height]); } }

        internal void Resize(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = null;
        }

        /// <summary>The size of an encoded image (PNG, JPEG, GIF, BMP, ...) or null when it does not decode.</summary>
        internal static Texture2D FromImageBytes(byte[] data)
        {
            if (!TryReadImageSize(data, out int w, out int h)) return null;
            return new Texture2D(w, h);
        }

        internal static bool TryReadImageSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length == 0) return false;
            try
            {
                ImageInfo? info = ImageInfo.FromStream(new MemoryStream(data, false));
                if (info == null || info.Value.Width <= 0 || info.Value.Height <= 0) return false;
                width = info.Value.Width;
                height = info.Value.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the real size of the image and resizes the texture; false on undecodable data.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (!Texture2D.TryReadImageSize(data, out int w, out int h)) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
        }

        public void Release() { }
    }

    public sealed class ComputeShader : Object
    {
        private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
        private readonly Dictionary<(int, string), ComputeBuffer> m_buffers = new Dictionary<(int, string), ComputeBuffer>();

        // There is no asset pipeline or GPU: Resources.Load never makes one, so it has no kernels.
        internal ComputeShader() { }

        public bool HasKernel(string name) { return false; }

        public int FindKernel(string name) { throw new ArgumentException("Kernel '" + name + "' not found."); }

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { m_buffers[(kernelIndex, name)] = buffer; }

        public void SetInt(string name, int val) { m_ints[name] = val; }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        internal byte[] m_data;

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            m_data = new byte[(long)count * stride];
        }

        public int count { get; }

        /// <summary>Keeps a copy of the array's bytes (an array of blittable values).</summary>
        public void SetData(Array data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length == 0) return;
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int size = Math.Min(m_data.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()));
                Marshal.Copy(handle.AddrOfPinnedObject(), m_data, 0, size);
            }
            finally
            {
                handle.Free();
            }
        }

        public void Release() { m_data = new byte[0]; }

        public void Dispose() { Release(); }
    }
}

namespace UnityEngine.Rendering
{
    using Unity.Collections;

    public enum CameraEvent { AfterForwardAlpha = 17 }

    public enum BuiltinRenderTextureType { CurrentActive = 1 }

    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { }
    }

    /// <summary>Records nothing: there is no GPU to run it on.</summary>
    public class CommandBuffer : IDisposable
    {
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) { }

        public void Dispose() { }
    }

    /// <summary>The built-in render pipeline: no currentRenderPipeline property (found by reflection).</summary>
    public sealed class GraphicsSettings : Object
    {
        private GraphicsSettings() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] m_data;

        internal AsyncGPUReadbackRequest(byte[] data)
        {
            m_data = data;
        }

        /// <summary>The buffer's bytes as they were when the request was made, read as T.</summary>
        public NativeArray<T> GetData<T>(int layer) where T : struct
        {
            if (m_data == null) throw new InvalidOperationException("Cannot access the data of a failed request.");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// SystemInfo.supportsAsyncGPUReadback is false here; a request still reads back what was last
        /// set into the buffer and calls back on the next frame.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(src?.m_data == null ? null : (byte[])src.m_data.Clone());
            if (callback != null) Engine.Post(() => callback(request));
            return request;
        }
    }
}
