/*
 * Exception type with no members of its own beyond a parameterless constructor.
 */
using System;

namespace QuavaVex
{
    public class ForcedCrashException : Exception
    {
        public ForcedCrashException()
        {
        }
    }
}
