/*
 * Wraps one COM assembly mesh object that is created in the constructor and resumed from the given
 * file when that file exists. It exposes saving, exporting, face and edge measures, node and
 * element counts, quality-metric statistics and node and element listings over that mesh.
 * Statistics either come from plain counts filtered by assembly, part or body, or from running the
 * metrics algorithm and merging per-part or per-body metric caches into one record. Node and
 * element listings go through a body's principal region mesh and return wrappers that read the COM
 * collection only while they are enumerated. Dispose, or the finalizer, releases the mesh and sets
 * it to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Melmedex.Artemis.Common.Collections;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Data;
using Melmedex.Artemis.Geometry.Data.Contracts.Interop;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Mesh.Data.Contracts.ViewModels;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;
using Melmedex.JIDL.Common.Interop.AnsCoreObjects;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.HydraMesh;
using Melmedex.JIDL.Common.Interop.HydraMesh.HydraMeshLib;
using Melmedex.JIDL.Runtime.InteropServices;
using ArtemisNode = Melmedex.Artemis.Mesh.Data.Contracts.Components.MeshNode;
using ArtemisElement = Melmedex.Artemis.Mesh.Data.Contracts.Components.MeshElement;

namespace Melmedex.Artemis.Mesh.Hydra.Instance
{
    internal class HydraInstance : IHydraInstance, IProvideHydra
    {
        /// <summary>
        /// Set to null once disposed, after which HydraPointer reports IntPtr.Zero.
        /// </summary>
        private ACMOAssemblyRegionMesh _mesh;
        /// <summary>
        /// Target of Save; with a fresh instance the file does not exist until the first Save.
        /// </summary>
        private readonly string _filepath;
        private bool _disposed;

        /// <inheritdoc />
        public IHydraInstanceManager Parent { get; }

        /// <inheritdoc />
        public Guid Id { get; }

        public IntPtr HydraPointer => _mesh == null ? IntPtr.Zero : _mesh.GetImplementationPointer<ACMOAssemblyRegionMesh>();

        public string WorkingDirectory { get; }

        /// <summary>
        /// When no file exists at filepath, the mesh starts empty. WorkingDirectory is derived from
        /// the path either way.
        /// </summary>
        public HydraInstance(IHydraInstanceManager parent, Guid id, string filepath)
        {
            Parent = parent;
            Id = id;
            _mesh = AnsCommonInterop.CreateComObject<ACMOAssemblyRegionMesh>();
            if (File.Exists(filepath))
            {
                _mesh.Resume(filepath);
            }
            WorkingDirectory = Path.GetDirectoryName(filepath);
            _filepath = filepath;
        }

        /// <summary>
        /// Destructor to reproduce GC. Used to delete from memory since there are a few issues with the COM object not being garbage collected, especially in usage with the TUI.
        /// <para>
        /// Note: I have tried to implement alternatives and true garbage collection beyond the IDisposable, but I am unsure of the exact reason why the
        /// GC is unable to finalise and collect the objects (it asks me to set to zero which causes an internal error within hydra, hence not being the
        /// same object).
        /// </para>
        /// </summary>
        ~HydraInstance() 
        { 
            // Dispose(bool) does not branch on its flag, so the finalizer releases the COM mesh
            // just as an explicit Dispose does.
            Dispose(false);
        }

        public void Save()
        {
            _mesh.Save(_filepath);
        }

        /// <summary>
        /// Writes to another path but leaves _filepath unchanged, so a later Save still writes to
        /// the original file.
        /// </summary>
        public void Export(string filepath)
        {
            _mesh.Save(filepath);
        }

        /**
         * Create a Mesh Statistics object by doing a similar method to CalculateMeshMetricStats from the HydraMeshQuery.cs (in the grpc plugin), instead of using
         * asynchronous, it will do an immediate-synchronous call
         */
        private MeshStatisticsReturn GetAdvancedMeshStatistics(ISet<ITopologyView> locations, MeshQuery.MeshMetrics metricType)
        {
            // Metrics without a mapping fall back to the aspect-ratio key in GetMetricKey.
            int key = GetMetricKey(metricType);

            // greet the hydra lord and tell him we need the new metrics
            _mesh.RunAlgorithm(_eMeshAlgorithm.MA_METRICS, 0, (uint)key);

            // Seeding the minimum with MaxValue and the maximum with MinValue makes the first
            // merged cache set both bounds.
            _sMetricsCachedData combined = new _sMetricsCachedData() { metricsMin = Double.MaxValue, metricsMax = Double.MinValue };

            int nodeCount = 0;
            int elementCount = 0;

            foreach (var view in locations)
            {
                // A null view yields a null type and ends up in the default branch, so it throws
                // like any type other than Body or Part.
                switch (view?.Reference.Type)
                {
                    case GeometryReferenceType.Body:
                        // Body and part counts come from NumNodesEZ and NumElementsAll rather than
                        // from the count queries used by GetStatistics.
                        IBodyMesh body = _mesh.GetBody((int)view.Reference.Id, (uint)_eQueryFilters.QF_SINGLE_ENTITY);
                        combined = AddMeshMetrics(body.GetBodyMetricsCacheByType(key), combined);
                        nodeCount += body.NumNodesEZ;
                        elementCount += body.NumElementsAll;
                        break;
                    case GeometryReferenceType.Part:
                        IPartMesh part = _mesh.GetPart((int)view.Reference.Id, (uint)_eQueryFilters.QF_SINGLE_ENTITY);
                        combined = AddMeshMetrics(part.GetPartMetricsCacheByType(key), combined);
                        nodeCount += part.NumNodesEZ;
                        elementCount += part.NumElementsAll;
                        break;
                    default:
                        throw new InvalidOperationException("Invalid location scoping for the mesh diagnostics.");
                }
            }
            // With no metric values, only the counts are returned, and Average, Minimum, Maximum
            // and StandardDeviation stay at their defaults.
            if (combined.metricsLength == 0)
            {
                return new MeshStatisticsReturn() { ElementCount = (ulong)elementCount, NodeCount = (ulong)nodeCount };
            }

            // sample deviation Sₙ
            double stdDeviation = Math.Sqrt(Math.Abs(
                ((combined.metricsLength * combined.metricsSum) - (combined.metricsTotal * combined.metricsTotal)) / (combined.metricsLength * (combined.metricsLength - 1d))
                ));
            // The formula treats metricsSum as a sum of squares: for values 1, 2 and 3, n=3, total
            // 6 and sum 14 give (42−36)/(3·2)=1 and a deviation of 1. Math.Abs keeps the root's
            // argument non-negative.
            return new MeshStatisticsReturn() { Average = combined.metricsTotal / combined.metricsLength, ElementCount = (ulong)elementCount, NodeCount = (ulong)nodeCount, Maximum = combined.metricsMax, Minimum = combined.metricsMin, StandardDeviation = stdDeviation};
        }

        /// <summary>
        /// Lengths, totals and sums add, while the minimum and maximum take the extremes. For
        /// example, {length 2, total 3, min 1, max 2} merged with {length 1, total 3, min 3, max 3}
        /// gives {3, 6, 1, 3}. metricsType is taken from the newer cache.
        /// </summary>
        private _sMetricsCachedData AddMeshMetrics(_sMetricsCachedData newMetrics, _sMetricsCachedData originalMetrics)
        {
            _sMetricsCachedData combined = originalMetrics;
            combined.metricsType = newMetrics.metricsType;
            combined.metricsLength += newMetrics.metricsLength;
            combined.metricsTotal += newMetrics.metricsTotal;

            combined.metricsMin = Math.Min(newMetrics.metricsMin, combined.metricsMin);
            combined.metricsMax = Math.Max(newMetrics.metricsMax, combined.metricsMax);
            combined.metricsSum += newMetrics.metricsSum;
            return combined;
        }

        public MeshStatisticsReturn GetStatistics(ISet<ITopologyView>? locations = null, MeshQuery.MeshMetrics meshMetric = MeshQuery.MeshMetrics.ElementAndNodeCounts)
        {
            // The metric path is taken only when locations are given and a real metric is
            // requested. ElementAndNodeCounts, or null locations, falls through to plain node and element counts.
            if(locations != null && meshMetric != MeshQuery.MeshMetrics.ElementAndNodeCounts)
            {
                return GetAdvancedMeshStatistics(locations, meshMetric);
            }


            ulong elementCount = 0;
            ulong nodeCount = 0;
            // With no locations, the whole assembly is counted using id 0.
            if (locations == null)
            {
                elementCount = (ulong)_mesh.GetNumElements((uint)_eQueryFilters.QF_ASSEM, id: 0);
                nodeCount = (ulong)_mesh.GetNumNodes((uint)_eQueryFilters.QF_ASSEM, id: 0);
            }
            else
            {
                foreach (var view in locations)
                {
                    // The reference type selects the query filter, and the reference id names the
                    // part or body. Each location's counts are added to the running totals.
                    _eQueryFilters filter = view.Reference.Type switch
                    {
                        GeometryReferenceType.Body => _eQueryFilters.QF_BODY,
                        GeometryReferenceType.Part => _eQueryFilters.QF_PART,
                        _ => throw new ArgumentException("Mesh Statistics must only be on a part/body."),
                    };
                    elementCount += (ulong) _mesh.GetNumElements((uint)filter, id: (uint)view.Reference.Id);
                    nodeCount += (ulong)_mesh.GetNumNodes((uint)filter, id: (uint)view.Reference.Id);
                }
            }
            return new MeshStatisticsReturn() { ElementCount = elementCount, NodeCount = nodeCount };
        }

        /// <summary>
        /// Returns the positions 0 to NumBodies−1, not ids read from the mesh. Three bodies give
        /// {0, 1, 2}.
        /// </summary>
        public IReadOnlyCollection<ulong> GetAllBodies()
        {
            ulong[] result = new ulong[_mesh.NumBodies];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (ulong)i;
            }
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose, including the finalizer after an explicit Dispose that did not
            // suppress it, does nothing.
            if (_disposed)
            {
                return;
            }

            _mesh?.Dispose();
            _mesh = null;

            _disposed = true;
        }

        /// <summary>
        /// Elements are listed for one body, or for a topology reference within it. Another body as
        /// the topology is rejected before any COM call.
        /// </summary>
        public ILargeReadOnlyCollection<ArtemisElement> GetElements(IBodyView body, ITopologyView? topology = null)
        {
            if (topology is IBodyView)
            {
                throw new InvalidOperationException("No shared elements can exist between two bodies");
            }
            // The region configuration comes back as a general object and is cast to
            // IRegionMeshConfig with GetImplementation before the body's principal region mesh can
            // be looked up.
            IRegionMeshConfig regionConfig = _mesh.GetRegionMeshConfig().GetImplementation<IRegionMeshConfig>();
            IPrincipalRegionMesh region = regionConfig.GetPrincipalRegionMesh((uint)body.Reference.Id);
            IVolElemInfoColl collection;
            if (topology == null)
            {
                // Without a topology, the collection is requested with the InvalidVolElemType
                // value and only basic element info, which is enough for LazyElementList to read
                // element ids.
                region.GetVolElemInfoColl(VolElemTypeEnum.kVolElemType_InvalidVolElemType, ElementInfoEnum.kElement_Basic, out collection);
            } else
            {
                // With a topology, the collection is requested by that reference's id, within the
                // body's region.
                region.GetVolElemInfoCollByRef((uint)topology.Reference.Id, ElementInfoEnum.kElement_Basic, out collection);
            }

            return new LazyElementList(collection);
        }

        /// <summary>
        /// Same flow as GetElements, but it requests coordinate info, which LazyNodeList needs for
        /// each node's X, Y and Z.
        /// </summary>
        public ILargeReadOnlyCollection<ArtemisNode> GetNodes(IBodyView body, ITopologyView? topology = null)
        {
            if (topology is IBodyView)
            {
                throw new InvalidOperationException("No shared nodes can exist between two bodies");
            }


            IRegionMeshConfig regionConfig = _mesh.GetRegionMeshConfig().GetImplementation<IRegionMeshConfig>();
            IPrincipalRegionMesh region = regionConfig.GetPrincipalRegionMesh((uint)body.Reference.Id);
            INodeInfoColl collection;
            if (topology == null)
            {
                region.GetNodeInfoColl(NodeTypeEnum.kNode_InvalidNodeType, NodeInfoEnum.kNode_CoordInfo, out collection);
            }
            else
            {
                region.GetNodeInfoCollByRef((uint)topology.Reference.Id, NodeInfoEnum.kNode_CoordInfo, out collection);
            }

            return new LazyNodeList(collection);
        }

        public double GetFaceArea(IFaceView face)
        {
            // Face and edge ids are narrowed to int for the mesh calls.
            return _mesh.GetFaceArea((int)face.Reference.Id);
        }

        public double GetEdgeLength(IEdgeView edge)
        {
            return _mesh.GetEdgeLength((int)edge.Reference.Id);
        }

        /// <summary>
        /// Builds the whole array at once, unlike LazyNodeList. The node collection is indexed from
        /// 1, so slot offset reads item offset+1.
        /// </summary>
        private IReadOnlyCollection<ArtemisNode> GetBodyNodes(IBodyView body)
        {
            INodeCollection nodes = _mesh
                .GetBody((int)body.Reference.Id, (uint)_eQueryFilters.QF_BODY)
                .GetNodes();

            ArtemisNode[] result = new ArtemisNode[nodes.Count];
            
            for(int offset = 0; offset < result.Length; offset++)
            {
                INode currentNode = nodes[offset + 1];
                result[offset] = new ArtemisNode((ulong)currentNode.Id, new Vector3(currentNode.X, currentNode.Y, currentNode.Z));
            }

            return result;
        }

        /// <summary>
        /// Any metric not listed, including ElementAndNodeCounts, maps to aspect ratio.
        /// GetStatistics never sends ElementAndNodeCounts here.
        /// </summary>
        private int GetMetricKey(MeshQuery.MeshMetrics metricType)
        {
            return metricType switch
            {
                MeshQuery.MeshMetrics.AspectRatio => (int)_eMetricsType.TET_ASPRATIO,
                MeshQuery.MeshMetrics.SkewnessNormalVolume => (int)_eMetricsType.TET_SKEW_NORM_VOL,
                MeshQuery.MeshMetrics.SkewnessNormalAngle => (int)_eMetricsType.TET_SKEW_NORM_ANGLE,
                MeshQuery.MeshMetrics.MeshRatio => (int)_eMetricsType.TET_MESH_RATIO,
                MeshQuery.MeshMetrics.PatchConformingOrthogonalQuality => (int)_eMetricsType.TET_SKEW_PATCHQUAL,
                MeshQuery.MeshMetrics.LocalElementSkewness => (int)_eMetricsType.TET_SKEW_LOCAL,
                MeshQuery.MeshMetrics.Stretch => (int)_eMetricsType.TET_STRETCH,
                MeshQuery.MeshMetrics.WarpageAngle => (int)_eMetricsType.TET_WARPAGE,
                _ => (int)_eMetricsType.TET_ASPRATIO
            };
        }


        /// <summary>
        /// Holds only the COM collection. Count asks the collection each time it is read, and each
        /// enumeration reads the count once at its start.
        /// </summary>
        private class LazyElementList : ILargeReadOnlyCollection<ArtemisElement>
        {
            private readonly IVolElemInfoColl _collection;

            public LazyElementList(IVolElemInfoColl collection)
            {
                _collection = collection;
            }

            public ulong Count => _collection.Count();

            public IEnumerator<ArtemisElement> GetEnumerator()
            {
                ulong count = _collection.Count();
                // The COM collection is indexed from 1 to count inclusive, so offset starts at 1.
                for (ulong offset = 1; offset <= count; offset++)
                {
                    // Each element carries only its id from the basic info.
                    yield return new ArtemisElement(_collection.InfoAtIndex(offset)._ElemId);
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Node counterpart of LazyElementList, producing each node's id and coordinates from the
        /// coordinate info.
        /// </summary>
        private class LazyNodeList : ILargeReadOnlyCollection<ArtemisNode>
        {
            private readonly INodeInfoColl _collection;

            public LazyNodeList(INodeInfoColl collection)
            {
                _collection = collection;
            }

            public ulong Count => _collection.Count();

            public IEnumerator<ArtemisNode> GetEnumerator()
            {
                ulong count = _collection.Count();
                for (ulong offset = 1; offset <= count; offset++)
                {

                    NodeInfo info = _collection.InfoAtIndex(offset);
                    yield return new ArtemisNode(info._NodeId, new Vector3(info._CoordX, info._CoordY, info._CoordZ));
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
