/*
 * Three firefly sprite modes: SoftGlow, Pixel and NativeThistle.
 */
namespace CloudShadows
{
    internal enum FireflySpriteMode
    {
        SoftGlow,
        Pixel,
        NativeThistle
    }
}
