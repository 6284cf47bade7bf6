/*
 * Saves the application's settings as one JSON file in AppPaths.DataDir. Load reads the file once
 * and Save writes the whole object back. Load deserialises with DataContractJsonSerializer, then
 * Normalize replaces any nested object or dictionary that came back null. A missing or unreadable
 * file gives a fresh default instance. The password properties store only Base64 text produced by
 * Protect, which uses Windows DPAPI for the current user, so another Windows account cannot
 * decrypt it. ErpConnectionSettings uses the same Protect and Unprotect pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace TordaRo.Core
{
    /// <summary>Οι ρυθμίσεις της εφαρμογής, σε JSON στον φάκελο δεδομένων. Οι κωδικοί φυλάσσονται κρυπτογραφημένοι για τον τρέχοντα χρήστη.</summary>
    [DataContract]
    internal sealed class AppSettings
    {
        [DataMember] public ErpConnectionSettings Erp { get; set; } = new ErpConnectionSettings();
        [DataMember] public string ErpProviderId { get; set; }
        [DataMember] public bool SetupCompleted { get; set; }
        [DataMember] public int WizardResumeStep { get; set; }
        [DataMember] public bool AlwaysRunAsAdmin { get; set; }
        [DataMember] public string FsaEmail { get; set; }
        [DataMember] public string FsaPasswordProtected { get; set; }
        /// <summary>
        /// The = true default applies only to instances built with new. The serializer runs no
        /// initializers, so a file that lacks this field loads it as false.
        /// </summary>
        [DataMember] public bool FsaAutoLogin { get; set; } = true;
        [DataMember] public bool FsaAcceptTerms { get; set; }
        /// <summary>Κωδικός ΦΣΑ που επέλεξε ο χρήστης, ανά ErpDocument.MappingKey ("" = δεν δηλώνεται).</summary>
        [DataMember] public Dictionary<string, string> CodeOverrides { get; set; } = new Dictionary<string, string>();
        [DataMember] public Dictionary<string, string> CodeOverrideLabels { get; set; } = new Dictionary<string, string>();
        [DataMember] public string UpdateManifestUrl { get; set; }
        [DataMember] public bool CheckUpdatesOnStart { get; set; } = true;
        [DataMember] public DateTime? LastUpdateCheckUtc { get; set; }

        public string FsaPassword
        {
            // Decrypts on every read. It returns an empty string when nothing is stored or
            // decryption fails, so callers never get null.
            get { return Unprotect(FsaPasswordProtected); }
            // Null or empty input stores null rather than ciphertext, so clearing the password
            // removes it from the file.
            set { FsaPasswordProtected = Protect(value); }
        }

        public string EffectiveUpdateManifestUrl
        {
            // A blank or whitespace-only URL falls back to AppInfo.DefaultUpdateManifestUrl. Any
            // other value has its surrounding spaces trimmed.
            get { return string.IsNullOrWhiteSpace(UpdateManifestUrl) ? AppInfo.DefaultUpdateManifestUrl : UpdateManifestUrl.Trim(); }
        }

        private static string FilePath { get { return Path.Combine(AppPaths.DataDir, "settings.json"); } }

        private static DataContractJsonSerializer Serializer()
        {
            // UseSimpleDictionaryFormat writes each dictionary as a plain JSON object keyed by its
            // keys, not as an array of Key/Value pairs. Json.Parse uses the same setting.
            return new DataContractJsonSerializer(typeof(AppSettings), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        public static AppSettings Load()
        {
            try
            {
                // A missing file is the first-run case: it returns defaults without writing to the
                // log.
                if (File.Exists(FilePath))
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        // ReadObject bypasses constructors and initializers, so Normalize must run
                        // before the instance is used.
                        return Normalize((AppSettings)Serializer().ReadObject(stream));
                    }
                }
            }
            catch (Exception ex)
            {
                // Corrupt JSON, IO errors and access errors all end here and are only logged. The
                // defaults returned below then replace the file on the next Save.
                Log.Error("The settings could not be read; starting with defaults.", ex);
            }
            return new AppSettings();
        }

        public void Save()
        {
            // Unlike Load, errors from creating the folder or writing the file propagate to the
            // caller.
            Directory.CreateDirectory(AppPaths.DataDir);
            // File.Create truncates any existing file, so every save rewrites the whole object.
            using (var stream = File.Create(FilePath))
            {
                Serializer().WriteObject(stream, this);
            }
        }

        /// <summary>Τα πεδία που λείπουν από το αρχείο (ο DataContractJsonSerializer δεν τρέχει initializers).</summary>
        private static AppSettings Normalize(AppSettings s)
        {
            s.Erp = s.Erp ?? new ErpConnectionSettings();
            s.CodeOverrides = s.CodeOverrides ?? new Dictionary<string, string>();
            s.CodeOverrideLabels = s.CodeOverrideLabels ?? new Dictionary<string, string>();
            return s;
        }

        internal static string Protect(string clear)
        {
            if (string.IsNullOrEmpty(clear))
            {
                return null;
            }
            // The extra entropy is null, so only the current Windows user profile can unprotect
            // the result.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(clear), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        internal static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return "";
            }
            try
            {
                // Both malformed Base64 (a FormatException) and a blob protected under another
                // user (a CryptographicException) land in the catch below.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Log.Warn("A stored password could not be decrypted for this user.", ex);
                // Returning an empty string makes the password look unset instead of stopping the
                // caller.
                return "";
            }
        }
    }
}
