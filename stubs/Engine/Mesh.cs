// Stand-in for the native meshing engine's assembly mesh (Melmedex.JIDL.Common.Interop.HydraMesh): per meshed
// body a regular grid over its box. Node and element ids run densely over the bodies in order; the mesh is
// saved and resumed as a small JSON file (the stand-in's .acmo format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.DSPartMgr;
using Melmedex.JIDL.Runtime.InteropServices.Generation;

namespace Melmedex.JIDL.Common.Interop.HydraMesh
{
    /// <summary>Scopes of a count query.</summary>
    public enum _eQueryFilters
    {
        QF_ASSEM = 0,
        QF_PART = 1,
        QF_BODY = 2,
        QF_SINGLE_ENTITY = 3,
    }

    /// <summary>Metric keys; the stand-in computes the cell's longest-to-shortest edge ratio for each.</summary>
    public enum _eMetricsType
    {
        TET_ASPRATIO = 1,
        TET_SKEW_NORM_VOL = 2,
        TET_SKEW_NORM_ANGLE = 3,
        TET_MESH_RATIO = 4,
        TET_SKEW_PATCHQUAL = 5,
        TET_SKEW_LOCAL = 6,
        TET_STRETCH = 7,
        TET_WARPAGE = 8,
    }

    public enum VolElemTypeEnum
    {
        kVolElemType_InvalidVolElemType = 0,
    }

    public enum ElementInfoEnum
    {
        kElement_Basic = 0,
    }

    public enum NodeTypeEnum
    {
        kNode_InvalidNodeType = 0,
    }

    public enum NodeInfoEnum
    {
        kNode_CoordInfo = 0,
    }

    /// <summary>A metric summary: count, total, sum of squares, min and max.</summary>
    public struct _sMetricsCachedData
    {
        public int metricsType;
        public int metricsLength;
        public double metricsTotal;
        public double metricsSum;
        public double metricsMin;
        public double metricsMax;
    }

    public struct NodeInfo
    {
        public ulong _NodeId;
        public double _CoordX;
        public double _CoordY;
        public double _CoordZ;
    }

    public struct VolElemInfo
    {
        public ulong _ElemId;
    }

    public interface INode
    {
        int Id { get; }

        double X { get; }

        double Y { get; }

        double Z { get; }
    }

    /// <summary>A 1-based collection of nodes.</summary>
    public interface INodeCollection
    {
        int Count { get; }

        INode this[int index] { get; }
    }

    /// <summary>A 1-based collection of element infos.</summary>
    public interface IVolElemInfoColl
    {
        ulong Count();

        VolElemInfo InfoAtIndex(ulong index);
    }

    /// <summary>A 1-based collection of node infos.</summary>
    public interface INodeInfoColl
    {
        ulong Count();

        NodeInfo InfoAtIndex(ulong index);
    }

    /// <summary>The mesh of one body.</summary>
    public interface IBodyMesh
    {
        int NumNodesEZ { get; }

        int NumElementsAll { get; }

        _sMetricsCachedData GetBodyMetricsCacheByType(int metricsType);

        INodeCollection GetNodes();
    }

    /// <summary>The mesh of one part.</summary>
    public interface IPartMesh
    {
        int NumNodesEZ { get; }

        int NumElementsAll { get; }

        _sMetricsCachedData GetPartMetricsCacheByType(int metricsType);
    }

    /// <summary>The region mesh of one body: its nodes and elements, whole or on one face or edge.</summary>
    public interface IPrincipalRegionMesh
    {
        void GetVolElemInfoColl(VolElemTypeEnum type, ElementInfoEnum info, out IVolElemInfoColl collection);

        void GetVolElemInfoCollByRef(uint referenceId, ElementInfoEnum info, out IVolElemInfoColl collection);

        void GetNodeInfoColl(NodeTypeEnum type, NodeInfoEnum info, out INodeInfoColl collection);

        void GetNodeInfoCollByRef(uint referenceId, NodeInfoEnum info, out INodeInfoColl collection);
    }

    /// <summary>The region configuration of an assembly mesh.</summary>
    public interface IRegionMeshConfig
    {
        void SetPartManager(uint configurationId, IPmPartMgr partManager);

        IPrincipalRegionMesh GetPrincipalRegionMesh(uint bodyId);
    }

    /// <summary>An assembly mesh as the mesher sees it.</summary>
    public interface IAssemblyMesh
    {
        int NumNodesEZ { get; }

        IComEntity GetRegionMeshConfig();

        int GetMaxNodeId(int option, int id);

        int GetMaxElementId(int option, int id);

        void RunAlgorithm(_eMeshAlgorithm algorithm, int option, uint key);
    }

    /// <summary>Counts over an assembly mesh.</summary>
    public interface IMeshQuery
    {
        int GetNumNodesEZ();

        int GetNumElementsEZ(int elementType);

        int GetNumFacesEZ(int algorithm);
    }

    /// <summary>The grid mesh of one box body, as saved in the .acmo file.</summary>
    public class BodyGrid
    {
        public uint BodyId { get; set; }

        public uint PartId { get; set; }

        public double[] Min { get; set; }

        public double[] Max { get; set; }

        /// <summary>Gets or sets the cells per axis; 0 along a zero extent.</summary>
        public int[] Cells { get; set; }

        public bool Midside { get; set; }

        public int FirstNodeId { get; set; }

        public int FirstElementId { get; set; }

        internal int NodesAlong(int axis) => Cells[axis] == 0 ? 1 : (Midside ? 2 * Cells[axis] : Cells[axis]) + 1;

        internal int CellsAlong(int axis) => Math.Max(1, Cells[axis]);

        internal int NodeCount => NodesAlong(0) * NodesAlong(1) * NodesAlong(2);

        internal int ElementCount => CellsAlong(0) * CellsAlong(1) * CellsAlong(2);

        /// <summary>Gets the ratio of the longest to the shortest non-zero cell edge.</summary>
        internal double AspectRatio
        {
            get
            {
                var sizes = Enumerable.Range(0, 3).Where(a => Cells[a] > 0).Select(a => (Max[a] - Min[a]) / Cells[a]).ToList();
                return sizes.Max() / sizes.Min();
            }
        }

        internal double Extent(int axis) => Max[axis] - Min[axis];

        /// <summary>
        /// Gets the side (0 lower, 1 upper, -1 any) each axis is held to by a face or edge id of this body;
        /// false for an id that is not one of its faces or edges.
        /// </summary>
        internal bool TryGetSides(uint referenceId, out int[] sides)
        {
            sides = new[] { -1, -1, -1 };
            int k = (int)(referenceId % 100);
            if (referenceId / 100 != BodyId)
            {
                return false;
            }

            if (k >= 1 && k <= 6)
            {
                sides[(k - 1) / 2] = (k - 1) % 2;
                return true;
            }

            if (k >= 11 && k <= 22)
            {
                (int _, int first, int firstSide, int second, int secondSide) = PmBody.EdgeAxes(k - 11);
                sides[first] = firstSide;
                sides[second] = secondSide;
                return true;
            }

            return false;
        }

        internal IEnumerable<NodeInfo> Nodes(int[] sides)
        {
            int nx = NodesAlong(0), ny = NodesAlong(1), nz = NodesAlong(2);
            foreach (int[] index in Lattice(new[] { nx, ny, nz }, sides))
            {
                yield return new NodeInfo
                {
                    _NodeId = (ulong)(FirstNodeId + index[0] + nx * (index[1] + ny * index[2])),
                    _CoordX = Coordinate(0, index[0]),
                    _CoordY = Coordinate(1, index[1]),
                    _CoordZ = Coordinate(2, index[2]),
                };
            }
        }

        internal IEnumerable<VolElemInfo> Elements(int[] sides)
        {
            int cx = CellsAlong(0), cy = CellsAlong(1), cz = CellsAlong(2);
            foreach (int[] index in Lattice(new[] { cx, cy, cz }, sides))
            {
                yield return new VolElemInfo { _ElemId = (ulong)(FirstElementId + index[0] + cx * (index[1] + cy * index[2])) };
            }
        }

        private double Coordinate(int axis, int index)
        {
            int n = NodesAlong(axis);
            return n == 1 ? Min[axis] : Min[axis] + index * Extent(axis) / (n - 1);
        }

        private static IEnumerable<int[]> Lattice(int[] counts, int[] sides)
        {
            int[] Range(int axis) => sides[axis] < 0
                ? Enumerable.Range(0, counts[axis]).ToArray()
                : new[] { sides[axis] == 0 ? 0 : counts[axis] - 1 };

            foreach (int k in Range(2))
            {
                foreach (int j in Range(1))
                {
                    foreach (int i in Range(0))
                    {
                        yield return new[] { i, j, k };
                    }
                }
            }
        }
    }

    internal class NodeInfoColl : INodeInfoColl
    {
        private readonly List<NodeInfo> _items;

        public NodeInfoColl(IEnumerable<NodeInfo> items) => _items = items.ToList();

        public ulong Count() => (ulong)_items.Count;

        public NodeInfo InfoAtIndex(ulong index) => _items[(int)index - 1];
    }

    internal class VolElemInfoColl : IVolElemInfoColl
    {
        private readonly List<VolElemInfo> _items;

        public VolElemInfoColl(IEnumerable<VolElemInfo> items) => _items = items.ToList();

        public ulong Count() => (ulong)_items.Count;

        public VolElemInfo InfoAtIndex(ulong index) => _items[(int)index - 1];
    }

    internal class GridNode : INode
    {
        public int Id { get; init; }

        public double X { get; init; }

        public double Y { get; init; }

        public double Z { get; init; }
    }

    internal class NodeCollection : INodeCollection
    {
        private readonly List<INode> _nodes;

        public NodeCollection(IEnumerable<INode> nodes) => _nodes = nodes.ToList();

        public int Count => _nodes.Count;

        public INode this[int index] => _nodes[index - 1];
    }

    /// <summary>The mesh of the bodies of one part, or of one body.</summary>
    internal class GridGroupMesh : IBodyMesh, IPartMesh
    {
        private readonly IReadOnlyList<BodyGrid> _grids;
        private readonly Func<int, _sMetricsCachedData> _metrics;

        public GridGroupMesh(IReadOnlyList<BodyGrid> grids, Func<int, _sMetricsCachedData> metrics)
        {
            _grids = grids;
            _metrics = metrics;
        }

        public int NumNodesEZ => _grids.Sum(g => g.NodeCount);

        public int NumElementsAll => _grids.Sum(g => g.ElementCount);

        public _sMetricsCachedData GetBodyMetricsCacheByType(int metricsType) => _metrics(metricsType);

        public _sMetricsCachedData GetPartMetricsCacheByType(int metricsType) => _metrics(metricsType);

        public INodeCollection GetNodes() => new NodeCollection(_grids
            .SelectMany(g => g.Nodes(new[] { -1, -1, -1 }))
            .Select(n => new GridNode { Id = (int)n._NodeId, X = n._CoordX, Y = n._CoordY, Z = n._CoordZ }));
    }

    internal class PrincipalRegionMesh : IPrincipalRegionMesh
    {
        private static readonly int[] All = { -1, -1, -1 };
        private readonly BodyGrid _grid;

        public PrincipalRegionMesh(BodyGrid grid) => _grid = grid;

        public void GetVolElemInfoColl(VolElemTypeEnum type, ElementInfoEnum info, out IVolElemInfoColl collection)
        {
            collection = new VolElemInfoColl(_grid?.Elements(All) ?? Enumerable.Empty<VolElemInfo>());
        }

        public void GetVolElemInfoCollByRef(uint referenceId, ElementInfoEnum info, out IVolElemInfoColl collection)
        {
            collection = new VolElemInfoColl(Sides(referenceId) is { } sides ? _grid.Elements(sides) : Enumerable.Empty<VolElemInfo>());
        }

        public void GetNodeInfoColl(NodeTypeEnum type, NodeInfoEnum info, out INodeInfoColl collection)
        {
            collection = new NodeInfoColl(_grid?.Nodes(All) ?? Enumerable.Empty<NodeInfo>());
        }

        public void GetNodeInfoCollByRef(uint referenceId, NodeInfoEnum info, out INodeInfoColl collection)
        {
            collection = new NodeInfoColl(Sides(referenceId) is { } sides ? _grid.Nodes(sides) : Enumerable.Empty<NodeInfo>());
        }

        /// <summary>Gets the sides a face or edge of this body holds each axis to; null for any other id.</summary>
        private int[] Sides(uint referenceId) => _grid != null && _grid.TryGetSides(referenceId, out int[] sides) ? sides : null;
    }
}

namespace Melmedex.JIDL.Common.Interop.HydraMesh.HydraMeshLib
{
    /// <summary>The assembly mesh: grid meshes per body, counts, metrics, queries, save and resume.</summary>
    public class ACMOAssemblyRegionMesh : ComEntity, IAssemblyMesh, IMeshQuery
    {
        private readonly object _lock = new object();
        private readonly Dictionary<int, Dictionary<uint, _sMetricsCachedData>> _bodyMetrics = new();
        private readonly Dictionary<int, Dictionary<uint, _sMetricsCachedData>> _partMetrics = new();
        private List<BodyGrid> _grids = new List<BodyGrid>();

        /// <summary>Gets the number of meshed bodies.</summary>
        public int NumBodies => Grids.Count;

        /// <inheritdoc />
        public int NumNodesEZ => Grids.Sum(g => g.NodeCount);

        private List<BodyGrid> Grids
        {
            get
            {
                lock (_lock)
                {
                    return _grids.ToList();
                }
            }
        }

        /// <summary>Counts the elements of the assembly (id 0), a body or a part.</summary>
        public int GetNumElements(uint filter, uint id) => Select(filter, id).Sum(g => g.ElementCount);

        /// <summary>Counts the nodes of the assembly (id 0), a body or a part.</summary>
        public int GetNumNodes(uint filter, uint id) => Select(filter, id).Sum(g => g.NodeCount);

        /// <summary>Gets the mesh of one body; empty when the body is not meshed.</summary>
        public IBodyMesh GetBody(int id, uint filter)
        {
            return new GridGroupMesh(Select((uint)_eQueryFilters.QF_BODY, (uint)id), key => CachedMetrics(_bodyMetrics, key, (uint)id));
        }

        /// <summary>Gets the mesh of the bodies of one part.</summary>
        public IPartMesh GetPart(int id, uint filter)
        {
            return new GridGroupMesh(Select((uint)_eQueryFilters.QF_PART, (uint)id), key => CachedMetrics(_partMetrics, key, (uint)id));
        }

        /// <inheritdoc />
        public IComEntity GetRegionMeshConfig() => new RegionMeshConfig(this);

        /// <summary>Gets the area of a face of a meshed body from its box.</summary>
        public double GetFaceArea(int faceId)
        {
            BodyGrid grid = Find((uint)faceId / 100);
            if (grid == null || !grid.TryGetSides((uint)faceId, out int[] sides) || sides.Count(s => s >= 0) != 1)
            {
                throw new ArgumentException($"{faceId} is not a face of a meshed body");
            }

            int axis = Array.FindIndex(sides, s => s >= 0);
            return Enumerable.Range(0, 3).Where(a => a != axis).Aggregate(1.0, (area, a) => area * grid.Extent(a));
        }

        /// <summary>Gets the length of an edge of a meshed body from its box.</summary>
        public double GetEdgeLength(int edgeId)
        {
            BodyGrid grid = Find((uint)edgeId / 100);
            if (grid == null || !grid.TryGetSides((uint)edgeId, out int[] sides) || sides.Count(s => s >= 0) != 2)
            {
                throw new ArgumentException($"{edgeId} is not an edge of a meshed body");
            }

            return grid.Extent(Array.FindIndex(sides, s => s < 0));
        }

        /// <inheritdoc />
        public int GetMaxNodeId(int option, int id) => Grids.Select(g => g.FirstNodeId + g.NodeCount - 1).DefaultIfEmpty(0).Max();

        /// <inheritdoc />
        public int GetMaxElementId(int option, int id) => Grids.Select(g => g.FirstElementId + g.ElementCount - 1).DefaultIfEmpty(0).Max();

        /// <inheritdoc />
        public int GetNumNodesEZ() => NumNodesEZ;

        /// <inheritdoc />
        public int GetNumElementsEZ(int elementType) => Grids.Sum(g => g.ElementCount);

        /// <summary>Gets the number of face elements; the stand-in's grids hold none.</summary>
        public int GetNumFacesEZ(int algorithm) => 0;

        /// <inheritdoc />
        public void RunAlgorithm(_eMeshAlgorithm algorithm, int option, uint key)
        {
            lock (_lock)
            {
                switch (algorithm)
                {
                    case _eMeshAlgorithm.MA_METRICS:
                        _bodyMetrics[(int)key] = _grids.ToDictionary(g => g.BodyId, g => Metrics(new[] { g }, (int)key));
                        _partMetrics[(int)key] = _grids.GroupBy(g => g.PartId).ToDictionary(p => p.Key, p => Metrics(p, (int)key));
                        break;
                    case _eMeshAlgorithm.Algorithm_CondenseId:
                        Renumber(_grids);
                        break;
                    default:
                        throw new NotSupportedException($"The stand-in mesh does not run {algorithm}");
                }
            }
        }

        /// <summary>Writes the mesh to a file.</summary>
        public void Save(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(Grids));
        }

        /// <summary>Replaces the mesh with the one in a file.</summary>
        public void Resume(string path)
        {
            List<BodyGrid> grids = JsonSerializer.Deserialize<List<BodyGrid>>(File.ReadAllText(path))
                ?? throw new InvalidDataException($"{path} holds no mesh");
            lock (_lock)
            {
                _grids = grids;
                _bodyMetrics.Clear();
                _partMetrics.Clear();
            }
        }

        /// <summary>Replaces the mesh of a body; its nodes and elements take ids after the current highest.</summary>
        internal void SetBodyGrid(BodyGrid grid)
        {
            lock (_lock)
            {
                _grids.RemoveAll(g => g.BodyId == grid.BodyId);
                grid.FirstNodeId = _grids.Select(g => g.FirstNodeId + g.NodeCount).DefaultIfEmpty(1).Max();
                grid.FirstElementId = _grids.Select(g => g.FirstElementId + g.ElementCount).DefaultIfEmpty(1).Max();
                _grids.Add(grid);
            }
        }

        internal BodyGrid Find(uint bodyId) => Grids.FirstOrDefault(g => g.BodyId == bodyId);

        private List<BodyGrid> Select(uint filter, uint id)
        {
            return (_eQueryFilters)filter switch
            {
                _eQueryFilters.QF_ASSEM => Grids,
                _eQueryFilters.QF_PART => Grids.Where(g => g.PartId == id).ToList(),
                _eQueryFilters.QF_BODY or _eQueryFilters.QF_SINGLE_ENTITY => Grids.Where(g => g.BodyId == id).ToList(),
                _ => throw new ArgumentException($"Unknown query filter {filter}"),
            };
        }

        private _sMetricsCachedData CachedMetrics(Dictionary<int, Dictionary<uint, _sMetricsCachedData>> cache, int key, uint id)
        {
            lock (_lock)
            {
                return cache.TryGetValue(key, out var byId) && byId.TryGetValue(id, out var metrics) ? metrics : Metrics(Array.Empty<BodyGrid>(), key);
            }
        }

        private static _sMetricsCachedData Metrics(IEnumerable<BodyGrid> grids, int key)
        {
            var metrics = new _sMetricsCachedData { metricsType = key, metricsMin = double.MaxValue, metricsMax = double.MinValue };
            foreach (BodyGrid grid in grids)
            {
                double ratio = grid.AspectRatio;
                int count = grid.ElementCount;
                metrics.metricsLength += count;
                metrics.metricsTotal += count * ratio;
                metrics.metricsSum += count * ratio * ratio;
                metrics.metricsMin = Math.Min(metrics.metricsMin, ratio);
                metrics.metricsMax = Math.Max(metrics.metricsMax, ratio);
            }

            return metrics;
        }

        private static void Renumber(List<BodyGrid> grids)
        {
            int node = 1;
            int element = 1;
            foreach (BodyGrid grid in grids.OrderBy(g => g.FirstNodeId))
            {
                grid.FirstNodeId = node;
                grid.FirstElementId = element;
                node += grid.NodeCount;
                element += grid.ElementCount;
            }
        }

        private class RegionMeshConfig : ComEntity, IRegionMeshConfig
        {
            private readonly ACMOAssemblyRegionMesh _mesh;

            public RegionMeshConfig(ACMOAssemblyRegionMesh mesh) => _mesh = mesh;

            /// <summary>The stand-in takes the bodies from the driver's part manager, so nothing is kept here.</summary>
            public void SetPartManager(uint configurationId, IPmPartMgr partManager)
            {
            }

            public IPrincipalRegionMesh GetPrincipalRegionMesh(uint bodyId) => new PrincipalRegionMesh(_mesh.Find(bodyId));
        }
    }
}
