using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class AccessLockTests
    {
        [Fact]
        public void OpensWithTheRightPasswordOnlyAndLocksAgain()
        {
            var cfg = new AppConfig();
            Assert.True(AccessLock.IsOpen(cfg));

            AccessLock.SetPassword(cfg, "s3cret");
            AccessLock.Lock();
            Assert.DoesNotContain("s3cret", cfg.AccessPasswordHash);
            Assert.False(AccessLock.IsOpen(cfg));

            Assert.False(AccessLock.TryOpen(cfg, "wrong"));
            Assert.False(AccessLock.TryOpen(cfg, ""));
            Assert.False(AccessLock.IsOpen(cfg));

            Assert.True(AccessLock.TryOpen(cfg, "s3cret"));
            Assert.True(AccessLock.IsOpen(cfg));

            AccessLock.Lock();
            Assert.False(AccessLock.IsOpen(cfg));
            // Touch keeps an open session going but never opens a locked one.
            AccessLock.Touch();
            Assert.False(AccessLock.IsOpen(cfg));
        }
    }
}
