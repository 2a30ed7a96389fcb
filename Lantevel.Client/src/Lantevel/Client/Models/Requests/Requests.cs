namespace Lantevel.Client.Models.Requests;

// Bodies of the Refit calls that nothing in the app makes yet; no caller sets a member, so they
// carry none.

/// <summary>Body of POST /request/cash/sub.</summary>
public class SubCashRequest
{
}

/// <summary>Body of POST /request/recharge.</summary>
public class VerifyPurchaseRequest
{
}

/// <summary>Answer of POST /request/recharge.</summary>
public class RechargeResponse
{
}

/// <summary>Body of POST /recharge/cash/ads.</summary>
public class RechargeCashRequest
{
}

/// <summary>Body of POST /conversation.</summary>
public class TalkGymConversationRequest
{
}

/// <summary>Body of POST /conversation/end.</summary>
public class TalkGymEndConversationRequest
{
}
