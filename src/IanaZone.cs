/*
 * Builds two case-insensitive lookup tables, once, from a constant text table of Windows time zone
 * ids and IANA zone names, and answers conversions in both directions from them. The static
 * constructor fills both dictionaries before any member can read them. Own converts the local
 * machine's zone id to an IANA name and caches the answer. Best returns the user-set zone when it
 * is non-empty and otherwise Own's answer, which may itself be empty. Find turns an IANA name back
 * into a system TimeZoneInfo through its Windows id. Names the table does not know give an empty
 * string or null rather than an exception.
 */
using System;
using System.Collections.Generic;

namespace Zalveno;

// Windows time zone ids and their IANA names, both ways: the first IANA name on a
// line is the one a Windows id maps to; every name on the line maps back to that id.
static class IanaZone
{
    /// <summary>
    /// Each newline-separated line is a Windows id, one '=', then comma-separated IANA names with
    /// no spaces after the commas: the parser trims the list as a whole but not each name, so a
    /// space would become part of the name. The final line has no trailing newline, so splitting
    /// gives no empty last entry. Where the same key appears on two lines, the later line wins in
    /// both dictionaries.
    /// </summary>
    const string Lines =
        "AUS Central Standard Time=Australia/Darwin\n" +
        "AUS Eastern Standard Time=Australia/Sydney,Australia/Melbourne\n" +
        "Afghanistan Standard Time=Asia/Kabul\n" +
        "Alaskan Standard Time=America/Anchorage,America/Juneau,America/Metlakatla,America/Nome,America/Sitka,America/Yakutat\n" +
        "Aleutian Standard Time=America/Adak\n" +
        "Altai Standard Time=Asia/Barnaul\n" +
        "Arab Standard Time=Asia/Riyadh,Asia/Aden,Asia/Bahrain,Asia/Kuwait,Asia/Qatar\n" +
        "Arabian Standard Time=Asia/Dubai,Asia/Muscat\n" +
        "Arabic Standard Time=Asia/Baghdad\n" +
        "Argentina Standard Time=America/Buenos_Aires,America/Argentina/Buenos_Aires,America/Argentina/La_Rioja,America/Argentina/Rio_Gallegos,America/Argentina/Salta,America/Argentina/San_Juan,America/Argentina/San_Luis,America/Argentina/Tucuman,America/Argentina/Ushuaia,America/Catamarca,America/Cordoba,America/Jujuy,America/Mendoza\n" +
        "Astrakhan Standard Time=Europe/Astrakhan,Europe/Ulyanovsk\n" +
        "Atlantic Standard Time=America/Halifax,America/Glace_Bay,America/Goose_Bay,America/Moncton,America/Thule,Atlantic/Bermuda\n" +
        "Aus Central W. Standard Time=Australia/Eucla\n" +
        "Azerbaijan Standard Time=Asia/Baku\n" +
        "Azores Standard Time=Atlantic/Azores,America/Scoresbysund\n" +
        "Bahia Standard Time=America/Bahia\n" +
        "Bangladesh Standard Time=Asia/Dhaka,Asia/Thimphu\n" +
        "Belarus Standard Time=Europe/Minsk\n" +
        "Bougainville Standard Time=Pacific/Bougainville\n" +
        "Canada Central Standard Time=America/Regina,America/Swift_Current\n" +
        "Cape Verde Standard Time=Atlantic/Cape_Verde\n" +
        "Caucasus Standard Time=Asia/Yerevan\n" +
        "Cen. Australia Standard Time=Australia/Adelaide,Australia/Broken_Hill\n" +
        "Central America Standard Time=America/Guatemala,America/Belize,America/Costa_Rica,America/El_Salvador,America/Managua,America/Tegucigalpa,Pacific/Galapagos\n" +
        "Central Asia Standard Time=Asia/Almaty,Asia/Bishkek,Asia/Qostanay,Indian/Chagos\n" +
        "Central Brazilian Standard Time=America/Cuiaba,America/Campo_Grande\n" +
        "Central Europe Standard Time=Europe/Budapest,Europe/Belgrade,Europe/Bratislava,Europe/Ljubljana,Europe/Podgorica,Europe/Prague,Europe/Tirane\n" +
        "Central European Standard Time=Europe/Warsaw,Europe/Sarajevo,Europe/Skopje,Europe/Zagreb\n" +
        "Central Pacific Standard Time=Pacific/Guadalcanal,Antarctica/Casey,Pacific/Efate,Pacific/Kosrae,Pacific/Noumea,Pacific/Ponape\n" +
        "Central Standard Time=America/Chicago,America/Indiana/Knox,America/Indiana/Tell_City,America/Matamoros,America/Menominee,America/North_Dakota/Beulah,America/North_Dakota/Center,America/North_Dakota/New_Salem,America/Rankin_Inlet,America/Resolute,America/Winnipeg,US/Central\n" +
        "Central Standard Time (Mexico)=America/Mexico_City,America/Bahia_Banderas,America/Merida,America/Monterrey\n" +
        "Chatham Islands Standard Time=Pacific/Chatham\n" +
        "China Standard Time=Asia/Shanghai,Asia/Hong_Kong,Asia/Macau\n" +
        "Cuba Standard Time=America/Havana\n" +
        "E. Africa Standard Time=Africa/Nairobi,Africa/Addis_Ababa,Africa/Asmera,Africa/Dar_es_Salaam,Africa/Djibouti,Africa/Kampala,Africa/Mogadishu,Antarctica/Syowa,Indian/Antananarivo,Indian/Comoro,Indian/Mayotte\n" +
        "E. Australia Standard Time=Australia/Brisbane,Australia/Lindeman\n" +
        "E. Europe Standard Time=Europe/Chisinau\n" +
        "E. South America Standard Time=America/Sao_Paulo\n" +
        "Easter Island Standard Time=Pacific/Easter\n" +
        "Eastern Standard Time=America/New_York,America/Detroit,America/Indiana/Petersburg,America/Indiana/Vincennes,America/Indiana/Winamac,America/Iqaluit,America/Kentucky/Louisville,America/Kentucky/Monticello,America/Louisville,America/Nassau,America/Toronto,US/Eastern\n" +
        "Eastern Standard Time (Mexico)=America/Cancun\n" +
        "Egypt Standard Time=Africa/Cairo\n" +
        "Ekaterinburg Standard Time=Asia/Yekaterinburg\n" +
        "FLE Standard Time=Europe/Kiev,Europe/Helsinki,Europe/Kyiv,Europe/Mariehamn,Europe/Riga,Europe/Sofia,Europe/Tallinn,Europe/Vilnius\n" +
        "Fiji Standard Time=Pacific/Fiji\n" +
        "GMT Standard Time=Europe/London,Atlantic/Canary,Atlantic/Faeroe,Atlantic/Madeira,Europe/Dublin,Europe/Guernsey,Europe/Isle_of_Man,Europe/Jersey,Europe/Lisbon\n" +
        "GTB Standard Time=Europe/Bucharest,Asia/Famagusta,Asia/Nicosia,Europe/Athens\n" +
        "Georgian Standard Time=Asia/Tbilisi\n" +
        "Greenland Standard Time=America/Godthab\n" +
        "Greenwich Standard Time=Atlantic/Reykjavik,Africa/Abidjan,Africa/Accra,Africa/Bamako,Africa/Banjul,Africa/Bissau,Africa/Conakry,Africa/Dakar,Africa/Freetown,Africa/Lome,Africa/Monrovia,Africa/Nouakchott,Africa/Ouagadougou,America/Danmarkshavn,Atlantic/St_Helena\n" +
        "Haiti Standard Time=America/Port-au-Prince\n" +
        "Hawaiian Standard Time=Pacific/Honolulu,Pacific/Rarotonga,Pacific/Tahiti\n" +
        "India Standard Time=Asia/Calcutta,Asia/Kolkata\n" +
        "Iran Standard Time=Asia/Tehran\n" +
        "Israel Standard Time=Asia/Jerusalem\n" +
        "Jordan Standard Time=Asia/Amman\n" +
        "Kaliningrad Standard Time=Europe/Kaliningrad\n" +
        "Korea Standard Time=Asia/Seoul\n" +
        "Libya Standard Time=Africa/Tripoli\n" +
        "Line Islands Standard Time=Pacific/Kiritimati\n" +
        "Lord Howe Standard Time=Australia/Lord_Howe\n" +
        "Magadan Standard Time=Asia/Magadan\n" +
        "Magallanes Standard Time=America/Punta_Arenas\n" +
        "Marquesas Standard Time=Pacific/Marquesas\n" +
        "Mauritius Standard Time=Indian/Mauritius,Indian/Mahe,Indian/Reunion\n" +
        "Middle East Standard Time=Asia/Beirut\n" +
        "Montevideo Standard Time=America/Montevideo\n" +
        "Morocco Standard Time=Africa/Casablanca,Africa/El_Aaiun\n" +
        "Mountain Standard Time=America/Denver,America/Boise,America/Cambridge_Bay,America/Edmonton,America/Inuvik,America/Ojinaga,US/Mountain\n" +
        "Mountain Standard Time (Mexico)=America/Chihuahua,America/Mazatlan\n" +
        "Myanmar Standard Time=Asia/Rangoon,Asia/Yangon,Indian/Cocos\n" +
        "N. Central Asia Standard Time=Asia/Novosibirsk\n" +
        "Namibia Standard Time=Africa/Windhoek\n" +
        "Nepal Standard Time=Asia/Katmandu,Asia/Kathmandu\n" +
        "New Zealand Standard Time=Pacific/Auckland,Antarctica/McMurdo\n" +
        "Newfoundland Standard Time=America/St_Johns\n" +
        "Norfolk Standard Time=Pacific/Norfolk\n" +
        "North Asia East Standard Time=Asia/Irkutsk\n" +
        "North Asia Standard Time=Asia/Krasnoyarsk,Asia/Novokuznetsk\n" +
        "North Korea Standard Time=Asia/Pyongyang\n" +
        "Omsk Standard Time=Asia/Omsk\n" +
        "Pacific SA Standard Time=America/Santiago\n" +
        "Pacific Standard Time=America/Los_Angeles,America/Vancouver,US/Pacific\n" +
        "Pacific Standard Time (Mexico)=America/Tijuana\n" +
        "Pakistan Standard Time=Asia/Karachi\n" +
        "Paraguay Standard Time=America/Asuncion\n" +
        "Qyzylorda Standard Time=Asia/Qyzylorda\n" +
        "Romance Standard Time=Europe/Paris,Africa/Ceuta,Europe/Brussels,Europe/Copenhagen,Europe/Madrid\n" +
        "Russia Time Zone 10=Asia/Srednekolymsk\n" +
        "Russia Time Zone 11=Asia/Kamchatka,Asia/Anadyr\n" +
        "Russia Time Zone 3=Europe/Samara\n" +
        "Russian Standard Time=Europe/Moscow,Europe/Kirov,Europe/Simferopol\n" +
        "SA Eastern Standard Time=America/Cayenne,America/Belem,America/Fortaleza,America/Maceio,America/Paramaribo,America/Recife,America/Santarem,Antarctica/Palmer,Antarctica/Rothera,Atlantic/Stanley\n" +
        "SA Pacific Standard Time=America/Bogota,America/Cayman,America/Coral_Harbour,America/Eirunepe,America/Guayaquil,America/Jamaica,America/Lima,America/Panama,America/Rio_Branco\n" +
        "SA Western Standard Time=America/La_Paz,America/Anguilla,America/Antigua,America/Aruba,America/Barbados,America/Blanc-Sablon,America/Boa_Vista,America/Curacao,America/Dominica,America/Grenada,America/Guadeloupe,America/Guyana,America/Kralendijk,America/Lower_Princes,America/Manaus,America/Marigot,America/Martinique,America/Montserrat,America/Port_of_Spain,America/Porto_Velho,America/Puerto_Rico,America/Santo_Domingo,America/St_Barthelemy,America/St_Kitts,America/St_Lucia,America/St_Thomas,America/St_Vincent,America/Tortola\n" +
        "SE Asia Standard Time=Asia/Bangkok,Antarctica/Davis,Asia/Ho_Chi_Minh,Asia/Jakarta,Asia/Phnom_Penh,Asia/Pontianak,Asia/Saigon,Asia/Vientiane,Indian/Christmas\n" +
        "Saint Pierre Standard Time=America/Miquelon\n" +
        "Sakhalin Standard Time=Asia/Sakhalin\n" +
        "Samoa Standard Time=Pacific/Apia\n" +
        "Sao Tome Standard Time=Africa/Sao_Tome\n" +
        "Saratov Standard Time=Europe/Saratov\n" +
        "Singapore Standard Time=Asia/Singapore,Asia/Brunei,Asia/Kuala_Lumpur,Asia/Kuching,Asia/Makassar,Asia/Manila\n" +
        "South Africa Standard Time=Africa/Johannesburg,Africa/Blantyre,Africa/Bujumbura,Africa/Gaborone,Africa/Harare,Africa/Kigali,Africa/Lubumbashi,Africa/Lusaka,Africa/Maputo,Africa/Maseru,Africa/Mbabane\n" +
        "South Sudan Standard Time=Africa/Juba\n" +
        "Sri Lanka Standard Time=Asia/Colombo\n" +
        "Sudan Standard Time=Africa/Khartoum\n" +
        "Syria Standard Time=Asia/Damascus\n" +
        "Taipei Standard Time=Asia/Taipei\n" +
        "Tasmania Standard Time=Australia/Hobart,Antarctica/Macquarie\n" +
        "Tocantins Standard Time=America/Araguaina\n" +
        "Tokyo Standard Time=Asia/Tokyo,Asia/Dili,Asia/Jayapura,Pacific/Palau\n" +
        "Tomsk Standard Time=Asia/Tomsk\n" +
        "Tonga Standard Time=Pacific/Tongatapu\n" +
        "Transbaikal Standard Time=Asia/Chita\n" +
        "Turkey Standard Time=Europe/Istanbul\n" +
        "Turks And Caicos Standard Time=America/Grand_Turk\n" +
        "US Eastern Standard Time=America/Indianapolis,America/Indiana/Indianapolis,America/Indiana/Marengo,America/Indiana/Vevay\n" +
        "US Mountain Standard Time=America/Phoenix,America/Creston,America/Dawson_Creek,America/Fort_Nelson,America/Hermosillo,US/Arizona\n" +
        "UTC=Etc/UTC,UTC\n" +
        "UTC+12=Pacific/Funafuti,Pacific/Kwajalein,Pacific/Majuro,Pacific/Nauru,Pacific/Tarawa,Pacific/Wake,Pacific/Wallis\n" +
        "UTC+13=Pacific/Enderbury,Pacific/Fakaofo\n" +
        "UTC-02=America/Noronha,Atlantic/South_Georgia\n" +
        "UTC-08=Pacific/Pitcairn\n" +
        "UTC-09=Pacific/Gambier\n" +
        "UTC-11=Pacific/Midway,Pacific/Niue,Pacific/Pago_Pago\n" +
        "Ulaanbaatar Standard Time=Asia/Ulaanbaatar\n" +
        "Venezuela Standard Time=America/Caracas\n" +
        "Vladivostok Standard Time=Asia/Vladivostok,Asia/Ust-Nera\n" +
        "Volgograd Standard Time=Europe/Volgograd\n" +
        "W. Australia Standard Time=Australia/Perth\n" +
        "W. Central Africa Standard Time=Africa/Lagos,Africa/Algiers,Africa/Bangui,Africa/Brazzaville,Africa/Douala,Africa/Kinshasa,Africa/Libreville,Africa/Luanda,Africa/Malabo,Africa/Ndjamena,Africa/Niamey,Africa/Porto-Novo,Africa/Tunis\n" +
        "W. Europe Standard Time=Europe/Berlin,Arctic/Longyearbyen,Europe/Amsterdam,Europe/Andorra,Europe/Busingen,Europe/Gibraltar,Europe/Luxembourg,Europe/Malta,Europe/Monaco,Europe/Oslo,Europe/Rome,Europe/San_Marino,Europe/Stockholm,Europe/Vaduz,Europe/Vatican,Europe/Vienna,Europe/Zurich\n" +
        "W. Mongolia Standard Time=Asia/Hovd\n" +
        "West Asia Standard Time=Asia/Tashkent,Antarctica/Mawson,Asia/Aqtau,Asia/Aqtobe,Asia/Ashgabat,Asia/Atyrau,Asia/Dushanbe,Asia/Oral,Asia/Samarkand,Indian/Kerguelen,Indian/Maldives\n" +
        "West Bank Standard Time=Asia/Hebron,Asia/Gaza\n" +
        "West Pacific Standard Time=Pacific/Port_Moresby,Antarctica/DumontDUrville,Pacific/Guam,Pacific/Saipan,Pacific/Truk\n" +
        "Yakutsk Standard Time=Asia/Yakutsk,Asia/Khandyga\n" +
        "Yukon Standard Time=America/Whitehorse,America/Dawson";

    /// <summary>
    /// Maps a Windows id to the first IANA name on its line. OrdinalIgnoreCase means 'utc', 'UTC'
    /// and 'Utc' all find the UTC line and give 'Etc/UTC', and culture plays no part in matching.
    /// </summary>
    static readonly Dictionary<string, string> ToIana = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps every IANA name on every line to that line's Windows id, also case-insensitively, so
    /// 'europe/kyiv' and 'Europe/Kiev' both give 'FLE Standard Time'. Several names share one id,
    /// so a round trip can return a different name: 'Europe/Kyiv' goes to 'FLE Standard Time' and
    /// comes back as 'Europe/Kiev', the first name on its line.
    /// </summary>
    static readonly Dictionary<string, string> ToWindows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until Own first runs. Afterwards it holds the cached answer, possibly the empty string,
    /// so an unknown local id is looked up only once per process.
    /// </summary>
    static string _own;

    /// <summary>
    /// Runs once, before the first use of any member, so Own and Find always see both dictionaries
    /// full. An exception here would make every later use of the class fail with a
    /// TypeInitializationException.
    /// </summary>
    static IanaZone()
    {
        foreach (var line in Lines.Split('\n'))
        {
            // Splits at the first '=', so a Windows id can never contain one. A line with no '='
            // at all, such as an empty line, is skipped rather than failing.
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            var windowsId = line.Substring(0, eq).Trim();
            // For 'Arabian Standard Time=Asia/Dubai,Asia/Muscat', windowsId is 'Arabian Standard
            // Time' and zones is ['Asia/Dubai', 'Asia/Muscat']. A line ending in '=' still gives
            // one zone, the empty string, because Split always returns at least one element, so
            // zones[0] cannot go out of range.
            var zones = line.Substring(eq + 1).Trim().Split(',');
            // Indexer assignment rather than Add, so a repeated Windows id replaces the earlier
            // mapping instead of throwing.
            ToIana[windowsId] = zones[0];
            // The first name is mapped back as well. As long as no later line repeats that name,
            // ToIana's answer converts back to the same Windows id.
            foreach (var zone in zones) ToWindows[zone] = windowsId;
        }
    }

    // This machine's own zone as an IANA name, or "" when the Windows id isn't known.
    public static string Own()
    {
        // TimeZoneInfo.Local.Id is looked up in the Windows-id table, and an id not in it gives
        // the empty string. The first answer is kept for the rest of the process, so a later
        // change of the machine's zone is not seen here.
        if (_own == null)
            _own = ToIana.TryGetValue(TimeZoneInfo.Local.Id, out var iana) ? iana : "";
        return _own;
    }

    // The zone the user set, falling back on the machine's own.
    public static string Best() => Where.Zone.Length > 0 ? Where.Zone : Own();

    /// <summary>
    /// Converts an IANA name to its Windows id and asks the system for that zone. It returns null
    /// both for a name the table lacks and for an id the system does not have, because the catch
    /// swallows every exception from the system lookup. The empty string Best can return is not in
    /// the table either, so it also gives null. The name must not be null: the dictionary lookup
    /// would throw ArgumentNullException, and that lookup sits outside the try.
    /// </summary>
    public static TimeZoneInfo Find(string iana)
    {
        if (!ToWindows.TryGetValue(iana, out var windowsId)) return null;
        try
        {
            // For 'US/Pacific' the id looked up is 'Pacific Standard Time', not the IANA name that
            // was passed in.
            return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
        }
        catch
        {
            return null;
        }
    }
}
