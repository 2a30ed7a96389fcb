/*
 * StoreMessage carries just a store id string; the StoreAction enum beside it is not referenced
 * here.
 */
namespace PELRELOR.Shared.Messages;

public enum StoreAction
{
    RemoveAds,
    PurchasePremium,
    RestorePurchases,
}

public class StoreMessage
{
    public string StoreId { get; }

    public StoreMessage(string storeId)
    {
        StoreId = storeId;
    }
}
