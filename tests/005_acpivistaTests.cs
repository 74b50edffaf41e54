using acpi_vista;
using SecurityStubs;
using Xunit;

namespace Security.Tests
{
    public class AcpiVistaTests
    {
        [Fact]
        public void TpmWithPhysicalPresenceIsAvailable()
        {
            ProgramRun.NewStubsHome();
            Assert.True(new commandTPM().isTPMAvailable());
            TpmState s = TpmState.Load();
            s.PhysicalPresenceVersionInfo = "Not Supported";
            s.Save();
            Assert.False(new commandTPM().isTPMAvailable());
            long command, result;
            Assert.Equal(0x32, new commandTPM().GetLastCommandResult(out command, out result));
        }

        [Fact]
        public void QueuedRequestIsReportedAfterTheNextStart()
        {
            ProgramRun.NewStubsHome();
            var tpm = new commandTPM();
            Assert.Equal(0, tpm.commandTPMRequest(11));
            long command, result;
            Assert.Equal(0, tpm.GetLastCommandResult(out command, out result));
            Assert.Equal(0, command);
            TpmState s = TpmState.Load();
            s.Boot();
            s.Save();
            Assert.Equal(0, tpm.GetLastCommandResult(out command, out result));
            Assert.Equal(11, command);
            Assert.Equal(0, result);
            Assert.False(TpmState.Load().Enabled);
        }
    }
}
