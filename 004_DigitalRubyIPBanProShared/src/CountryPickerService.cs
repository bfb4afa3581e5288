/*
 * Builds a prefix-searchable index of localized country names and answers lookups by name prefix
 * or by country code. Update turns each model entry into name records and files each record under
 * normalized keys: the full name, the name without a leading "republic of" designation, and the
 * country code. It fills a new trie and then assigns it to the field in one step, so a query reads
 * either the old index or the new one. Both query methods resolve the language the same way,
 * default to "en", and read the trie by prefix. Update must run before either query, because the
 * field has no initial trie.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    public class CountryPickerService : ICountryPicker
    {
        private Trie<IList<IPAddressCountryName>> countryNamesList;

        /// <summary>
        /// Decomposes to FormD, keeps letters and digits lowercased, drops the split-off marks, and
        /// turns every other run of characters into one space. No space is left at either end,
        /// because last starts true. Example: "Côte d'Ivoire" becomes "cote d ivoire".
        /// </summary>
        private string NormalizeQuery(string query)
        {
            // normalizes accents
            query = query.Normalize(System.Text.NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            bool last = true;
            foreach (char c in query)
            {
                switch (char.GetUnicodeCategory(c))
                {
                    case System.Globalization.UnicodeCategory.UppercaseLetter:
                    case System.Globalization.UnicodeCategory.LowercaseLetter:
                    case System.Globalization.UnicodeCategory.TitlecaseLetter:
                    case System.Globalization.UnicodeCategory.OtherLetter:
                    case System.Globalization.UnicodeCategory.DecimalDigitNumber:
                    case System.Globalization.UnicodeCategory.LetterNumber:
                    case System.Globalization.UnicodeCategory.OtherNumber:
                        sb.Append(char.ToLowerInvariant(c));
                        last = false;
                        break;

                    case System.Globalization.UnicodeCategory.NonSpacingMark:
                        // the accents that FormD splits off their letters are dropped
                        break;

                    default:
                        if (!last)
                        {
                            sb.Append(' ');
                        }
                        last = true;
                        break;
                }
            }

            // remove trailing space
            while (sb.Length > 0 && sb[sb.Length - 1] == ' ')
            {
                sb.Length--;
            }
    
            return sb.ToString();
        }

        /// <summary>
        /// Blank keys are skipped. The key is normalized, and a record already listed under that
        /// key is not added a second time; the list's Contains decides what counts as the same
        /// record.
        /// </summary>
        private void AddCountryNameToList(Trie<IList<IPAddressCountryName>> countryNamesList, string key, IPAddressCountryName countryName)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            key = NormalizeQuery(key);
            if (!countryNamesList.TryGetValue(key, out IList<IPAddressCountryName> list))
            {
                countryNamesList.Add(key, new List<IPAddressCountryName>() { countryName });
            }
            else if (!list.Contains(countryName))
            {
                list.Add(countryName);
            }
        }

        /// <summary>
        /// Each name string has the form language=name, such as "en=Germany", and strings without
        /// '=' are ignored. The country code keeps only what follows its first four characters.
        /// </summary>
        private void AddCountryNameToList(Trie<IList<IPAddressCountryName>> countryNamesList, int id, string countryCode, string name)
        {
            int index = name.IndexOf('=');
            if (index < 0)
            {
                return;
            }
            string languageCode = name.Substring(0, index);
            // The pre-increment steps past the '=' so it is not part of the name.
            name = name.Substring(++index);

            countryCode = countryCode.Substring(4);

            var countryName = new IPAddressCountryName
            {
                Id = id,
                CountryCode = countryCode,
                Name = name,
                LanguageCode = languageCode
            };

            // One record object is stored under up to three keys, so a single country can come
            // back from several keys of one prefix search.
            AddCountryNameToList(countryNamesList, name, countryName);

            // remove designations
            string removeRepublic = System.Text.RegularExpressions.Regex.Replace(name, "^(democratic )?republic of( the)? ", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (removeRepublic.Length != name.Length)
            {
                AddCountryNameToList(countryNamesList, removeRepublic, countryName);
            }


            // The code is normalized to lowercase like any key, which is why GetCountryNames
            // searches the trie with a lowercased code.
            AddCountryNameToList(countryNamesList, countryCode, countryName);
        }

        public void Update(IPAddressCountryNamesModel names)
        {
            // In each entry the key is the id, the first value is the raw code and every later
            // value is one language=name string.
            var newCountryNamesList = new Trie<IList<IPAddressCountryName>>();

            foreach (var pair in names.Names)
            {
                string countryCode = pair.Value[0];

                foreach (string name in pair.Value.Skip(1))
                {
                    AddCountryNameToList(newCountryNamesList, pair.Key, countryCode, name);
                }
            }

            // thread safe assignment
            countryNamesList = newCountryNamesList;
        }

        /// <summary>
        /// Returns the names in the requested language whose key starts with the normalized query,
        /// at most one per country id, sorted by name. A blank query gives an empty list, and
        /// languageCode and query are then returned unchanged, even when null.
        /// </summary>
        public IPAddressCountryNamesListModel GetCountryNamesList(string languageCode, string query)
        {
            var list = new List<IPAddressCountryName>();

            if (!string.IsNullOrWhiteSpace(query))
            {
                string languageCodeOnly = null;

                if (!string.IsNullOrWhiteSpace(languageCode))
                {
                    // strip off country code if specified, but language must match
                    int index = languageCode.IndexOf('-');
                    if (index >= 0)
                    {
                        languageCodeOnly = languageCode.Substring(0, index);
                    }
                }
                else
                {
                    languageCode = "en";
                }

                query = NormalizeQuery(query);

                HashSet<int> addedIds = new HashSet<int>();
                // Prefix match: "ger" returns every key that starts with "ger", each key with its
                // list of records.
                var possibleCountries = countryNamesList.GetByPrefix(query);

                foreach (var item in possibleCountries)
                {
                    // find all country names that match
                    foreach (var countryName in item.Value)
                    {
                        if (countryName.LanguageCode.Equals(languageCode, StringComparison.OrdinalIgnoreCase) ||
                            (languageCodeOnly != null && countryName.LanguageCode.Equals(languageCodeOnly, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The id set keeps a country found under its name, its
                            // designation-free name and its code from being listed more than once.
                            if (addedIds.Add(countryName.Id))
                            {
                                list.Add(countryName);
                            }
                        }
                    }
                }


                // sort the list
                list.Sort((r1, r2) =>
                {
                    return StringComparer.InvariantCultureIgnoreCase.Compare(r1.Name, r2.Name);
                });
            }

            return new IPAddressCountryNamesListModel
            {
                LanguageCode = languageCode,
                Query = query,
                Names = list
            };
        }

        /// <summary>
        /// Returns one name per non-blank code in input order; blank codes add nothing, so the list
        /// can be shorter than the input. Each name is in the requested language if one exists,
        /// otherwise the first name found in any language, otherwise "?".
        /// </summary>
        public CountryCodesToCountryNamesModel GetCountryNames(string languageCode, IEnumerable<string> countryCodes)
        {
            var model = new CountryCodesToCountryNamesModel
            {
                CountryNames = new List<string>()
            };

            string languageCodeOnly = null;

            if (!string.IsNullOrWhiteSpace(languageCode))
            {
                // strip off country code if specified, but language must match
                int index = languageCode.IndexOf('-');
                if (index >= 0)
                {
                    languageCodeOnly = languageCode.Substring(0, index);
                }
            }
            else
            {
                languageCode = "en";
            }

            foreach (var countryCode in countryCodes)
            {
                if (!string.IsNullOrWhiteSpace(countryCode))
                {
                    string codeUpper = (countryCode ?? string.Empty).Trim().ToUpperInvariant();
                    string codeLower = codeUpper.ToLowerInvariant();
                    string name = "?";

                    // The prefix search also returns keys of names that merely begin with the
                    // code's letters; the Where keeps only records whose stored code exactly
                    // equals the trimmed, uppercased input.
                    var possibleCountries = countryNamesList.GetByPrefix(codeLower);
                    foreach (var countryNameMapping in possibleCountries)
                    {
                        foreach (var countryName in countryNameMapping.Value.Where(n => n.CountryCode == codeUpper))
                        {
                            if (countryName.LanguageCode.Equals(languageCode, StringComparison.OrdinalIgnoreCase) ||
                                (languageCodeOnly != null && countryName.LanguageCode.Equals(languageCodeOnly, StringComparison.OrdinalIgnoreCase)))
                            {
                                name = countryName.Name;
                                // The break leaves only the inner loop; later keys are still
                                // scanned, and a later record in the requested language replaces
                                // the name again.
                                break;
                            }
                            else if (name == "?")
                            {
                                name = countryName.Name;
                            }
                        }
                    }

                    model.CountryNames.Add(name);
                }
            }

            return model;
        }
    }
}
