/*
 * Limits automatic re-verification of credit receipts for each account and transaction. It allows
 * one attempt at a time, none after a success, and none after three rejections. The
 * ConditionalWeakTable gives each CreditCommerceService one policy, which lives as long as that
 * service.
 */
using System.Runtime.CompilerServices;

namespace PELRELOR.ViewModel.Accounts;

public sealed class CreditReceiptRecoveryPolicy
{
    public const int MaximumAutomaticAttempts = 3;
    static readonly ConditionalWeakTable<CreditCommerceService, CreditReceiptRecoveryPolicy> Policies = new();
    readonly object _gate = new();
    readonly Dictionary<(ulong AccountId, string TransactionId), int> _rejections = [];
    readonly HashSet<(ulong AccountId, string TransactionId)> _running = [];
    readonly HashSet<(ulong AccountId, string TransactionId)> _verified = [];
    public static CreditReceiptRecoveryPolicy For(CreditCommerceService commerce)
        => Policies.GetValue(commerce, static _ => new CreditReceiptRecoveryPolicy());
    public bool TryBegin(ulong account, string transaction)
    {
        var key = (account, transaction);
        lock (_gate)
        {
            // Example: after three running attempts are each marked rejected, the count is 3 and
            // TryBegin returns false.
            if (_verified.Contains(key) || _running.Contains(key) || _rejections.GetValueOrDefault(key) >= MaximumAutomaticAttempts) return false;
            _running.Add(key);
            return true;
        }
    }
    /// <summary>
    /// Must be called after each TryBegin that returned true; otherwise that key stays blocked as
    /// running.
    /// </summary>
    public void End(ulong account, string transaction)
    {
        lock (_gate) _running.Remove((account, transaction));
    }
    public void MarkRejected(ulong account, string transaction)
    {
        var key = (account, transaction);
        lock (_gate)
        {
            // Rejections are counted only while the attempt is running, and the count stops at
            // MaximumAutomaticAttempts.
            if (_running.Contains(key)) _rejections[key] = Math.Min(MaximumAutomaticAttempts, _rejections.GetValueOrDefault(key) + 1);
        }
    }
    public void MarkVerified(ulong account, string transaction)
    {
        lock (_gate) _verified.Add((account, transaction));
    }
}
