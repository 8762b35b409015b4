/*
 * Converts a fidelity refinement control into one second-generation refine mesh control that
 * covers every view its location resolves to. CreateControl chooses edge-specific fields when all
 * resolved views are edges and element fields otherwise, converting the detail size to the
 * geometry's length unit. It then encodes the optional user-defined size function according to
 * which of curvature and proximity are present, sets hard or soft sizing, and attaches
 * part-relative topology for each view. CollectProximitySizeFunctionSources maps a proximity
 * source to the integer option stored on the control.
 */
using System;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.DSObjectTypes;
using Melmedex.JIDL.Common.Interop.idlDSLibrary.IDLDSLIBRARYLib;
using Behavior = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.Behavior;
using LocalSizeFunction = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.FidelityRefinementSizingFunction.LocalSizeFunction;

namespace Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate.ControlHandlers
{
    internal class FidelityRefinementHydraHandler : IHydraControlHandler<FidelityRefinement>
    {
        private readonly IGeometryView _geometryView;

        public FidelityRefinementHydraHandler(IGeometryView view)
        {
            this._geometryView = view;
        }

        public void CreateControl(IAnsMeshControlColl collection, FidelityRefinement control)
        {
            // When the location cannot be resolved, no control is created and the collection is
            // left unchanged.
            if (!_geometryView.TryGetLocationView(control.Location, out var views))
            {
                return;
            }

            var meshControl = collection.CreateNewControl();
            meshControl.SetType(DSMeshControls.DS_CONTROLTYPE_REFINE2);

            var unitSystem = _geometryView.GetUnitSystem();
            var units = unitSystem.GetExpectedUnit(QuantityName.Length);
            // The detail is rescaled into the geometry's length unit, and its Value is written as
            // the element size on whichever branch is taken below.
            var finalDetail = UnitConversionUtil.ConvertToUnit(control.Detail, units);
            // All returns true for an empty sequence, so an empty resolved location takes the edge
            // branch.
            var allViewsAreEdges = views.All(l => l is IEdgeView);
            if (allViewsAreEdges)
            {
                meshControl.SetSubType(0);
                meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2Edge_ElementSize, finalDetail.Value);
                meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2Edge_Method, 0);
                meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2SizeMethod, 4);
                meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2EdgeAdvanced_SizeMethod, (int)DSMeshRefine2EdgeAdvanced_SizeMethod.DS_MESH_REFINE2_EDGE_ADVANCED_REFINEMENTCOUNT);
            }
            else
            {
                meshControl.SetSubType((int)DSMeshRefine2Type.DSRefine2Elements);
                meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2Elements_ElementSize, finalDetail.Value);
            }

            // Size function
            if (control.SizingFunction.SizeFunctionMethod is LocalSizeFunction.UserDefined function)
            {
                // The function method is 0 for neither curvature nor proximity, 1 for curvature
                // only, 2 for proximity only and 3 for both. Each branch writes only the
                // parameters of the parts that are present.
                if (function.Proximity == null && function.Curvature == null)
                {
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_FunctionMethod, 0);
                }
                else if (function.Curvature != null && function.Proximity == null)
                {
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_FunctionMethod, 1);
                    meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_CurvatureNormalAngle, function.Curvature.CurvatureNormalAngle.Value);
                }
                else if (function.Proximity != null && function.Curvature == null)
                {
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_FunctionMethod, 2);
                    meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_ProximityMin, function.Proximity.ProximityMinimumSize.Value);
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_ProximityNumberElementsInGap, function.Proximity.NumberCellsAcrossGap);
                    // The proximity source is stored as the integer returned by
                    // CollectProximitySizeFunctionSources, which throws for an unknown source
                    // before anything is written to this field.
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_ProximitySourceMethod, CollectProximitySizeFunctionSources(function.Proximity.SizeFunctionSource));
                }
                else
                {
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_FunctionMethod, 3);
                    meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_CurvatureNormalAngle, function.Curvature.CurvatureNormalAngle.Value);
                    meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_ProximityMin, function.Proximity.ProximityMinimumSize.Value);
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_ProximityNumberElementsInGap, function.Proximity.NumberCellsAcrossGap);
                    meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_ProximitySourceMethod, CollectProximitySizeFunctionSources(function.Proximity.SizeFunctionSource));
                }
                // The element growth rate is written whenever a user-defined function is given,
                // even for edge-only locations, which also receive the same value as the edge
                // growth rate.
                meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2ElementsAdvanced_GrowthRate, function.GrowthRate);
                if (allViewsAreEdges)
                {
                    meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2EdgeAdvanced_GrowthRate, function.GrowthRate);
                }
            }
            else if (allViewsAreEdges)
            {
                // Without a user-defined function, edge-only locations get a fixed edge growth
                // rate of 1.2, and element locations get no growth rate at all.
                meshControl.SetDataR8((int)DSMeshRefine2FieldStructure.DSRefine2EdgeAdvanced_GrowthRate, 1.2);
            }

            // Sizing behavior
            meshControl.SetDataI4((int)DSMeshRefine2FieldStructure.DSRefine2LocalSizingMethod, control.SizingBehavior == Behavior.Hard ? 1 : 0);


            // Topology is attached after all data fields. Each view whose part supports relative
            // ids adds a reference to its part and the view's id relative to that part, and any
            // other view is skipped.
            foreach (var topologyView in views)
            {
                if (topologyView is ITopologyView.WithPart topologyWithParent
                    && topologyWithParent.Part is ITopologyView.WithRelativeChildren relative)
                {
                    var part = topologyWithParent.Part;
                    var refData = new DSRefData
                    {
                        m_id = (uint)part.Reference.Id,
                        m_type = DSRefType.DS_REF_BODY
                    };
                    meshControl.AddReference(refData);
                    meshControl.AddTopology((uint)part.Reference.Id, (uint)relative.GetRelativeId(topologyView));
                }
            }
        }

        /// <summary>
        /// Maps the proximity source enum to the integer written to the proximity source field:
        /// BoundingBox and Vertices both give 0, Edges gives 1 and Faces gives 2. Any other value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static int CollectProximitySizeFunctionSources(LocalSizeFunction.UserDefined.ProximityLocalFunction.Source source)
        {
            int dsProxSizeFunOption;
            switch (source)
            {
                case LocalSizeFunction.UserDefined.ProximityLocalFunction.Source.BoundingBox:
                    dsProxSizeFunOption = 0; // DS_PROX_BBOX
                    break;
                case LocalSizeFunction.UserDefined.ProximityLocalFunction.Source.Edges:
                    dsProxSizeFunOption = 1; // PROX_EDGE
                    break;
                case LocalSizeFunction.UserDefined.ProximityLocalFunction.Source.Faces:
                    dsProxSizeFunOption = 2; // DS_PROX_FACE
                    break;
                case LocalSizeFunction.UserDefined.ProximityLocalFunction.Source.Vertices:
                    dsProxSizeFunOption = 0; // DS_PROX_VERTEX
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(source));
            }
            return dsProxSizeFunOption;
        }
    }
}
