/*
 * Holds one optional bucket name, which is null until set.
 */
namespace Shared.AppSettings;

public class BucketSettings
{
    public string? BucketName { get; set; }
}
