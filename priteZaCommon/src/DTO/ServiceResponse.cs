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
        public static async Task<ServiceResponse<T>> CreateServiceResponse(Func<Task<T>> getData)
        {
            try
            {
                return new ServiceResponse<T> { Data = await getData(), Success = true };
            }
            catch (Exception ex)
            {
                return new ServiceResponse<T> { Success = false, ErrorMessage = ex.Message };
            }
        }
    }
}
