// Example: the SDK against the simulated vault (stubs/Vault) and VscManager against the virtual smart card stand-in.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device;
using Valvavan.SharedMessages.VscProvisioning;
using Valvavan.Stubs.Vault;
using Valvavan.VscManagement;

var vault = new Vault(new VaultOptions { MasterKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray() });
var coordinator = new ConnectionManagersCoordinator();
coordinator.AddConnectionManager(new VaultConnectionManager(vault));
var deviceManager = new DeviceManager(coordinator, null);
coordinator.Start();

var device = deviceManager.Devices.Single();
if (!await device.WaitInitialization(5000, CancellationToken.None))
    throw new ValvavanException(ValvavanErrorCode.DeviceInitializationTimeout);

Console.WriteLine($"Device {device.SerialNo}: firmware {device.FirmwareVersion}, bootloader {device.BootloaderVersion}, " +
    $"storage {device.StorageFreeSize}/{device.StorageTotalSize} bytes, battery {device.Battery}%, curve {device.EccCurve}");

await device.WriteStorage((byte)StorageTable.Accounts, 1, "example account");
Console.WriteLine($"Storage record 1: {await device.ReadStorageAsString((byte)StorageTable.Accounts, 1)}");

var vscManager = new VscManager();
var pin = Encoding.ASCII.GetBytes("12345678");
var card = await vscManager.CreateSmartcard("Example card", new byte[24], pin);
Console.WriteLine($"Created virtual smart card {card.VscInstanceId}");
foreach (var vsc in vscManager.GetVscList())
    Console.WriteLine($"Virtual smart card: {vsc.DisplayName}, reader {vsc.ReaderName}, device {vsc.DeviceId}");

var message = new SaveVscAuthCredentialsSharedMessage(device.SerialNo, card.VscName, "12345678", 'A');
Console.WriteLine($"Shared message {message.GetType().Name} for {message.VscName} from {message.SenderId}");

await vscManager.DeleteSmartcard(card.VscInstanceId);
Console.WriteLine($"Deleted {card.VscInstanceId}; {vscManager.GetVscList().Count()} virtual smart cards left");
