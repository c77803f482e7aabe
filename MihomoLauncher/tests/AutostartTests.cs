using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class AutostartTests
    {
        [Fact]
        public void EnableThenDisableTogglesRunEntry()
        {
            Autostart.Enable();
            Assert.True(Autostart.IsEnabled());

            Autostart.Disable();
            Assert.False(Autostart.IsEnabled());
        }
    }
}
