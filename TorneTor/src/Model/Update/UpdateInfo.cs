using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorneTor.Model.Update
{
    /// <summary>
    /// The update index, read as JSON from Configuration.updateIndexUrl, for example
    /// {"version":"1.2.3","updates":{"en-US":{"x64":{"url":"...","sha512":"..."},"x86":{...},"releaseNotes":"..."}}}.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }

        /// <summary>
        /// Update files and release notes by culture name (e.g. "de-DE"), matched ignoring case.
        /// </summary>
        public Dictionary<string, LocalizedUpdate> Updates { get; set; } = new Dictionary<string, LocalizedUpdate>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The update for the current culture, else for its language, else for the fallback culture;
        /// null when none of them is listed.
        /// </summary>
        public LocalizedUpdate GetLocalizedUpdate(CultureInfo current, CultureInfo fallback)
        {
            LocalizedUpdate update;
            if (Updates.TryGetValue(current.Name, out update)
                || Updates.TryGetValue(current.TwoLetterISOLanguageName, out update)
                || Updates.TryGetValue(fallback.Name, out update))
            {
                return update;
            }
            return null;
        }
    }

    public class LocalizedUpdate
    {
        public UpdateLink X64 { get; set; }

        public UpdateLink X86 { get; set; }

        public string ReleaseNotes { get; set; }
    }

    public class UpdateLink
    {
        public string Url { get; set; }

        public string Sha512 { get; set; }
    }
}
