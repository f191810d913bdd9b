/*
 * Exception that carries only a message and is raised for invalid parameters.
 */
using System;

namespace Anagram
{
    public class AnagramException : Exception
    {
        public AnagramException(String thisMessage)
            : base(thisMessage)
        {
        }
    }
}
