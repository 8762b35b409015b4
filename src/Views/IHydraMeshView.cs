using Melmedex.Artemis.Geometry.Data.Contracts.Interop;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Instance;
namespace Melmedex.Artemis.Mesh.Hydra.Views
{
    /// <summary>Hydra mesh view.</summary>
    public interface IHydraMeshView : IMeshView, IProvideHydra
    {
        /// <summary>Gets the hydra instance.</summary>
        /// <value>The hydra instance.</value>
        IHydraInstance Instance { get; }
    }
}
