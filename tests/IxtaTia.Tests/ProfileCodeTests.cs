using IxtaTia.Services;
using Xunit;

namespace IxtaTia.Tests
{
    public class ProfileCodeTests
    {
        // Задача --test: встроенные проверки кода профиля проходят целиком
        [Fact]
        public void BuiltInProfileCodeChecksPass()
        {
            ProfileCodeServiceTests.RunAllTests();
        }

        [Fact]
        public void EmptyCodeIsRefusedWithMessage()
        {
            var result = ProfileCodeService.Decode("  ");

            Assert.False(result.Success);
            Assert.Equal("Код конфигурации пуст.", result.ErrorMessage);
        }
    }
}
