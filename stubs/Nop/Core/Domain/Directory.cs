// Stand-in of nopCommerce's Nop.Core.Domain.Directory (countries, states, currencies, currency settings) for the PayPlug plugin.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
}

public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }

    /// <summary>Units of this currency for one unit of the primary store currency.</summary>
    public decimal Rate { get; set; } = 1;

    /// <summary>Culture used to format prices, e.g. "fr-FR".</summary>
    public string DisplayLocale { get; set; }

    public bool Published { get; set; } = true;
    public int DisplayOrder { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
