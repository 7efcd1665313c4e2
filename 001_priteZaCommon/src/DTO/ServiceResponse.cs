using System;
using System.Threading.Tasks;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The result of a service operation together with whether it succeeded and, if not, why.
    /// </summary>
    public class ServiceResponse<T>
    {
        public T Data { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Runs getData and wraps its result; an exception it throws becomes a failed response
        /// carrying the exception's message.
        /// </summary>
        public static Task<ServiceResponse<T>> CreateServiceResponse(Func<Task<T>> getData)
        {
            throw new NotImplementedException();
        }
    }
}
