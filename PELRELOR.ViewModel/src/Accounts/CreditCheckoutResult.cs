// PELRELOR.ViewModel — Accounts/CreditCheckoutResult.cs
// 결제 후 생기는 영수증을 검증 가능한 값으로 바꾼다.
//
// transaction_id를 담은 성공 URL만 영수증으로 볼 수 있다.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace PELRELOR.ViewModel.Accounts;

public static class CreditCheckoutNavigationPolicy
{
    /// <summary>WebView 이력 순서와 무관하게 실제 성공 URL에서만 영수증을 꺼낸다.</summary>
    public static bool TryParseSuccess(string? address, out PendingCreditReceipt? receipt)
    {
        receipt = null;
        // The short-circuit skips parsing unless the path check passes, and TryParse then checks
        // again more strictly. A callback ending in a slash, or carrying a fragment, passes
        // IsSuccessCallback but yields no receipt, so receipt stays null.
        return IsSuccessCallback(address) && CreditCheckoutResult.TryParse(address, out receipt);
    }

    /// <summary>현재 주소가 결제 성공 콜백 경로인지 확인한다.</summary>
    public static bool IsSuccessCallback(string? address)
        => IsProductPath(address, "/paddle/payment-success", out _);

    /// <summary>현재 주소가 fragment 없는 결제 취소 콜백 경로인지 확인한다.</summary>
    public static bool IsCancel(string? address)
        => IsProductPath(address, "/paddle/payment-cancel", out var uri) && string.IsNullOrEmpty(uri!.Fragment);

    private static bool IsProductPath(string? address, string path, out Uri? uri)
    {
        // The host and path both compare case-insensitively, and a single trailing slash is
        // allowed. For example, "/PADDLE/payment-cancel/" matches the cancel path on the shop
        // host.
        return TryHttps(address, out uri)
            && string.Equals(uri!.IdnHost, "shop.example", StringComparison.OrdinalIgnoreCase)
            && (string.Equals(uri.AbsolutePath, path, StringComparison.OrdinalIgnoreCase)
             || string.Equals(uri.AbsolutePath, path + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>주소가 공식 결제 페이지인지 확인한다.</summary>
    public static bool IsOfficialCheckout(string? address)
        => TryHttps(address, out var uri) && string.Equals(uri!.IdnHost, "pay.paddle.io", StringComparison.OrdinalIgnoreCase);

    /// <summary>WebView 안에서 앱/운영체제 프로토콜로 넘어가지 않게 막는다.</summary>
    public static bool CanNavigate(string? address) => TryHttps(address, out _);

    private static bool TryHttps(string? address, out Uri? uri)
    {
        // TryCreate runs first, so null, empty and relative addresses fail before the length cap.
        // Once it succeeds, address is known to be non-null. Any port other than the scheme
        // default is rejected, as is embedded "user@" info.
        return Uri.TryCreate(address, UriKind.Absolute, out uri)
            && address!.Length <= 8192
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}

/// <summary>
/// CheckoutUri builds a new Uri from PriceId on every read instead of caching one.
/// </summary>
public sealed record CreditProduct(int Credits, string ListedPrice, string Tier, string PriceId)
{
    /// <summary>기존 price 하나에 연결된 고정 결제사 payLink를 돌려준다.</summary>
    public Uri CheckoutUri => new(DialogViewModel.PaddleConfig.LinkFor(PriceId));
}

public static class CreditProductCatalog
{
    /// <summary>
    /// Record equality compares all four values. Because of this, IsKnown accepts an equal copy of
    /// a catalog entry but rejects one whose PriceId was changed with a with-expression.
    /// </summary>
    public static IReadOnlyList<CreditProduct> Products { get; } =
    [
        new(1_000, "$1.7", "STARTER", DialogViewModel.PaddleConfig.PriKrw1000),
        new(3_000, "$4.0", "STANDARD", DialogViewModel.PaddleConfig.PriKrw3000),
        new(5_000, "$6.3", "PREMIUM", DialogViewModel.PaddleConfig.PriKrw5000),
        new(10_000, "$12.0", "PROFESSIONAL", DialogViewModel.PaddleConfig.PriKrw10000)
    ];

    /// <summary>목록 갱신이나 UI 문자열 변경이 범위 밖 가격 ID를 만들지 못하게 한다.</summary>
    public static bool IsKnown(CreditProduct? product)
        => product != null && Products.Contains(product);
}

/// <summary>
/// A receipt built only from a transaction ID keeps empty strings and null for every other field.
/// CanVerify then depends only on ReadError and the ID's format.
/// </summary>
public sealed record PendingCreditReceipt(
    string TransactionId,
    string PriceId = "",
    string CustomerEmail = "",
    string PaddleCustomerId = "",
    ulong? AccountId = null,
    DateTimeOffset? CreatedAt = null,
    string FileName = "",
    string ReadError = "")
{
    /// <summary>읽기 오류가 없고 거래 ID 형식이 맞을 때만 검증할 수 있다.</summary>
    public bool CanVerify => string.IsNullOrEmpty(ReadError)
        && CreditCheckoutResult.IsTransactionId(TransactionId);
}

public static partial class CreditCheckoutResult
{
    /// <summary>
    /// The ID needs the "txn_" prefix followed by 1 to 100 ASCII letters or digits. For example,
    /// "txn_01abc" matches, while "txn_" alone and "txn_a-b" do not.
    /// </summary>
    [GeneratedRegex("^txn_[a-zA-Z0-9]{1,100}$", RegexOptions.CultureInvariant)]
    private static partial Regex TransactionPattern();

    /// <summary>백엔드 계약과 같은 형식의 거래 ID만 공용 결과 배너에 쓴다.</summary>
    public static bool IsTransactionId(string? value)
        => value is not null && TransactionPattern().IsMatch(value);

    /// <summary>성공 URL에서 꼭 필요한 ID와 선택 정보만 연다.</summary>
    public static bool TryParse(string? text, out PendingCreditReceipt? receipt)
    {
        receipt = null;
        // The 8192-character cap is checked before Trim, so surrounding whitespace counts toward
        // the limit.
        if (string.IsNullOrWhiteSpace(text) || text!.Length > 8192)
            return false;

        text = text.Trim();
        // A bare, pasted ID such as "txn_abc123" is accepted directly as a receipt, without any
        // URL.
        if (IsTransactionId(text))
        {
            receipt = new PendingCreditReceipt(text);
            return true;
        }

        // Unlike IsProductPath, the path here must match exactly, with the same case and no
        // trailing slash. Any fragment also rejects the URL.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.Equals(uri.IdnHost, "shop.example", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath != "/paddle/payment-success"
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        NameValueCollection parameters = HttpUtility.ParseQueryString(uri.Query);
        // GetValues returns null when the key is absent. A repeated key, such as
        // "?transaction_id=txn_a&transaction_id=txn_b", gives two values and is rejected rather
        // than picking one.
        var transactionValues = parameters.GetValues("transaction_id");
        if (transactionValues is null || transactionValues.Length != 1
            || !IsTransactionId(transactionValues[0]))
        {
            return false;
        }

        // Missing optional fields become empty strings. For these keys, NameValueCollection.Get
        // joins repeated values with commas instead of rejecting them.
        string priceId = parameters.Get("price_id") ?? string.Empty;
        string customerEmail = parameters.Get("customer_email") ?? string.Empty;
        string customerId = parameters.Get("paddle_customer_id") ?? string.Empty;
        // Exceeding any one limit discards the whole URL; values are never truncated.
        if (priceId.Length > 128 || customerEmail.Length > 320 || customerId.Length > 128)
            return false;

        // AccountId, CreatedAt, FileName and ReadError keep their defaults, so a parsed receipt
        // starts with no read error.
        receipt = new PendingCreditReceipt(transactionValues[0], priceId, customerEmail, customerId);
        return true;
    }

    /// <summary>성공 경로 아래의 URL에서 거래 ID만 읽는다.</summary>
    public static bool TryReadTransactionId(string? text, out string transactionId)
    {
        transactionId = string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text!.Length > 8192)
            return false;

        // Here the path only needs to start with the success path, compared case-insensitively, so
        // deeper paths are accepted too. Fragments are not checked, and only the transaction ID is
        // returned.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.Equals(uri.IdnHost, "shop.example", StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.StartsWith(
                "/paddle/payment-success",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        NameValueCollection parameters = HttpUtility.ParseQueryString(uri.Query);
        var transactionValues = parameters.GetValues("transaction_id");
        if (transactionValues is null || transactionValues.Length != 1
            || !IsTransactionId(transactionValues[0]))
        {
            return false;
        }

        transactionId = transactionValues[0];
        return true;
    }
}

/// <summary>
/// The record pairs the verification response with the receipt it was checked against.
/// </summary>
public sealed record CreditVerification(
    PELRELOR.Contracts.Services.VerifyTransactionResponse Response,
    PendingCreditReceipt Receipt);
