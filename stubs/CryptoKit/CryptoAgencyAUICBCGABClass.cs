/*
 * Stand-in for the hardware signing key's COM component (CRYPTOKITAXAUICBCGABLib), as no device or
 * registry is here. It holds only the members that src/ConsoleApplication4.cs calls. The key's
 * certificate and private key are those of the current user's "My" store, signatures are RSA with
 * SHA-256 written as Base64 text, and the "key display" is standard error. Each command runs in a
 * new process, so the last error and the warning are kept in one file in the application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace CRYPTOKITAXAUICBCGABLib
{
    public class CryptoAgencyAUICBCGABClass
    {
        private static readonly Encoding TextEncoding = Encoding.GetEncoding("GB18030");
        private static readonly string StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CryptoKitAxForICBCGAB.state");

        private readonly Dictionary<int, string> resultPaths = new Dictionary<int, string>();
        private string lastError = string.Empty;
        private string warning = string.Empty;
        private X509Certificate2 selectedCertificate;
        private string message;
        private string displayXml;
        private string displayText;

        public CryptoAgencyAUICBCGABClass()
        {
            // The file holds the last error on its first line and the warning after it.
            if (File.Exists(StateFile))
            {
                string[] state = File.ReadAllText(StateFile).Split(new[] { '\n' }, 2);
                lastError = state[0];
                warning = state.Length > 1 ? state[1] : string.Empty;
            }
        }

        public bool CFCA_SetCOMType_GM(int type)
        {
            return type == 9 || type == 10 || Fail("Unsupported COM type " + type + ".");
        }

        public void CFCA_SetWarning_GM(string text)
        {
            warning = text;
            SaveState();
        }

        public string CFCA_GetLastErrorDesc()
        {
            return lastError;
        }

        public bool CFCA_SelectUseCerts(bool useCerts, string subject)
        {
            selectedCertificate = FindCertificate(subject);
            return selectedCertificate != null || Fail("No certificate with a private key has the subject '" + subject + "'.");
        }

        /// <summary>
        /// Option 1 is the display message ("11" block wrapping "21", "22" and "23" blocks, each a
        /// two-digit type, a ten-digit GB18030 byte length and the content); option 3 sets the result
        /// path at index. Returns 0 on success.
        /// </summary>
        public int CFCA_SetSignInfo_2HASH(string value, int option, int index)
        {
            if (option == 3)
            {
                resultPaths[index] = value;
                return 0;
            }
            if (option != 1)
            {
                Fail("Unsupported sign info option " + option + ".");
                return -1;
            }
            byte[] bytes = TextEncoding.GetBytes(value);
            List<KeyValuePair<string, string>> outer = ParseBlocks(bytes);
            List<KeyValuePair<string, string>> inner = null;
            if (outer != null && outer.Count == 1 && outer[0].Key == "11")
            {
                byte[] content = TextEncoding.GetBytes(outer[0].Value);
                inner = ParseBlocks(content);
            }
            if (inner == null || inner.Count != 3 || inner[0].Key != "21" || inner[1].Key != "22"
                || inner[2].Key != "23" || inner[2].Value.Length != 0)
            {
                Fail("The sign info does not follow the 11(21, 22, 23) block layout.");
                return -1;
            }
            message = value;
            displayXml = inner[0].Value;
            displayText = inner[1].Value;
            return 0;
        }

        public bool CFCA_AUSign_2HASH_FILE(int signType, string file)
        {
            if (selectedCertificate == null)
            {
                return Fail("No certificate is selected.");
            }
            if (message == null)
            {
                return Fail("No sign info message is set.");
            }
            if (!resultPaths.ContainsKey(0) || !resultPaths.ContainsKey(1))
            {
                return Fail("Result paths 0 and 1 are not both set.");
            }
            if (!File.Exists(file))
            {
                return Fail("File not found: " + file);
            }
            if (warning.Length > 0)
            {
                Console.Error.WriteLine(warning);
            }
            foreach (XElement field in XDocument.Parse(displayXml).Descendants("field"))
            {
                if ((string) field.Attribute("DisplayOnScreen") == "TRUE")
                {
                    Console.Error.WriteLine("{0} {1}", (string) field.Attribute("name"), (string) field.Attribute("value"));
                }
            }
            Console.Error.WriteLine(displayText);
            File.WriteAllText(resultPaths[0], Sign(selectedCertificate, TextEncoding.GetBytes(message)));
            File.WriteAllText(resultPaths[1], Sign(selectedCertificate, File.ReadAllBytes(file)));
            return Succeed();
        }

        public bool CFCA_SignFile_GM(string signType, string hashType, string param1, string param2, string resultPath, string file)
        {
            X509Certificate2 certificate = selectedCertificate ?? FindCertificate(null);
            if (certificate == null)
            {
                return Fail("No certificate with a private key is in the store.");
            }
            if (!File.Exists(file))
            {
                return Fail("File not found: " + file);
            }
            File.WriteAllText(resultPath, Sign(certificate, File.ReadAllBytes(file)));
            return Succeed();
        }

        /// <summary>
        /// Splits bytes into blocks of a two-digit type, a ten-digit length and that many bytes of
        /// content, or gives null when they don't fit exactly.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseBlocks(byte[] bytes)
        {
            int start = 0, end = bytes.Length;
            var blocks = new List<KeyValuePair<string, string>>();
            while (start < end)
            {
                long length;
                if (end - start < 12 || !long.TryParse(Encoding.ASCII.GetString(bytes, start + 2, 10), out length)
                    || length < 0 || length > end - start - 12)
                {
                    return null;
                }
                blocks.Add(new KeyValuePair<string, string>(Encoding.ASCII.GetString(bytes, start, 2),
                    TextEncoding.GetString(bytes, start + 12, (int) length)));
                start += 12 + (int) length;
            }
            return blocks;
        }

        /// <summary>
        /// The store certificate with a private key and the given simple subject name, or the first one
        /// with a private key when subject is null.
        /// </summary>
        private static X509Certificate2 FindCertificate(string subject)
        {
            var store = new X509Store("My", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (certificate.HasPrivateKey
                        && (subject == null || certificate.GetNameInfo(X509NameType.SimpleName, false) == subject))
                    {
                        return certificate;
                    }
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }

        private static string Sign(X509Certificate2 certificate, byte[] data)
        {
            RSA key = certificate.GetRSAPrivateKey();
            return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        private bool Fail(string description)
        {
            lastError = description;
            SaveState();
            return false;
        }

        private bool Succeed()
        {
            lastError = string.Empty;
            SaveState();
            return true;
        }

        private void SaveState()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.WriteAllText(StateFile, lastError.Replace('\n', ' ') + "\n" + warning);
        }
    }
}
