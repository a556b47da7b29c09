/*
 * Bit flags marking changed parts; All equals Label, Data and Result combined.
 */
using System;

namespace TeldeTix.Links
{
    [Flags]
    public enum LinkPropertyUpdateFlags
    {
        Label	= 1 << 0,
        Data	= 1 << 1,
        Result	= 1 << 2,

        All		= Label | Data | Result
    };
}
