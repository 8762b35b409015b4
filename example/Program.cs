// The host's part of starting the Hydra module: seed the geometry store and workspace repository, register the
// host stand-ins, let the module register itself, and serve its controller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Geometry.Data.Contracts.Parts;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Host;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Rules.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Reads a seed JSON file of geometries and mesh workspaces, loads them into an in-memory geometry
// store and repository source, and registers those as singletons with a file manager, a module
// manager and a rule engine. The Hydra provider then adds its own services to the same collection.
// Its controllers are served with enum and named-float JSON handling. Every registration has to
// happen before the app is built.
var builder = WebApplication.CreateBuilder(args);
// Each path can be set by a "seed" or "data" configuration key, for example a command-line
// argument; otherwise a default is used.
string seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
string dataPath = builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "hydra-example");

// Lets enum values in the seed file be written by name.
var jsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
Seed seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), jsonOptions);
var geometries = new GeometryStore();
seed.Geometries.ForEach(g => geometries.Add(new GeometryView(g)));
var repositories = new InMemoryRepositorySource();
// Each workspace gets its own repository source, keyed by its id.
seed.Workspaces.ForEach(w => repositories.GetSource<MeshWorkspaceEntity>(w.Id).Save(w));

IServiceCollection services = builder.Services;
services.AddSingleton<IStore<IGeometryView>>(geometries);
services.AddSingleton<IRootRepositorySource>(repositories);
services.AddSingleton<IFileManager>(new FileManager(dataPath));
// Scoped registrations give one instance per request.
services.AddScoped<IModuleManager, ModuleManager>();
services.AddScoped<IRuleEngine, RuleEngine>();
new HydraProvider().Register(new ConfigContainer(services));
// Without the application part, controllers in the provider's assembly would not be discovered.
services.AddControllers()
    .AddApplicationPart(typeof(HydraProvider).Assembly)
    .AddJsonOptions(o =>
    {
        o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        // Lets NaN and infinities be read and written as the strings "NaN", "Infinity" and
        // "-Infinity".
        o.JsonSerializerOptions.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals;
    });

var app = builder.Build();
app.MapControllers();
app.Run();

/// <summary>The seed file: geometries and mesh workspaces.</summary>
internal record Seed(List<GeometryDefinition> Geometries, List<MeshWorkspaceEntity> Workspaces);

/// <summary>The example host's entry point.</summary>
public partial class Program
{
}
