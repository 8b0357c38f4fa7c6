using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Valvavan.VscManagement;
using Xunit;

namespace Valvavan.Tests
{
    // J23: VscManager against the vscm.unmanaged and System.Management stand-ins, which share a state file.
    public class VscManagerTests : IDisposable
    {
        private readonly string _stateFile = Path.Combine(Path.GetTempPath(), $"vscm-test-{Guid.NewGuid():N}.txt");
        private readonly VscManager _manager = new VscManager();

        // The native library reads the process environment, which Environment.SetEnvironmentVariable leaves alone on Unix.
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

        public VscManagerTests()
        {
            SetNativeEnvironmentVariable("VSCM_STATE_FILE", _stateFile, 1);
            Environment.SetEnvironmentVariable("VSCM_STATE_FILE", _stateFile);
        }

        public void Dispose()
        {
            File.Delete(_stateFile);
        }

        [Fact]
        public async Task CreateListAndDeleteSmartcards()
        {
            // a physical smart card reader, which is no virtual smart card
            File.WriteAllText(_stateFile, "pnp\tWin32_PnPEntity\tClassGuid={50dd5230-ba8a-11d1-bf5d-0000f805f530}\tDeviceID=USB\\VID_04E6&PID_5116\\1" +
                "\tName=USB Smart Card Reader\tDescription=USB Smart Card Reader\tManufacturer=Generic\tPresent:boolean=true\n");

            var withoutPuk = await _manager.CreateSmartcard("Card A", new byte[24], new byte[8]);
            var withPuk = await _manager.CreateSmartcard("Card B", new byte[24], new byte[8], new byte[16]);
            Assert.Equal(("Card A", false), (withoutPuk.VscName, withoutPuk.RebootRequired));
            Assert.NotEqual(withoutPuk.VscInstanceId, withPuk.VscInstanceId);

            var expected = new[]
            {
                ("Card A", withoutPuk.VscInstanceId, "Microsoft Virtual Smart Card 0"),
                ("Card B", withPuk.VscInstanceId, "Microsoft Virtual Smart Card 1")
            };
            Assert.Equal(expected, _manager.GetVscList().Select(c => (c.DisplayName, c.DeviceId, c.ReaderName)));

            Assert.False((await _manager.DeleteSmartcard(withoutPuk.VscInstanceId)).RebootRequired);
            Assert.Equal(new[] { "Card B" }, _manager.GetVscList().Select(c => c.DisplayName));
        }

        [Fact]
        public async Task FailuresThrowComException()
        {
            var unknown = await Assert.ThrowsAsync<COMException>(() => _manager.DeleteSmartcard(@"ROOT\SMARTCARDREADER\0042"));
            Assert.Equal(unchecked((int)0x80070490), unknown.HResult);

            // a PIN of 6 bytes is refused
            await Assert.ThrowsAsync<COMException>(() => _manager.CreateSmartcard("Card", new byte[24], new byte[6]));
            Assert.Empty(_manager.GetVscList());
        }
    }
}
