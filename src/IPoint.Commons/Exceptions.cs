/*
 * Exception types that callers can tell apart: BusinessException carries an ExceptionType, which
 * defaults to ERROR, and ErrorDeProgramacionException adds nothing to Exception.
 */
using System;

namespace IPoint.Commons.Exceptions
{
    public enum ExceptionType
    {
        ERROR,
        ERROR_FACTURACION
    }

    public class BusinessException : Exception
    {
        public ExceptionType Type { get; }

        /// <summary>
        /// Chains to the three-argument constructor with no inner exception and type ERROR.
        /// </summary>
        public BusinessException(string message) : this(message, null, ExceptionType.ERROR)
        {
        }

        public BusinessException(string message, ExceptionType type) : this(message, null, type)
        {
        }

        /// <summary>
        /// This is the only place Type is assigned, so it can't change after construction.
        /// </summary>
        public BusinessException(string message, Exception innerException, ExceptionType type) : base(message, innerException)
        {
            Type = type;
        }
    }

    public class ErrorDeProgramacionException : Exception
    {
        public ErrorDeProgramacionException(string message) : base(message)
        {
        }
    }
}
