// Stand-in for the host program's operation framework (Melmedex.Artemis.*): the request builder that runs an
// operation on a background task and stores its result, the mesh operation base types and the generate context.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Contracts.Data.Operations;
using Melmedex.Artemis.Data.Contracts;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.RuleResults;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Contracts.Data.Operations
{
    /// <summary>Why an operation request did not start.</summary>
    public enum OperationRequestFailureCode
    {
        None,
        GeometryNotFound,
        InvalidContext,
        HandlerNotFound,
        ValidationFailed,
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations
{
    /// <summary>An operation that has started.</summary>
    public interface IActiveOperation<out TOperation>
    {
        TOperation Operation { get; }

        /// <summary>Gets the task that ends with the operation; it faults when the operation throws.</summary>
        Task Task { get; }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations.Request
{
    /// <summary>The outcome of starting an operation request.</summary>
    public readonly record struct OperationRequestStartResult<TOperation>(OperationRequestFailureCode Failure, IActiveOperation<TOperation> ActiveOperation);

    /// <summary>Builds the context of an operation, finds its handler, validates it and starts it.</summary>
    public class OperationRequestBuilder<TOperation, TContext> where TOperation : Operation
    {
        private readonly TOperation _operation;
        private Func<OperationRequestBuilder<TOperation, TContext>, TContext> _createContext;
        private Func<TContext, IOperationHandler<TOperation>> _findHandler;
        private Func<TContext, bool> _validate = _ => true;
        private Action<object, Exception> _save = (_, _) => { };
        private OperationRequestFailureCode _failure;

        public OperationRequestBuilder(TOperation operation) => _operation = operation;

        public IModuleManager ModuleManager { get; private set; }

        public ILogger Logger { get; private set; }

        public IFileManager FileManager { get; private set; }

        /// <summary>Gets a geometry from the stores; an unknown id fails the request instead of throwing.</summary>
        public IGeometryView GetGeometryViewSafe(Guid geometryId)
        {
            IGeometryView geometry = ModuleManager.GetOrDefaultFromStore<IGeometryView>(geometryId);
            if (geometry == null)
            {
                _failure = OperationRequestFailureCode.GeometryNotFound;
            }

            return geometry;
        }

        public OperationRequestBuilder<TOperation, TContext> WithContext(Func<OperationRequestBuilder<TOperation, TContext>, TContext> createContext)
        {
            _createContext = createContext;
            return this;
        }

        public OperationRequestBuilder<TOperation, TContext> WithHandler(Func<TContext, IOperationHandler<TOperation>> findHandler)
        {
            _findHandler = findHandler;
            return this;
        }

        /// <summary>Validates the rule context made from the operation context; any invalid result fails the request.</summary>
        public OperationRequestBuilder<TOperation, TContext> WithValidation<TRuleContext>(IRuleEngine ruleEngine, Func<TContext, TRuleContext> createRuleContext)
        {
            _validate = context => ruleEngine.Validate(createRuleContext(context)).All(r => r.IsValid);
            return this;
        }

        /// <summary>Saves the operation's output, or its mapped error, under the operation id when it ends.</summary>
        public OperationRequestBuilder<TOperation, TContext> WithSaveOutputToDB<TEntity>(IRootRepositorySource repositories, Func<Exception, RuleResultDto> mapError)
            where TEntity : OperationEntity, new()
        {
            _save = (output, error) => repositories.GetSource<TEntity>(_operation.OperationId)
                .Save(new TEntity { Id = _operation.OperationId, Result = error == null ? output : mapError(error) });
            return this;
        }

        /// <summary>Starts the operation on a background task; returns at once.</summary>
        public Task<OperationRequestStartResult<TOperation>> Start(IModuleManager moduleManager, ILogger logger, IFileManager fileManager)
        {
            ModuleManager = moduleManager;
            Logger = logger;
            FileManager = fileManager;

            TContext context = default;
            try
            {
                context = _createContext(this);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "The operation context could not be made");
                _failure = _failure == OperationRequestFailureCode.None ? OperationRequestFailureCode.InvalidContext : _failure;
            }

            IOperationHandler<TOperation> handler = _failure == OperationRequestFailureCode.None ? _findHandler(context) : null;
            if (_failure == OperationRequestFailureCode.None && handler == null)
            {
                _failure = OperationRequestFailureCode.HandlerNotFound;
            }

            if (_failure == OperationRequestFailureCode.None && !_validate(context))
            {
                _failure = OperationRequestFailureCode.ValidationFailed;
            }

            if (_failure != OperationRequestFailureCode.None)
            {
                return Task.FromResult(new OperationRequestStartResult<TOperation>(_failure, null));
            }

            IOperationInstance instance = handler.CreateOperation(_operation, context);
            Task task = Task.Run(async () =>
            {
                try
                {
                    _save(await instance.RunAsync(new Runtime()), null);
                }
                catch (Exception ex)
                {
                    _save(null, ex);
                    throw;
                }
            });
            return Task.FromResult(new OperationRequestStartResult<TOperation>(OperationRequestFailureCode.None, new ActiveOperation(_operation, task)));
        }

        private class Runtime : IOperationRuntime
        {
        }

        private record ActiveOperation(TOperation Operation, Task Task) : IActiveOperation<TOperation>;
    }
}

namespace Melmedex.Artemis.Mesh.Module.Contracts.Contexts
{
    /// <summary>The host's physics-aware meshing step: program-controlled settings, no generated controls.</summary>
    public class PhysicsAwareMeshingStep
    {
        public GlobalModelingOptions ModelingOptions { get; } = new GlobalModelingOptions { MidsideNodes = MidsideNodeSettings.ProgramControlled };

        public AimGlobalFidelitySettingDto GlobalSettings { get; } = new AimGlobalFidelitySettingDto
        {
            SizeFunctionMethod = new AimGlobalFidelitySettingDto.SizeFunction.ProgramControlled(),
        };

        public IReadOnlyList<MeshingControlDto> GeneratedControls { get; } = Array.Empty<MeshingControlDto>();
    }

    /// <summary>The context of a mesh generation.</summary>
    public class GenerateMeshContext
    {
        public GenerateMeshContext(IModuleManager moduleManager, Guid operationId, ILogger logger, IFileManager fileManager, IGeometryView geometry, IMeshWorkspaceView meshWorkspace)
        {
            Logger = logger;
            Geometry = geometry;
            MeshWorkspace = meshWorkspace;
            Subscope = meshWorkspace.Scope == null ? null : Resolve(meshWorkspace.Scope).SelectMany(BodiesOf).Distinct().ToList();
            FullLocationScope = Subscope ?? geometry.GetAllBodies();
            ProtectedTopologies = meshWorkspace.ProtectedParts == null ? null : Resolve(meshWorkspace.ProtectedParts).OfType<IPartView>().ToHashSet();
            OutputDirectory = fileManager.CreateMesh(operationId);
        }

        public ILogger Logger { get; }

        public IGeometryView Geometry { get; }

        public IMeshWorkspaceView MeshWorkspace { get; }

        /// <summary>Gets the folder of the generated mesh, named by the operation id.</summary>
        public IPersistedDirectory OutputDirectory { get; }

        /// <summary>Gets the bodies of the workspace's scope, or null when it has none.</summary>
        public ICollection<IBodyView> Subscope { get; }

        /// <summary>Gets the bodies that locations are kept within.</summary>
        public ICollection<IBodyView> FullLocationScope { get; }

        public ISet<IPartView> ProtectedTopologies { get; }

        public SimulationType EngineeringIntent => MeshWorkspace.EngineeringIntent;

        public PhysicsAwareMeshingStep PhysicsAwareMeshingStep { get; } = new PhysicsAwareMeshingStep();

        private static IEnumerable<IBodyView> BodiesOf(ITopologyView view) => view is IPartView part ? part.Bodies : view is IBodyView body ? new[] { body } : Array.Empty<IBodyView>();

        private ISet<ITopologyView> Resolve(Location location)
        {
            return Geometry.TryGetLocationView(location, out ISet<ITopologyView> views)
                ? views
                : throw new ArgumentException($"The workspace's location does not resolve in geometry {Geometry.Id}");
        }
    }

    /// <summary>What validation rules of a mesh generation see.</summary>
    public class MeshRuleContext
    {
        public MeshRuleContext(ILogger logger, Guid operationId, IGeometryView geometry, IMeshWorkspaceView meshWorkspace)
        {
            Logger = logger;
            OperationId = operationId;
            Geometry = geometry;
            MeshWorkspace = meshWorkspace;
        }

        public ILogger Logger { get; }

        public Guid OperationId { get; }

        public IGeometryView Geometry { get; }

        public IMeshWorkspaceView MeshWorkspace { get; }
    }
}

namespace Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations
{
    /// <summary>Base operations of mesh modules.</summary>
    public static class ArtemisMeshOperations
    {
        /// <summary>A mesh generation.</summary>
        public abstract class Generate : IOperationInstance
        {
            protected Generate(MeshOperation operation, GenerateMeshContext context)
            {
                Operation = operation;
                Context = context;
            }

            public MeshOperation Operation { get; }

            public GenerateMeshContext Context { get; }

            public abstract Task<GenerateMeshOperationOutput> StartOperation(IOperationRuntime runtime);

            async Task<object> IOperationInstance.RunAsync(IOperationRuntime runtime) => await StartOperation(runtime);
        }
    }

    /// <summary>Base handlers of mesh modules.</summary>
    public static class MeshOperationHandlers
    {
        /// <summary>A handler of mesh generations.</summary>
        public abstract class Generate : IOperationHandler<MeshOperation>
        {
            protected Generate(IEnumerable<IValidatorRule<MeshRuleContext>> rules) => Rules = rules;

            protected IEnumerable<IValidatorRule<MeshRuleContext>> Rules { get; }

            public abstract ArtemisMeshOperations.Generate Execute(MeshOperation operation, GenerateMeshContext context);

            IOperationInstance IOperationHandler<MeshOperation>.CreateOperation(MeshOperation operation, object context)
            {
                return Execute(operation, (GenerateMeshContext)context);
            }
        }
    }
}
