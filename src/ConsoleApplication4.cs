/*
 * Drives a hardware-key signing component from the command line and supplies the helpers it
 * depends on. Main creates the component, sets its type and dispatches on the first argument. The
 * two-hash file command first runs ConcreteSignerHandle, which uses CAPICOM to open the current
 * user's personal store, lets the user pick a certificate, checks its subject pattern and expiry,
 * and exposes the subject as OpId. That subject is handed to the component, and a length-prefixed
 * GB18030 message is built to be shown on the key before the file is signed. RegService copies COM
 * libraries into the system directory and registers them. AppEnvironment formats daily IDs from a
 * serial counter kept in the executable's config file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Configuration;
using System.Text.RegularExpressions;
using CRYPTOKITAXAUICBCGABLib;

namespace Stockpile.Common.Generate
{
    /// <summary>
    /// Both public entry points discard any exception from RegFile, so callers get no result either
    /// way.
    /// </summary>
    public static class RegService
    {
        /// <summary>
        /// Both libraries share one try block, so if the first RegFile throws, the second library
        /// is not attempted.
        /// </summary>
        public static void RegSgn( )
        {
            try
            {
                RegFile("capicom.dll");
                RegFile("CryptoKitAxForICBCGAB.dll");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers the zip library, discarding failures as RegSgn does.
        /// </summary>
        public static void RegZip( )
        {
            try
            {
                RegFile("XceedZip.dll");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies fileName from the bundled folder only when the system directory lacks it, then
        /// registers whatever copy is there. An existing system copy is never replaced, even when
        /// the bundled file differs.
        /// </summary>
        private static void RegFile(string fileName)
        {
            string source = Path.Combine(Folders.ComDllFolder, fileName);
            string destFileName = Path.Combine(Environment.SystemDirectory, fileName);

            if (!File.Exists(destFileName))
            {
                if (File.Exists(source))
                {
                    File.Copy(source, destFileName, true);
                }
            }

            if (File.Exists(destFileName))
            {
                // /s makes regsvr32 run without dialogs, and the quotes keep a system path
                // containing spaces as one argument.
                string args = "/s \"{0}\"";
                args = string.Format(args, destFileName);

                // Process.Start returns without waiting, so registration may still be running when
                // RegFile returns.
                Process.Start("regsvr32", args);
            }
        }
    }
}

/// <summary>
/// Holds one CAPICOM store and its own copy of that store's certificates. Selection state persists
/// on the instance, so the full validation runs once per instance.
/// </summary>
public abstract class SignerHandle
{
    private CAPICOM.StoreClass currentStore = new CAPICOM.StoreClass( );
    private CAPICOM.Certificates certificateList = new CAPICOM.CertificatesClass( );
    /// <summary>
    /// Set only after selection, the subject check and the expiry check have all returned. Later
    /// ValidateCerticate calls then skip straight to true.
    /// </summary>
    private bool isSelected = false;

    /// <summary>
    /// Personal certificate store of the current user.
    /// </summary>
    private static readonly string storeName = "My";
    protected const int pressSize = 2097152;

    public abstract bool Execute(string source);

    public abstract string OpId
    {
        get;
    }
    private string selectedSubject;
    protected CAPICOM.Certificates CertificateList
    {
        get
        {
            return certificateList;
        }
    }

    protected string SelectedSubject
    {
        get
        {
            return selectedSubject;
        }
    }

    public SignerHandle( )
    {
    }
    /// <summary>
    /// Refreshes certificateList from the store and passes it to CAPICOM's single-choice Select
    /// dialog with an empty title and text. From the chosen certificate it writes the expiry into
    /// overdueTime and keeps the simple subject name. It throws when the store is empty or Select
    /// fails, and returns false when the selection comes back empty.
    /// </summary>
    public bool SelectCertificate(ref DateTime overdueTime)
    {
        OpenCertStore( );
        if (certificateList.Count == 0)
        {
            throw new ApplicationException("证书库为空");
        }

        CAPICOM.Certificates validCertificates;
        try
        {
            validCertificates = certificateList.Select(string.Empty, string.Empty, false);
        }
        catch (Exception)
        {
            throw new ApplicationException("选择证书失败");
        }

        if (validCertificates.Count == 0)
        {
            return false;
        }
        else
        {
            // CAPICOM collections are 1-based, so index 1 is the first chosen certificate.
            var validCertificate = (CAPICOM.Certificate) validCertificates[1];
            overdueTime = validCertificate.ValidToDate;
            selectedSubject = validCertificate.GetInfo(CAPICOM.CAPICOM_CERT_INFO_TYPE.CAPICOM_CERT_INFO_SUBJECT_SIMPLE_NAME);
            return true;
        }
    }
    /// <summary>
    /// Accepts a subject containing nine digits, any character, 's', any character and four digits,
    /// or the same shape with fourteen and five digits. For example, '123456789-s-1234' matches
    /// because '.' accepts any character. The pattern is unanchored, so the match may sit anywhere
    /// in the subject. A mismatch throws instead of returning false.
    /// </summary>
    public bool IsSupportedCerticate()
    {
        bool valid = false;
        if ((Regex.IsMatch(selectedSubject, @"\d{9}.s.\d{4}"))
            || (Regex.IsMatch(selectedSubject, @"\d{14}.s.\d{5}")))
        {
            valid = true;
        }

        if (!valid)
        {
            throw new Exception("插入的证书非本业务证书，请检验后重新签名。");
        }
        return true;
    }
    /// <summary>
    /// Throws if the expiry is already past. Otherwise a dialog warns when .Days is 30 or less, and
    /// Days truncates. An expiry 30 days 23 hours away gives 30 and warns, while one 31 days 1 hour
    /// away gives 31 and does not.
    /// </summary>
    public bool IsCertValidDate(DateTime overdueTime)
    {
        if (overdueTime.CompareTo(DateTime.Now) < 0)
        {
            throw new Exception("与当前系统时间相比，证书有效期已经到期了，请到银行办理证书展期。");
        }
        if ((overdueTime - DateTime.Now).Days <= 30)
        {
            MessageBox.Show("与当前系统时间相比，您的证书将在30天内（含）到期，请尽快到银行办理证书展期。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return true;
    }
    /// <summary>
    /// The order matters: the subject and expiry checks read the values that SelectCertificate
    /// fills in. An empty selection returns false. Failed checks surface as exceptions, and because
    /// isSelected is set only after all three return, a throw makes the next call start over.
    /// </summary>
    protected virtual bool ValidateCerticate()
    {
        bool valid = true;
        if (!isSelected)
        {
            DateTime overdueTime = DateTime.MaxValue;
            valid = SelectCertificate(ref overdueTime);
            if (!valid)
            {
                return false;
            }
            valid = IsSupportedCerticate();
            valid = IsCertValidDate(overdueTime);
            isSelected = true;
            return valid;
        }
        return true;
    }

    /// <summary>
    /// Clears the cached list first so that repeated calls do not pile up duplicates. It then opens
    /// the existing store with the widest access allowed, without creating it, and copies each
    /// certificate into certificateList before closing the store.
    /// </summary>
    protected virtual void OpenCertStore( )
    {
        certificateList.Clear( );
        currentStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, storeName, CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED | CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);
        System.Collections.IEnumerator enumerator = currentStore.Certificates.GetEnumerator( );
        while (enumerator.MoveNext( ))
        {
            certificateList.Add((CAPICOM.Certificate) enumerator.Current);
        }
        currentStore.Close( );
    }


    private string outFile;

    public virtual string OutFile
    {
        get
        {
            return outFile;
        }
        set
        {
            outFile = value;
        }
    }

    public bool SetParameters(object obj)
    {

        return true;
    }

}

/// <summary>
/// Execute only performs the one-time certificate validation. OpId returns the chosen certificate's
/// simple subject name, which is null until Execute has selected one.
/// </summary>
public class ConcreteSignerHandle : SignerHandle
{
    public override bool Execute(string source)
    {
        if (ValidateCerticate( ))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    public override string OpId
    {
        get
        {
            return this.SelectedSubject;
        }
    }
}

namespace Stockpile.Common
{
    /// <summary>
    /// Paths are fixed at type initialisation from the application's startup folder. ComDllFolder
    /// is where RegService looks for libraries to copy.
    /// </summary>
    class Folders
    {
        public static readonly string AppFolder =  Application.StartupPath ;
        public static readonly string DataDictionaryFolder = Path.Combine(AppFolder, "data");
        public static readonly string TemplateFolder = Path.Combine(AppFolder, "template");
        public static readonly string SendFolder = Path.Combine(DataDictionaryFolder, "send");
        public static readonly string CheckFolder = Path.Combine(DataDictionaryFolder, "check");
        public static readonly string ComDllFolder = Path.Combine(AppFolder, "regdll");
    }
}

namespace ConsoleApplication4
{
    class Program
    {
        /// <summary>
        /// Each handled command writes its outcome to standard output. Any exception is caught here
        /// and its message is written to standard error, so the process still ends normally.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                CryptoAgencyAUICBCGABClass signData = new CryptoAgencyAUICBCGABClass();
                // The type is set to 9 before any command runs. Only the FT command switches it to
                // 10.
                signData.CFCA_SetCOMType_GM(9);

                if (args.Length > 0)
                {
                    var method = args[0];
                    bool result;
                    string param1, param2, param3;

                    switch (method)
                    {
                        case "CFCA_SetCOMType_GM_FT":
                            // Only the presence of a second argument is checked, and the call uses
                            // a fixed value.
                            if (args.Length > 1)
                            {
                                result = signData.CFCA_SetCOMType_GM(10);
                                Console.WriteLine(result);
                            }
                            else
                            {
                                Console.WriteLine("Missing parameter for CFCA_SetCOMType_GM_FT.");
                            }
                            break;

                        case "CFCA_SetCOMType_GM_MH":
                            if (args.Length > 1)
                            {
                                result = signData.CFCA_SetCOMType_GM(9);
                                Console.WriteLine(result);
                            }
                            else
                            {
                                Console.WriteLine("Missing parameter for CFCA_SetCOMType_GM_MH.");
                            }
                            break;

                        case "CFCA_SetWarning_GM":
                            if (args.Length > 1)
                            {
                                param1 = args[1];
                                signData.CFCA_SetWarning_GM(param1);
                            }
                            else
                            {
                                Console.WriteLine("Missing parameter for CFCA_SetWarning_GM.");
                            }
                            break;

                        case "CFCA_GetLastErrorDesc":
                            if (args.Length > 1)
                            {
                                var lastErrorDesc = signData.CFCA_GetLastErrorDesc();
                                Console.WriteLine(lastErrorDesc);
                            }
                            else
                            {
                                Console.WriteLine("Missing parameter for CFCA_GetLastErrorDesc.");
                            }
                            break;

                        // Needs exactly seven arguments. args[3] through args[6] become the last
                        // four values of the sign call, after two nulls.
                        case "CFCA_SignFile_GM":
                            if (args.Length == 7)
                            {
                                param1 = args[2];
                                param2 = args[3];
                                param3 = args[4];
                                var param4 = args[5];
                                var param5 = args[6];

                                result = signData.CFCA_SignFile_GM(null, null, param2, param3, param4, param5);
                                Console.WriteLine(result);
                            }
                            else
                            {
                                Console.WriteLine("接收到的参数数量: " + args.Length);
                                Console.WriteLine("Incorrect number of parameters for CFCA_SignFile_GM.");
                            }
                            break;

                        // Expects seven arguments. args[5] is registered below as a result path,
                        // and args[6] is both shown on the key as the generated file name and
                        // passed to the final sign call.
                        case "CFCA_AUSign_2HASH_FILE":
                            if (args.Length == 7)
                            {
                                param1 = args[2];
                                param2 = args[3];
                                param3 = args[4];
                                var resultPath = args[5];
                                var fileName = args[6];

                                ConcreteSignerHandle sp = new ConcreteSignerHandle();
                                Encoding encoding = AppEnvironment.TextEncoding;

                                string outfileSign = "path/to/your/file";
                                // Execute throws if a certificate check fails, and the outer catch
                                // reports it. It returns false when no certificate was chosen.
                                // Otherwise OpId now holds the chosen subject.
                                bool isexist = sp.Execute(outfileSign);
                                if (!isexist)
                                {
                                    Console.WriteLine("-999");
                                    break;
                                }

                                string opid = sp.OpId;
                                // Passes the subject chosen through CAPICOM to the component's
                                // certificate selection.
                                signData.CFCA_SelectUseCerts(true, opid);

                                // Each display block is two type digits, then the content's
                                // GB18030 byte length as ten zero-padded digits, then the content.
                                // For example, a 50-byte body under type 21 becomes '21' +
                                // '0000000050' + body.
                                string tbsFormat = "11{0}{1}";
                                string tbsData1Format = "21{0}{1}";
                                string tbsData2Format = "22{0}{1}230000000000";

                                // The XML lists the fields the key displays: the certificate
                                // subject, the generated file name from args[6] and a fixed prompt
                                // line.
                                string tbsData1 = "<?xml version=\"1.0\" encoding=\"gb18030\"?><TradeData><field name=\"证书ID\" value=\"{0}\" DisplayOnScreen=\"TRUE\"/><field name=\"生成文件名\" value=\"{1}\" DisplayOnScreen=\"TRUE\"/><field name=\"\" value=\"请留意U盾的提示\" DisplayOnScreen=\"TRUE\"/></TradeData>";
                                tbsData1 = string.Format(tbsData1, opid, fileName);
                                // Lengths are byte counts in GB18030, not character counts, so a
                                // Chinese character adds two or four bytes.
                                int byteCount = encoding.GetByteCount(tbsData1);
                                tbsData1Format = string.Format(tbsData1Format, byteCount.ToString("D10"), tbsData1);

                                string tbsData2 = "确认交易，请按OK键。";
                                byteCount = encoding.GetByteCount(tbsData2);
                                tbsData2Format = string.Format(tbsData2Format, byteCount.ToString("D10"), tbsData2);

                                // Outer block 11 wraps blocks 21 and 22 together. Its length
                                // therefore includes their type and length headers and the tail
                                // fixed in tbsData2Format.
                                string tbsTempData = string.Format("{0}{1}", tbsData1Format, tbsData2Format);
                                byteCount = encoding.GetByteCount(tbsTempData);
                                string tbsData = string.Format(tbsFormat, byteCount.ToString("D10"), tbsTempData);

                                //设置TBS数据列表
                                int ret = signData.CFCA_SetSignInfo_2HASH(tbsData, 1, 0);
                                //设置结果保存路径
                                string dataFile = Path.GetTempFileName();
                                // The temp file and args[5] are registered under the same option,
                                // at indexes 0 and 1.
                                ret = signData.CFCA_SetSignInfo_2HASH(dataFile, 3, 0);
                                ret = signData.CFCA_SetSignInfo_2HASH(resultPath, 3, 1);
                                // This boolean alone decides the printed code: 0 on success, -999
                                // otherwise.
                                bool signed = signData.CFCA_AUSign_2HASH_FILE(1, fileName);
                                File.Delete(dataFile);

                                if (signed)
                                {
                                    Console.WriteLine("0");
                                }
                                else
                                {
                                    Console.WriteLine("-999");
                                }
                            }
                            else
                            {
                                // A wrong argument count prints the same -999 as a failed
                                // signature.
                                Console.WriteLine("-999");
                            }
                            break;

                        default:
                            Console.WriteLine("Unknown command.");
                            break;
                    }
                }
                else
                {
                    Console.WriteLine("No command provided.");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"errorMsg: {ex.Message}");
            }
        }
    }

    class Signer
    {
        public Signer()
        {

        }
    }
}

/// <summary>
/// The serial counter lives in the executable's own config file, so every ID method shares it, and
/// it persists between runs.
/// </summary>
public class AppEnvironment
{
    /// <summary>
    /// GB18030 is the encoding Main uses for the byte-length prefixes of the display message.
    /// </summary>
    public static readonly Encoding TextEncoding = Encoding.GetEncoding("GB18030");

    /// <summary>
    /// Every read under 999 also writes: it loads and saves the config. On a new day it stores the date, sets
    /// Serial to 1 and returns 0. On the same day it returns the stored Serial and stores Serial+1
    /// while the value is under 999, so reads give 0, 1, 2 and so on, then 999 repeatedly. An
    /// unparseable Serial counts as 0, and a missing Date or Serial key throws.
    /// </summary>
    public static int AppSerialNumber
    {
        get
        {
            // 取得应用程序的日期缓存，如果是当天则自行编号
            Configuration config = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
            string sDate = config.AppSettings.Settings["Date"].Value;
            int index;
            string sNow = DateTime.Now.ToString("yyyy-MM-dd");
            if (sNow != sDate)
            {
                config.AppSettings.Settings["Date"].Value = sNow;
                config.AppSettings.Settings["Serial"].Value = "1";
                index = 0;
            }
            else
            {
                string temp = config.AppSettings.Settings["Serial"].Value;
                int.TryParse(temp, out index);
                if (index < 999)
                {
                    config.AppSettings.Settings["Serial"].Value = (index + 1).ToString("G");
                }
            }
            // At 999 nothing changed, and Mono saves an unchanged config as an empty one.
            if (index < 999)
            {
                config.Save( );
            }
            return index;
        }
    }

    #region =====报文清单编号的格式方法=======================

    /// <summary>
    /// A 24-character agentNo gives agentNo-yyyyMMdd-200-NNN, where NNN is the serial padded to
    /// three digits, e.g. 007. Any other length concatenates agentNo, the date and the padded
    /// serial. Each call consumes one serial.
    /// </summary>
    public static string GetSendID(string agentNo)
    {
        string time = DateTime.Now.ToString("yyyyMMdd");
        if (agentNo.Length == 24)
        {
            return string.Format("{0}-{1}-200-{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
        else
        {
            return string.Format("{0}{1}{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
    }

    /// <summary>
    /// Same as GetSendID(agentNo), except that a 24-character agentNo gets code 210 when isTwoOther
    /// is true. The flag has no effect for other lengths.
    /// </summary>
    public static string GetSendID(string agentNo, bool isTwoOther)
    {
        string time = DateTime.Now.ToString("yyyyMMdd");
        if (agentNo.Length == 24)
        {
            if (isTwoOther)
            {
                return string.Format("{0}-{1}-210-{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
            }
            else
            {
                return string.Format("{0}-{1}-200-{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
            }
        }
        else
        {
            return string.Format("{0}{1}{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
    }

    /// <summary>
    /// Code 213 sits before the serial for a 24-character agentNo and after it for other lengths.
    /// </summary>
    public static string GetSaveSendID(string agentNo)
    {
        string time = DateTime.Now.ToString("yyyyMMdd");

        if (agentNo.Length == 24)
        {
            return string.Format("{0}-{1}-213-{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
        else
        {
            return string.Format("{0}{1}{2}213", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
    }

    /// <summary>
    /// Same layout as GetSaveSendID, with code 214.
    /// </summary>
    public static string GetDepositSendID(string agentNo)
    {
        string time = DateTime.Now.ToString("yyyyMMdd");

        if (agentNo.Length == 24)
        {
            return string.Format("{0}-{1}-214-{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
        else
        {
            return string.Format("{0}{1}{2}214", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
    }

    /// <summary>
    /// Same layout as GetSaveSendID, with code 216.
    /// </summary>
    public static string GetPensionSendID(string agentNo)
    {
        string time = DateTime.Now.ToString("yyyyMMdd");

        if (agentNo.Length == 24)
        {
            return string.Format("{0}-{1}-216-{2}", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
        else
        {
            return string.Format("{0}{1}{2}216", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
        }
    }

    /// <summary>
    /// The format does not depend on agentNo's length: code 217 is always appended after the padded
    /// serial.
    /// </summary>
    public static string GetPersonalWalletSendID(string agentNo)
    {
        string time = DateTime.Now.ToString("yyyyMMdd");
        return string.Format("{0}{1}{2}217", agentNo, time, AppSerialNumber.ToString( ).PadLeft(3, '0'));
    }
    #endregion

    /// <summary>
    /// 供开发者使用的功能
    /// </summary>
    public static bool IsDevelopping
    {
        // Re-reads the config on each access. It returns true only for the exact lowercase value
        // "true", and false when the key is absent.
        get
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
            if (config.AppSettings.Settings["IsDevelopping"] != null)
            {
                return config.AppSettings.Settings["IsDevelopping"].Value == "true";
            }

            return false;
        }
    }
}
