/*
 * Stands in for the vault's fingerprint sensor and its module (enrolment, stored prints, search). A finger is any
 * number; a stored print remembers the finger it was taken from under an id 0 to 9. Layouts are those of the SDK's
 * fingerprint commands; the sensor's timeout byte (seconds) ends a wait for a finger that never comes.
 *   FP_GETINFO -                 -> FP_INFO [enrolment running (FpAddStatus)][samples one enrolment takes]
 *   FP_ADD     [timeout][begin]  -> FP_ADDREPLY [Run_ADD][samples still to take after this one]; begin 1 starts an
 *                                   enrolment, 0 asks for its next sample. The sensor then waits for one finger:
 *                                   state packet Success_ADD (id -1, or the new id once the last sample is in); a
 *                                   finger other than the one of the first sample is a bad scan, 0xE0. No free id:
 *                                   reply ErrorE and the sensor does not wait.
 *   FP_SEARCH  [timeout][as PIN] -> FP_SEARCHREPLY [Run_SEARCH]; the sensor waits for one finger: state packet
 *                                   Success_SEARCH with the id and score of the matching print, else ErrorC (id -1).
 *                                   With "as PIN" 1 a match stands for the PIN the vault asks for.
 *   FP_REMOVE  [timeout][id]     -> FP_REMOTEREPLY [Success_REMOVE, or ErrorE when the id holds no print]
 *   FP_EMPTY   [timeout]         -> FP_EMPTYREPLY [Run_CLEAR]; then every print is gone: state packet Success_CLEAR
 *   FP_CANCEL  [timeout]         -> FP_CANCELREPLY [Success_CANCEL]; the sensor stops waiting, an enrolment is dropped
 * State packet 0x1B: [0, 0x1B, status, id, match score int16 LE] (FinterprintStateReply).
 * Enrolment, removal and clearing need full access; search and cancel do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Command.Fingerprint;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        const int FingerprintSamples = 4;
        const int FingerprintSlots = 10;
        const short FullMatchScore = 100;

        enum SensorTask
        {
            None,
            Enrol,
            Search,
        }

        readonly SortedDictionary<sbyte, int> _fingerprints = new SortedDictionary<sbyte, int>();
        SensorTask _sensorTask;
        long _sensorDeadline;
        bool _searchAsPin;
        bool _enrolling;
        int _enrolSamples;
        int _enrolFinger;

        /// <summary>Raised on the vault's worker when the sensor starts waiting for a finger.</summary>
        public event EventHandler SensorWaiting;

        /// <summary>The sensor waited longer than the last command's timeout: the wait and any enrolment are over.</summary>
        bool SensorExpired => Environment.TickCount64 > _sensorDeadline;

        void Arm(SensorTask task, byte timeoutSeconds)
        {
            _sensorTask = task;
            _sensorDeadline = Environment.TickCount64 + (sbyte)timeoutSeconds * 1000L;
            SensorWaiting?.Invoke(this, EventArgs.Empty);
        }

        void StopSensor()
        {
            _sensorTask = SensorTask.None;
            _enrolling = false;
        }

        void SendFingerprintState(FingerprintStatus status, sbyte id = -1, short score = -1)
        {
            SendSpecial(FwControlCommand.FINGERPRINT, (byte)status, (byte)id, (byte)score, (byte)(score >> 8));
        }

        partial void OnSensorTouched(int finger)
        {
            var task = _sensorTask;
            if (task == SensorTask.None || SensorExpired)
                return;
            _sensorTask = SensorTask.None;

            if (task == SensorTask.Search)
            {
                var match = _fingerprints.Where(p => p.Value == finger).Select(p => (sbyte?)p.Key).FirstOrDefault();
                if (match == null)
                {
                    SendFingerprintState(FingerprintStatus.ErrorC);
                    return;
                }
                if (_searchAsPin && _pinRequired && !IsLocked)
                {
                    _pinRequired = false;
                    SendState();
                }
                SendFingerprintState(FingerprintStatus.Success_SEARCH, match.Value, FullMatchScore);
                return;
            }

            if (_enrolSamples > 0 && finger != _enrolFinger)
            {
                SendFingerprintState((FingerprintStatus)0xE0);
                return;
            }
            _enrolFinger = finger;
            if (++_enrolSamples < FingerprintSamples)
            {
                SendFingerprintState(FingerprintStatus.Success_ADD);
                return;
            }
            var id = FreeFingerprintId();
            _fingerprints[id] = finger;
            _enrolling = false;
            SendFingerprintState(FingerprintStatus.Success_ADD, id);
        }

        sbyte FreeFingerprintId()
        {
            for (sbyte id = 0; id < FingerprintSlots; id++)
            {
                if (!_fingerprints.ContainsKey(id))
                    return id;
            }
            return -1;
        }

        [VaultCommand(FwCommand.FP_GETINFO)]
        VaultReply GetFingerprintInfo(VaultRequest request)
        {
            var status = _enrolling && !SensorExpired ? FpAddStatus.FpAddStatus_Running : FpAddStatus.FpAddStatus_Idle;
            return new VaultReply(FwCommand.FP_INFO, new[] { (byte)status, (byte)FingerprintSamples });
        }

        [VaultCommand(FwCommand.FP_ADD, NeedsAccess = true)]
        VaultReply AddFingerprint(VaultRequest request)
        {
            bool begin = request.Data[1] != 0;
            if (begin)
            {
                if (FreeFingerprintId() < 0)
                    return new VaultReply(FwCommand.FP_ADDREPLY, new[] { (byte)FingerprintStatus.ErrorE, (byte)0 });
                _enrolling = true;
                _enrolSamples = 0;
            }
            else if (!_enrolling || SensorExpired)
            {
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            }

            Arm(SensorTask.Enrol, request.Data[0]);
            return new VaultReply(FwCommand.FP_ADDREPLY, new[] { (byte)FingerprintStatus.Run_ADD, (byte)(FingerprintSamples - _enrolSamples - 1) });
        }

        [VaultCommand(FwCommand.FP_SEARCH)]
        VaultReply SearchFingerprint(VaultRequest request)
        {
            _enrolling = false;
            _searchAsPin = request.Data[1] == 1;
            Arm(SensorTask.Search, request.Data[0]);
            return new VaultReply(FwCommand.FP_SEARCHREPLY, new[] { (byte)FingerprintStatus.Run_SEARCH });
        }

        [VaultCommand(FwCommand.FP_REMOVE, NeedsAccess = true)]
        VaultReply RemoveFingerprint(VaultRequest request)
        {
            var status = _fingerprints.Remove((sbyte)request.Data[1]) ? FingerprintStatus.Success_REMOVE : FingerprintStatus.ErrorE;
            return new VaultReply(FwCommand.FP_REMOTEREPLY, new[] { (byte)status });
        }

        [VaultCommand(FwCommand.FP_EMPTY, NeedsAccess = true)]
        VaultReply ClearFingerprints(VaultRequest request)
        {
            StopSensor();
            // The module reports the end of the clearing after the reply
            Post(() =>
            {
                _fingerprints.Clear();
                SendFingerprintState(FingerprintStatus.Success_CLEAR);
            });
            return new VaultReply(FwCommand.FP_EMPTYREPLY, new[] { (byte)FingerprintStatus.Run_CLEAR });
        }

        [VaultCommand(FwCommand.FP_CANCEL)]
        VaultReply CancelFingerprintOperation(VaultRequest request)
        {
            StopSensor();
            return new VaultReply(FwCommand.FP_CANCELREPLY, new[] { (byte)FingerprintStatus.Success_CANCEL });
        }
    }
}
