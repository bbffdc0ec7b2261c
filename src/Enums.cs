/*
 * Declares combinable obstacle trait flags and two plain enumerations, one of obstacle kinds and
 * one of recovery outcomes.
 */
using System;

namespace RailroadsAutomation
{
    /// <summary>
    /// Members are distinct powers of two, so they combine with bitwise OR; None means no traits.
    /// </summary>
    [Flags]
    public enum ObstacleFeatures
    {
        None = 0,
        Tree = 1,
        Rock = 2,
        Destructible = 4,
        Pickable = 8,
        Piece = 16,
        Container = 32,
        Character = 64,
        Portal = 128
    }

    public enum ObstacleKind
    {
        Ignore,
        Natural,
        Building,
        Container,
        Unknown
    }

    public enum Recovery
    {
        Retry,
        Create,
        Debit,
        Commit,
        Blocked
    }
}
