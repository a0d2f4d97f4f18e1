// Stand-in for the Microsoft Store behind IStoreService; there is no Store here. It answers that Pro is
// not owned and refuses every purchase with a message. Only a test's own call sets Owned.
using Calvefen.Services;

namespace Calvefen.WinUI;

public sealed class WinStoreService : IStoreService
{
    public bool Owned { get; set; }

    public Task<bool> IsProOwnedAsync() => Task.FromResult(Owned);

    public Task<(bool ok, string message)> PurchaseAsync(string storeId) =>
        Task.FromResult((false, $"The Store can't be reached, so {storeId} was not bought."));
}
