namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// Represents an Organization Location
    /// </summary>
    public class OrganizationLocation
    {
        /// <summary>
        /// Location Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the location, if supplied
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Short code of the location
        /// </summary>
        public short LocationCode { get; set; }

        /// <summary>
        /// Is this the default location
        /// </summary>
        public bool IsDefault { get; set; }
    }
}
