/*
 * Keeps the eye-chart program's settings, license and trial state in files and the registry.
 * SharedPaths decides where each file lives and sends settings to a per-user data folder when the
 * program runs from Program Files. AppSettings reads and writes the settings XML, and UiText
 * reloads it on each call to choose Portuguese or English text. MachineIdentity turns several
 * hardware and system identifiers into a sorted list of hashes, which feeds both the request code
 * and LicenseService's machine check. LicenseService signs and verifies license files over a
 * length-prefixed string, and TrialService counts runs in two stores and trusts the larger count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;

namespace MelriLia.Optotipo
{
    internal static class SharedPaths
    {
        /// <summary>
        /// Per-user local application data folder, recomputed on each access; it holds the license,
        /// the trial file and, in some cases, the settings.
        /// </summary>
        private static string DataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriLia", "Optotipo");

        /// <summary>
        /// Settings file beside the executable, used by copies that keep their settings next to the
        /// program.
        /// </summary>
        private static string LocalSettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuracoes.xml");

        private static bool IsProgramFilesInstallation
        {
            get
            {
                // Trailing separators are trimmed so an install directory that is exactly a
                // Program Files root compares equal to it.
                var baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var protectedFolders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                };

                // The appended separator keeps a sibling such as "Program Files Extra" from
                // matching "Program Files" as a prefix; empty folder paths are skipped before
                // GetFullPath sees them.
                return protectedFolders
                    .Where(folder => !string.IsNullOrWhiteSpace(folder))
                    .Select(Path.GetFullPath)
                    .Any(folder => baseDirectory.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                        baseDirectory.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The local file is used only outside Program Files and only if it already exists; in
        /// every other case settings go to the data folder, so a Program Files install never writes
        /// beside its own executable.
        /// </summary>
        public static string SettingsPath => IsProgramFilesInstallation || !File.Exists(LocalSettingsPath)
            ? Path.Combine(DataDirectory, "configuracoes.xml")
            : LocalSettingsPath;

        public static string LicensePath => Path.Combine(DataDirectory, "licenca.lic");
        public static string TrialPath => Path.Combine(DataDirectory, "avaliacao.dat");

        public static void EnsureDataDirectory()
        {
            Directory.CreateDirectory(DataDirectory);
        }

        /// <summary>
        /// Called before every settings load through UiText.LoadCurrent; the early return and the
        /// non-overwriting copy ensure an existing target is never replaced.
        /// </summary>
        public static void MigrateSettingsIfNeeded()
        {
            EnsureDataDirectory();
            // When SettingsPath resolves to the local file, that file exists, so this returns and
            // nothing is copied.
            if (File.Exists(SettingsPath)) return;

            var local = LocalSettingsPath;
            var legacy = @"D:\optotipo\configuracoes.xml";
            // The fixed drive path is tried only when there is no local file; if neither exists,
            // Load later returns defaults.
            var source = File.Exists(local) ? local : legacy;
            if (File.Exists(source)) File.Copy(source, SettingsPath, false);
        }
    }

    /// <summary>
    /// Field initialisers are the defaults Load keeps when the file or one of its elements is
    /// missing; DistanceMm of 3000 is 3 m.
    /// </summary>
    internal sealed class AppSettings
    {
        public double DistanceMm = 3000;
        public bool Mirror;
        public double HorizontalPxPerMm = 4.95;
        public double VerticalPxPerMm = 4.95;
        public bool RandomLetters;
        public bool LogMarMode;
        public double OptotypeSpacing = 1.0;
        /// <summary>
        /// Any UI culture whose name starts with "en" defaults to en-US; every other culture
        /// defaults to pt-BR.
        /// </summary>
        public string Language = CultureInfo.CurrentUICulture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en-US" : "pt-BR";

        /// <summary>
        /// Fields are assigned one by one inside the try, so if parsing throws partway, the values
        /// read so far stay and the rest keep their defaults.
        /// </summary>
        public static AppSettings Load(string path)
        {
            var settings = new AppSettings();
            if (!File.Exists(path)) return settings;
            try
            {
                var doc = XDocument.Load(path);
                var vars = doc.Descendants("variaveis").FirstOrDefault();
                if (vars == null) return settings;
                settings.DistanceMm = ReadDouble(vars, "distanciaDeExame", settings.DistanceMm);
                settings.VerticalPxPerMm = ReadDouble(vars, "correcaoVertical", settings.VerticalPxPerMm);
                settings.HorizontalPxPerMm = ReadDouble(vars, "correcaoHorizontal", settings.HorizontalPxPerMm);
                // Flags are stored as numbers: any nonzero value is true, and text such as "true"
                // fails to parse, falls back to 0 and becomes false.
                settings.Mirror = ReadDouble(vars, "flipHorizontal", 0) != 0;
                settings.RandomLetters = ReadDouble(vars, "letrasAleatorias", 0) != 0;
                settings.LogMarMode = ReadDouble(vars, "modoLogMar", 0) != 0;
                settings.OptotypeSpacing = NormalizeSpacing(ReadDouble(vars, "espacamentoOptotipos", settings.OptotypeSpacing));
                var language = vars.Element("idioma");
                if (language != null)
                {
                    // Any value other than en-US, matched case-insensitively, becomes pt-BR.
                    settings.Language = language.Value.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "en-US" : "pt-BR";
                }
            }
            catch { }
            return settings;
        }

        /// <summary>
        /// Out-of-range values snap to fixed values inside the range rather than to its edge: 0.5
        /// becomes 0.85, 2.0 becomes 1.25, and 1.0 is kept.
        /// </summary>
        public static double NormalizeSpacing(double value)
        {
            if (value < 0.7) return 0.85;
            if (value > 1.5) return 1.25;
            return value;
        }

        private static double ReadDouble(XElement parent, string name, double fallback)
        {
            var el = parent.Element(name);
            if (el == null) return fallback;
            // Commas become dots so "4,95", written under a Portuguese number format, parses as
            // 4.95 with the invariant culture; unparsable text returns the fallback.
            var raw = el.Value.Trim().Replace(',', '.');
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Writes with fixed precision: distance rounds to whole millimetres and the pixel factors
        /// to two decimals, so 4.956 is saved as "4.96". Load reads by element name, so element
        /// order does not matter.
        /// </summary>
        public void Save(string path)
        {
            // Creates the data folder even when path points elsewhere.
            SharedPaths.EnsureDataDirectory();
            var doc = new XDocument(
                new XElement("configuracoes",
                    new XElement("variaveis",
                        new XElement("distanciaDeExame", DistanceMm.ToString("0", CultureInfo.InvariantCulture)),
                        new XElement("tipoDeNotacao", "0"),
                        new XElement("tipoDeTeste", "0"),
                        new XElement("correcaoVertical", VerticalPxPerMm.ToString("0.00", CultureInfo.InvariantCulture)),
                        new XElement("correcaoHorizontal", HorizontalPxPerMm.ToString("0.00", CultureInfo.InvariantCulture)),
                        new XElement("letrasAleatorias", RandomLetters ? "1" : "0"),
                        new XElement("modoLogMar", LogMarMode ? "1" : "0"),
                        new XElement("espacamentoOptotipos", NormalizeSpacing(OptotypeSpacing).ToString("0.00", CultureInfo.InvariantCulture)),
                        new XElement("idioma", Language == "en-US" ? "en-US" : "pt-BR"),
                        new XElement("flipHorizontal", Mirror ? "1" : "0"))));
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so it is rejected here rather than being
            // written to the working directory.
            if (string.IsNullOrEmpty(dir)) throw new InvalidOperationException("Diretório de configuração inválido.");
            Directory.CreateDirectory(dir);
            // The temporary file sits in the target's directory so File.Replace and File.Move stay
            // on one volume; the GUID keeps two saves from sharing a temporary name.
            var temporaryPath = Path.Combine(dir, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                doc.Save(temporaryPath);
                // An existing file is swapped for the new one instead of being rewritten in place,
                // so a failed write leaves the old settings intact.
                if (File.Exists(path))
                    File.Replace(temporaryPath, path, null);
                else
                    File.Move(temporaryPath, path);
            }
            finally
            {
                // After a successful swap the temporary file is gone; this removes it only when a
                // failure left it behind.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }
    }

    internal static class UiText
    {
        /// <summary>
        /// A null settings object counts as Portuguese.
        /// </summary>
        public static bool IsEnglish(AppSettings settings)
        {
            return settings != null &&
                string.Equals(settings.Language, "en-US", StringComparison.OrdinalIgnoreCase);
        }

        public static string Get(AppSettings settings, string portuguese, string english)
        {
            return IsEnglish(settings) ? english : portuguese;
        }

        public static CultureInfo Culture(AppSettings settings)
        {
            return CultureInfo.GetCultureInfo(IsEnglish(settings) ? "en-US" : "pt-BR");
        }

        /// <summary>
        /// Runs the migration and rereads the file from disk on every call, so each Current call
        /// performs file I/O and reflects the latest saved language.
        /// </summary>
        public static AppSettings LoadCurrent()
        {
            SharedPaths.MigrateSettingsIfNeeded();
            return AppSettings.Load(SharedPaths.SettingsPath);
        }

        public static string Current(string portuguese, string english)
        {
            return Get(LoadCurrent(), portuguese, english);
        }
    }

    /// <summary>
    /// Fields are kept as the strings read from or written to the license XML, because the
    /// signature covers those exact strings.
    /// </summary>
    internal sealed class LicenseInfo
    {
        public string Id;
        public string Customer;
        public string IssuedUtc;
        public List<string> Components = new List<string>();
    }

    internal static class MachineIdentity
    {
        /// <summary>
        /// Each identifier that is read passes through Add; deduplicating and ordinal sorting give
        /// the same list for the same machine whatever the read order. Unreadable or placeholder
        /// values are dropped, so the list can hold fewer than six entries.
        /// </summary>
        public static List<string> GetComponentHashes()
        {
            var values = new List<string>();
            Add(values, ReadMachineGuid());
            Add(values, ReadWmi("Win32_ComputerSystemProduct", "UUID"));
            Add(values, ReadWmi("Win32_BaseBoard", "SerialNumber"));
            Add(values, ReadWmi("Win32_LogicalDisk", "VolumeSerialNumber", "DeviceID='C:'"));
            Add(values, ReadMacAddresses());
            Add(values, Environment.MachineName);
            return values.Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToList();
        }

        private static void Add(List<string> target, string value)
        {
            // Values are trimmed and upper-cased before hashing, so case or padding differences
            // between reads do not change the hash.
            if (string.IsNullOrWhiteSpace(value)) return;
            var normalized = value.Trim().ToUpperInvariant();
            // Placeholder strings, and values made only of zeros and dashes such as an all-zero
            // UUID, are dropped because they do not tell machines apart.
            if (normalized == "UNKNOWN" || normalized == "NONE" || normalized == "DEFAULT STRING" ||
                normalized.All(c => c == '0' || c == '-')) return;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                // Keeps the first 16 of the 32 SHA-256 bytes as hex without dashes, giving the 32
                // hex characters that ParseRequestCode checks.
                target.Add(BitConverter.ToString(hash, 0, 16).Replace("-", ""));
            }
        }

        /// <summary>
        /// Returns null if the key or value is missing or the read throws.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return key == null ? null : Convert.ToString(key.GetValue("MachineGuid"), CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first non-null property value among the results, or null on no results or
        /// any WMI error; the condition limits the disk query to drive C:.
        /// </summary>
        private static string ReadWmi(string className, string property, string condition = null)
        {
            try
            {
                var query = $"SELECT {property} FROM {className}";
                if (!string.IsNullOrEmpty(condition)) query += $" WHERE {condition}";
                using (var searcher = new ManagementObjectSearcher(query))
                using (var values = searcher.Get())
                    foreach (ManagementObject value in values)
                    {
                        var raw = value[property];
                        if (raw != null) return Convert.ToString(raw, CultureInfo.InvariantCulture);
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// All non-loopback adapter addresses are sorted and joined into one value, so adding or
        /// removing an adapter changes this single hash. With no addresses it yields an empty
        /// string, which Add skips.
        /// </summary>
        private static string ReadMacAddresses()
        {
            try
            {
                return string.Join("|", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .OrderBy(v => v, StringComparer.Ordinal).ToArray());
            }
            catch { return null; }
        }

        /// <summary>
        /// Joins the hashes with commas and encodes them as URL-safe Base64 without padding. For
        /// example, three hashes give 98 characters, which encode to 132 Base64 characters; one '='
        /// is trimmed, leaving 131 after the "ACS1-" prefix.
        /// </summary>
        public static string GetRequestCode()
        {
            var raw = string.Join(",", GetComponentHashes().ToArray());
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "ACS1-" + encoded;
        }

        public static List<string> ParseRequestCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidDataException("Código do computador vazio.");
            // All whitespace is removed, so a code pasted with line breaks still parses.
            var clean = new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!clean.StartsWith("ACS1-", StringComparison.Ordinal)) throw new InvalidDataException("Código do computador inválido.");
            var encoded = clean.Substring(5).Replace('-', '+').Replace('_', '/');
            while (encoded.Length % 4 != 0) encoded += "=";
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            var values = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToList();
            // Requires at least two distinct entries, each 32 hex characters of either case, which
            // matches the two-match rule in Validate.
            if (values.Count < 2 || values.Any(p => p.Length != 32 || !p.All(Uri.IsHexDigit)))
                throw new InvalidDataException("O código não contém identificadores suficientes.");
            return values;
        }
    }

    internal static class LicenseService
    {
        /// <summary>
        /// Builds the license from trimmed, deduplicated and sorted input and checks it before
        /// signing. The private key is loaded only for this call and is not persisted in the key
        /// container, and the element names written must match those Validate reads.
        /// </summary>
        public static void CreateSignedLicense(string path, string customer, IEnumerable<string> components, string privateKeyXml)
        {
            var license = new LicenseInfo
            {
                Id = Guid.NewGuid().ToString("N").ToUpperInvariant(),
                Customer = (customer ?? "").Trim(),
                IssuedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Components = components.Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToList()
            };
            if (license.Customer.Length == 0) throw new InvalidDataException("Informe o nome do cliente.");
            if (license.Components.Count < 2) throw new InvalidDataException("São necessários pelo menos dois identificadores do computador.");

            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(privateKeyXml);
                signature = rsa.SignData(Encoding.UTF8.GetBytes(Canonical(license)), CryptoConfig.MapNameToOID("SHA256"));
            }
            var doc = new XDocument(new XElement("licenca", new XAttribute("versao", "1"),
                new XElement("id", license.Id), new XElement("cliente", license.Customer), new XElement("emissaoUtc", license.IssuedUtc),
                new XElement("computador", license.Components.Select(v => new XElement("componente", v))),
                new XElement("assinatura", Convert.ToBase64String(signature))));
            doc.Save(path);
        }

        /// <summary>
        /// Each field is prefixed with its length and a colon, so "ab","c" gives "2:ab1:c" while
        /// "a","bc" gives "1:a2:bc"; without the prefixes both would produce "abc". The leading "1"
        /// ties the signature to format version 1.
        /// </summary>
        private static string Canonical(LicenseInfo license)
        {
            var items = new[] { "1", license.Id ?? "", license.Customer ?? "", license.IssuedUtc ?? "" }
                .Concat(license.Components.OrderBy(v => v, StringComparer.Ordinal));
            var builder = new StringBuilder();
            foreach (var item in items) builder.Append(item.Length).Append(':').Append(item);
            return builder.ToString();
        }

        /// <summary>
        /// Reports failure through the return value and a localized error; exceptions, such as a
        /// missing computador element or bad Base64, are caught and their message appended.
        /// </summary>
        public static bool Validate(string path, out LicenseInfo license, out string error)
        {
            license = null; error = null;
            try
            {
                if (!File.Exists(path)) { error = UiText.Current("Licença ainda não instalada.", "License is not installed yet."); return false; }
                var doc = XDocument.Load(path);
                var root = doc.Root;
                // Only versao="1" is accepted, matching the version that CreateSignedLicense
                // writes and Canonical signs.
                if (root == null || (string)root.Attribute("versao") != "1") throw new InvalidDataException(UiText.Current("Formato de licença desconhecido.", "Unknown license format."));
                license = new LicenseInfo {
                    Id = (string)root.Element("id"),
                    Customer = (string)root.Element("cliente"),
                    IssuedUtc = (string)root.Element("emissaoUtc"),
                    Components = root.Element("computador").Elements("componente").Select(e => e.Value).OrderBy(v => v, StringComparer.Ordinal).ToList()
                };
                var signature = Convert.FromBase64String((string)root.Element("assinatura"));
                bool signed;
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(LicensePublicKey.Value);
                    // Verifies against the embedded public key over the same canonical string used
                    // when signing; any edit to id, customer, date or components breaks the match.
                    signed = rsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(license)), CryptoConfig.MapNameToOID("SHA256"), signature);
                }
                if (!signed) { error = UiText.Current("A assinatura da licença é inválida.", "The license signature is invalid."); return false; }
                var current = new HashSet<string>(MachineIdentity.GetComponentHashes(), StringComparer.Ordinal);
                var matches = license.Components.Count(current.Contains);
                // At least two licensed hashes must match the current machine, so a change in a
                // single identifier, such as the set of network adapters, still passes.
                if (matches < 2) { error = UiText.Current("A licença pertence a outro computador.", "The license belongs to another computer."); return false; }
                return true;
            }
            catch (Exception ex) { error = UiText.Current("Não foi possível validar a licença: ", "Could not validate the license: ") + ex.Message; return false; }
        }

        public static bool IsActivated()
        {
            LicenseInfo license; string error;
            return Validate(SharedPaths.LicensePath, out license, out error);
        }

        /// <summary>
        /// Validates the source before copying it, so only a license that passes every check here
        /// replaces the installed one.
        /// </summary>
        public static void Install(string sourcePath)
        {
            LicenseInfo license; string error;
            if (!Validate(sourcePath, out license, out error)) throw new InvalidDataException(error);
            SharedPaths.EnsureDataDirectory();
            File.Copy(sourcePath, SharedPaths.LicensePath, true);
        }
    }

    internal static class TrialService
    {
        /// <summary>
        /// With 10 runs and a reminder threshold of 3, the activation prompt starts once 7 runs are
        /// used.
        /// </summary>
        public const int MaximumRuns = 10;
        public const int ActivationReminderRuns = 3;

        /// <summary>
        /// Passed to DPAPI both when protecting and when unprotecting; a different value would make
        /// existing trial files fail to decrypt, and ReadFileValue then counts the trial as used
        /// up.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelriLia.Optotipo.Avaliacao.v1");
        private const string RegistryPath = @"Software\MelriLia\Optotipo";
        private const string RegistryValue = "ExecucoesAvaliacao";

        /// <summary>
        /// Taking the larger of the two stores means removing only one of them does not lower the
        /// count.
        /// </summary>
        public static int GetUsedRuns()
        {
            var fileValue = ReadFileValue();
            var registryValue = ReadRegistryValue();
            return Math.Max(fileValue, registryValue);
        }

        public static int GetRemainingRuns()
        {
            return Math.Max(0, MaximumRuns - GetUsedRuns());
        }

        public static bool ShouldShowActivation()
        {
            return GetRemainingRuns() <= ActivationReminderRuns;
        }

        /// <summary>
        /// Checks the limit, then writes the incremented count to both stores. With 9 runs used,
        /// this writes 10 and returns true with 0 remaining; the next call fails.
        /// </summary>
        public static bool TryConsumeRun(out int remaining, out string error)
        {
            error = null;
            var used = GetUsedRuns();
            if (used >= MaximumRuns)
            {
                remaining = 0;
                error = UiText.Current("O limite de 10 execuções da avaliação foi atingido.", "The 10-run trial limit has been reached.");
                return false;
            }

            try
            {
                used++;
                WriteState(used);
                remaining = MaximumRuns - used;
                return true;
            }
            catch (Exception ex)
            {
                remaining = 0;
                error = UiText.Current("Não foi possível registrar a avaliação: ", "Could not record the trial run: ") + ex.Message;
                return false;
            }
        }

        private static int ReadFileValue()
        {
            try
            {
                if (!File.Exists(SharedPaths.TrialPath)) return 0;
                var encrypted = File.ReadAllBytes(SharedPaths.TrialPath);
                var bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                // A file that exists but cannot be decrypted or parsed counts as the full limit;
                // parsed values are clamped to 0–10.
                return int.TryParse(Encoding.UTF8.GetString(bytes), out var value) ? Clamp(value) : MaximumRuns;
            }
            catch
            {
                return File.Exists(SharedPaths.TrialPath) ? MaximumRuns : 0;
            }
        }

        private static int ReadRegistryValue()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null) return 0;
                    var value = key.GetValue(RegistryValue);
                    if (value == null) return 0;
                    // An unparsable registry value counts as the full limit, but a registry read
                    // that throws counts as 0.
                    return int.TryParse(value.ToString(), out var parsed) ? Clamp(parsed) : MaximumRuns;
                }
            }
            catch
            {
                return 0;
            }
        }

        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(MaximumRuns, value));
        }

        /// <summary>
        /// The file is written before the registry; if the registry write throws, the file already
        /// holds the new count while TryConsumeRun reports failure.
        /// </summary>
        private static void WriteState(int used)
        {
            SharedPaths.EnsureDataDirectory();
            var bytes = Encoding.UTF8.GetBytes(used.ToString(CultureInfo.InvariantCulture));
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(SharedPaths.TrialPath, encrypted);

            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue(RegistryValue, used, RegistryValueKind.DWord);
            }
        }
    }
}
