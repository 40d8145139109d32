// Stand-in of nopCommerce's Nop.Core.Domain.Localization (languages, locale resources, localized values) for the PayPlug plugin.
namespace Nop.Core.Domain.Localization;

public class Language : BaseEntity
{
    public string Name { get; set; }

    /// <summary>Culture, e.g. "en-US".</summary>
    public string LanguageCulture { get; set; }

    /// <summary>Two-letter code used in URLs, e.g. "en".</summary>
    public string UniqueSeoCode { get; set; }

    public bool Published { get; set; } = true;
    public int DisplayOrder { get; set; }
}

public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}

/// <summary>A localized value of a property (here: of a setting key) for a language.</summary>
public class LocalizedProperty : BaseEntity
{
    public int LanguageId { get; set; }
    public string LocaleKeyGroup { get; set; }
    public string LocaleKey { get; set; }
    public string LocaleValue { get; set; }
}
