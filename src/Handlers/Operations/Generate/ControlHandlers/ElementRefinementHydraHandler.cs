/*
 * Turns an element refinement control into a single refine-type mesh control, writing the
 * refinement type, the level and a level size derived from the midside node setting, then
 * attaching topology. CreateControl handles only the tetrahedron and automatic shapes.
 * SetReferenceTopology resolves the location through the geometry view and adds a part reference
 * with a relative topology id for each resolved view whose part supports relative ids.
 */
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.DSObjectTypes;
using Melmedex.JIDL.Common.Interop.idlDSLibrary.IDLDSLIBRARYLib;
using MeshingControlDto = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.MeshingControlDto;

namespace Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate.ControlHandlers
{
    internal class ElementRefinementHydraHandler : IHydraControlHandler<ElementRefinement>
    {
        private readonly IGeometryView _geometryView;

        public ElementRefinementHydraHandler(IGeometryView view)
        {
            _geometryView = view;
        }
        
        public void CreateControl(IAnsMeshControlColl collection, ElementRefinement control)
        {
            // Any other shape returns before CreateNewControl is called, so the collection gains
            // no control.
            if (control.Shape is not (ElementRefinementShapeDefinition.Tetrahedrons or ElementRefinementShapeDefinition.Automatic))
            {
                return;
            }

            var meshControl = collection.CreateNewControl();
            switch (control.Shape)
            {
                case ElementRefinementShapeDefinition.Tetrahedrons:
                    meshControl.SetType(DSMeshControls.DS_CONTROLTYPE_REFINE);
                    meshControl.SetDataI4((int)DSMeshRefineControlStructure.DSMeshRefineType, (int)DSMeshRefineType.DS_TETREFINEMENT);
                    meshControl.SetDataI4((int)DSMeshRefineControlStructure.DSMeshRefineLevel, (int)DSMeshRefineLevel.DS_FULLREFINE);
                    // The level size is the midside node enum's integer value minus one, so an
                    // enum value of 1 is stored as 0.
                    meshControl.SetDataI4((int)DSMeshRefineControlStructure.DSMeshRefineLevelSize, (int)control.MidsideNodes - 1);
                    SetReferenceTopology(meshControl, control.Location);
                    break;
                case ElementRefinementShapeDefinition.Automatic:
                {
                    meshControl.SetType(DSMeshControls.DS_CONTROLTYPE_REFINE);
                    // With any midside setting other than Kept or Dropped, the control is still
                    // created and typed but gets no refine data and no topology.
                    if (control.MidsideNodes == MidsideNodeSettings.Kept || control.MidsideNodes == MidsideNodeSettings.Dropped)
                    {
                        meshControl.SetDataI4((int)DSMeshRefineControlStructure.DSMeshRefineType, (int)DSMeshRefineType.DS_AUTOMATIC_REFINEMENT);
                        meshControl.SetDataI4((int)DSMeshRefineControlStructure.DSMeshRefineLevelSize, (int)control.MidsideNodes - 1);
                        SetReferenceTopology(meshControl, control.Location);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// If the location cannot be resolved, the control keeps the data already written but
        /// receives no references.
        /// </summary>
        private void SetReferenceTopology(IAnsMeshControl meshControl, Location controlLocation)
        {
            if (!_geometryView.TryGetLocationView(controlLocation, out var views))
            {
                return;
            }

            foreach (var topologyView in views)
            {
                // Views without a part, or whose part cannot give relative child ids, are skipped.
                // The reference names the part rather than the view, so several views on one part
                // each add the same part reference again.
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
    }
}
