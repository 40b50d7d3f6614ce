/*
 * Thrown by AccessTokenManager.GetToken when every token attempt fails.
 */
using System;

namespace CalvaRia.Exceptions
{
    public class PlatformNotAvailableException : Exception
    {
        public PlatformNotAvailableException()
        {
        }
    }
}
