/*
 * Defines what one Hydra instance offers: besides the shared-instance, disposal and Hydra-provider
 * roles it inherits, it exposes its managing parent and working directory, saving and exporting to
 * a path, and read-only mesh analytics.
 */
using System;
using System.Collections.Generic;
using Melmedex.Artemis.Common.Collections;
using Melmedex.Artemis.Geometry.Data.Contracts.Interop;
using Melmedex.Artemis.Geometry.Data.Contracts.Parts;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Mesh.Data.Contracts.ViewModels;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;

namespace Melmedex.Artemis.Mesh.Hydra.Instance
{
    public interface IHydraInstance : ISharedInstance, IDisposable, IProvideHydra
    {
        /// <summary>
        /// Ties back to the manager interface whose CreateOrLoad returns borrowed instances of this
        /// type.
        /// </summary>
        IHydraInstanceManager Parent { get; }
        string WorkingDirectory { get; }
        void Save();
        void Export(string filepath);

        #region Analytics

        /// <summary>
        /// A caller that omits the arguments passes null for locations and ElementAndNodeCounts as
        /// the metric.
        /// </summary>
        MeshStatisticsReturn GetStatistics(ISet<ITopologyView> locations = null,
            MeshQuery.MeshMetrics meshMetric = MeshQuery.MeshMetrics.ElementAndNodeCounts);

        IReadOnlyCollection<ulong> GetAllBodies();

        /// <summary>
        /// Topology may be left out and then defaults to null, as in GetNodes.
        /// </summary>
        ILargeReadOnlyCollection<MeshElement> GetElements(IBodyView body, ITopologyView topology = null);

        ILargeReadOnlyCollection<MeshNode> GetNodes(IBodyView body, ITopologyView topology = null);

        double GetFaceArea(IFaceView face);

        double GetEdgeLength(IEdgeView edge);

        #endregion
    }
}
