/*
 * Loads, migrates and saves the application's settings as JSON in a per-user application data
 * folder, and keeps light and dark logo images beside it. LoadSettings reads the file's Version
 * number and reshapes the raw JSON of older layouts, first to the version 5 layout and then to
 * version 6. It then deserializes the result and runs stepwise migrations keyed on the object's
 * Version. Those steps read the original JSON and move credentials through CredentialVaultService
 * before each raises the version. If the JSON can't be read, a fallback keeps only the game type
 * names. SaveSettings stamps CurrentVersion on every write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;
using WelmeTor.Models;

namespace WelmeTor.Services
{
    public static class SettingsService
    {
        /// <summary>
        /// Every file this class reads or writes lives in this folder under the roaming application
        /// data directory.
        /// </summary>
        public static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelmeTor");

        public static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");

        /// <summary>
        /// SaveSettings stamps this number, and the last migration step in LoadSettings also ends
        /// at 6, so the two must change together.
        /// </summary>
        public const int CurrentVersion = 6;

        /// <summary>
        /// A missing file yields defaults. This method writes no settings file, so a migrated
        /// layout is kept only when the caller later calls SaveSettings. Credential vault changes
        /// made by the migration steps take effect at once.
        /// </summary>
        public static AppSettings LoadSettings()
        {
            if (!File.Exists(SettingsFile))
                return new AppSettings();

            string json = File.ReadAllText(SettingsFile);
            // The unmodified text is kept because the restructuring below rewrites json into the
            // new layout. The per-version steps look up old top-level properties such as
            // AzureBlob, CloudStorage and Smtp, which exist only in the original text.
            string originalJson = json;
            try
            {
                // A file with no Version property counts as 0, an unversioned file.
                int fileVersion = 0;
                using (JsonDocument versionDoc = JsonDocument.Parse(json))
                {
                    if (versionDoc.RootElement.TryGetProperty("Version", out var vProp))
                        fileVersion = vProp.GetInt32();
                }

                // The order matters: the version 6 rewrite looks for a top-level Video object,
                // which the version 5 rewrite copies into place. For example, a version 3 file
                // passes through both rewrites, a version 5 file only through the second, and a
                // version 6 file through neither.
                if (fileVersion < 5)
                    json = RestructureJsonToV5(json);
                if (fileVersion < 6)
                    json = RestructureJsonToV6(json);

                // Deserialize returns null for a JSON literal null, and defaults stand in then.
                var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                using JsonDocument doc = JsonDocument.Parse(originalJson);

                // An unversioned file gets the oldest migration and is then set to 1, so every
                // later step below also runs for it.
                if (fileVersion == 0)
                {
                    MigrateUnversioned(settings, doc);
                    settings.Version = 1;
                }

                // settings.Version comes from the deserialized JSON, because both rewrites carry
                // Version across. A file at version 1 therefore runs the steps below 2, 3 and 4,
                // while a file at version 2 skips this step.
                if (settings.Version < 2)
                {
                    // The old Azure container name moves into the per-provider field map, and an
                    // empty or missing name is skipped.
                    if (doc.RootElement.TryGetProperty("CloudStorage", out var cloudProp) &&
                        cloudProp.TryGetProperty("ContainerName", out var containerProp))
                    {
                        string? containerName = containerProp.GetString();
                        if (!string.IsNullOrEmpty(containerName))
                            settings.Connections.CloudStorage.SetField(CloudStorageProvider.Azure, "ContainerName", containerName);
                    }

                    // The old single Azure connection string is copied into the per-provider vault
                    // entry. The old entry is deleted only after that save call.
                    string? existingConnString = CredentialVaultService.LoadAzureConnectionString();
                    if (existingConnString != null)
                    {
                        var creds = new Dictionary<string, string> { ["ConnectionString"] = existingConnString };
                        CredentialVaultService.SaveCloudProviderCredentials(CloudStorageProvider.Azure, creds);
                        CredentialVaultService.DeleteAzureConnectionString();
                    }

                    settings.Version = 2;
                }

                if (settings.Version < 3)
                {
                    // An old top-level Smtp object selects the SMTP provider and stores each value
                    // as text. For example, Port 587 becomes "587", and UseSsl true becomes "True"
                    // and then "true" after lowercasing.
                    if (doc.RootElement.TryGetProperty("Smtp", out var smtpProp))
                    {
                        settings.Connections.Email.Provider = EmailProvider.SMTP;

                        if (smtpProp.TryGetProperty("Server", out var srvProp))
                            settings.Connections.Email.SetField(EmailProvider.SMTP, "Server", srvProp.GetString() ?? "");
                        if (smtpProp.TryGetProperty("Port", out var portProp))
                            settings.Connections.Email.SetField(EmailProvider.SMTP, "Port", portProp.GetInt32().ToString());
                        if (smtpProp.TryGetProperty("UseSsl", out var sslProp))
                            settings.Connections.Email.SetField(EmailProvider.SMTP, "UseSsl", sslProp.GetBoolean().ToString().ToLowerInvariant());
                        if (smtpProp.TryGetProperty("FromAddress", out var fromProp))
                            settings.Connections.Email.SetField(EmailProvider.SMTP, "FromAddress", fromProp.GetString() ?? "");
                        if (smtpProp.TryGetProperty("DisplayName", out var dispProp))
                            settings.Connections.Email.SetField(EmailProvider.SMTP, "DisplayName", dispProp.GetString() ?? "");
                        if (smtpProp.TryGetProperty("PreviewInsteadOfSend", out var previewProp))
                            settings.Connections.Email.PreviewInsteadOfSend = previewProp.GetBoolean();
                    }

                    // Migration needs a stored username, and the password is optional.
                    var (existingUser, existingPass) = CredentialVaultService.LoadCredentials();
                    if (existingUser != null)
                    {
                        var creds = new Dictionary<string, string> { ["Username"] = existingUser };
                        if (existingPass != null)
                            creds["Password"] = existingPass;
                        CredentialVaultService.SaveEmailProviderCredentials(EmailProvider.SMTP, creds);
                        CredentialVaultService.DeleteCredentials();
                    }

                    settings.Version = 3;
                }

                if (settings.Version < 4)
                {
                    // This step changes only the credential vault and leaves the settings object
                    // as it is.
                    CredentialVaultService.MigratePerFieldToPerProvider();
                    settings.Version = 4;
                }

                // Versions 5 and 6 need only the bump here, because their structural changes were
                // already made on the raw JSON before deserialization.
                if (settings.Version < 5)
                {
                    settings.Version = 5;
                }

                if (settings.Version < 6)
                {
                    settings.Version = 6;
                }

                // Every successful load, the fallback included, ends with a blank first game type.
                EnsureBlankGameTypeEntry(settings);

                return settings;
            }
            catch (JsonException)
            {
                // The original text is parsed again here. If it is malformed JSON, that parse
                // throws too, and the inner catch returns plain defaults.
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(originalJson);
                    var settings = new AppSettings();
                    
                    if (doc.RootElement.TryGetProperty("GameTypes", out var gt) && gt.ValueKind == JsonValueKind.Array)
                    {
                        // This keeps game types stored as an array of plain strings and drops any
                        // entry that isn't a string. ShowCourse is false only for "Driving Range",
                        // and ShowLeagueNight is true for "League" or "Tour", in any letter case.
                        // For example, ["League", "Driving Range"] gives League with course and
                        // league night shown, and Driving Range with neither. An array of objects
                        // leaves an empty list here.
                        settings.GameSetup.GameTypes = gt.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => { string t = e.GetString() ?? ""; return new GameTypeConfig { Name = t, ShowCourse = !t.Equals("Driving Range", StringComparison.OrdinalIgnoreCase), ShowLeagueNight = t.Equals("League", StringComparison.OrdinalIgnoreCase) || t.Equals("Tour", StringComparison.OrdinalIgnoreCase) }; })
                            .ToList();
                    }
                    // On this path the credential vault steps are skipped.
                    settings.Version = 6;
                    EnsureBlankGameTypeEntry(settings);
                    return settings;
                }
                catch
                {
                    return new AppSettings();
                }
            }
        }

        /// <summary>
        /// Builds a new document from the old flat layout. Branding becomes General, and Simulator,
        /// GameTypes and LeagueNights go under GameSetup. EmailAddresses and the Actions of
        /// Screenshot and Video go under Sharing. Email and CloudStorage go under Connections.
        /// Top-level properties not named here are dropped. GameSetup, Sharing and Connections are
        /// written even when empty.
        /// </summary>
        private static string RestructureJsonToV5(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            using var ms = new MemoryStream();
            using var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true });

            writer.WriteStartObject();

            // The rewritten document keeps the input's version, if it has one.
            if (root.TryGetProperty("Version", out var version))
            {
                writer.WritePropertyName("Version");
                version.WriteTo(writer);
            }

            if (root.TryGetProperty("Branding", out var branding))
            {
                writer.WritePropertyName("General");
                branding.WriteTo(writer);
            }

            writer.WritePropertyName("GameSetup");
            writer.WriteStartObject();
            if (root.TryGetProperty("Simulator", out var simulator))
            {
                writer.WritePropertyName("Simulator");
                simulator.WriteTo(writer);
            }
            if (root.TryGetProperty("GameTypes", out var gameTypes))
            {
                writer.WritePropertyName("GameTypes");
                gameTypes.WriteTo(writer);
            }
            if (root.TryGetProperty("LeagueNights", out var leagueNights))
            {
                writer.WritePropertyName("LeagueNights");
                leagueNights.WriteTo(writer);
            }
            writer.WriteEndObject();

            writer.WritePropertyName("Sharing");
            writer.WriteStartObject();
            if (root.TryGetProperty("EmailAddresses", out var emailAddrs))
            {
                writer.WritePropertyName("EmailAddresses");
                emailAddrs.WriteTo(writer);
            }
            // Screenshot.Actions and Video.Actions are renamed ScreenshotActions and VideoActions
            // inside Sharing.
            if (root.TryGetProperty("Screenshot", out var ss) && ss.TryGetProperty("Actions", out var ssActions))
            {
                writer.WritePropertyName("ScreenshotActions");
                ssActions.WriteTo(writer);
            }
            if (root.TryGetProperty("Video", out var vid) && vid.TryGetProperty("Actions", out var vidActions))
            {
                writer.WritePropertyName("VideoActions");
                vidActions.WriteTo(writer);
            }
            writer.WriteEndObject();

            // Screenshot is written again without Actions, since those have moved to Sharing.
            // Video below follows the same rule.
            if (root.TryGetProperty("Screenshot", out var ss2))
            {
                writer.WritePropertyName("Screenshot");
                writer.WriteStartObject();
                foreach (var prop in ss2.EnumerateObject())
                {
                    if (prop.Name == "Actions") continue;
                    prop.WriteTo(writer);
                }
                writer.WriteEndObject();
            }

            if (root.TryGetProperty("Video", out var vid2))
            {
                writer.WritePropertyName("Video");
                writer.WriteStartObject();
                foreach (var prop in vid2.EnumerateObject())
                {
                    if (prop.Name == "Actions") continue;
                    prop.WriteTo(writer);
                }
                writer.WriteEndObject();
            }

            writer.WritePropertyName("Connections");
            writer.WriteStartObject();
            if (root.TryGetProperty("Email", out var email))
            {
                writer.WritePropertyName("Email");
                email.WriteTo(writer);
            }
            if (root.TryGetProperty("CloudStorage", out var cloud))
            {
                writer.WritePropertyName("CloudStorage");
                cloud.WriteTo(writer);
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
            // The writer must be flushed before the buffer is read, or the buffered bytes would be
            // missing from the returned UTF-8 text.
            writer.Flush();
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Renames Video.Rtsp to Video.Camera and writes a Type of "RTSP" as its first property,
        /// keeping every other property in its order. For example, {"Video":{"Rtsp":{"Url":"x"}}}
        /// becomes {"Video":{"Camera":{"Type":"RTSP","Url":"x"}}}. Input without Video.Rtsp is
        /// returned unchanged.
        /// </summary>
        private static string RestructureJsonToV6(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            if (!root.TryGetProperty("Video", out var video) ||
                !video.TryGetProperty("Rtsp", out _))
                return json;

            using var ms = new MemoryStream();
            using var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true });

            writer.WriteStartObject();
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name == "Video")
                {
                    writer.WritePropertyName("Video");
                    writer.WriteStartObject();
                    foreach (var vProp in video.EnumerateObject())
                    {
                        if (vProp.Name == "Rtsp")
                        {
                            writer.WritePropertyName("Camera");
                            writer.WriteStartObject();
                            writer.WriteString("Type", "RTSP");

                            foreach (var camProp in vProp.Value.EnumerateObject())
                                camProp.WriteTo(writer);
                            writer.WriteEndObject();
                        }
                        else
                        {
                            vProp.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    prop.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
            writer.Flush();
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// A blank-named entry is inserted at the front when the list is empty or its first name
        /// has text. For example, ["League"] becomes ["", "League"], and ["", "League"] is left as
        /// it is. A whitespace-only first name counts as blank, so nothing is inserted then.
        /// </summary>
        private static void EnsureBlankGameTypeEntry(AppSettings settings)
        {
            if (settings.GameSetup.GameTypes.Count == 0 || !string.IsNullOrWhiteSpace(settings.GameSetup.GameTypes[0].Name))
                settings.GameSetup.GameTypes.Insert(0, new GameTypeConfig { Name = "", ShowCourse = true, ShowLeagueNight = false });
        }

        private static void MigrateUnversioned(AppSettings settings, JsonDocument doc)
        {
            var root = doc.RootElement;

            // The old AzureBlob object replaces the whole cloud storage settings only when the
            // file has no CloudStorage property, so the newer section wins.
            if (root.TryGetProperty("AzureBlob", out var oldAzure))
            {
                if (!doc.RootElement.TryGetProperty("CloudStorage", out _))
                    settings.Connections.CloudStorage = JsonSerializer.Deserialize<CloudStorageSettings>(
                        oldAzure.GetRawText()) ?? new CloudStorageSettings();
            }

            if (root.TryGetProperty("Screenshot", out var ss))
            {
                // Flat screenshot flags are copied only when the file has ShowSaveAs and no
                // Actions object. A flag missing from the file keeps its default value.
                if (ss.TryGetProperty("ShowSaveAs", out _) && !ss.TryGetProperty("Actions", out _))
                {
                    var actions = settings.Sharing.ScreenshotActions;
                    if (ss.TryGetProperty("ShowSaveAs", out var saveProp))
                        actions.ShowSaveAs = saveProp.GetBoolean();
                    if (ss.TryGetProperty("ShowCopyToClipboard", out var copyProp))
                        actions.ShowCopyToClipboard = copyProp.GetBoolean();
                    if (ss.TryGetProperty("ShowEmail", out var emailProp))
                        actions.ShowEmail = emailProp.GetBoolean();
                    if (ss.TryGetProperty("ShowGenerateQrCode", out var qrProp))
                        actions.ShowGenerateQrCode = qrProp.GetBoolean();
                }
            }

            // JSON entries are matched by index to the deserialized list. The bytes of the array
            // were copied unchanged, so the indexes line up. Only object entries that lack
            // ShowLeagueNight get it derived from the name, which is true for "League" or "Tour".
            if (root.TryGetProperty("GameTypes", out var gtArr) && gtArr.ValueKind == JsonValueKind.Array)
            {
                var elements = gtArr.EnumerateArray().ToList();
                for (int i = 0; i < elements.Count && i < settings.GameSetup.GameTypes.Count; i++)
                {
                    var el = elements[i];
                    if (el.ValueKind != JsonValueKind.Object) continue;

                    if (!elements[i].TryGetProperty("ShowLeagueNight", out _))
                    {
                        string name = settings.GameSetup.GameTypes[i].Name;
                        settings.GameSetup.GameTypes[i].ShowLeagueNight =
                            name.Equals("League", StringComparison.OrdinalIgnoreCase) || name.Equals("Tour", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the folder if needed and stamps CurrentVersion on the caller's object itself. It
        /// then replaces the whole file with indented JSON.
        /// </summary>
        public static void SaveSettings(AppSettings settings)
        {
            Directory.CreateDirectory(SettingsDir);
            settings.Version = CurrentVersion;
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(settings, options);
            File.WriteAllText(SettingsFile, json);
        }

        /// <summary>
        /// These paths are built again on each access from SettingsDir.
        /// </summary>
        public static string LogoPath => Path.Combine(SettingsDir, "logo.png");
        public static string DarkLogoPath => Path.Combine(SettingsDir, "logo-dark.png");

        public static void SaveLogo(string sourceFile)
            => SaveLogoFile(sourceFile, LogoPath);

        public static void SaveDarkLogo(string sourceFile)
            => SaveLogoFile(sourceFile, DarkLogoPath);

        /// <summary>
        /// OnLoad caches the pixels during decoding, and only the first frame is kept. A
        /// multi-frame image therefore becomes a single PNG. FileMode.Create overwrites an existing
        /// logo. The folder is created first because FileStream does not create missing
        /// directories.
        /// </summary>
        private static void SaveLogoFile(string sourceFile, string destPath)
        {
            Directory.CreateDirectory(SettingsDir);

            using var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
            var decoder = BitmapDecoder.Create(sourceStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapFrame frame = decoder.Frames[0];

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));

            using var destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);
            encoder.Save(destStream);
        }

        /// <summary>
        /// Does nothing when no logo file exists. RemoveDarkLogo follows the same rule.
        /// </summary>
        public static void RemoveLogo()
        {
            if (File.Exists(LogoPath))
                File.Delete(LogoPath);
        }

        public static void RemoveDarkLogo()
        {
            if (File.Exists(DarkLogoPath))
                File.Delete(DarkLogoPath);
        }

        /// <summary>
        /// These checks test only that the file exists, not that it holds a readable image.
        /// </summary>
        public static bool HasLogo() => File.Exists(LogoPath);
        public static bool HasDarkLogo() => File.Exists(DarkLogoPath);
    }
}
