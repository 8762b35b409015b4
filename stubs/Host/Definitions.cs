// Stand-in for the host program's DTO contracts (Melmedex.Artemis.*): locations, meshing controls and global
// settings, with the JSON polymorphism that the seed file and request bodies carry.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;

namespace Melmedex.Artemis.Contracts.Data
{
    /// <summary>A data object with an identity.</summary>
    public abstract class Dto
    {
        public Guid ObjectId { get; set; }
    }
}

namespace Melmedex.Artemis.Contracts.Data.Locations
{
    /// <summary>A place in a geometry.</summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(LocationSet), nameof(LocationSet))]
    [JsonDerivedType(typeof(TopologyReferenceLocation), nameof(TopologyReferenceLocation))]
    public abstract class Location
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations
{
    /// <summary>Several locations together.</summary>
    public class LocationSet : Location
    {
        public IList<Location> Locations { get; set; } = new List<Location>();
    }

    /// <summary>One topology (part, body, face or edge) by id.</summary>
    public class TopologyReferenceLocation : Location
    {
        public ulong ReferenceId { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings
{
    public enum MidsideNodeSettings
    {
        ProgramControlled = 0,
        Dropped,
        Kept,
        Active,
    }

    /// <summary>Global modeling options of a mesh.</summary>
    public class GlobalModelingOptions
    {
        public MidsideNodeSettings MidsideNodes { get; set; }
    }

    /// <summary>Global sizing of a mesh.</summary>
    public class AimGlobalFidelitySettingDto
    {
        public SizeFunction SizeFunctionMethod { get; set; }

        /// <summary>How global sizes are chosen.</summary>
        [JsonPolymorphic]
        [JsonDerivedType(typeof(ProgramControlled), nameof(ProgramControlled))]
        [JsonDerivedType(typeof(UserDefined), nameof(UserDefined))]
        public abstract class SizeFunction
        {
            /// <summary>The program chooses the sizes.</summary>
            public class ProgramControlled : SizeFunction
            {
            }

            /// <summary>The user gives the sizes.</summary>
            public class UserDefined : SizeFunction
            {
                public Quantity MaximumSize { get; set; }

                public Quantity MaximumFaceSize { get; set; }

                public Quantity MinimumSize { get; set; }

                public double GrowthRate { get; set; }

                public CurvatureFunction Curvature { get; set; }

                public ProximityFunction Proximity { get; set; }

                /// <summary>Refinement by curvature.</summary>
                public class CurvatureFunction
                {
                    public Quantity CurvatureNormalAngle { get; set; }
                }

                /// <summary>Refinement by proximity.</summary>
                public class ProximityFunction
                {
                    public int NumberCellsAcrossGap { get; set; }

                    public Source SizeFunctionSource { get; set; }

                    public enum Source
                    {
                        Faces,
                        FacesAndEdges,
                        Solids,
                    }
                }
            }
        }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh
{
    public enum Behavior
    {
        Soft,
        Hard,
    }

    public enum ElementRefinementShapeDefinition
    {
        Automatic,
        Tetrahedrons,
    }

    /// <summary>A local meshing control on a location.</summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(BoundaryRefinement), nameof(BoundaryRefinement))]
    [JsonDerivedType(typeof(FidelityRefinement), nameof(FidelityRefinement))]
    [JsonDerivedType(typeof(ElementRefinement), nameof(ElementRefinement))]
    public abstract class MeshingControlDto : Dto
    {
        public Location Location { get; set; }
    }

    /// <summary>Boundary layers grown from faces.</summary>
    public class BoundaryRefinement : MeshingControlDto
    {
        public BoundaryRefinementDefinition DefineBy { get; set; }
    }

    /// <summary>A local size on faces, edges or bodies.</summary>
    public class FidelityRefinement : MeshingControlDto
    {
        public Quantity Detail { get; set; }

        public FidelityRefinementSizingFunction SizingFunction { get; set; }

        public Behavior SizingBehavior { get; set; }
    }

    /// <summary>A refinement of the elements of bodies.</summary>
    public class ElementRefinement : MeshingControlDto
    {
        public ElementRefinementShapeDefinition Shape { get; set; }

        public MidsideNodeSettings MidsideNodes { get; set; }
    }

    /// <summary>How the boundary layers are defined.</summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(TotalThickness), nameof(TotalThickness))]
    [JsonDerivedType(typeof(FirstLayerThickness), nameof(FirstLayerThickness))]
    [JsonDerivedType(typeof(SmoothTransition), nameof(SmoothTransition))]
    [JsonDerivedType(typeof(FirstAspectRatio), nameof(FirstAspectRatio))]
    [JsonDerivedType(typeof(LastAspectRatio), nameof(LastAspectRatio))]
    public abstract class BoundaryRefinementDefinition
    {
        public class TotalThickness : BoundaryRefinementDefinition
        {
            public int NumberOfLayers { get; set; }

            public Quantity MaximumThickness { get; set; }

            public double GrowthRate { get; set; }
        }

        public class FirstLayerThickness : BoundaryRefinementDefinition
        {
            public int MaximumLayers { get; set; }

            public Quantity FirstLayerHeight { get; set; }

            public double GrowthRate { get; set; }
        }

        public class SmoothTransition : BoundaryRefinementDefinition
        {
            public int MaximumLayers { get; set; }

            public double TransitionRatio { get; set; }

            public double GrowthRate { get; set; }
        }

        public class FirstAspectRatio : BoundaryRefinementDefinition
        {
            public int MaximumLayers { get; set; }

            public double AspectRatio { get; set; }

            public double GrowthRate { get; set; }
        }

        public class LastAspectRatio : BoundaryRefinementDefinition
        {
            public int MaximumLayers { get; set; }

            public Quantity FirstLayerHeight { get; set; }

            public double AspectRatio { get; set; }
        }
    }

    /// <summary>The sizing function of a fidelity refinement.</summary>
    public class FidelityRefinementSizingFunction
    {
        public LocalSizeFunction SizeFunctionMethod { get; set; }

        /// <summary>How local sizes grow away from the location.</summary>
        [JsonPolymorphic]
        [JsonDerivedType(typeof(ProgramControlled), nameof(ProgramControlled))]
        [JsonDerivedType(typeof(UserDefined), nameof(UserDefined))]
        public abstract class LocalSizeFunction
        {
            /// <summary>The program chooses the growth.</summary>
            public class ProgramControlled : LocalSizeFunction
            {
            }

            /// <summary>The user gives the growth, curvature and proximity.</summary>
            public class UserDefined : LocalSizeFunction
            {
                public double GrowthRate { get; set; }

                public CurvatureLocalFunction Curvature { get; set; }

                public ProximityLocalFunction Proximity { get; set; }

                /// <summary>Refinement by curvature.</summary>
                public class CurvatureLocalFunction
                {
                    public Quantity CurvatureNormalAngle { get; set; }
                }

                /// <summary>Refinement by proximity.</summary>
                public class ProximityLocalFunction
                {
                    public Quantity ProximityMinimumSize { get; set; }

                    public int NumberCellsAcrossGap { get; set; }

                    public Source SizeFunctionSource { get; set; }

                    public enum Source
                    {
                        BoundingBox,
                        Edges,
                        Faces,
                        Vertices,
                    }
                }
            }
        }
    }
}
