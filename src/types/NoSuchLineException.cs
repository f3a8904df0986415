/*
 * Thrown when no TAPI line matches a requested line id and name.
 */
using System;

namespace LantaVio.types
{
    class NoSuchLineException : Exception
    {
        public NoSuchLineException() { }
    }
}
