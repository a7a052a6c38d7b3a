namespace CloudShadows
{
    // Each value is the cloud-mask resolution in texels.
    internal enum CloudMaskQuality
    {
        Low512 = 512,
        Medium1024 = 1024,
        High2048 = 2048
    }
}
