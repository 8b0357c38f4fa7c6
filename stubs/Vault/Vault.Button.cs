/*
 * Stands in for the vault firmware's button confirmation:
 *   CONFIRM [timeout in seconds, 2 bytes LE] -> SUCCESS
 * The vault asks for the button (access level bit 0x10, in a state packet). A press (PressButton) ends the request
 * and is reported with its ButtonPressCode in a state packet; a press also answers a wipe that waits for the button.
 * No press within the timeout cancels the request (cancel packet 0x12 to the channel that asked); the button stays
 * required. A timeout of 0 waits without a limit.
 */
using System;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        int _confirmRequest;
        bool _confirmPending;

        [VaultCommand(FwCommand.CONFIRM)]
        VaultReply Confirm(VaultRequest request)
        {
            if (request.Data.Length != 2)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            RequireLinked();
            if (IsLocked)
                throw new ValvavanException(_lockedByCode ? ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_CODE : ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN);

            int confirm = ++_confirmRequest;
            _confirmPending = true;
            int seconds = request.UInt16LE(0);
            var channel = request.Channel;
            _buttonRequired = true;
            SendState();
            if (seconds > 0)
            {
                _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => Post(() =>
                {
                    if (_confirmPending && _confirmRequest == confirm)
                    {
                        _confirmPending = false;
                        SendSpecial(FwControlCommand.CANCEL, (byte)(channel << 5));
                    }
                }));
            }
            return VaultReply.Success();
        }

        partial void OnButtonPressed(ButtonPressCode code)
        {
            _confirmPending = false;
            ConfirmWipe(code);
        }
    }
}
