/*
 * Payload record with one settable integer, which defaults to zero when never assigned.
 */
namespace Elnolix.PostboxServer.Models;

public record MaxParallelUploadsData
{
    public int MaxParallelUploads { get; set; }
}
