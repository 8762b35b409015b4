/*
 * Turns a boundary refinement control into boundary-layer mesh controls in a mesh control
 * collection, one control for each body that owns at least one face of the control's location.
 * CreateControl resolves the location through the geometry view, groups face ids by owning body
 * and notes each body's part. For each body it then writes the layer definition method and that
 * method's parameters, a body reference with its topology, and the face ids as the boundary layer
 * source. GetCollectionData and SetCollectionData form a read, append, write-back pair over a
 * control's list-valued data slot. Nothing is added when the location cannot be resolved or when
 * the chosen definition asks for zero layers.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.DSObjectTypes;
using Melmedex.JIDL.Common.Interop.idlDSLibrary.IDLDSLIBRARYLib;
using Melmedex.JIDL.Runtime.InteropServices;
using Melmedex.JIDL.Runtime.InteropServices.Generation;

namespace Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate.ControlHandlers
{
    internal class BoundaryRefinementHydraHandler : IHydraControlHandler<BoundaryRefinement>
    {
        /// <summary>
        /// Geometry view used both to resolve the control's location into topology views and to
        /// supply the unit system whose length unit every height is converted to.
        /// </summary>
        private readonly IGeometryView _geometryView;

        /// <inheritdoc />
        public BoundaryRefinementHydraHandler(IGeometryView view)
        {
            _geometryView = view;
        }

        /// <inheritdoc/>
        public void CreateControl(IAnsMeshControlColl collection, BoundaryRefinement control)
        {
            // An unresolvable location ends the call before any control is created, so the
            // collection is left unchanged.
            if (!_geometryView.TryGetLocationView(control.Location, out var views))
            {
                return;
            }

            // Add all faces to boundary layer mesh control list
            var bodyToFacesMap = new Dictionary<IBodyView, List<ulong>>();
            // Each body's part is stored once here, so the per-body loop below can attach body
            // topology without going back to the face views.
            var bodyToPart = new Dictionary<IBodyView, IPartView>();
            // Only face views contribute, and any other topology in the location is ignored. A
            // face shared by two bodies goes into both lists: face 7 lying between bodies A and B
            // gives A:[7] and B:[7].
            foreach (var face in views.OfType<IFaceView>())
            {
                foreach (var body in face.Bodies)
                {
                    if (!bodyToFacesMap.TryGetValue(body, out var faces))
                    {
                        // The assignment inside the call both stores the new list in the map and
                        // hands it to faces for the Add below.
                        bodyToFacesMap.Add(body, faces = new List<ulong>());
                    }
                    faces.Add(face.Reference.Id);
                    if (!bodyToPart.ContainsKey(body)) bodyToPart.Add(body, body.Part);
                }
            }
            // Create a boundary layer mesh control for each body
            var units = _geometryView.GetUnitSystem().GetExpectedUnit(QuantityName.Length);
            // Zero layers asks for no boundary layer, so no body gets a control and the collection
            // is left unchanged.
            if (control.DefineBy is BoundaryRefinementDefinition.TotalThickness { NumberOfLayers: 0 }
                or BoundaryRefinementDefinition.FirstLayerThickness { MaximumLayers: 0 }
                or BoundaryRefinementDefinition.SmoothTransition { MaximumLayers: 0 }
                or BoundaryRefinementDefinition.FirstAspectRatio { MaximumLayers: 0 }
                or BoundaryRefinementDefinition.LastAspectRatio { MaximumLayers: 0 })
            {
                return;
            }

            // Each body gets its own control, even when several bodies share one part.
            foreach (var bodyView in bodyToFacesMap.Keys)
            {
                var meshControl = collection.CreateNewControl();
                meshControl.SetType(DSMeshControls.DS_BOUNDARYLAYERCTRL);
                // This flag is written for every body, whichever definition mode follows.
                meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LayerDefine, 1);
                
                // Each mode writes its definition method index, from 0 to 4, plus its own
                // parameters. Lengths are first converted to the geometry's length unit, while
                // ratios and counts pass through unchanged. A DefineBy value that matches none of
                // the cases leaves the control with only its type and the layer-define flag.
                switch (control.DefineBy)
                {
                    // TOTAL THICKNESS
                    case BoundaryRefinementDefinition.TotalThickness mode:
                    {
                        if (mode.NumberOfLayers == 0)
                        {
                            return;
                        }
                        // The converted quantity is read through Value, so a thickness given in
                        // another length unit is rescaled into the geometry unit before it is
                        // stored as the total height.
                        var value = UnitConversionUtil.ConvertToUnit(mode.MaximumThickness, units);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, 0);
                        meshControl.SetDataI4(2, mode.NumberOfLayers);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_GrowthRate, mode.GrowthRate);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_TotalHeight, value.Value);
                        break;
                    }
                    // FIRST LAYER THICKNESS
                    case BoundaryRefinementDefinition.FirstLayerThickness mode:
                    {
                        if (mode.MaximumLayers == 0)
                        {
                            return;
                        }
                        var value = UnitConversionUtil.ConvertToUnit(mode.FirstLayerHeight, units);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, 1);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_FirstLayerHeight, value.Value);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_MaximumLayers, mode.MaximumLayers);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_GrowthRate, mode.GrowthRate);
                        break;
                    }
                    // SMOOTH TRANSITION
                    case BoundaryRefinementDefinition.SmoothTransition mode:
                    {
                        if (mode.MaximumLayers == 0)
                        {
                            return;
                        }
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, 2);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_TransitionRatio, mode.TransitionRatio);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_MaximumLayers, mode.MaximumLayers);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_GrowthRate, mode.GrowthRate);
                        break;
                    }
                    // FIRST ASPECT RATIO
                    case BoundaryRefinementDefinition.FirstAspectRatio mode:
                    {
                        if (mode.MaximumLayers == 0)
                        {
                            return;
                        }
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, 3);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_FirstAspectRatio, mode.AspectRatio);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_MaximumLayers, mode.MaximumLayers);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_GrowthRate, mode.GrowthRate);
                        break;
                    }
                    // LAST ASPECT RATIO
                    case BoundaryRefinementDefinition.LastAspectRatio mode:
                    {
                        if (mode.MaximumLayers == 0)
                        {
                            return;
                        }
                        var value = UnitConversionUtil.ConvertToUnit(mode.FirstLayerHeight, units);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, 4);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_FirstLayerHeight, value.Value);
                        meshControl.SetDataI4((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_MaximumLayers, mode.MaximumLayers);
                        meshControl.SetDataR8((int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_LastAspectRatio, mode.AspectRatio);
                        break;
                    }
                }
                
                // A reference and topology are added only when the body's part exposes relative
                // child ids. Otherwise the control carries face ids but no body reference.
                if (bodyToPart.TryGetValue(bodyView, out var part))
                {
                    if (part is ITopologyView.WithRelativeChildren relative)
                    {
                        var refData = new DSRefData
                        {
                            m_id = (uint)bodyView.Reference.Id,
                            m_type = DSRefType.DS_REF_BODY
                        };
                        meshControl.AddReference(refData);
                        // Topology is addressed as the part id plus the body's id relative to that
                        // part.
                        meshControl.AddTopology((uint)part.Reference.Id, (uint)relative.GetRelativeId(bodyView));
                    }
                }
                
                // Ids already in the slot are kept, and this body's face ids are appended after
                // them, duplicates included, before the whole list is written back.
                var boundaryLayerSource = GetCollectionData(
                    meshControl, (int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_BoundaryLayerSource);
                bodyToFacesMap[bodyView].ForEach(x => boundaryLayerSource.Add((uint)x));
                SetCollectionData(
                    meshControl, (int)DSMeshBoundaryLayerControlStructure.DSMeshBoundaryLayerCtrl_BoundaryLayerSource, boundaryLayerSource);
            }
        }
        
        /// <summary>
        /// Copies a list-valued data slot into a managed list. If the slot does not hold an ILongs
        /// collection, an empty list is returned, so callers can append without a null check.
        /// </summary>
        private static ICollection<uint> GetCollectionData(IAnsMeshControl control, int option)
        {
            var result = new List<uint>();
            if (!(control.GetDataDISP(option) is ILongs collection))
            {
                return result;
            }

            // Indices are 1-based
            for (var i = 1; i <= collection.Count; i++)
            {
                // A collection whose Count is 3 is read as items 1, 2 and 3.
                result.Add(collection[i]);
            }

            return result;
        }
        
        /// <summary>
        /// Replaces the slot's contents with data: it clears the existing collection, adds each id
        /// in order, and stores the collection back. When the slot cannot be obtained as ILongs,
        /// the call does nothing and the ids are not written.
        /// </summary>
        private void SetCollectionData(IAnsMeshControl control, int option, ICollection<uint> data)
        {
            if (!(AnsCommonInterop.GetComObject<ILongs>(control.GetDataDISP(option)) is { } collection))
            {
                return;
            }

            // Clearing first keeps ids read earlier by GetCollectionData from being written twice,
            // because data already contains them.
            collection.Clear(collection.GetImplementationPointer<ILongs>());
            foreach (var id in data)
            {
                collection.Add(id);
            }

            // The filled collection is written back under the same option it was read from.
            control.SetDataDISP(option, collection);
        }
    }
}
