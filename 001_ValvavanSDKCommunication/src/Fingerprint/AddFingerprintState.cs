/*
 * Tracks enrollment progress in three states, numbered 0 to 2 in the order an add proceeds.
 */
namespace Valvavan.SDK.Communication.Fingerprint
{
    public enum AddFingerprintState
    {
        // Looking for a fingerprint or trying again after an unsuccessful attempt
        Begin,

        // Waiting for the user to raise their finger while FPL is checking the collected fingerprint image
        Next,

        // Added
        Completed
    }
}
