using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Command.Fingerprint;
using Valvavan.SDK.Communication.Fingerprint;
using Valvavan.Stubs.Vault;
using Xunit;

namespace Valvavan.Tests
{
    // J9: AddFingerprintProcedure and the fingerprint calls of Device, through DeviceManager -> Device -> CommandSender
    // -> the vault stand-in's sensor; the test's finger touches the sensor whenever it waits for one.
    [Collection(DeviceTests.VaultCollection)]
    public class FingerprintTests
    {
        const int Timeout = 5000;
        static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task J9_EnrolSearchRemoveClearAndCancel()
        {
            var (vault, _, device) = await DeviceTests.Connect(new VaultOptions { MasterKey = new byte[32], Pin = new byte[] { 1, 2, 3, 4 } });
            int? finger = null;
            vault.SensorWaiting += (s, e) =>
            {
                if (finger is int f)
                    vault.TouchSensor(f);
            };

            var states = new List<AddFingerprintState>();
            var procedure = new AddFingerprintProcedure();
            procedure.FingerprintSuccessfulScanned += (s, e) => states.Add(e.State);
            async Task<List<AddFingerprintState>> Enrol(int? f, CancellationToken ct)
            {
                finger = f;
                states.Clear();
                await procedure.Run(device, ct);
                return states;
            }

            Assert.Equal(new[] { AddFingerprintState.Begin, AddFingerprintState.Next, AddFingerprintState.Next, AddFingerprintState.Completed }, await Enrol(7, None));
            Assert.Equal(AddFingerprintState.Completed, (await Enrol(3, None)).Last());

            // a match stands for the PIN the vault asks for after a logout
            await device.ResetAuthorization();
            Assert.True(device.AccessLevel.IsPinRequired);
            Assert.True(await device.WaitFingerprintConfirmation(Timeout, None));
            Assert.False(device.AccessLevel.IsPinRequired);
            finger = 7;
            var result = await device.WaitFingerprintConfirmationWithResult(Timeout, None);
            Assert.Equal((true, (sbyte)0), (result.IsSuccessful, result.State.Id));
            finger = 5;
            Assert.False(await device.WaitFingerprintConfirmation(Timeout, None));
            Assert.False((await device.WaitFingerprintConfirmationWithResult(Timeout, None)).IsSuccessful);

            Assert.Equal(FingerprintStatus.Success_REMOVE, (await device.RemoveFingerprint(0, 20)).Status);
            Assert.Equal(FingerprintStatus.ErrorE, (await device.RemoveFingerprint(0, 20)).Status);
            finger = 7;
            Assert.False(await device.WaitFingerprintConfirmation(Timeout, None));
            finger = 3;
            Assert.True(await device.WaitFingerprintConfirmation(Timeout, None));
            Assert.True((await device.WaitFingerprintClearingProc(Timeout, None)).IsSuccessful);
            Assert.False(await device.WaitFingerprintConfirmation(Timeout, None));

            // an enrolment runs until it is cancelled
            finger = null;
            await device.AddFingerprint(true, 20);
            Assert.Equal(FpAddStatus.FpAddStatus_Running, (await device.GetFingerprintInfo()).Status);
            Assert.Equal(FingerprintStatus.Success_CANCEL, await device.CancelFingerprintOperation(20));
            Assert.Equal(FpAddStatus.FpAddStatus_Idle, (await device.GetFingerprintInfo()).Status);
            // the procedure run again with no finger: no scan is reported before it is cancelled
            using (var cancel = new CancellationTokenSource(1000))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Enrol(null, cancel.Token));
            Assert.Empty(states);
        }

        [Fact]
        public async Task UntouchedSensorTimesOut()
        {
            var (_, _, device) = await DeviceTests.Connect();
            Assert.Equal(ValvavanErrorCode.FingerprintConfirmationTimeout, await DeviceTests.Fails(() => device.WaitFingerprintConfirmation(300, None)));
            Assert.Equal(ValvavanErrorCode.FingerprintConfirmationTimeout, await DeviceTests.Fails(() => device.WaitFingerprintConfirmationWithResult(300, None)));
            // the procedure waits its fixed 10 s for a finger
            Assert.Equal(ValvavanErrorCode.FingerprintOperationTimeout, await DeviceTests.Fails(() => new AddFingerprintProcedure().Run(device, None)));
        }
    }
}
