/*
 * Flags naming address corrections, combinable bitwise; NoAction is an alias of None, both zero.
 */
using System;

namespace QuavaVex.Enums
{
    [Flags]
    public enum EmailAddressAutoCorrectAction
    {
        None = 0,
        Whitespace = 1,
        TrailingPeriods = 2,
        ParenthesesInUserName = 4,
        ParenthesesInDomain = 8,
        NoAction = None
    }
}
