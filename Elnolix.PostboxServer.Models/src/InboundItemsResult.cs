/*
 * Names the paginated form of GetInboundItemsOutputModel, adding no members of its own.
 */
namespace Elnolix.PostboxServer.Models
{
    public class InboundItemsResult : PaginatorOutputModel<GetInboundItemsOutputModel>
    {
    }
}
