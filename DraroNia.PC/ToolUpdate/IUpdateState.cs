/*
 * Describes one update step whose Run produces, as a Fallible, another IUpdateState.
 */
using System.Threading;
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;

namespace DraroNia.PC.ToolUpdate
{
    public interface IUpdateState
    {
        Task<Fallible<IUpdateState>> Run(UpdateController controller, CancellationToken token);
    }
}
