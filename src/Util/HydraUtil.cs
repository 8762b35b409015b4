/*
 * Finds the bodies on a set of parts that can be swept. It asks a Part Manager–initialized meshing
 * attributes COM object for sweepable body ids, then maps those ids back to body views of the same
 * geometry. Only geometry that exposes a Part Manager pointer is supported; any other geometry
 * causes an InvalidOperationException.
 */
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Data;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.JIDL.Common.Interop.AnsCoreObjects.ANSCOREOBJECTSLib;
using Melmedex.JIDL.Common.Interop.AnsMeshingDriver.AnsMeshingDriverLib;
using Melmedex.JIDL.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using DSPartMgr = Melmedex.JIDL.Common.Interop.DSPartMgr;

namespace Melmedex.Artemis.Mesh.Hydra.Util
{
    public static class HydraUtil
    {
        public static IReadOnlyList<IBodyView> FindSweepableBodiesOnParts
        (
            IGeometryView geometry,
            ISet<IPartView> parts
        )
        {
            // Fails early because the meshing attributes below can only be initialized from a Part
            // Manager.
            if (!geometry.TryGetPartManagerPointer(out var dsPartMgrPtr))
            {
                throw new InvalidOperationException("Hydra body sweeping only works with a geometry instance compatible with Part Manager");
            }
            var partManager = AnsCommonInterop.GetComObject<DSPartMgr.IPmPartMgr>(dsPartMgrPtr);
            var meshingAttributes = AnsCommonInterop.CreateComObject<MeshingAttributes>();
            // The attributes must be initialized from the part manager before
            // FindSweepableBodiesOnParts is called on them.
            meshingAttributes.InitializeMeshingAttributesUsingPmPartMgr(0, partManager);
            var partIds = AnsCommonInterop.CreateComObject<AnsUINTColl>();
            foreach (var p in parts)
            {
                // Part ids are narrowed to uint for the COM collection. Because parts is a set,
                // each part view is added once.
                partIds.Add((uint)p.Reference.Id);
            }
            var bodyIds = meshingAttributes.FindSweepableBodiesOnParts(partIds);
            var locations = new List<Location>();
            var bodyLocations = new LocationSet() { Locations = locations };
            // The loop reads the returned collection from index 1 through Count inclusive, so
            // three bodies are read as bodyIds[1], [2] and [3]. An empty result leaves locations
            // empty.
            for (uint i = 1; i <= bodyIds.Count; i++)
            {
                locations.Add(geometry.GetLocation(new GeometryReference(GeometryReferenceType.Body, bodyIds[i])));
            }
            // All body locations are resolved together as one LocationSet. OfType then keeps only
            // the entries that are body views.
            if (!geometry.TryGetLocationView(bodyLocations, out var locationView))
            {
                throw new InvalidOperationException("Could not retrieve locations specified as sweepable");
            }
            return locationView.OfType<IBodyView>().ToList();
        }
    }
}
