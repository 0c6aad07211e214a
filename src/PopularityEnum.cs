/*
 * Two values: Like is 0, the enum's default, and Dislike is 1.
 */
namespace Collapse
{
    public enum PopularityEnum
    {
        Like,
        Dislike
    }
}
