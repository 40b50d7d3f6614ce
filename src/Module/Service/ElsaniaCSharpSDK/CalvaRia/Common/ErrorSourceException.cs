/*
 * Exception carrying the service's ErrorMessage, available through GetErrorMessage. The
 * one-argument constructor uses that message's text as the exception message; the two-argument
 * constructor uses a caller-supplied text instead.
 */
using System;

namespace CalvaRia.Common
{
    [Serializable]
    public class ErrorSourceException : Exception, IErrorSourceProvider
    {
        private readonly ErrorMessage errorMessage;

        public ErrorSourceException(ErrorMessage errorMessage) : base(errorMessage.Message)
        {
            this.errorMessage = errorMessage;
        }

        public ErrorSourceException(ErrorMessage errorMessage, string message) : base(message)
        {
            this.errorMessage = errorMessage;
        }

        public ErrorMessage GetErrorMessage()
        {
            return errorMessage;
        }
    }
}
