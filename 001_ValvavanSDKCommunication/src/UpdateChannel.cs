/*
 * Values rise from alpha 0 through beta 1 to release 2; reordering the members changes every
 * comparison.
 */
namespace Valvavan.SDK.Communication
{
    // The order in this file is important because UpdateChannel.alpaha will implicitly adds others
    public enum UpdateChannel
    {
        alpha = 0,
        beta = 1,
        release = 2
    }
}
