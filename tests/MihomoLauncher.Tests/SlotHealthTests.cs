using System;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class SlotHealthTests
    {
        [Fact]
        public void KeepsTheLastVerdictOfEachSlot()
        {
            string id = Guid.NewGuid().ToString("N");
            Assert.Equal(SlotState.Unknown, SlotHealth.Get(id));
            Assert.Null(SlotHealth.CheckedAt(id));

            SlotHealth.Set(id, false);
            Assert.Equal(SlotState.Dead, SlotHealth.Get(id));
            var first = SlotHealth.CheckedAt(id);
            SlotHealth.Set(id, true);
            Assert.Equal(SlotState.Alive, SlotHealth.Get(id));
            Assert.True(SlotHealth.CheckedAt(id) >= first);
            Assert.Equal(SlotState.Unknown, SlotHealth.Get("other-" + id));
        }
    }
}
