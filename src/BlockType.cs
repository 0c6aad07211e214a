/*
 * Nine kinds of block; their order sets each underlying value, starting at Colorful as 0.
 */
namespace Collapse
{
    public enum BlockType
    {
        Colorful,
        White,
        Green,
        Blue,
        Gold,
        Red,
        AboutBlock1,
        AboutBlock2,
        AboutBlock3
    }
}
