/*
 * Registers the Hydra mesh services in a dependency injection container. One instance manager is
 * shared by the whole application, while a mesh store and a mesh-generation operation handler are
 * created for each scope.
 */
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Handlers.Operations;
using Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Stores;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Microsoft.Extensions.DependencyInjection;

namespace Melmedex.Artemis.Mesh.Hydra.Composition
{
    /// <summary>
    /// Container for registering mesh services.
    /// </summary>
    public static class HydraModule
    {
        /// <summary>
        /// Add mesh service in container.
        /// </summary>
        /// <param name="services">The services container.</param>
        /// <returns>The service container.</returns>
        public static IServiceCollection AddHydra(this IServiceCollection services)
        {
            // Registered as a singleton, so every scope and request sees the same managed
            // instances.
            services.AddSingleton<IHydraInstanceManager, HydraInstanceManager>();
            services.AddScoped<IStore<IMeshView>, HydraMeshStore>();
            services.AddScoped<IOperationHandler<MeshOperation>, GenerateMeshOperationHandler>();
            // Returns the same collection so registration calls can be chained.
            return services;
        }
    }
}
