/*
 * Pairs an item name with a failure reason; either may be null.
 */
namespace PCInspection.Agent.Models;

public class CollectionError
{
    public string? ItemName { get; set; }
    public string? Reason { get; set; }
}
