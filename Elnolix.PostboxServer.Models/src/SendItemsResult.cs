/*
 * Pairs a paginated list of sent post items with the item shape, PostItemOutputModel, holding
 * status, page count and dates for each item.
 */
using System;

namespace Elnolix.PostboxServer.Models
{
    public class SendItemsResult : PaginatorOutputModel<PostItemOutputModel>
    {
        public SendItemsResult()
        {
        }
    }

    public class PostItemOutputModel
    {
        public PostItemOutputModel()
        {
        }

        /// <summary>
        /// EncodedId is a public field, unlike the properties around it.
        /// </summary>
        public string EncodedId;
        public string UniqueNumberReference { get; set; }
        public string Reference { get; set; }
        public int StatusId { get; set; }
        public int PageCount { get; set; }
        public bool IsFirstClass { get; set; }
        public string Error { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? ReadDateTime { get; set; }
    }
}
