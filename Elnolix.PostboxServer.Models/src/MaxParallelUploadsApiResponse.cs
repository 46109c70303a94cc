/*
 * Record holding a status code, optional messages and an optional MaxParallelUploadsData payload,
 * all settable.
 */
namespace Elnolix.PostboxServer.Models;

public record MaxParallelUploadsApiResponse
{
    public int StatusCode { get; set; }

    public string[]? Messages { get; set; }

    public MaxParallelUploadsData? Data { get; set; }
}
