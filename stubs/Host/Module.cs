// Stand-in for the host program's module contracts (Melmedex.Artemis.Module.*): providers, shared instances and
// their file-based manager, persistence over a root folder, stores, and the module and operation managers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Module.Contracts.Providers;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Microsoft.Extensions.DependencyInjection;

namespace Melmedex.Artemis.Module.Contracts
{
    /// <summary>The modules whose data is persisted.</summary>
    public enum ModuleIdentifier
    {
        Mesh,
        MeshManager,
    }

    /// <summary>Finds operation handlers of the loaded modules.</summary>
    public interface IOperationManager
    {
        /// <summary>Finds the generate-mesh handler that requires the given module.</summary>
        bool TryGetGenerateMeshHandler(string moduleId, out IOperationHandler<MeshOperation> handler);
    }

    /// <summary>The host's access to the stores and operations of all modules.</summary>
    public interface IModuleManager
    {
        IOperationManager OperationManager { get; }

        bool ExistsInStore<T>(Guid id);

        T GetOrDefaultFromStore<T>(Guid id);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Attributes
{
    /// <summary>Names the store an implementation serves.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StoreIdentifierAttribute : Attribute
    {
        public StoreIdentifierAttribute(string identifier) => Identifier = identifier;

        public string Identifier { get; }
    }

    /// <summary>Scopes of operation handlers.</summary>
    public static class OperationScope
    {
        /// <summary>The handler serves operations on the named module.</summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class RequireModuleAttribute : Attribute
        {
            public RequireModuleAttribute(string module) => Module = module;

            public string Module { get; }
        }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations
{
    /// <summary>What a running operation is given by the host; the stand-in gives nothing more.</summary>
    public interface IOperationRuntime
    {
    }

    /// <summary>An operation ready to run.</summary>
    public interface IOperationInstance
    {
        Task<object> RunAsync(IOperationRuntime runtime);
    }

    /// <summary>Creates the operations of one kind of request.</summary>
    public interface IOperationHandler<in TOperation>
    {
        IOperationInstance CreateOperation(TOperation operation, object context);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Persistence
{
    /// <summary>Names a module's subfolder of persisted data.</summary>
    public class PersistenceKey
    {
        public PersistenceKey(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>A folder of persisted data that belongs to one id.</summary>
    public interface IPersistedDirectory
    {
        Guid Id { get; }

        string Path { get; }

        /// <summary>Creates the subfolder named by the key, with the same id.</summary>
        IPersistedDirectory CreateDirectory(PersistenceKey key);
    }

    /// <summary>The host's persisted data.</summary>
    public interface IFileManager
    {
        /// <summary>Creates the folder of a mesh.</summary>
        IPersistedDirectory CreateMesh(Guid id);

        /// <summary>Removes the persisted data of one module's id.</summary>
        void DeletePersistedData(ModuleIdentifier module, Guid id);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Instances
{
    /// <summary>An instance that several borrowers share.</summary>
    public interface ISharedInstance
    {
        Guid Id { get; }
    }

    /// <summary>Lends out shared instances.</summary>
    public interface ISharedInstanceManager<T> where T : ISharedInstance
    {
        /// <exception cref="KeyNotFoundException">No instance has the id.</exception>
        BorrowedInstance<T> BorrowInstance(Guid id);

        /// <summary>Borrows an instance, or gives null for an unknown id.</summary>
        BorrowedInstance<T> BorrowInstanceOrDefault(Guid id);
    }

    /// <summary>A borrowed instance.</summary>
    public sealed class BorrowedInstance<T> : IDisposable
    {
        public BorrowedInstance(T instance) => Instance = instance;

        public T Instance { get; }

        /// <summary>Gives the borrow back; the stand-in manager keeps instances loaded until it is disposed.</summary>
        public void Dispose()
        {
        }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Instances.Common
{
    /// <summary>
    /// Lends out instances kept in persisted folders; loaded instances are unloaded when the manager is disposed.
    /// Thread-safe.
    /// </summary>
    public abstract class FileBasedInstanceManager<T> : ISharedInstanceManager<T>, IDisposable where T : class, ISharedInstance
    {
        private readonly Dictionary<Guid, T> _entries = new();

        protected FileBasedInstanceManager(IFileManager fileManager) => FileManager = fileManager;

        public abstract ModuleIdentifier OutputModuleType { get; }

        public abstract PersistenceKey PersistenceKey { get; }

        protected IFileManager FileManager { get; }

        /// <inheritdoc />
        public BorrowedInstance<T> BorrowInstance(Guid id)
        {
            return BorrowInstanceOrDefault(id) ?? throw new KeyNotFoundException($"No instance with id {id}");
        }

        /// <inheritdoc />
        public BorrowedInstance<T> BorrowInstanceOrDefault(Guid id)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue(id, out T instance))
                {
                    return null;
                }

                return new BorrowedInstance<T>(instance);
            }
        }

        public void Dispose()
        {
            lock (_entries)
            {
                foreach (T instance in _entries.Values)
                {
                    UnloadInstance(instance);
                }

                _entries.Clear();
            }
        }

        /// <summary>Loads the instance of a folder and registers it; a load error reaches the caller.</summary>
        protected void AddInstance(IPersistedDirectory directory) => Add(directory, LoadInstance(directory));

        /// <summary>Registers a loaded instance.</summary>
        protected void AddInstance(T instance, IPersistedDirectory directory) => Add(directory, instance);

        protected abstract T LoadInstance(IPersistedDirectory persistedDirectory);

        protected abstract void UnloadInstance(T instance);

        private void Add(IPersistedDirectory directory, T instance)
        {
            lock (_entries)
            {
                if (!_entries.TryAdd(directory.Id, instance))
                {
                    throw new InvalidOperationException($"An instance with id {directory.Id} is already registered");
                }
            }
        }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Stores
{
    /// <summary>A store of one kind of view, by id.</summary>
    public interface IStore<T>
    {
        bool Exists(Guid id);

        T GetOrDefault(Guid id);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Stores.Common
{
    /// <summary>A store whose views wrap instances borrowed from an instance manager.</summary>
    public abstract class InstanceBackedStore<TView, TInstance> : IStore<TView> where TInstance : ISharedInstance where TView : class
    {
        private readonly ISharedInstanceManager<TInstance> _instanceManager;

        protected InstanceBackedStore(ISharedInstanceManager<TInstance> instanceManager) => _instanceManager = instanceManager;

        /// <inheritdoc />
        public bool Exists(Guid id)
        {
            using BorrowedInstance<TInstance> instance = _instanceManager.BorrowInstanceOrDefault(id);
            return instance != null;
        }

        /// <inheritdoc />
        public TView GetOrDefault(Guid id)
        {
            BorrowedInstance<TInstance> instance = _instanceManager.BorrowInstanceOrDefault(id);
            return instance == null ? null : Wrap(instance);
        }

        /// <summary>Wraps a borrowed instance in a view that owns the borrow.</summary>
        protected abstract TView Wrap(BorrowedInstance<TInstance> instance);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Providers
{
    /// <summary>Registers module parts with the host.</summary>
    public interface IModuleRegistration
    {
        /// <summary>Makes a module's instance manager known to the host by its instance type.</summary>
        void RegisterInstanceManager<TManager, TInstance>() where TManager : class, ISharedInstanceManager<TInstance> where TInstance : ISharedInstance;
    }

    /// <summary>What a module registers into.</summary>
    public interface IConfigContainer
    {
        IServiceCollection Services { get; }

        IModuleRegistration Module { get; }
    }

    /// <summary>A module the host loads.</summary>
    public interface IModuleProvider
    {
        string Identifier { get; }

        void Register(IConfigContainer container);
    }
}

namespace Melmedex.Artemis.Host
{
    /// <summary>The host's container for module registration.</summary>
    public class ConfigContainer : IConfigContainer, IModuleRegistration
    {
        public ConfigContainer(IServiceCollection services) => Services = services;

        public IServiceCollection Services { get; }

        public IModuleRegistration Module => this;

        /// <inheritdoc />
        public void RegisterInstanceManager<TManager, TInstance>() where TManager : class, ISharedInstanceManager<TInstance> where TInstance : ISharedInstance
        {
            Services.AddSingleton<ISharedInstanceManager<TInstance>>(provider => provider.GetRequiredService<TManager>());
        }
    }

    /// <summary>Persisted data under one root folder: meshes in Mesh/&lt;id&gt;.</summary>
    public class FileManager : IFileManager
    {
        private readonly string _root;

        public FileManager(string root) => _root = root;

        /// <inheritdoc />
        public IPersistedDirectory CreateMesh(Guid id) => new PersistedDirectory(id, Path.Combine(_root, nameof(ModuleIdentifier.Mesh), id.ToString()));

        /// <inheritdoc />
        public void DeletePersistedData(ModuleIdentifier module, Guid id)
        {
            string path = Path.Combine(_root, module.ToString(), id.ToString());
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        private class PersistedDirectory : IPersistedDirectory
        {
            public PersistedDirectory(Guid id, string path)
            {
                Id = id;
                Path = path;
                Directory.CreateDirectory(path);
            }

            public Guid Id { get; }

            public string Path { get; }

            public IPersistedDirectory CreateDirectory(PersistenceKey key) => new PersistedDirectory(Id, System.IO.Path.Combine(Path, key.Name));
        }
    }

    /// <summary>Reads the stores and operation handlers registered in one service scope.</summary>
    public class ModuleManager : IModuleManager, IOperationManager
    {
        private readonly IServiceProvider _services;

        public ModuleManager(IServiceProvider services) => _services = services;

        public IOperationManager OperationManager => this;

        /// <inheritdoc />
        public bool ExistsInStore<T>(Guid id) => _services.GetServices<IStore<T>>().Any(s => s.Exists(id));

        /// <inheritdoc />
        public T GetOrDefaultFromStore<T>(Guid id)
        {
            return _services.GetServices<IStore<T>>().Select(s => s.GetOrDefault(id)).FirstOrDefault(v => v != null);
        }

        /// <inheritdoc />
        public bool TryGetGenerateMeshHandler(string moduleId, out IOperationHandler<MeshOperation> handler)
        {
            handler = _services.GetServices<IOperationHandler<MeshOperation>>()
                .FirstOrDefault(h => h.GetType().GetCustomAttribute<OperationScope.RequireModuleAttribute>()?.Module == moduleId);
            return handler != null;
        }
    }
}
