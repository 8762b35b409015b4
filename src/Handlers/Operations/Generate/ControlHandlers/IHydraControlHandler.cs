/*
 * Declares a contract whose implementations add a meshing control of type TControl to an
 * IAnsMeshControlColl collection.
 */
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;

namespace Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate.ControlHandlers
{
    internal interface IHydraControlHandler<TControl>
        where TControl : MeshingControlDto
    {
        void CreateControl(IAnsMeshControlColl collection, TControl control);
    }
}
