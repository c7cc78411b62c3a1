using Xunit;

namespace WorkTime.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheWizardsFirstPage()
        {
            using (var d = new Device())
            {
                var o = d.Run("screen");
                Assert.Contains("activity: PermissionWizardActivity", o);
                Assert.Contains("Для работы приложения необходимо дать следующие разрешения", o);
                Assert.Contains("ButtonPermissionWizardNext Button \"Далее\"", o);
            }
        }
    }
}
