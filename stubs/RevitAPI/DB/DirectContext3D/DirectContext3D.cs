// Stand-in for the host's API: DirectContext3D servers, buffers and formats. Nothing is drawn:
// buffers keep what is written to them and DrawContext keeps what is flushed.
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : IExternalServer
    {
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        bool UseInTransparentPass(View view);
        bool UsesHandles();
        string GetApplicationId();
        string GetSourceId();
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    [Flags]
    public enum VertexFormatBits { Position = 1, PositionNormal = 3, PositionColored = 5, PositionNormalColored = 7, Color = 4, Normal = 2 }

    public enum PrimitiveType { TriangleList, LineList, PointList }

    public abstract partial class RenderingResource : IDisposable
    {
        private bool _disposed;
        public bool IsValid() => !_disposed;
        public void Dispose() => _disposed = true;
    }

    public partial class VertexFormat : RenderingResource
    {
        public VertexFormat(VertexFormatBits bits) { Bits = bits; }
        public VertexFormatBits Bits { get; }
    }

    public partial class EffectInstance : RenderingResource
    {
        public EffectInstance(VertexFormatBits bits) { Bits = bits; }
        public VertexFormatBits Bits { get; }
    }

    public partial class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color) { Position = position; Color = color; }
        public XYZ Position { get; }
        public ColorWithTransparency Color { get; }
        /// <summary>Three floats of position and one packed colour.</summary>
        public static int GetSizeInFloats() => 4;
    }

    public partial class IndexLine
    {
        public IndexLine(int index0, int index1) { Index0 = index0; Index1 = index1; }
        public int Index0 { get; }
        public int Index1 { get; }
        public static int GetSizeInShortInts() => 2;
    }

    public partial class VertexBuffer : RenderingResource
    {
        public VertexBuffer(int sizeInFloats) { SizeInFloats = sizeInFloats; }
        public int SizeInFloats { get; }
        /// <summary>Stand-in helper: the vertices written while mapped.</summary>
        public List<VertexPositionColored> Vertices { get; } = new List<VertexPositionColored>();
        public bool IsMapped { get; private set; }
        /// <summary>
        /// Each Map drops the vertices written before, and the requested size is ignored.
        /// </summary>
        public void Map(int sizeInFloats) { Vertices.Clear(); IsMapped = true; }
        public void Unmap() => IsMapped = false;
        public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored(this);
    }

    public partial class VertexStreamPositionColored
    {
        private readonly VertexBuffer _buffer;
        internal VertexStreamPositionColored(VertexBuffer buffer) { _buffer = buffer; }
        /// <summary>
        /// Adds the vertex even when the buffer is not mapped, while the host writes through a
        /// stream only into a mapped buffer.
        /// </summary>
        public void AddVertex(VertexPositionColored vertex) => _buffer.Vertices.Add(vertex);
    }

    public partial class IndexBuffer : RenderingResource
    {
        public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }
        public int SizeInShortInts { get; }
        /// <summary>Stand-in helper: the lines written while mapped.</summary>
        public List<IndexLine> Lines { get; } = new List<IndexLine>();
        public bool IsMapped { get; private set; }
        public void Map(int sizeInShortInts) { Lines.Clear(); IsMapped = true; }
        public void Unmap() => IsMapped = false;
        public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine(this);
    }

    public partial class IndexStreamLine
    {
        private readonly IndexBuffer _buffer;
        internal IndexStreamLine(IndexBuffer buffer) { _buffer = buffer; }
        public void AddLine(IndexLine line) => _buffer.Lines.Add(line);
    }

    /// <summary>One FlushBuffer call as the stand-in recorded it.</summary>
    public sealed class DrawCall
    {
        internal DrawCall(Transform worldTransform, VertexBuffer vertices, IndexBuffer indices, PrimitiveType primitiveType, int primitiveCount)
        {
            WorldTransform = worldTransform; Vertices = vertices; Indices = indices; PrimitiveType = primitiveType; PrimitiveCount = primitiveCount;
        }

        public Transform WorldTransform { get; }
        public VertexBuffer Vertices { get; }
        public IndexBuffer Indices { get; }
        public PrimitiveType PrimitiveType { get; }
        public int PrimitiveCount { get; }
    }

    public static partial class DrawContext
    {
        private static Transform _world = Transform.Identity;
        /// <summary>Stand-in helper: every flush, in order.</summary>
        public static List<DrawCall> Recorded { get; } = new List<DrawCall>();
        public static void SetWorldTransform(Transform transform) => _world = transform;

        /// <summary>
        /// Only records the call: the counts, formats, effect and start are neither checked nor
        /// kept. It also works outside RenderScene, while the host draws only during rendering.
        /// </summary>
        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
            => Recorded.Add(new DrawCall(_world, vertexBuffer, indexBuffer, primitiveType, primitiveCount));
    }
}
