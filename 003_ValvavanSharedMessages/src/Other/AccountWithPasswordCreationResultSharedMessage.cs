/*
 * Carries only a success flag for creating an account with a password. The constructor copies the
 * flag unchanged.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.Other
{
    public class AccountWithPasswordCreationResultSharedMessage : ISharedMessage
    {
        public bool IsSuccess { get; set; }

        public AccountWithPasswordCreationResultSharedMessage(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }
    }
}
