/*
 * Runs the example web host in memory and drives the Hydra module through its HTTP routes and its
 * services. HostFixture creates the client, meshes one workspace in its constructor and keeps that
 * mesh's id in MeshA. Every test class that uses HostFixture as a class fixture shares that mesh,
 * so tests read it and make new meshes of their own instead of changing it. The helpers wrap the
 * run, statistics and import routes and build the polymorphic location JSON that the statistics
 * route reads from the request body. The tests check what the routes return, the files written
 * under DataPath and the mesh seen through the store services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Util;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Stores;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Hydra.Tests
{
    /// <summary>The example host in memory, with workspace A meshed once.</summary>
    public class HostFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Geometry id sent with every run and statistics request unless a caller passes another
        /// one.
        /// </summary>
        public const string Geometry = "10000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Meshing happens here, once per fixture, and the constructor waits for it. Tests that
        /// read MeshA depend on this run having succeeded.
        /// </summary>
        public HostFixture()
        {
            Client = CreateClient();
            MeshA = Run("a0000000-0000-0000-0000-000000000000").Result.Id;
        }

        public HttpClient Client { get; }

        public Guid MeshA { get; }

        /// <summary>
        /// Folder where the tests expect the host to keep its data. Mesh files are looked up under
        /// Mesh/{meshId} inside it.
        /// </summary>
        public static string DataPath => Path.Combine(Path.GetTempPath(), "hydra-example");

        /// <summary>
        /// Each call makes a fresh operation id, which also becomes the id of the generated mesh.
        /// The raw response comes back with it so that callers can check failures themselves.
        /// </summary>
        public async Task<(Guid Id, HttpResponseMessage Response)> Run(string workspace, string geometry = Geometry)
        {
            Guid id = Guid.NewGuid();
            var response = await Client.PostAsync($"/Hydra/GenerateMesh/run?workspaceId={workspace}&geometryId={geometry}&operationId={id}", null);
            return (id, response);
        }

        /// <summary>
        /// query is appended as it stands, so it must start with "&amp;", e.g.
        /// "&amp;metrics=AspectRatio". With no location the request is sent without a body, and the
        /// whole mesh is counted.
        /// </summary>
        public Task<HttpResponseMessage> Stats(Guid mesh, string query = "", string location = null)
        {
            var body = location == null ? null : new StringContent(location, Encoding.UTF8, "application/json");
            return Client.PostAsync($"/Hydra/GetStatistics/{mesh}/stats?geometryId={Geometry}{query}", body);
        }

        /// <summary>
        /// The upload goes in a multipart field named "file" and keeps the given file name, so the
        /// import's extension check can be exercised.
        /// </summary>
        public Task<HttpResponseMessage> Import(Guid mesh, string fileName, byte[] content)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
            return Client.PostAsync($"/Hydra/ImportMesh?meshId={mesh}", form);
        }

        /// <summary>Adds a workspace to the host's repository and returns its id.</summary>
        public string AddWorkspace(MeshWorkspaceEntity workspace)
        {
            // A fresh id on each call keeps the workspaces added by different tests apart; the
            // passed entity is changed in place.
            workspace.Id = Guid.NewGuid();
            Services.GetRequiredService<IRootRepositorySource>().GetSource<MeshWorkspaceEntity>(workspace.Id).Save(workspace);
            return workspace.Id.ToString();
        }

        /// <summary>
        /// Fails the test unless the status is 200, so callers need not check the status before
        /// reading the body.
        /// </summary>
        public static async Task<JsonElement> Json(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// The "$type" property selects the location subtype when the host reads the body. For
        /// example, Reference(4) gives {"$type":"TopologyReferenceLocation","ReferenceId":4}.
        /// </summary>
        public static string Reference(ulong id) => $"{{\"$type\":\"TopologyReferenceLocation\",\"ReferenceId\":{id}}}";

        /// <summary>
        /// With no ids this yields an empty Locations array, for which the statistics tests expect
        /// zero counts.
        /// </summary>
        public static string Set(params ulong[] ids) => $"{{\"$type\":\"LocationSet\",\"Locations\":[{string.Join(",", ids.Select(Reference))}]}}";
    }

    public class ExampleHostTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public ExampleHostTests(HostFixture host) => _host = host;

        [Fact]
        public async Task ModuleLoadsAndServesItsRoutes()
        {
            // Both interfaces must resolve to one and the same manager instance.
            var manager = _host.Services.GetRequiredService<IHydraInstanceManager>();
            Assert.Same(manager, _host.Services.GetRequiredService<ISharedInstanceManager<IHydraInstance>>());

            // An unknown operation id is answered with 400 and a plain text message, not with 404.
            var response = await _host.Client.GetAsync($"/Hydra/Get/{Guid.NewGuid()}");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Could not find operation requested", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RunGeneratesTheMeshOfTheWorkspace()
        {
            (Guid id, HttpResponseMessage response) = await _host.Run("a0000000-0000-0000-0000-000000000000");

            // The run route returns the operation id as its JSON body, and the mesh file is
            // written into that id's folder.
            Assert.Equal(id, (await HostFixture.Json(response)).GetGuid());
            Assert.True(File.Exists(Path.Combine(HostFixture.DataPath, "Mesh", id.ToString(), "Hydra", "mesh.acmo")));
        }

        [Fact]
        public async Task GetReadsTheOutputWithItsMessages()
        {
            (Guid id, _) = await _host.Run("c0000000-0000-0000-0000-000000000000");

            // This workspace ends in Failure with a single message that names Body 6 and
            // references topology id 6.
            JsonElement output = await HostFixture.Json(await _host.Client.GetAsync($"/Hydra/Get/{id}"));
            Assert.Equal("Failure", output.GetProperty("meshStatus").GetString());
            JsonElement message = Assert.Single(output.GetProperty("messages").EnumerateArray());
            Assert.Contains("Body 6", message.GetProperty("messageKeyword").GetString());
            Assert.Equal(6, message.GetProperty("references").GetProperty("locations")[0].GetProperty("referenceId").GetInt32());
        }

        [Fact]
        public async Task StartReturnsAtOnceAndTheOutputFollows()
        {
            Guid id = Guid.NewGuid();
            var response = await _host.Client.PostAsync($"/Hydra/StartGenerateMesh/start?workspaceId=b0000000-0000-0000-0000-000000000000&geometryId={HostFixture.Geometry}&operationId={id}", null);
            Assert.Equal(id, (await HostFixture.Json(response)).GetGuid());

            HttpResponseMessage output;
            int tries = 0;
            // Polls until Get answers 200. The condition stops after the 101st non-OK reply (tries
            // goes from 0 to 100), about ten seconds in all, and Json then fails the test on
            // whatever status remains.
            while ((output = await _host.Client.GetAsync($"/Hydra/Get/{id}")).StatusCode != HttpStatusCode.OK && tries++ < 100)
            {
                await Task.Delay(100);
            }

            Assert.Equal("Success", (await HostFixture.Json(output)).GetProperty("meshStatus").GetString());
        }

        [Fact]
        public async Task StatisticsGiveCountsAndAMetricSummary()
        {
            // Without a location the whole mesh is counted: 72 elements and 882 nodes.
            JsonElement counts = await HostFixture.Json(await _host.Stats(_host.MeshA));
            Assert.Equal(72, counts.GetProperty("elementCount").GetInt32());
            Assert.Equal(882, counts.GetProperty("nodeCount").GetInt32());

            // With a location and a metric, only the 18 elements of topology 4 are summarized. All
            // of them have aspect ratio 4/3, so the minimum equals the maximum.
            JsonElement metric = await HostFixture.Json(await _host.Stats(_host.MeshA, "&metrics=AspectRatio", HostFixture.Reference(4)));
            Assert.Equal(18, metric.GetProperty("elementCount").GetInt32());
            Assert.Equal(4.0 / 3, metric.GetProperty("maximum").GetDouble(), 9);
            Assert.Equal(4.0 / 3, metric.GetProperty("minimum").GetDouble(), 9);
        }

        [Fact]
        public async Task ExportWritesTheMesh()
        {
            string name = $"{Guid.NewGuid()}.acmo";

            // A bare file name is resolved inside the mesh's own folder, and the file written
            // there parses as a JSON array of two entries.
            var response = await _host.Client.PostAsync($"/Hydra/ExportMesh/{_host.MeshA}/export?filePath={name}", null);

            Assert.Equal(_host.MeshA, (await HostFixture.Json(response)).GetGuid());
            Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(Path.Combine(HostFixture.DataPath, "Mesh", _host.MeshA.ToString(), name))).RootElement.GetArrayLength());
        }

        [Fact]
        public async Task ImportTakesAnExportedMeshUnderANewId()
        {
            // This export path is absolute but lies inside the mesh's folder, which export
            // accepts.
            string path = Path.Combine(HostFixture.DataPath, "Mesh", _host.MeshA.ToString(), $"{Guid.NewGuid()}.acmo");
            await _host.Client.PostAsync($"/Hydra/ExportMesh/{_host.MeshA}/export?filePath={path}", null);
            Guid id = Guid.NewGuid();

            Assert.Equal(id, (await HostFixture.Json(await _host.Import(id, "mine.acmo", File.ReadAllBytes(path)))).GetGuid());

            // Identical statistics text for the original mesh and the imported one shows that the
            // import brought in the whole mesh.
            Assert.Equal(
                (await _host.Stats(_host.MeshA).Result.Content.ReadAsStringAsync()),
                (await _host.Stats(id).Result.Content.ReadAsStringAsync()));
        }

        [Fact]
        public void StoreGivesTheMeshToOtherModules()
        {
            // The store services are resolved in a scope, and that scope's services are disposed
            // when the test ends.
            using var scope = _host.Services.CreateScope();
            IGeometryView geometry = scope.ServiceProvider.GetRequiredService<IStore<IGeometryView>>().GetOrDefault(Guid.Parse(HostFixture.Geometry));
            // Body 3 is the one the statistics tests count at 54 elements. Its first face and edge
            // 311 are resolved through the geometry view for that body.
            IBodyView body = geometry.GetAllBodies().Single(b => b.Reference.Id == 3);
            IFaceView face = body.Faces.First();
            var edge = (IEdgeView)geometry.GetTopologyLocationView(geometry.GetLocation(new(Melmedex.Artemis.Geometry.Data.Contracts.Data.GeometryReferenceType.Edge, 311)), new[] { body }).Single();

            using IMeshView mesh = scope.ServiceProvider.GetRequiredService<IStore<IMeshView>>().GetOrDefault(_host.MeshA);

            // Distinct makes each element count once in the body's total.
            Assert.Equal(54, mesh.GetElements(body).Distinct().Count());
            Assert.Equal(9ul, mesh.GetElements(body, face).Count);
            // 49 of the face's nodes lie at X = 0. Together with the face area of 100 and the edge
            // length of 20, these checks tie the mesh queries to the geometry's measures.
            Assert.Equal(49, mesh.GetNodes(body, face).Count(n => n.Position.X == 0));
            Assert.Equal(100, mesh.GetFaceArea(face));
            Assert.Equal(20, mesh.GetEdgeLength(edge));
        }

        [Fact]
        public void SweepableBodiesAreTheSolidsOfTheParts()
        {
            IGeometryView geometry = _host.Services.GetRequiredService<IStore<IGeometryView>>().GetOrDefault(Guid.Parse(HostFixture.Geometry));
            // Every part that owns a body is passed in, yet only bodies 3 and 4 are expected back.
            var parts = geometry.GetAllBodies().Select(b => b.Part).ToHashSet();

            IReadOnlyList<IBodyView> bodies = HydraUtil.FindSweepableBodiesOnParts(geometry, parts);

            Assert.Equal(new ulong[] { 3, 4 }, bodies.Select(b => b.Reference.Id).OrderBy(i => i));
        }
    }
}
