using System;
using Valvavan.MessageBus.Interfaces;
using Valvavan.SharedMessages.Logon;
using Xunit;

namespace Valvavan.Tests
{
    // J25: the shared messages are message bus messages and carry their values.
    public class SharedMessagesTests
    {
        [Fact]
        public void MessagesCarryTheirValues()
        {
            var messageTypes = typeof(UnlockWithVscSharedMessage).Assembly.GetExportedTypes();
            Assert.All(messageTypes, t => Assert.True(typeof(ISharedMessage).IsAssignableFrom(t), t.Name));

            var message = new UnlockWithVscSharedMessage("sender", null, "request", "1234", "user", "domain");
            Assert.Equal(("sender", null, "request", "1234", "user", "domain", false),
                (message.SenderId, message.MobileDeviceId, message.UnlockRequestId, message.Pin, message.Username, message.Domain, message.WaitOfflinePasswordUpdate));

            Assert.Throws<ArgumentNullException>("pin", () => new UnlockWithVscSharedMessage("sender", null, "request", null, "user", "domain"));
        }
    }
}
