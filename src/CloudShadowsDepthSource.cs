/*
 * Three choices: no depth input, depth only, or depth with normals.
 */
namespace CloudShadows
{
    internal enum CloudShadowsDepthSource
    {
        None,
        Depth,
        DepthNormals
    }
}
