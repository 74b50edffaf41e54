using System.Runtime.InteropServices;
using TrustedPlatformManager;
using TrustedPlatformUtil;
using Xunit;

namespace Security.Tests
{
    public class TpmStandInTests
    {
        [Fact]
        public void OwnershipCannotBeTakenTwice()
        {
            ProgramRun.NewStubsHome();
            var ex = new CPlatformManagerExClass();
            ex.TakeTpmOwnershipEx("first");
            Assert.True(new CPlatformManagerClass().Owned);
            var e = Assert.Throws<COMException>(() => ex.TakeTpmOwnershipEx("second"));
            Assert.Equal(unchecked((int)0x80280014), e.ErrorCode);
        }

        [Fact]
        public void WrongOwnerPasswordsLockTheTpmOut()
        {
            ProgramRun.NewStubsHome();
            var ex = new CPlatformManagerExClass();
            ex.TakeTpmOwnershipEx("owner");
            for (int i = 0; i < 5; i++)
                Assert.Equal(unchecked((int)0x80280001), Assert.Throws<COMException>(() => ex.ChangeTpmOwnershipEx("wrong", "new")).ErrorCode);
            bool locked = false;
            new TpmUtilClass().IsAuthLockOut(ref locked);
            Assert.True(locked);
            Assert.Throws<COMException>(() => ex.ChangeTpmOwnershipEx("owner", "new"));
            new TpmUtilClass().ResetAuthLockOut("owner");
            ex.ChangeTpmOwnershipEx("owner", "new");
            new TpmUtilClass().IsAuthLockOut(ref locked);
            Assert.False(locked);
        }
    }
}
