/*
 * Generic reply envelope holding a status code, messages and a payload of any type.
 */
using System.Collections.Generic;

namespace Elnolix.PostboxServer.Models
{
    public class Result<TData>
    {
        public int StatusCode { get; set; }

        /// <summary>
        /// null! only silences nullable warnings; the value stays null until it is set.
        /// </summary>
        public IEnumerable<string> Messages { get; set; } = null!;

        public TData Data { get; set; } = default!;
    }
}
