using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Helpers;

/// <summary>
/// Helpers de locale & téléphone pour Payplug (constantes purement techniques).
/// </summary>
public static class PayPlugLocaleHelper
{
    /// <summary>
    /// Langues prises en charge par le widget hébergé Payplug (codes 2 lettres en minuscule).
    /// </summary>
    public static readonly string[] SupportedLanguages = { "en", "it", "de" };

    /// <summary>
    /// Indicatif téléphonique international par code pays ISO 3166-1 alpha-2 (majuscule).
    /// Constante technique E.164, pas une traduction.
    /// </summary>
    private static readonly Dictionary<string, string> CountryIndicator = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FR"] = "33", // France
        ["IT"] = "39", // Italie
        ["ES"] = "34", // Espagne
        ["DE"] = "49", // Allemagne
        ["BE"] = "32", // Belgique
        ["CH"] = "41", // Suisse
        ["GB"] = "44", // Royaume-Uni
        ["US"] = "1",  // États-Unis / Canada
        ["CA"] = "1",
        ["PT"] = "351", // Portugal
        ["NL"] = "31", // Pays-Bas
        ["LU"] = "352", // Luxembourg
        ["MC"] = "377", // Monaco
        ["SN"] = "221", // Sénégal
        ["CI"] = "225", // Côte d'Ivoire
        ["MA"] = "212", // Maroc
        ["TN"] = "216", // Tunisie
        ["DZ"] = "213"  // Algérie
    };

    /// <summary>
    /// Préfixes mobiles par indicatif pays (NSN après l'indicatif).
    /// </summary>
    private static readonly Dictionary<string, string[]> MobilePrefixes = new()
    {
        ["33"] = new[] { "6", "7" }
    };

    /// <summary>
    /// Pour un E.164 commençant par "+", retourne <c>true</c> si le numéro est mobile.
    /// Retourne <c>null</c> si le numéro n'est pas au format E.164, ou si on ne connaît
    /// pas la règle pour ce pays (pas de décision : ne pas restreindre).
    /// </summary>
    public static bool? IsMobile(string e164)
    {
        if (string.IsNullOrWhiteSpace(e164) || !e164.StartsWith("+"))
            return null;

        var rest = e164.Substring(1);
        foreach (var kvp in MobilePrefixes)
        {
            if (rest.StartsWith(kvp.Key))
            {
                var nsn = rest.Substring(kvp.Key.Length);
                foreach (var pref in kvp.Value)
                    if (nsn.StartsWith(pref))
                        return true;
                return false;
            }
        }

        // Pas de règle connue pour ce pays : ne pas décider.
        return null;
    }

    /// <summary>
    /// Mappe la culture active nopCommerce (ex: "it-IT", "en-US", "fr-FR", "de", "es-ES")
    /// vers un code langue 2 lettres accepté par le widget hébergé Payplug (ex: "it", "en", "de").
    /// Si la langue n'est pas dans la liste, retourne <c>null</c> et le plugin ne
    /// transmet rien (l'utilisateur verra donc la langue par défaut côté Payplug).
    /// </summary>
    public static string MapLanguage(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
            return null;
        var code = languageCulture.Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
        return Array.IndexOf(SupportedLanguages, code) >= 0 ? code : null;
    }

    /// <summary>
    /// Normalise un numéro de téléphone au format E.164 international (commence par "+",
    /// chiffres seuls). Logique pure, indépendante du provider :
    ///   - Retire tous les caractères non-chiffres hors "+" (espaces, tirets, parenthèses, points).
    ///   - Gère le préfixe international 00 (convertit 00 en +).
    ///   - Insère le préfixe pays manquant (ex "06 12..." + FR -> "+336 12...").
    /// Retourne null si la sortie n'est pas un E.164 valide.
    /// </summary>
    public static string NormalizePhone(string phone, string countryIso2)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;

        var digits = Regex.Replace(phone.Trim(), @"[^\d+]", "");
        if (digits.StartsWith("00"))
            digits = "+" + digits.Substring(2);

        if (!digits.StartsWith("+"))
        {
            var stripped = Regex.Replace(digits, @"\D", "");
            if (stripped.Length == 0) return null;

            if (!string.IsNullOrWhiteSpace(countryIso2)
                && CountryIndicator.TryGetValue(countryIso2.Trim(), out var indic))
            {
                if (stripped.StartsWith(indic) && stripped.Length >= indic.Length + 8)
                    digits = "+" + stripped;
                else if (stripped.StartsWith("0"))
                    digits = "+" + indic + stripped.Substring(1);
                else
                    digits = "+" + indic + stripped;
            }
            else
            {
                return null;
            }
        }

        if (!Regex.IsMatch(digits, @"^\+\d{8,15}$"))
            return null;

        return digits;
    }
}
