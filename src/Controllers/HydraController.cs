/*
 * Exposes HTTP endpoints for Hydra meshes. Import writes an uploaded .acmo file into the mesh's
 * persisted directory and has the instance manager prepare it; if any step fails, the mesh's
 * persisted data is deleted. Start and run both build a generation request through
 * TryStartMeshOperationAsync: start replies once the operation is launched, and run waits for its
 * task. GetAsync later reads the saved output under the same operation ID. Export and statistics
 * each borrow a live Hydra instance for the mesh and dispose of it when the request ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Contracts.Data.Operations;
using Melmedex.Artemis.Data.Contracts;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.RuleResults;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Exceptions;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.ViewModels;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;
using Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations.Request;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Mesh.Hydra.Controllers
{
    /// <summary>
    ///     Mesh service REST API controller.
    /// </summary>
    [ApiController]
    [ApiConventionType(typeof(DefaultApiConventions))]
    [Route("[controller]/[action]")]
    public class HydraController : ControllerBase
    {
        /// <summary>
        /// Export and statistics borrow an instance from this manager by mesh ID, and import hands
        /// it the new mesh directory to prepare.
        /// </summary>
        private readonly IHydraInstanceManager _hydraManager;

        private readonly ILogger _logger;
        private readonly IModuleManager _moduleManager;
        /// <summary>
        /// Injected as fileManager; it creates the per-mesh folders and deletes their persisted
        /// data.
        /// </summary>
        private readonly IFileManager _rootFileManager;
        private readonly IRootRepositorySource _repositories;
        private readonly IRuleEngine _ruleEngine;

        /// <summary>
        ///     Constructor.
        /// </summary>
        public HydraController(
            ILogger<HydraController> logger,
            IHydraInstanceManager hydraManager,
            IModuleManager moduleManager,
            IFileManager fileManager,
            IRootRepositorySource repositories,
            IRuleEngine ruleEngine)
        {
            _hydraManager = hydraManager;
            _logger = logger;
            _moduleManager = moduleManager;
            _rootFileManager = fileManager;
            _repositories = repositories;
            _ruleEngine = ruleEngine;
        }

        /// <summary>
        ///     Import a mesh.
        /// </summary>
        /// <param name="meshId">Mesh ID.</param>
        /// <param name="file">Request containing a mesh.</param>
        /// <returns>The mesh ID.</returns>
        [HttpPost]
        public async Task<ActionResult<Guid>> ImportMeshAsync(Guid meshId, IFormFile file)
        {
            // cannot use the artemis parameter rules as the response format is different to all the other services
            if (meshId == Guid.Empty)
            {
                // Guid.Empty is rejected before anything touches disk.
                return BadRequest("Mesh cannot have an id of 0");
            }

            // Checked before the directory is created, so an ID already in the mesh store is
            // refused without touching its folder.
            if (_moduleManager.ExistsInStore<IMeshView>(meshId))
            {
                return BadRequest($"Mesh with ID {meshId} already exists");
            }

            // save file to disk
            IPersistedDirectory meshDirectory = _rootFileManager
                .CreateMesh(meshId)
                .CreateDirectory(HydraProvider.PersistenceKey);

            // Each failure path from here on deletes the mesh's persisted data, so a rejected
            // import leaves no partial folder under the mesh ID.
            try
            {
                // hydra meshes are .acmo files
                string fileExtension = Path.GetExtension(file.FileName) ?? ".acmo";

                // The upload is stored as "mesh" plus its own extension; for example, an upload
                // named part.acmo becomes mesh.acmo in the directory.
                string filePath = Path.Combine(meshDirectory.Path, $"mesh{fileExtension}");

                using (FileStream fileStream = System.IO.File.OpenWrite(filePath))
                {
                    await file.CopyToAsync(fileStream);
                }

                // The extension is checked only after the copy, so a non-.acmo upload is written
                // first and then removed along with the rest of the mesh's data.
                if (fileExtension != ".acmo")
                {
                    _rootFileManager.DeletePersistedData(ModuleIdentifier.Mesh, meshId);

                    return BadRequest("Supplied file must be an .acmo.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hydra Mesh File upload failed");

                _rootFileManager.DeletePersistedData(ModuleIdentifier.Mesh, meshId);

                return BadRequest("The file could not be uploaded");
            }

            try
            {
                // Runs only after the file has been fully written and the stream closed by the
                // using block above.
                _hydraManager.PrepareHydraDirectory(meshDirectory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hydra Mesh File import failed");

                _rootFileManager.DeletePersistedData(ModuleIdentifier.Mesh, meshId);

                return BadRequest("The file failed to load");
            }

            // Success returns the caller's own ID; no new ID is generated.
            return Ok(meshId);
        }

        /// <summary>
        ///     Generate a mesh.
        /// </summary>
        /// <param name="workspaceId">Workspace ID.</param>
        /// <param name="geometryId">Geometry ID.</param>
        /// <param name="operationId">Operation Guid to build the mesh with.</param>
        /// <returns>The operation ID.</returns>
        [HttpPost("start")]
        public async Task<ActionResult<Guid>> StartGenerateMeshAsync(Guid workspaceId, Guid geometryId, Guid operationId)
        {
            (OperationRequestFailureCode failure, _) = await TryStartMeshOperationAsync(workspaceId, geometryId, operationId);

            // Replies as soon as the operation has started; its output is read later through
            // GetAsync with the same operation ID.
            if (failure != OperationRequestFailureCode.None)
            {
                return BadRequest(failure);
            }

            return Ok(operationId);
        }

        /// <summary>
        ///     Generate a mesh.
        /// </summary>
        /// <param name="workspaceId">Workspace ID.</param>
        /// <param name="geometryId">Geometry ID.</param>
        /// <param name="operationId">Operation ID to build the mesh with.</param>
        /// <returns>The operation ID.</returns>
        [HttpPost("run")]
        public async Task<ActionResult<Guid>> GenerateMeshAsync(Guid workspaceId, Guid geometryId, Guid operationId)
        {
            (OperationRequestFailureCode failure, IActiveOperation<MeshOperation> activeOperation)
                = await TryStartMeshOperationAsync(workspaceId, geometryId, operationId);

            // A missing active operation counts as a failure even when the code is None, since
            // there would be no task to await.
            if (failure != OperationRequestFailureCode.None || activeOperation == null)
            {
                return BadRequest(failure);
            }

            try
            {
                // Holds the request until generation finishes; an exception from the operation
                // task becomes a generic 400 response.
                await activeOperation.Task;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, message: "Generate Mesh failed.");

                return BadRequest("Generate Mesh was aborted");
            }

            return Ok(operationId);
        }

        /// <summary>
        ///     Get the operation output.
        /// </summary>
        /// <param name="operationId">Operation Guid to query.</param>
        /// <returns>The operation output.</returns>
        [HttpGet("{operationId}")]
        public async Task<ActionResult<GenerateMeshOperationOutput>> GetAsync(Guid operationId)
        {
            // The operation ID both selects the repository source and keys the lookup. An entity
            // whose Result is not a GenerateMeshOperationOutput is reported the same way as a
            // missing one.
            if (_repositories.GetSource<ArtemisGenerateMeshOperationEntity>(operationId)
                    .TryGetOne(operationId, out ArtemisGenerateMeshOperationEntity entity)
                && entity.Result is GenerateMeshOperationOutput output)
            {
                return Ok(output);
            }

            return BadRequest("Could not find operation requested");
        }

        /// <summary>
        ///     Export a mesh.
        /// </summary>
        /// <param name="id">Mesh ID.</param>
        /// <param name="filePath">File path to save mesh, inside the mesh's folder; a relative path starts there.</param>
        /// <returns>The mesh ID.</returns>
        [HttpPost("{id}/export")]
        public ActionResult<Guid> ExportMesh(Guid id, string filePath)
        {
            if (id == Guid.Empty)
            {
                return BadRequest("Mesh contexts with an ID of 0 are not allowed");
            }

            using BorrowedInstance<IHydraInstance> hydra = _hydraManager.BorrowInstanceOrDefault(id);

            // The using declaration disposes of the borrowed instance on every return path below;
            // a null borrow means no mesh exists for the ID.
            if (hydra == null)
            {
                return BadRequest($"No mesh found for id {id}");
            }

            try
            {
                // The trailing separator makes the prefix test match whole folder names. For
                // example, folder /data/m/abc/ rejects /data/m/abcd/x.acmo, which a bare
                // /data/m/abc prefix would accept.
                string meshFolder = Path.GetFullPath(_rootFileManager.CreateMesh(id).Path) + Path.DirectorySeparatorChar;
                // Relative paths resolve against the mesh folder, so out/m.acmo becomes
                // /data/m/abc/out/m.acmo. By contrast, ../x.acmo becomes /data/m/x.acmo, and a
                // rooted path ignores the base; both then fail the check below.
                string exportPath = Path.GetFullPath(filePath, meshFolder);

                // Uses an ordinal comparison, so the containment test is case-sensitive.
                if (!exportPath.StartsWith(meshFolder, StringComparison.Ordinal))
                {
                    return BadRequest("The file path must lie inside the mesh's folder");
                }

                hydra.Instance.Export(exportPath);

                return Ok(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Mesh export failed");

                return BadRequest("The file failed to save");
            }
        }

        /// <summary>
        ///     Get mesh statistics.
        /// </summary>
        /// <param name="meshId">Mesh ID.</param>
        /// <param name="geometryId">Geometry ID.</param>
        /// <param name="locationFilter">Location filter.</param>
        /// <param name="metrics">Flags for the metrics to retrieve.</param>
        /// <returns>The mesh statistics, or an error if analysis fails.</returns>
        [HttpPost("{meshId}/stats")]
        public ActionResult<MeshStatisticsReturn> GetStatistics(
            Guid meshId,
            Guid geometryId = default,
            Location locationFilter = null,
            MeshQuery.MeshMetrics metrics = MeshQuery.MeshMetrics.ElementAndNodeCounts
            )
        {
            if (meshId == Guid.Empty)
            {
                return BadRequest("Mesh contexts with an ID of 0 are not allowed");
            }

            using BorrowedInstance<IHydraInstance> hydra = _hydraManager.BorrowInstanceOrDefault(meshId);

            if (hydra == null)
            {
                // Unlike ExportMesh, an unknown mesh here yields a 404 rather than a 400.
                return NotFound($"No mesh found for id {meshId}");
            }

            // Stays null unless both a geometry ID and a location are given; a filter with either
            // part missing is silently not applied.
            ISet<ITopologyView> locationView = null;

            if (geometryId != Guid.Empty && locationFilter != null)
            {
                IGeometryView geometryView = _moduleManager.GetOrDefaultFromStore<IGeometryView>(geometryId);

                if (geometryView == null)
                {
                    return BadRequest("Geometry cannot be found, subscope cannot be applied");
                }

                // Resolves the location against the geometry into the set of topology views that
                // scopes the statistics.
                bool hasTraversedLocation = geometryView.TryGetLocationView(
                    locationFilter,
                    out locationView);

                if (!hasTraversedLocation)
                {
                    return BadRequest("Invalid location");
                }
            }

            try
            {
                // Metrics defaults to element and node counts when the caller omits it.
                MeshStatisticsReturn statisticsResult = hydra.Instance.GetStatistics(locationView, metrics);

                return Ok(statisticsResult);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hydra Mesh statistics query failed");

                return BadRequest("The query failed due to an internal error");
            }
        }

        /// <summary>
        /// Shared by the start and run endpoints. Builds a MeshOperation for the caller's operation
        /// ID and wires up its context, handler, validation and output persistence. It then starts
        /// the operation and returns the failure code together with the active operation.
        /// </summary>
        private async Task<OperationRequestStartResult<MeshOperation>> TryStartMeshOperationAsync(
            Guid workspaceId,
            Guid geometryId,
            Guid operationId)
        {
            // The caller supplies the operation ID; the start and run endpoints return it, and
            // GetAsync uses it to find the saved output.
            var operation = new MeshOperation { OperationId = operationId };

            // Validation runs the rule engine over a MeshRuleContext built from the created
            // context. On an exception, the saved ArtemisGenerateMeshOperationEntity carries its
            // rule result mapped to a RuleResultDto; GetAsync reads that same entity type.
            return await new OperationRequestBuilder<MeshOperation, GenerateMeshContext>(operation)
                .WithContext(builder =>
                {
                    // The context factory receives the builder, which supplies the module manager,
                    // logger and file manager passed on to GenerateMeshContext.
                    IMeshWorkspaceView meshWorkspace = RepositoryUtil.GetMeshWorkspaceView(_repositories, workspaceId);

                    // The geometry is resolved through the builder rather than through the
                    // controller's own module manager.
                    IGeometryView geometryView = builder.GetGeometryViewSafe(geometryId);

                    return new GenerateMeshContext(
                        builder.ModuleManager,
                        operationId,
                        builder.Logger,
                        builder.FileManager,
                        geometryView,
                        meshWorkspace);
                })
                .WithHandler(context =>
                {
                    // Looks up the generate-mesh handler registered under the Hydra module
                    // identifier; if none is found, null is handed to the builder.
                    bool found = _moduleManager.OperationManager.TryGetGenerateMeshHandler(HydraProvider.ModuleIdentifier, out IOperationHandler<MeshOperation> handler);
                    return found ? handler : null;
                })
                .WithValidation(_ruleEngine,
                    context => new MeshRuleContext(
                        context.Logger,
                        operationId,
                        context.Geometry,
                        context.MeshWorkspace))
                .WithSaveOutputToDB<ArtemisGenerateMeshOperationEntity>(
                    _repositories,
                    ex => _ruleEngine.DtoMapper.Map<RuleResultDto>(ex.ToRuleResult()))
                .Start(_moduleManager, _logger, _rootFileManager);
        }
    }
}
