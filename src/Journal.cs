/*
 * Turns the phone's UTF-8 JSON journal into plain objects whose public field names are the JSON
 * keys, and refuses input that is not such a journal. Parse reads the text once into a dictionary,
 * then converts that dictionary to Journal, and keeps the dictionary to set reportDay by hand. The
 * other classes are the nested records, and Connection holds the separately saved link settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MaestroPressure
{
    /// <summary>
    /// The phone's journal as it arrives in UTF-8 JSON; the same bytes are what Disk keeps.
    /// </summary>
    public sealed class Journal
    {
        public string device;
        public long updated;
        public string reportDay;
        public Reading[] readings;
        public Medicine[] meds;
        public TakenMark[] taken;
        public PhoneSettings settings;
        public Plan plan;

        public static Journal Parse(byte[] bytes)
        {
            var serializer = Disk.Serializer();
            Dictionary<string, object> raw;
            Journal journal;
            try
            {
                // A top-level JSON array or text that is not JSON makes the serializer throw, and
                // the catch below turns that into InvalidDataException. Exceptions of other types
                // pass through unchanged.
                raw = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
                journal = raw == null ? null : serializer.ConvertToType<Journal>(raw);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new InvalidDataException("Журнал с телефона не прочитан: " + ex.Message);
            }
            Guid id;
            // A journal needs a device GUID and all five records and collections present. An empty
            // array is accepted, but a missing key leaves null and is refused.
            if (journal == null || !Guid.TryParse(journal.device, out id) || journal.readings == null || journal.meds == null ||
                journal.taken == null || journal.settings == null || journal.plan == null)
                throw new InvalidDataException("Это не журнал давления с телефона.");
            // Mono's serializer skips reportDay because of the method ReportDay(), so it is taken
            // from the parsed object here.
            object day;
            // A reportDay that is missing or is not a JSON string becomes null, and ReportDay()
            // then throws.
            journal.reportDay = raw.TryGetValue("reportDay", out day) ? day as string : null;
            return journal;
        }

        public DateTime ReportDay()
        {
            // Accepts only the yyyy-MM-dd form with dashes; a null reportDay or any other shape
            // throws.
            return DateTime.ParseExact(reportDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static DateTime LocalTime(long ts)
        {
            // ts counts milliseconds since the Unix epoch in UTC. The result is in this machine's
            // time zone, so ts 0 gives the epoch moved by the local offset.
            return DateTimeOffset.FromUnixTimeMilliseconds(ts).LocalDateTime;
        }
    }

    public sealed class Reading
    {
        public long ts;
        public string day;
        public string time;
        public string slot;
        public int sys;
        public int dia;
        public int pulse;
        public string note;
        /// <summary>
        /// Only "morning" and "day" are kept; any other slot, including "night" or null, counts as
        /// "evening".
        /// </summary>
        public string Period { get { return slot == "morning" || slot == "day" ? slot : "evening"; } }
    }

    public sealed class Medicine
    {
        public string time;
        public string name;
        public string dose;
    }

    public sealed class TakenMark
    {
        public long ts;
        public string day;
        public string time;
        public string name;
        public string dose;
    }

    public sealed class PhoneSettings
    {
        public string active;
        public bool measure;
        public string morning;
        public string evening;
        public int delay;
        public bool medAlerts;
        public Dictionary<string, Place> places;
    }

    public sealed class Place
    {
        public bool wifiConfigured;
        public bool gpsConfigured;
        public int radius;
        public string mode;
    }

    public sealed class Plan
    {
        public bool enabled;
        public int sys;
        public int dia;
        public bool both;
        public string text;
    }

    /// <summary>
    /// The saved link to the phone; Disk keeps it as JSON.
    /// </summary>
    public sealed class Connection
    {
        /// <summary>
        /// key holds the shared key as hex text, which Link.Key decodes at two characters per byte.
        /// </summary>
        public string key;
        public bool auto;
        public string mode;
        public string device;
        public ulong bluetooth;
    }
}
