using System;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// Outcome of an operation: success, or failure with a message and possibly the exception behind it.
    /// </summary>
    public class Result
    {
        protected Result(bool isSuccessful, string message, Exception exception)
        {
            IsSuccessful = isSuccessful;
            Message = message;
            Exception = exception;
        }

        public bool IsSuccessful { get; }

        public string Message { get; }

        public Exception Exception { get; }

        public static Result Success()
        {
            return new Result(true, null, null);
        }
    }

    /// <summary>
    /// A result that carries a value; the failures carry the reason (e.g. a FileUploadFailure) as Data.
    /// </summary>
    public class ObjectResult<T> : Result
    {
        protected ObjectResult(bool isSuccessful, T data, string message, Exception exception)
            : base(isSuccessful, message, exception)
        {
            Data = data;
        }

        public T Data { get; }

        public static ObjectResult<T> Failure(T data, string message)
        {
            return new ObjectResult<T>(false, data, message, null);
        }

        public static ObjectResult<T> Failure(T data, Exception exception)
        {
            return new ObjectResult<T>(false, data, exception?.Message, exception);
        }
    }
}
