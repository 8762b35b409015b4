/*
 * Declares the disposable manager that shares Hydra instances, preparing a persisted directory and
 * creating or loading an instance from one as a borrowed handle.
 */
using System;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;


namespace Melmedex.Artemis.Mesh.Hydra.Instance
{
    public interface IHydraInstanceManager : IDisposable, ISharedInstanceManager<IHydraInstance>
    {

        /// <summary>
        /// Accepts the same directory type that CreateOrLoad reads.
        /// </summary>
        void PrepareHydraDirectory(IPersistedDirectory persistedDirectory);

        /// <summary>Create or load instance</summary>
        /// <param name="persistedDirectory">  The persisted directory.</param>
        /// <returns>A BorrowedInstance&lt;IHydraInstance&gt;</returns>
        BorrowedInstance<IHydraInstance> CreateOrLoad(IPersistedDirectory persistedDirectory);
    }
}
