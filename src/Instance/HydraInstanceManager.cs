/*
 * Builds and tracks HydraInstance objects for persisted directories, each bound to the first file
 * ending in ".acmo" found there. LoadInstance and UnloadInstance are the overrides through which
 * the base manager creates instances and disposes them. CreateOrLoad borrows the existing instance
 * when such a file is present. Otherwise it registers a new instance pointing at mesh.acmo, a file
 * that only appears once the instance is saved. PrepareHydraDirectory instead requires the file to
 * exist before registering the directory.
 */
using System.IO;
using System.Linq;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Data;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Instances.Common;
using Melmedex.Artemis.Module.Contracts.Persistence;

namespace Melmedex.Artemis.Mesh.Hydra.Instance
{
    internal class HydraInstanceManager : FileBasedInstanceManager<IHydraInstance>, IHydraInstanceManager
    {
        public override ModuleIdentifier OutputModuleType => ModuleIdentifier.MeshManager;
        public override PersistenceKey PersistenceKey => HydraProvider.PersistenceKey;

        public HydraInstanceManager(IFileManager fileManager) : base(fileManager)
        {
        }

        public void PrepareHydraDirectory(IPersistedDirectory persistedDirectory)
        {
            string filepath = FindAcmoFile(persistedDirectory.Path);
            // Fails before registration, so a directory without a mesh file is never added.
            if (string.IsNullOrEmpty(filepath) || !File.Exists(filepath))
            {
                throw new FileNotFoundException("No Hydra-compatible mesh file found in the target directory");
            }

            AddInstance(persistedDirectory);
        }

        public BorrowedInstance<IHydraInstance> CreateOrLoad(IPersistedDirectory persistedDirectory)
        {
            string filepath = FindAcmoFile(persistedDirectory.Path);
            if (!string.IsNullOrEmpty(filepath) && File.Exists(filepath))
            {
                // Hydra mesh file already exists in the directory - just open it
                return this.BorrowInstance(persistedDirectory.Id);
            }

            // Otherwise, use the default naming scheme for a fresh mesh file
            filepath = Path.Combine(persistedDirectory.Path, "mesh.acmo");

            // The file does not exist yet, so the instance starts with an empty mesh.
            HydraInstance instance = new HydraInstance(this, persistedDirectory.Id, filepath);
            AddInstance(instance, persistedDirectory);

            return BorrowInstanceOrDefault(persistedDirectory.Id);
        }

        protected override IHydraInstance LoadInstance(IPersistedDirectory persistedDirectory)
        {
            string filepath = FindAcmoFile(persistedDirectory.Path);
            // When no file is found, filepath is null: File.Exists returns false and the instance
            // starts empty with a null WorkingDirectory.
            return new HydraInstance(this, persistedDirectory.Id, filepath);
        }

        protected override void UnloadInstance(IHydraInstance instance)
        {
            instance.Dispose();
        }

        private string FindAcmoFile(string directory)
        {
            // The suffix match is case-sensitive, and among several matches the first entry
            // returned by Directory.GetFiles wins.
            return Directory.GetFiles(directory).FirstOrDefault(f => f.EndsWith(".acmo"));
        }
    }
}
