// Stand-in for the host program's mesh contracts (Melmedex.Artemis.*): mesh components and views, statistics,
// the mesh operation and its output.
using System;
using System.Collections.Generic;
using Melmedex.Artemis.Common.Collections;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;

namespace Melmedex.Artemis.Mesh.Data.Contracts.Components
{
    /// <summary>A mesh node: id and position.</summary>
    public readonly record struct MeshNode(ulong Id, Vector3 Position);

    /// <summary>A mesh element by id.</summary>
    public readonly record struct MeshElement(ulong Id);
}

namespace Melmedex.Artemis.Mesh.Data.Contracts.ViewModels
{
    /// <summary>Counts of a mesh, and the summary of one metric.</summary>
    public class MeshStatisticsReturn
    {
        public ulong ElementCount { get; set; }

        public ulong NodeCount { get; set; }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Average { get; set; }

        public double StandardDeviation { get; set; }
    }
}

namespace Melmedex.Artemis.Mesh.Data.Contracts.Views
{
    /// <summary>A mesh as other modules read it; disposing it releases the mesh.</summary>
    public interface IMeshView : IDisposable
    {
        Guid Id { get; }

        string ModuleId { get; }

        ILargeReadOnlyCollection<MeshElement> GetElements(IBodyView body, ITopologyView topology = null);

        ILargeReadOnlyCollection<MeshNode> GetNodes(IBodyView body, ITopologyView topology);

        double GetFaceArea(IFaceView face);

        double GetEdgeLength(IEdgeView edge);
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Queries
{
    /// <summary>Mesh queries.</summary>
    public static class MeshQuery
    {
        /// <summary>What a statistics query asks for: the counts only, or one quality metric.</summary>
        public enum MeshMetrics
        {
            ElementAndNodeCounts,
            AspectRatio,
            SkewnessNormalVolume,
            SkewnessNormalAngle,
            MeshRatio,
            PatchConformingOrthogonalQuality,
            LocalElementSkewness,
            Stretch,
            WarpageAngle,
        }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Operations
{
    /// <summary>An operation request, identified by its operation id.</summary>
    public abstract class Operation
    {
        public Guid OperationId { get; set; }
    }

    /// <summary>A mesh generation request.</summary>
    public class MeshOperation : Operation
    {
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Outputs
{
    public enum MeshGenerationStatus
    {
        NoMesh,
        Success,
        Failure,
    }

    /// <summary>A message of a mesh generation, with the topologies it names.</summary>
    public class MeshingMessage
    {
        public string MessageKeyword { get; set; }

        public string Severity { get; set; }

        public LocationSet References { get; set; }
    }

    /// <summary>The output of a mesh generation.</summary>
    public class GenerateMeshOperationOutput
    {
        public MeshGenerationStatus MeshStatus { get; set; }

        public IList<MeshingMessage> Messages { get; set; } = new List<MeshingMessage>();
    }
}
