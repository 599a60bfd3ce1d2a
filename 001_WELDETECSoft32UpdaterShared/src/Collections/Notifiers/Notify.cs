/*
 * Generic callback that hands over a sender and an array of items.
 */
namespace WELDETEC.Soft32Updater.Shared.Collections.Notifiers
{
    public delegate void Notify<T>(object sender, T[] items);
}
