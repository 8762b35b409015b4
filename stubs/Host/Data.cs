// Stand-in for the host program's data and rule contracts (Melmedex.Artemis.Data.*, Melmedex.Artemis.Rules.*):
// entities, in-memory repositories, the mesh workspace, rule results, validation and DTO mapping.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Data.Contracts;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Melmedex.Artemis.Data.Contracts
{
    /// <summary>A stored entity.</summary>
    public abstract class Entity
    {
        public Guid Id { get; set; }
    }

    /// <summary>The stored result of an operation: its output, or the error it ended with.</summary>
    public abstract class OperationEntity : Entity
    {
        public object Result { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.Views
{
    /// <summary>The settings and definitions of a mesh workspace.</summary>
    public interface IMeshWorkspaceView
    {
        SimulationType EngineeringIntent { get; }

        SolutionFidelity Fidelity { get; }

        AimGlobalFidelitySettingDto GlobalFidelity { get; }

        GlobalModelingOptions ModelingOptions { get; }

        IDictionary<Guid, MeshDefinition> Definitions { get; }

        /// <summary>Gets the parts and bodies to mesh, or null for the whole geometry.</summary>
        Location Scope { get; }

        /// <summary>Gets the parts whose topology is protected, or null.</summary>
        Location ProtectedParts { get; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.Models
{
    /// <summary>A stored mesh generation.</summary>
    public class ArtemisGenerateMeshOperationEntity : OperationEntity
    {
    }

    /// <summary>A meshing control of a workspace.</summary>
    public class MeshDefinition
    {
        public MeshingControlDto BaseDefinition { get; set; }

        [JsonIgnore]
        public Type DtoType => BaseDefinition?.GetType();
    }

    /// <summary>A stored mesh workspace.</summary>
    public class MeshWorkspaceEntity : Entity, IMeshWorkspaceView
    {
        public SimulationType EngineeringIntent { get; set; }

        public SolutionFidelity Fidelity { get; set; } = SolutionFidelity.Standard;

        public AimGlobalFidelitySettingDto GlobalFidelity { get; set; }

        public GlobalModelingOptions ModelingOptions { get; set; }

        public IDictionary<Guid, MeshDefinition> Definitions { get; set; }

        public Location Scope { get; set; }

        public Location ProtectedParts { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.Repositories
{
    /// <summary>Entities of one type, by id.</summary>
    public interface IRepository<T> where T : Entity
    {
        bool TryGetOne(Guid id, out T entity);

        /// <summary>Adds the entity or replaces the one with its id.</summary>
        void Save(T entity);
    }

    /// <summary>The host's repositories.</summary>
    public interface IRootRepositorySource
    {
        /// <summary>Gets the repository of a type under a root id; the stand-in keeps one per type.</summary>
        IRepository<T> GetSource<T>(Guid rootId) where T : Entity;
    }
}

namespace Melmedex.Artemis.Data.Contracts.RuleResults
{
    /// <summary>A rule result as returned to callers.</summary>
    public class RuleResultDto
    {
        public bool IsValid { get; set; }

        public string Message { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Exceptions
{
    /// <summary>Turns errors into rule results.</summary>
    public static class ExceptionExtensions
    {
        public static RuleResult ToRuleResult(this Exception exception)
        {
            return new RuleResult { IsValid = false, Message = exception.GetBaseException().Message };
        }
    }
}

namespace Melmedex.Artemis.Data.Contracts.Util
{
    /// <summary>Reads views from the repositories.</summary>
    public static class RepositoryUtil
    {
        /// <exception cref="KeyNotFoundException">No workspace has the id.</exception>
        public static IMeshWorkspaceView GetMeshWorkspaceView(IRootRepositorySource repositories, Guid workspaceId)
        {
            return repositories.GetSource<MeshWorkspaceEntity>(workspaceId).TryGetOne(workspaceId, out MeshWorkspaceEntity workspace)
                ? workspace
                : throw new KeyNotFoundException($"No mesh workspace with id {workspaceId}");
        }
    }
}

namespace Melmedex.Artemis.Rules.Contracts
{
    /// <summary>The outcome of one rule.</summary>
    public class RuleResult
    {
        public bool IsValid { get; set; }

        public string Message { get; set; }
    }

    /// <summary>A validation rule over one kind of context.</summary>
    public interface IValidatorRule<in TContext>
    {
        RuleResult Validate(TContext context);
    }

    /// <summary>Maps between objects and their DTOs.</summary>
    public interface IDtoMapper
    {
        T Map<T>(object source);
    }

    /// <summary>Runs the registered validation rules.</summary>
    public interface IRuleEngine
    {
        IDtoMapper DtoMapper { get; }

        IReadOnlyList<RuleResult> Validate<TContext>(TContext context);
    }
}

namespace Melmedex.Artemis.Host
{
    /// <summary>Repositories held in memory, one per entity type.</summary>
    public class InMemoryRepositorySource : IRootRepositorySource
    {
        private readonly ConcurrentDictionary<Type, object> _repositories = new ConcurrentDictionary<Type, object>();

        /// <inheritdoc />
        public IRepository<T> GetSource<T>(Guid rootId) where T : Entity
        {
            return (IRepository<T>)_repositories.GetOrAdd(typeof(T), _ => new Repository<T>());
        }

        private class Repository<T> : IRepository<T> where T : Entity
        {
            private readonly ConcurrentDictionary<Guid, T> _entities = new ConcurrentDictionary<Guid, T>();

            public bool TryGetOne(Guid id, out T entity) => _entities.TryGetValue(id, out entity);

            public void Save(T entity) => _entities[entity.Id] = entity;
        }
    }

    /// <summary>Runs the <see cref="IValidatorRule{TContext}"/> services; maps DTOs by their property names.</summary>
    public class RuleEngine : IRuleEngine, IDtoMapper
    {
        private readonly IServiceProvider _services;

        public RuleEngine(IServiceProvider services) => _services = services;

        public IDtoMapper DtoMapper => this;

        /// <inheritdoc />
        public IReadOnlyList<RuleResult> Validate<TContext>(TContext context)
        {
            return _services.GetServices<IValidatorRule<TContext>>().Select(rule => rule.Validate(context)).ToList();
        }

        /// <inheritdoc />
        public T Map<T>(object source) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source, source.GetType()));
    }
}
