/*
 * Switches the process-wide interface language through Loc and checks that strings built by two
 * consumers, LicenseText.PillLabel and HeadlessConvert.LicenseRequiredMessage, follow it for
 * English, traditional and simplified Chinese.
 */
using Galvilia.Core.Integration;
using Galvilia.Core.Licensing;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Tests.Localization;

// The interface language is process-wide, so these tests run alone.
[CollectionDefinition("Interface language", DisableParallelization = true)]
public class InterfaceLanguageCollection { }

[Collection("Interface language")]
public class InterfaceLanguageTests
{
    [Fact]
    public void English_and_traditional_chinese_come_from_the_strings_resources_and_the_source_language_keeps_its_keys()
    {
        // The finally resets to the source language, so a failed assert can't leave later tests
        // running in another language.
        try
        {
            Loc.Apply(AppLanguage.En, []);
            // The same arguments are used in each language, so only the translated wording changes
            // between the three checks.
            Assert.Equal("Trial · 2 days left", LicenseText.PillLabel(false, true, 2));
            Assert.StartsWith("Galvilia Pro required", HeadlessConvert.LicenseRequiredMessage);

            Loc.Apply(AppLanguage.ZhHant, []);
            Assert.Equal("試用 · 剩餘 2 天", LicenseText.PillLabel(false, true, 2));
            Assert.StartsWith("需要 Galvilia Pro：試用已結束", HeadlessConvert.LicenseRequiredMessage);

            Loc.Apply(AppLanguage.ZhHans, []);
            Assert.Equal("试用 · 剩余 2 天", LicenseText.PillLabel(false, true, 2));
            Assert.StartsWith("需要 Galvilia Pro：试用已结束", HeadlessConvert.LicenseRequiredMessage);
        }
        finally
        {
            Loc.ApplyCode(Loc.SourceCode);
        }
    }
}
