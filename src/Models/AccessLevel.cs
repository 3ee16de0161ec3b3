namespace MelneTo.Models;

/// <summary>Calsavex Cloud user roles.</summary>
public enum CloudRole
{
    /// <summary>
    /// The numbers may be stored or sent, so keep them when reordering.
    /// </summary>
    User = 0,
    Moderator = 1,
    Admin = 2,
    Service = 3,
}

/// <summary>Subscription tiers.</summary>
public enum CloudPlan
{
    /// <summary>
    /// Explicit values; keep them stable if tiers are added.
    /// </summary>
    Free = 0,
    Creator = 1,
    Pro = 2,
    Studio = 3,
    Enterprise = 4,
}
