/*
 * Immutable snapshot of cloud credit balance, monthly usage, recharge and pack details, stamped
 * with its fetch time.
 */
using System;

namespace MelneTo.Core.Services.Cloud;

internal sealed record CalsavexCloudCreditSummary(
    int CurrentCredits,
    int MonthlyConsumption,
    int MonthlyLimit,
    DateTimeOffset LastRechargeDate,
    string PackId,
    string PackLabel,
    int? PackCredits,
    int? PackConsumed,
    int? PackRemaining,
    string PackStatus,
    DateTimeOffset FetchedAtUtc);
