using System.Collections.Generic;

namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// Base class for API response models
    /// </summary>
    /// <typeparam name="TData">Type of data response payload</typeparam>
    public class ApiResponseBase<TData>
    {
        /// <summary>
        /// Response Status code
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Response messages
        /// </summary>
        public IEnumerable<string> Messages { get; set; }

        /// <summary>
        /// Response payload
        /// </summary>
        public TData Data { get; set; }
    }
}
