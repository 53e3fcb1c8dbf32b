/*
 * Tests for the machine request code and the signed licence file, run with MachineIdentity and
 * LicenseService on this computer's own component hashes. Each licence here is signed with a
 * freshly made RSA key, and the tests expect validation or install to refuse it, then check the
 * reason and what is left behind. The constructor resets the trial count, the installed licence
 * and the registry key first, and TrialTests reuses ClearState for the same reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace MelriLia.Optotipo.Tests
{
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes its licence to its own
        /// uniquely named temp file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "melrilia-test-" + Guid.NewGuid().ToString("N") + ".lic");

        public LicenseTests()
        {
            ClearState();
        }

        /// <summary>
        /// The trial count and the installed licence outlive a run (data folder and emulated
        /// registry), so tests that depend on them start from nothing.
        /// </summary>
        internal static void ClearState()
        {
            File.Delete(SharedPaths.TrialPath);
            File.Delete(SharedPaths.LicensePath);
            // Passing false means a missing key raises no error, so the reset also works when
            // nothing was stored yet.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelriLia\Optotipo", false);
        }

        public void Dispose()
        {
            File.Delete(_path);
        }

        /// <summary>
        /// Makes a throwaway 2048-bit key pair; PersistKeyInCsp = false keeps it out of the key
        /// container, and ToXmlString(true) includes the private parameters needed for signing.
        /// </summary>
        private static string GeneratedPrivateKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                return rsa.ToXmlString(true);
            }
        }

        [Fact]
        public void RequestCodeParsesBackToThisComputersHashesAlsoWithWhitespace()
        {
            var hashes = MachineIdentity.GetComponentHashes();
            var code = MachineIdentity.GetRequestCode();
            Assert.Equal(hashes, MachineIdentity.ParseRequestCode(code));
            // Cuts the code after 9 and 16 characters and pads it with spaces, CRLF, tab and LF,
            // so parsing must skip whitespace anywhere.
            var broken = " " + code.Substring(0, 9) + "\r\n" + code.Substring(9, 7) + " \t" + code.Substring(16) + "\n";
            Assert.Equal(hashes, MachineIdentity.ParseRequestCode(broken));
        }

        [Fact]
        public void RequestCodeWithoutTheRightPrefixOrTwoIdentifiersIsRefused()
        {
            // 32 bytes encode to 44 Base64 characters with one '=' pad, trimmed to 43, which the
            // test expects to be refused as lacking two identifiers.
            var single = Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('A', 32))).TrimEnd('=');
            Assert.Throws<InvalidDataException>(() => MachineIdentity.ParseRequestCode(" \n"));
            // Keeps a valid body but replaces its first five characters, so only the prefix is
            // wrong.
            Assert.Throws<InvalidDataException>(() => MachineIdentity.ParseRequestCode("ACS2-" + MachineIdentity.GetRequestCode().Substring(5)));
            Assert.Throws<InvalidDataException>(() => MachineIdentity.ParseRequestCode("ACS1-" + single));
        }

        [Fact]
        public void LicenseSignedWithAnotherKeyHoldsItsFieldsAndIsRefused()
        {
            var components = MachineIdentity.GetComponentHashes();
            // The padded customer name must come back trimmed, both in the XML and in the parsed
            // licence.
            LicenseService.CreateSignedLicense(_path, "  Clínica Exemplo ", components, GeneratedPrivateKey());

            var root = XDocument.Load(_path).Root;
            Assert.Equal("1", (string)root.Attribute("versao"));
            Assert.Equal("Clínica Exemplo", (string)root.Element("cliente"));
            Assert.Equal(components, root.Element("computador").Elements("componente").Select(e => e.Value).ToList());
            Assert.False(string.IsNullOrEmpty((string)root.Element("assinatura")));

            // Validate fails but still fills license, so the customer can be shown even for a
            // refused licence.
            Assert.False(LicenseService.Validate(_path, out var license, out var error));
            Assert.Equal("Clínica Exemplo", license.Customer);
            Assert.Equal(UiText.Current("A assinatura da licença é inválida.", "The license signature is invalid."), error);
        }

        [Fact]
        public void MissingOrUnknownFormatLicenseIsRefused()
        {
            Assert.False(LicenseService.Validate(_path, out _, out var error));
            Assert.Equal(UiText.Current("Licença ainda não instalada.", "License is not installed yet."), error);

            LicenseService.CreateSignedLicense(_path, "Cliente", MachineIdentity.GetComponentHashes(), GeneratedPrivateKey());
            var doc = XDocument.Load(_path);
            doc.Root.SetAttributeValue("versao", "2");
            doc.Save(_path);
            Assert.False(LicenseService.Validate(_path, out _, out error));
            // EndsWith allows text before the format message.
            Assert.EndsWith(UiText.Current("Formato de licença desconhecido.", "Unknown license format."), error);
        }

        [Fact]
        public void InstallOfARefusedLicenseThrowsAndLeavesNoneInstalled()
        {
            LicenseService.CreateSignedLicense(_path, "Cliente", MachineIdentity.GetComponentHashes(), GeneratedPrivateKey());
            // Relies on the constructor's reset: after the refused install, no licence may be
            // installed.
            Assert.Throws<InvalidDataException>(() => LicenseService.Install(_path));
            Assert.False(File.Exists(SharedPaths.LicensePath));
            Assert.False(LicenseService.IsActivated());
        }

        [Fact]
        public void CreateSignedLicenseRefusesBlankCustomerAndFewerThanTwoComponents()
        {
            var key = GeneratedPrivateKey();
            var hashes = MachineIdentity.GetComponentHashes();
            Assert.Throws<InvalidDataException>(() => LicenseService.CreateSignedLicense(_path, "   ", hashes, key));
            // Two copies of one hash must count as fewer than two components.
            Assert.Throws<InvalidDataException>(() => LicenseService.CreateSignedLicense(_path, "Cliente", new[] { hashes[0], hashes[0] }, key));
            Assert.False(File.Exists(_path));
        }
    }
}
