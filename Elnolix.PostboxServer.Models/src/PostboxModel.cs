using System;

namespace Elnolix.PostboxServer.Models
{
    public class PostboxModel
    {
        /// <summary>
        /// Unique identifier of the Postbox
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// E-mail address of the Postbox's Business
        /// </summary>
        public string UserEmail { get; set; }

        /// <summary>
        /// The label of the Postbox
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// These layout and split values are plain integers and floats whose meaning is set by the
        /// service. They are not checked here.
        /// </summary>
        public int SplitType { get; set; }
        public int? Page { get; set; }
        public int SideType { get; set; }
        public int ColorType { get; set; }
        public int DeliveryType { get; set; }
        public string PBID { get; set; }
        public string Keyword { get; set; }
        /// <summary>
        /// X, Y, Width and Height are nullable, so null means no region was given, which differs
        /// from a value of zero.
        /// </summary>
        public float? X { get; set; }
        public float? Y { get; set; }
        public float? Width { get; set; }
        public float? Height { get; set; }
        public bool IsTeamBox { get; set; }
    }
}
