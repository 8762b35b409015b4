/*
 * Exposes Hydra instances as mesh views. The base store borrows instances from the Hydra instance
 * manager, and this class wraps each borrowed instance in a HydraMeshView.
 */
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Mesh.Hydra.Views;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Stores.Common;

namespace Melmedex.Artemis.Mesh.Hydra.Stores
{
    [StoreIdentifier(HydraProvider.ModuleIdentifier)]
    internal class HydraMeshStore : InstanceBackedStore<IMeshView, IHydraInstance>
    {
        public HydraMeshStore(
            IHydraInstanceManager instanceManager)
            : base(instanceManager)
        {
        }

        /// <summary>
        /// The view takes ownership of the borrow and releases it in its Dispose. Callers must
        /// dispose the returned view to give the instance back.
        /// </summary>
        protected override IMeshView Wrap(BorrowedInstance<IHydraInstance> instance)
        {
            return new HydraMeshView(instance);
        }
    }
}
