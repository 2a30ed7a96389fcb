// Stand-in for the maker's billing: the test user's credit balance and its history. A plain
// billing stand-in that answers unpaid: nothing is ever bought here, and no route grants credits;
// only a test's own in-process call (BackendStub.GrantCredits) does. Written from PELRELOR's calls,
// not the maker's code.
using System.Text.Json;

namespace PELRELOR.Backend.Stub;

/// <summary>
/// The test user's balance (0 at start) and every change to it, newest last.
/// </summary>
internal sealed class CreditLedger
{
    private readonly object _lock = new();
    private readonly List<Entry> _entries = [];
    private decimal _balance;
    private decimal _spent;

    /// <summary>One change: type as the app's CreditTransactionType names it, description as its JSON.</summary>
    public sealed record Entry(string TransactionType, decimal Amount, decimal BalanceBefore, decimal BalanceAfter, DateTime CreatedAt, string Description);

    /// <summary>When the account was opened (the server's start).</summary>
    public DateTime Opened { get; } = DateTime.UtcNow;

    public decimal Balance { get { lock (_lock) return _balance; } }

    /// <summary>All credits used so far.</summary>
    public decimal Spent { get { lock (_lock) return _spent; } }

    /// <summary>Takes a usage charge, at most the balance, and records it; returns what was taken and the new balance.</summary>
    public (decimal Taken, decimal Balance) Charge(string type, decimal cost, object description)
    {
        lock (_lock)
        {
            var taken = Math.Min(Math.Max(cost, 0), _balance);
            if (cost > 0) Record(type, -taken, description);
            _spent += taken;
            return (taken, _balance);
        }
    }

    /// <summary>Adds credits and records it; returns the new balance.</summary>
    public decimal Grant(decimal amount, object description)
    {
        lock (_lock)
        {
            Record("PurchaseCredits", amount, description);
            return _balance;
        }
    }

    /// <summary>One page of the history, newest first, and the total count.</summary>
    public (List<Entry> Items, int Total) Page(int page, int pageSize)
    {
        lock (_lock)
            return (_entries.AsEnumerable().Reverse().Skip((page - 1) * pageSize).Take(pageSize).ToList(), _entries.Count);
    }

    private void Record(string type, decimal amount, object description)
    {
        var before = _balance;
        _balance += amount;
        _entries.Add(new Entry(type, amount, before, _balance, DateTime.UtcNow, JsonSerializer.Serialize(description)));
    }
}

/// <summary>The credit routes.</summary>
internal static class CreditRoutes
{
    public static void MapCredits(this WebApplication app)
    {
        app.MapGet("/PELRELOR/credits/history", (HttpContext context, AuthStore auth, CreditLedger ledger, int? page, int? pageSize) =>
        {
            if (auth.UserOf(context) is null) return Refusal.Unauthorized();
            int number = page ?? 1, size = pageSize ?? 50;
            if (number < 1 || size is < 1 or > 100) return Refusal.BadRequest();
            var (items, total) = ledger.Page(number, size);
            return Results.Json(new { page = number, pageSize = size, totalCount = total, totalPages = (total + size - 1) / size, items });
        });

        // Billing stand-in: no payment is ever confirmed, so the app keeps the receipt pending.
        app.MapPost("/PELRELOR/verify-transaction", async (HttpContext context, AuthStore auth, CreditLedger ledger) =>
        {
            if (auth.UserOf(context) is null) return Refusal.Unauthorized();
            var body = await AuthRoutes.ReadJsonAsync(context.Request);
            return Results.Json(new
            {
                success = false,
                message = "Payment not confirmed: the billing stand-in never receives payments.",
                transactionId = AuthRoutes.Field(body, "transactionId"),
                status = "pending",
                amount = 0m,
                userCredits = ledger.Balance,
                currency = string.Empty,
                priceId = AuthRoutes.Field(body, "priceId"),
                customerEmail = AuthRoutes.Field(body, "customerEmail"),
                verifiedAt = DateTime.UtcNow,
            });
        });
    }
}
