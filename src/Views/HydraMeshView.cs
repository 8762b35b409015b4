/*
 * A mesh view over a borrowed Hydra instance. Element and node queries, face area, edge length, Id
 * and the Hydra pointer all forward to that instance. The view owns the borrow and releases it on
 * Dispose. After that the field is null, so the view must not be queried again.
 */
using Melmedex.Artemis.Common.Collections;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Module.Contracts.Instances;
using System;

namespace Melmedex.Artemis.Mesh.Hydra.Views
{
    internal class HydraMeshView : IHydraMeshView
    {
        /// <summary>
        /// Not readonly because Dispose clears it.
        /// </summary>
        private BorrowedInstance<IHydraInstance> _borrowedInstance;

        public IHydraInstance Instance => _borrowedInstance.Instance;

        /// <summary>
        /// Read through the borrowed instance on each access rather than cached, so it reflects the
        /// instance the borrow currently holds.
        /// </summary>
        public IntPtr HydraPointer => Instance.HydraPointer;

        public Guid Id => Instance.Id;

        public string ModuleId => HydraProvider.ModuleIdentifier;

        #region Constructor
        public HydraMeshView
        (
            BorrowedInstance<IHydraInstance> borrowedInstance
        )
        {
            _borrowedInstance = borrowedInstance;
        }
        #endregion

        #region Mesh view
        /// <summary>
        /// Topology is optional here but required for GetNodes. Both pass it through to the
        /// instance unchanged.
        /// </summary>
        public ILargeReadOnlyCollection<MeshElement> GetElements(IBodyView body, ITopologyView topology = null)
        {
            return Instance.GetElements(body, topology);
        }

        public ILargeReadOnlyCollection<MeshNode> GetNodes(IBodyView body, ITopologyView topology)
        {
            return Instance.GetNodes(body, topology);
        }
        #endregion

        #region Measurement
        public double GetFaceArea(IFaceView face)
        {
            return Instance.GetFaceArea(face);
        }

        public double GetEdgeLength(IEdgeView edge)
        {
            return Instance.GetEdgeLength(edge);
        }
        #endregion

        #region disposal
        public void Dispose()
        {
            // The null check and clearing mean only the first Dispose releases the borrow, and
            // later calls do nothing.
            _borrowedInstance?.Dispose();
            _borrowedInstance = null;
        }
        #endregion
    }
}
