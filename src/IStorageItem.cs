using System;

namespace Resto.Front.Api.FenleTia
{
    /// <summary>
    /// An item of a list storage, kept and synced by the order it belongs to.
    /// </summary>
    public interface IStorageItem
    {
        Guid orderId { get; }
    }
}
