/*
 * Shapes a result of inbound post items and their shares: GetInboundItemsOutputModel carries two
 * sequences, and each share points to its item by InboundPostItemId and may also embed the item
 * itself.
 */
using System;
using System.Collections.Generic;

namespace Elnolix.PostboxServer.Models
{
    public class GetInboundItemsOutputModel
    {
        public GetInboundItemsOutputModel()
        {

        }

        /// <summary>
        /// Both sequences start null, since the empty constructor assigns nothing.
        /// </summary>
        public IEnumerable<InboundPostItemOutputModel> InboundPostItems { get; set; }

        public IEnumerable<InboundPostItemShareOutputModel> InboundPostItemShares { get; set; }
    }

    public class InboundPostItemOutputModel
    {
        /// <summary>
        /// Id is a public field, unlike the other members, which are all properties.
        /// </summary>
        public int Id;

        public string UniqueNumberReference { get; set; }

        public int OrganizationId { get; set; }

        public int NumberOfPages { get; set; }

        public string ShortDescription { get; set; }

        public string Notes { get; set; }

        public string DocumentFileName { get; set; }

        public string OriginalFileName { get; set; }

        public bool IsRead { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// ReadDateTime and ReadByUserProfileId are nullable, and nothing here keeps them in step
        /// with IsRead.
        /// </summary>
        public DateTime? ReadDateTime { get; set; }

        public Guid? ReadByUserProfileId { get; set; }

        public decimal Cost { get; set; }

        public decimal AmountWithVAT { get; set; }

        public int? InboundPostItemShareId { get; set; }

        public string Reference { get; set; }

        public bool IsPaid { get; set; }

        public int? OrganizationLocationId { get; set; }
    }

    public class InboundPostItemShareOutputModel
    {
        public int Id { get; set; }

        public int InboundPostItemId { get; set; }

        /// <summary>
        /// It may be null even when InboundPostItemId is set, as nothing ties the two together.
        /// </summary>
        public virtual InboundPostItemOutputModel InboundPostItem { get; set; }

        public bool IsRead { get; set; }

        public DateTime? ReadDateTime { get; set; }

        public DateTime CreatedDate { get; set; }

        public bool IsDeleted { get; set; }
    }
}
