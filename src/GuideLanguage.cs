/*
 * Chooses the English text only for English; any other value yields the Chinese text.
 */
namespace OpenSteps.Core.Models;

public enum GuideLanguage { Chinese, English }

public static class GuideLanguageText
{
    public static string Text(GuideLanguage language, string chinese, string english) => language == GuideLanguage.English ? english : chinese;
}
