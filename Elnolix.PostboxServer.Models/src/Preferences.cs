/*
 * Carries upload preferences for one batch as flat settable properties; nothing here makes paired
 * flags such as IsSimplex and IsDuplex, IsFirstClass and IsSecondClass, or IsMono and IsColour
 * exclusive.
 */
using System;

namespace Elnolix.PostboxServer.Models
{
    public class Preferences
    {
        public Guid BatchIdFromClient { get; set; }
        public Guid PostBoxId { get; set; }
        public string Email { get; set; }
        public int PageCount { get; set; }
        public int DocumentTypeId { get; set; }
        public bool IsSimplex { get; set; }
        public bool IsDuplex { get; set; }
        public bool IsFirstClass { get; set; }
        public bool IsSecondClass { get; set; }
        public bool IsMono { get; set; }
        public bool IsColour { get; set; }
        public bool IsSplittedByPage { get; set; }
        public bool IsSplittedByKeyword { get; set; }
        public string PBID { get; set; }
        public string Keyword { get; set; }
        /// <summary>
        /// X, Y, Width and Height are nullable floats, so a region can be wholly or partly absent.
        /// </summary>
        public float? X { get; set; }
        public float? Y { get; set; }
        public float? Width { get; set; }
        public float? Height { get; set; }
        public int? UploadMethod { get; set; }
        public string UniquenessHash { get; set; }
    }
}
