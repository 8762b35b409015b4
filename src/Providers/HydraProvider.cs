/*
 * Registers the Hydra module under the identifier "Hydra". It adds Hydra's services to the
 * container, then registers the manager that supplies Hydra instances.
 */
using Melmedex.Artemis.Mesh.Hydra.Composition;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Module.Contracts.Providers;

namespace Melmedex.Artemis.Mesh.Hydra.Providers
{
    public class HydraProvider : IModuleProvider
    {
        public const string ModuleIdentifier = "Hydra";
        /// <summary>
        /// Built from ModuleIdentifier, so it carries the same name that the store attribute and
        /// the mesh views use.
        /// </summary>
        internal static readonly PersistenceKey PersistenceKey = new PersistenceKey(ModuleIdentifier);

        public string Identifier => ModuleIdentifier;

        public void Register(IConfigContainer container)
        {
            HydraModule.AddHydra(container.Services);

            container.Module.RegisterInstanceManager<IHydraInstanceManager, IHydraInstance>();
        }
    }
}
