/*
 * Saves or clears an access key, reports whether one exists, and declares events for access
 * granted and access retracted.
 */
using System;

namespace Valvavan.SDK.Communication.HES.Client
{
    public interface IHesAccessManager
    {
        event EventHandler<EventArgs> AccessGranted;
        event EventHandler<EventArgs> AccessRetracted;

        void SaveAccessKey();
        void ClearAccessKey();
        bool HasAccessKey();
    }
}
