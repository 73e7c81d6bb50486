/*
 * Checks that the shipped language table, once loaded, returns the expected English text for given
 * keys.
 */
using Xunit;

namespace SP13RemoteControl.Tests
{
    public class TranslatorTests
    {
        [Fact]
        public void ShippedLanguageTableTranslatesStateNames()
        {
            // The table is loaded first because every lookup below reads from it.
            Translator.ReadLanguagesFile();
            Assert.Equal("Disarmed", Translator.getTranslateValue("English", "Disarmed"));
            Assert.Equal("System status:", Translator.getTranslateValue("English", "SystemStatus"));
            Assert.Equal("", Translator.getTranslateValue("English", "lblSystemStatus"));
        }
    }
}
