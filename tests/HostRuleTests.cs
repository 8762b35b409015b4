/*
 * Checks the rules the host enforces on its HTTP routes, using the shared mesh from HostFixture.
 * It covers how statistics count and merge over locations, which bad requests are refused and with
 * what messages, how a failed import cleans up, and what a run writes to its meshing inputs file.
 * Several tests add their own workspace, run it, and read MeshingInputs_0.txt in the new mesh's
 * Hydra folder to see which mesh controls reached the generator. Error checks compare the whole
 * response body, so message text must match exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Xunit;

namespace Hydra.Tests
{
    public class HostRuleTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public HostRuleTests(HostFixture host) => _host = host;

        [Fact]
        public async Task StatisticsCountTheAssemblyABodyOrAPart()
        {
            // Topology 3 counts 54 elements and 637 nodes. Topology 1 counts 72 and 882, the same
            // as the whole mesh. An empty set counts nothing, with or without a metric.
            await JsonAssert(await _host.Stats(_host.MeshA, "", HostFixture.Reference(3)), 54, 637);
            await JsonAssert(await _host.Stats(_host.MeshA, "", HostFixture.Reference(1)), 72, 882);
            await JsonAssert(await _host.Stats(_host.MeshA, "", HostFixture.Set()), 0, 0);
            await JsonAssert(await _host.Stats(_host.MeshA, "&metrics=AspectRatio", HostFixture.Set()), 0, 0);
        }

        [Fact]
        public async Task MetricsMergeOverSeveralLocationsOrCoverOneElement()
        {
            // Over topologies 3 and 4 the 72 elements merge: 54 have aspect ratio 1 and 18 have
            // 4/3. The mean is therefore (54 + 24) / 72 ≈ 1.0833.
            var stats = await HostFixture.Json(await _host.Stats(_host.MeshA, "&metrics=AspectRatio", HostFixture.Set(3, 4)));

            Assert.Equal(72, stats.GetProperty("elementCount").GetInt32());
            Assert.Equal(1, stats.GetProperty("minimum").GetDouble(), 9);
            Assert.Equal(4.0 / 3, stats.GetProperty("maximum").GetDouble(), 9);
            Assert.Equal((54 + 18 * 4.0 / 3) / 72, stats.GetProperty("average").GetDouble(), 9);
            // This is the sample standard deviation computed from sums. The sum of squares is 54 +
            // 18·16/9 = 86, so the value is sqrt((72·86 − 78²) / (72·71)) = sqrt(108 / 5112) ≈
            // 0.1453.
            Assert.Equal(Math.Sqrt((72 * (54 + 18 * 16.0 / 9) - Math.Pow(54 + 24, 2)) / (72 * 71)), stats.GetProperty("standardDeviation").GetDouble(), 9);

            // The value 50 with factor 0.001 is used for every size. The run over topology 1 then
            // leaves topology 4 as a single element.
            var size = new Quantity { Value = 50, Unit = new() { Factor = 0.001 } };
            string workspace = _host.AddWorkspace(new MeshWorkspaceEntity
            {
                Scope = new TopologyReferenceLocation { ReferenceId = 1 },
                GlobalFidelity = new AimGlobalFidelitySettingDto { SizeFunctionMethod = new AimGlobalFidelitySettingDto.SizeFunction.UserDefined { MaximumSize = size, MaximumFaceSize = size, MinimumSize = size } },
            });
            (Guid id, _) = await _host.Run(workspace);
            var single = await HostFixture.Json(await _host.Stats(id, "&metrics=AspectRatio", HostFixture.Reference(4)));

            Assert.Equal(1, single.GetProperty("elementCount").GetInt32());
            // With one element the sample deviation divides by zero, and it comes back as the JSON
            // string "NaN".
            Assert.Equal("NaN", single.GetProperty("standardDeviation").GetString());
        }

        [Fact]
        public async Task StatisticsRejectBadRequests()
        {
            // Each case has its exact message, except the unknown mesh, which gets 404. The cases
            // are: an empty mesh id, an unknown mesh, an unknown geometry with a location, an
            // unknown topology id, and topology 301, for which the query fails internally with or
            // without a metric.
            await AssertBadRequest(_host.Stats(Guid.Empty), "Mesh contexts with an ID of 0 are not allowed");
            Assert.Equal(HttpStatusCode.NotFound, (await _host.Stats(Guid.NewGuid())).StatusCode);
            await AssertBadRequest(_host.Client.PostAsync($"/Hydra/GetStatistics/{_host.MeshA}/stats?geometryId={Guid.NewGuid()}", Body(HostFixture.Reference(3))), "Geometry cannot be found, subscope cannot be applied");
            await AssertBadRequest(_host.Stats(_host.MeshA, "", HostFixture.Reference(999)), "Invalid location");
            await AssertBadRequest(_host.Stats(_host.MeshA, "", HostFixture.Reference(301)), "The query failed due to an internal error");
            await AssertBadRequest(_host.Stats(_host.MeshA, "&metrics=AspectRatio", HostFixture.Reference(301)), "The query failed due to an internal error");
        }

        [Fact]
        public async Task ImportAndExportRejectBadRequests()
        {
            // The shared mesh's bytes serve as valid content, so only the id or the file name
            // makes each import fail.
            byte[] content = File.ReadAllBytes(Path.Combine(HostFixture.DataPath, "Mesh", _host.MeshA.ToString(), "Hydra", "mesh.acmo"));
            Guid id = Guid.NewGuid();

            // Import is checked with an empty id, an id already in use and a non-.acmo extension.
            // Export is checked with an empty id, an unknown mesh, a missing folder and a path
            // outside the mesh's folder.
            await AssertBadRequest(_host.Import(Guid.Empty, "mesh.acmo", content), "Mesh cannot have an id of 0");
            await AssertBadRequest(_host.Import(_host.MeshA, "mesh.acmo", content), $"Mesh with ID {_host.MeshA} already exists");
            await AssertBadRequest(_host.Import(id, "mesh.txt", content), "Supplied file must be an .acmo.");
            await AssertBadRequest(_host.Client.PostAsync($"/Hydra/ExportMesh/{Guid.Empty}/export?filePath=x.acmo", null), "Mesh contexts with an ID of 0 are not allowed");
            await AssertBadRequest(_host.Client.PostAsync($"/Hydra/ExportMesh/{id}/export?filePath=x.acmo", null), $"No mesh found for id {id}");
            await AssertBadRequest(_host.Client.PostAsync($"/Hydra/ExportMesh/{_host.MeshA}/export?filePath=no/such/folder/x.acmo", null), "The file failed to save");
            string outside = Path.Combine(Path.GetTempPath(), $"{id}.acmo");
            await AssertBadRequest(_host.Client.PostAsync($"/Hydra/ExportMesh/{_host.MeshA}/export?filePath={outside}", null), "The file path must lie inside the mesh's folder");
            // The refused export must not leave a file behind.
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public async Task ImportThatFailsToLoadRemovesTheUpload()
        {
            Guid id = Guid.NewGuid();

            // Content that is not a mesh fails to load. The mesh folder made for the upload is
            // removed, and the id stays unknown to the statistics route.
            await AssertBadRequest(_host.Import(id, "broken.acmo", System.Text.Encoding.UTF8.GetBytes("hello")), "The file failed to load");

            Assert.False(Directory.Exists(Path.Combine(HostFixture.DataPath, "Mesh", id.ToString())));
            Assert.Equal(HttpStatusCode.NotFound, (await _host.Stats(id)).StatusCode);
        }

        [Fact]
        public async Task RunRejectsUnknownInputsAndReportsAThrowingGeneration()
        {
            // An unknown workspace and an unknown geometry are both answered with a quoted JSON
            // string that names the error.
            await AssertBadRequest((await _host.Run(Guid.NewGuid().ToString())).Response, "\"InvalidContext\"");
            await AssertBadRequest((await _host.Run("a0000000-0000-0000-0000-000000000000", Guid.NewGuid().ToString())).Response, "\"GeometryNotFound\"");

            // A workspace asking for kept midside nodes makes the generator throw. The run answers
            // "Generate Mesh was aborted" and the operation is not recorded, so Get cannot find
            // it.
            string kept = _host.AddWorkspace(new MeshWorkspaceEntity { ModelingOptions = new GlobalModelingOptions { MidsideNodes = MidsideNodeSettings.Kept } });
            (Guid id, HttpResponseMessage response) = await _host.Run(kept);

            await AssertBadRequest(response, "Generate Mesh was aborted");
            await AssertBadRequest(_host.Client.GetAsync($"/Hydra/Get/{id}"), "Could not find operation requested");
        }

        [Fact]
        public async Task QualityCheckIsAddedOnlyForDensityWithElementRefinements()
        {
            // With Density intent and an element refinement, the first mesh control line starts
            // with "2;". Density alone writes no control line, and Structural with the same
            // refinement gives no "2;".
            Assert.StartsWith("2;", await FirstControl(SimulationType.Density, Refinement()));
            Assert.Null(await FirstControl(SimulationType.Density));
            Assert.DoesNotContain("2;", await FirstControl(SimulationType.Structural, Refinement()));
        }

        [Fact]
        public async Task OverlappingFidelityRefinementsKeepTheLowestDetailAndTheLaterOnTies()
        {
            // Under the rule the test name states, face 301 goes to coarse (detail 2 beats 3) and
            // 302 goes to fine (1 beats 2). Face 303 goes to tie, the later of the two at detail
            // 1. coarser is left with nothing, so three controls are written.
            var coarse = Fidelity(2, 301, 302);
            var fine = Fidelity(1, 302, 303);
            var tie = Fidelity(1, 303);
            var coarser = Fidelity(3, 301);
            var unclaimed = coarser.Location;
            string workspace = _host.AddWorkspace(new MeshWorkspaceEntity
            {
                Definitions = new[] { coarse, fine, tie, coarser }.ToDictionary(d => Guid.NewGuid(), d => new MeshDefinition { BaseDefinition = d }),
            });

            (Guid id, HttpResponseMessage response) = await _host.Run(workspace);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The refinement objects passed in keep their original faces and location object, so
            // the resolution is not written back into them.
            Assert.Equal(new ulong[] { 301, 302 }, Ids(coarse));
            Assert.Equal(new ulong[] { 302, 303 }, Ids(fine));
            Assert.Equal(new ulong[] { 303 }, Ids(tie));
            Assert.Same(unclaimed, coarser.Location);
            Assert.Equal(3, File.ReadLines(Inputs(id)).Count(l => l.StartsWith("MeshControl")));
        }

        /// <summary>
        /// Returns the face ids of a refinement's location set in ascending order. The casts mean
        /// it only fits refinements built by Fidelity.
        /// </summary>
        private static ulong[] Ids(MeshingControlDto control)
        {
            return ((LocationSet)control.Location).Locations.Cast<TopologyReferenceLocation>().Select(l => l.ReferenceId).OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Detail is the given value with factor 0.001, and the sizing is program controlled.
        /// </summary>
        private static FidelityRefinement Fidelity(double detail, params ulong[] faces) => new FidelityRefinement
        {
            Location = new LocationSet { Locations = faces.Select(f => (Melmedex.Artemis.Contracts.Data.Locations.Location)new TopologyReferenceLocation { ReferenceId = f }).ToList() },
            Detail = new Quantity { Value = detail, Unit = new() { Factor = 0.001 } },
            SizingFunction = new FidelityRefinementSizingFunction { SizeFunctionMethod = new FidelityRefinementSizingFunction.LocalSizeFunction.ProgramControlled() },
        };

        private static ElementRefinement Refinement() => new ElementRefinement
        {
            Location = new TopologyReferenceLocation { ReferenceId = 3 },
            Shape = ElementRefinementShapeDefinition.Tetrahedrons,
        };

        /// <summary>
        /// Runs a workspace scoped to topology 1 with the given intent and controls. It returns the
        /// text after "MeshControl 1: " in the run's inputs file, or null when no such line was
        /// written.
        /// </summary>
        private async Task<string> FirstControl(SimulationType intent, params MeshingControlDto[] controls)
        {
            string workspace = _host.AddWorkspace(new MeshWorkspaceEntity
            {
                EngineeringIntent = intent,
                Scope = new TopologyReferenceLocation { ReferenceId = 1 },
                Definitions = controls.ToDictionary(c => Guid.NewGuid(), c => new MeshDefinition { BaseDefinition = c }),
            });
            (Guid id, HttpResponseMessage response) = await _host.Run(workspace);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return File.ReadLines(Inputs(id)).FirstOrDefault(l => l.StartsWith("MeshControl 1: "))?.Substring("MeshControl 1: ".Length);
        }

        private static string Inputs(Guid mesh) => Path.Combine(HostFixture.DataPath, "Mesh", mesh.ToString(), "Hydra", "MeshingInputs_0.txt");

        private static StringContent Body(string json) => new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        private static async Task JsonAssert(HttpResponseMessage response, int elements, int nodes)
        {
            var stats = await HostFixture.Json(response);
            Assert.Equal(elements, stats.GetProperty("elementCount").GetInt32());
            Assert.Equal(nodes, stats.GetProperty("nodeCount").GetInt32());
        }

        /// <summary>
        /// Awaits the request, then checks for status 400 and the exact body text.
        /// </summary>
        private static async Task AssertBadRequest(Task<HttpResponseMessage> request, string message) => await AssertBadRequest(await request, message);

        private static async Task AssertBadRequest(HttpResponseMessage response, string message)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(message, await response.Content.ReadAsStringAsync());
        }
    }
}
