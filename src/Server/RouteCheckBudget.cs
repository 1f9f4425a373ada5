using UnityEngine;

namespace Gnomes.Server
{

internal static class RouteCheckBudget
{
    /// <summary>
    /// Factor applied to the configured per-frame route-check budget; one budget
    /// shared by every site.
    /// </summary>
    public const double SharedFactor = 1.5;

    /// <summary>
    /// Minus one never equals a frame count, so the first read or spend starts a fresh frame.
    /// </summary>
    private static int _frame = -1;
    private static double _spentMs;

    /// <summary>Allowance left for this frame.</summary>
    public static double LeftThisFrame
    {
        get
        {
            if (_frame != Time.frameCount)
                { _frame = Time.frameCount; _spentMs = 0; }
            // This goes negative once spending passes the allowance. A 2 ms setting gives 3 ms.
            return Plugin.PathCheckBudgetMs * SharedFactor - _spentMs;
        }
    }

    public static void Spend(double ms)
    {
        if (_frame != Time.frameCount)
            { _frame = Time.frameCount; _spentMs = 0; }
        _spentMs += ms;
    }
}

}
