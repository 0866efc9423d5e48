/*
 * Contract for a model that raises a Deleted event.
 */
namespace DraroNia.Easy.Windows.UI.Controls
{
    public interface IProductModel
    {
        event System.EventHandler Deleted;
    }
}
