/*
 * Exception type of the toolkit; the keeper's queue-overflow error derives from it.
 */
using System;

namespace Delta5ToolKit
{
    public class DException : Exception
    {
        public DException(string msg) : base(msg)
        {
        }
    }
}
