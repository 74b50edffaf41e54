/*
 * An exception type with no message or data of its own.
 */
using System;

namespace Wave.KTM
{
    public class NoAccountCreatedException : System.Exception
    {
        public NoAccountCreatedException()
        {
        }
    }
}
