/*
 * Drives the mesh generator directly, without the web host, against the geometry built by
 * Boxes.Geometry. Each test makes its own HydraInstance backed by a file in a temporary folder.
 * The Generate helper runs a fixed sequence: add part meshing info, set the global controls, then
 * generate. The assertions pin element and node counts, aspect ratio figures, id numbering,
 * failure messages, midside node handling and the spanning angle the generator passes to its
 * driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Host;
using Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.JIDL.Common.Interop.AnsMeshingDriver.AnsMeshingDriverLib;
using Melmedex.JIDL.Common.Interop.AnsStdObjects.ANSSTDOBJECTSLib;
using Melmedex.JIDL.Common.Interop.HydraMesh;
using Melmedex.JIDL.Runtime.InteropServices;
using Xunit;
using SizeFunction = Melmedex.Artemis.Simulation.Contracts.Data.Settings.AimGlobalFidelitySettingDto.SizeFunction;

namespace Hydra.Tests
{
    public class GeneratorTests
    {
        private readonly GeometryView _geometry = Boxes.Geometry();
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder and
        /// tests never share mesh files.
        /// </summary>
        private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void GeneratedMeshIsCountedMeasuredSavedAndResumed()
        {
            // The path is kept so that a second instance can reopen the file that Save writes.
            var instance = new HydraInstance(null, Guid.NewGuid(), Path.Combine(_directory, "mesh.acmo"));

            GenerateMeshOperationOutput output = Generate(instance, MidsideNodeSettings.Dropped, SimulationType.Structural, 1, 2);
            var stats = instance.GetStatistics(Boxes.Bodies(_geometry, 1, 2).Cast<ITopologyView>().ToHashSet(), MeshQuery.MeshMetrics.AspectRatio);
            instance.Save();

            Assert.Equal(MeshGenerationStatus.Success, output.MeshStatus);
            // Bodies 1 and 2 with midside nodes dropped give 20 elements and 63 nodes. Their
            // aspect ratio runs from 1 to 2, with a mean of 1.2 once rounded to 9 places.
            Assert.Equal((20ul, 63ul), (stats.ElementCount, stats.NodeCount));
            Assert.Equal((1, 2, 1.2), (stats.Minimum, stats.Maximum, Math.Round(stats.Average, 9)));
            // A new instance on the same file reports the same counts, so the saved mesh is read
            // back when the instance is constructed.
            var resumed = new HydraInstance(null, Guid.NewGuid(), Path.Combine(_directory, "mesh.acmo")).GetStatistics();
            Assert.Equal((20ul, 63ul), (resumed.ElementCount, resumed.NodeCount));
        }

        [Fact]
        public void RemeshingABodyLeavesDenseIds()
        {
            var instance = NewInstance();
            Generate(instance, MidsideNodeSettings.Dropped, SimulationType.Structural, 1, 2);

            // Meshing body 1 again after bodies 1 and 2 must succeed. It must also leave the
            // highest node id at 63 and the highest element id at 20, equal to the counts, so the
            // numbering has no gaps.
            Assert.Equal(MeshGenerationStatus.Success, Generate(instance, MidsideNodeSettings.Dropped, SimulationType.Structural, 1).MeshStatus);

            var mesh = AnsCommonInterop.GetComObject<IAssemblyMesh>(instance.HydraPointer);
            Assert.Equal((63, 20), (mesh.GetMaxNodeId(0, 0), mesh.GetMaxElementId(0, 0)));
        }

        [Fact]
        public void ABodyThatCannotBeMeshedFailsTheGeneration()
        {
            // Adding body 3 makes the whole generation fail, with exactly one message, and that
            // message names the body.
            GenerateMeshOperationOutput output = Generate(NewInstance(), MidsideNodeSettings.Dropped, SimulationType.Structural, 1, 2, 3);

            Assert.Equal(MeshGenerationStatus.Failure, output.MeshStatus);
            Assert.Contains("Body 3", Assert.Single(output.Messages).MessageKeyword);
        }

        [Fact]
        public void MidsideNodeSettingsDecideTheNodeLattice()
        {
            // Generates bodies 1 and 2 in a fresh instance and returns the total node count.
            ulong Nodes(MidsideNodeSettings setting, SimulationType intent)
            {
                var instance = NewInstance();
                Generate(instance, setting, intent, 1, 2);
                return instance.GetStatistics().NodeCount;
            }

            // Dropped gives the 63-node lattice and Active gives 300 nodes. ProgramControlled
            // follows the intent: 300 for Structural and 63 for Fluids. Kept is rejected with
            // NotSupportedException.
            Assert.Equal(63ul, Nodes(MidsideNodeSettings.Dropped, SimulationType.Structural));
            Assert.Equal(300ul, Nodes(MidsideNodeSettings.Active, SimulationType.Fluids));
            Assert.Equal(300ul, Nodes(MidsideNodeSettings.ProgramControlled, SimulationType.Structural));
            Assert.Equal(63ul, Nodes(MidsideNodeSettings.ProgramControlled, SimulationType.Fluids));
            Assert.Throws<NotSupportedException>(() => Nodes(MidsideNodeSettings.Kept, SimulationType.Structural));
        }

        [Fact]
        public void DefaultSpanningAngleFollowsFidelityAndIntentWithoutCurvature()
        {
            double Angle(SimulationType intent, SolutionFidelity fidelity)
            {
                // This constructor takes the driver directly, so the test can read back the
                // spanning angle the generator set on it.
                var driver = new SelectiveMeshingDriver();
                var generator = new HydraMeshGenerator(driver, new MeshingStateEngine(), new MeshingProgress(), new AnsMeshControlColl(), NewInstance(), _geometry);
                generator.SetGlobalControls(intent, UserSizes(), 3, 3, fidelity);
                return driver.SpanningAngleSF;
            }

            // Expected angle for each combination of intent and fidelity, to four decimals.
            Assert.Equal(0.7853, Angle(SimulationType.Structural, SolutionFidelity.Standard));
            Assert.Equal(1.2217, Angle(SimulationType.Structural, SolutionFidelity.Local));
            Assert.Equal(0.2094, Angle(SimulationType.Fluids, SolutionFidelity.Fine));
        }

        [Fact]
        public void PreparingAFolderWithoutAMeshFileFails()
        {
            // A freshly created mesh folder holds no mesh file, so preparing it as a Hydra
            // directory throws FileNotFoundException.
            var fileManager = new FileManager(_directory);
            using var manager = new HydraInstanceManager(fileManager);

            Assert.Throws<FileNotFoundException>(() => manager.PrepareHydraDirectory(fileManager.CreateMesh(Guid.NewGuid()).CreateDirectory(HydraProvider.PersistenceKey)));
        }

        private HydraInstance NewInstance() => new HydraInstance(null, Guid.NewGuid(), Path.Combine(_directory, $"{Guid.NewGuid()}.acmo"));

        /// <summary>
        /// Every generation in this class uses these same user-defined sizes, so results differ
        /// only by bodies, midside setting, intent and fidelity.
        /// </summary>
        private static AimGlobalFidelitySettingDto UserSizes() => new AimGlobalFidelitySettingDto
        {
            SizeFunctionMethod = new SizeFunction.UserDefined { MaximumSize = Boxes.Mm(1), MaximumFaceSize = Boxes.Mm(0.5), MinimumSize = Boxes.Mm(0.1), GrowthRate = 1.2 },
        };

        private GenerateMeshOperationOutput Generate(HydraInstance instance, MidsideNodeSettings midside, SimulationType intent, params ulong[] bodies)
        {
            // Runs the same three steps in the same order for every test: part info for the chosen
            // bodies, then global controls, then generation.
            var generator = new HydraMeshGenerator(instance, _geometry);
            List<IBodyView> targets = Boxes.Bodies(_geometry, bodies);
            generator.AddPartMeshingInfo(targets, new GlobalModelingOptions { MidsideNodes = midside }, intent);
            generator.SetGlobalControls(intent, UserSizes(), 3, 3);
            return generator.GenerateMesh();
        }
    }
}
