/*
 * Lists the subjects behind a session switch; values 3 to 5 appear only in the comment list, so
 * casting them gives values with no name.
 */
namespace Valvavan.SDK.Communication
{
    //different codes must be used in other scenarios each, the codes are listed below:
    // 1- dongle
    // 2 - proximity
    // 3 - mishaps
    // 4 - session connect/media
    // 5 - network status changes
    // 6 - manual    
    // 7 - MobilePasswordless 
    // 8 - MobilePasswordBased 
    public enum SessionSwitchSubject
    {
        Dongle = 1,
        Proximity = 2,
        Manual = 6,
        MobilePasswordless = 7,
        MobilePasswordBased = 8
    }
}
