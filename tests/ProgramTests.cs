/*
 * Runs ConsoleApplication4.exe under Mono in a home folder of its own and checks its standard
 * output, its standard error and the signature files it writes. Certificates are made for each
 * test in that home's store.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class ProgramTests
{
    private readonly Runner runner = new Runner();

    /// <summary>
    /// Checks a Base64 RSA PKCS#1 SHA-256 signature over data against the public key in the PKCS#12
    /// file, whose password is "pass".
    /// </summary>
    private static bool Verifies(string pfx, byte[] data, string signatureFile)
    {
        using (var certificate = new X509Certificate2(pfx, "pass"))
        {
            return certificate.GetRSAPublicKey().VerifyData(data, Convert.FromBase64String(File.ReadAllText(signatureFile)),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }

    /// <summary>
    /// Each row gives the whole expected standard output; the SignFile row reports 6 because the
    /// command name is counted along with its five arguments.
    /// </summary>
    [Theory]
    [InlineData("No command provided.\n")]
    [InlineData("Unknown command.\n", "CFCA_Unknown")]
    [InlineData("Missing parameter for CFCA_SetCOMType_GM_FT.\n", "CFCA_SetCOMType_GM_FT")]
    [InlineData("Missing parameter for CFCA_SetCOMType_GM_MH.\n", "CFCA_SetCOMType_GM_MH")]
    [InlineData("Missing parameter for CFCA_SetWarning_GM.\n", "CFCA_SetWarning_GM")]
    [InlineData("Missing parameter for CFCA_GetLastErrorDesc.\n", "CFCA_GetLastErrorDesc")]
    [InlineData("接收到的参数数量: 6\nIncorrect number of parameters for CFCA_SignFile_GM.\n", "CFCA_SignFile_GM", "a", "b", "c", "d", "r")]
    [InlineData("-999\n", "CFCA_AUSign_2HASH_FILE", "a", "b", "c", "d", "d", "r", "f", "g")]
    public void A_missing_or_wrong_command_prints_its_line(string expected, params string[] args)
    {
        Assert.Equal(expected, runner.Run("", args).Output);
    }

    [Theory]
    [InlineData("CFCA_SetCOMType_GM_FT")]
    [InlineData("CFCA_SetCOMType_GM_MH")]
    public void SetCOMType_prints_True(string command)
    {
        Assert.Equal("True\n", runner.Run("", command, "x").Output);
    }

    [Fact]
    public void SignFile_signs_the_file_or_tells_why_not()
    {
        string pfx = runner.AddCertificate("123456789-s-1234");
        File.WriteAllText(runner.InHome("data.txt"), "data");

        // Relative paths resolve against the working folder, which is the run's home.
        Assert.Equal("True\n", runner.Run("", "CFCA_SignFile_GM", "a", "b", "c", "d", "data.sig", "data.txt").Output);
        Assert.True(Verifies(pfx, File.ReadAllBytes(runner.InHome("data.txt")), runner.InHome("data.sig")));

        Assert.Equal("False\n", runner.Run("", "CFCA_SignFile_GM", "a", "b", "c", "d", "none.sig", "none.txt").Output);
        // A separate process prints the previous run's error, since the last error is kept in a
        // state file between runs.
        Assert.Equal("File not found: none.txt\n", runner.Run("", "CFCA_GetLastErrorDesc", "x").Output);
    }

    [Fact]
    public void AUSign_shows_the_warning_and_fields_on_the_key_and_signs_the_file()
    {
        string pfx = runner.AddCertificate("12345678901234-s-12345");
        File.WriteAllText(runner.InHome("data.txt"), "数据");
        // Setting the warning prints nothing; it is stored for the later AUSign run.
        Assert.Equal("", runner.Run("", "CFCA_SetWarning_GM", "请核对").Output);

        // The input "1" picks the first certificate in the numbered list that the selection dialog
        // prints.
        var (output, error) = runner.Run("1\n", "CFCA_AUSign_2HASH_FILE", "a", "b", "c", "d", "data.sig", "data.txt");

        Assert.Equal("0\n", output);
        // The warning comes first, then the fields shown on screen and the display text.
        Assert.Contains("请核对\n证书ID 12345678901234-s-12345\n生成文件名 data.txt\n 请留意U盾的提示\n确认交易，请按OK键。\n", error);
        Assert.True(Verifies(pfx, File.ReadAllBytes(runner.InHome("data.txt")), runner.InHome("data.sig")));
        // A missing data file prints -999 rather than False.
        Assert.Equal("-999\n", runner.Run("1\n", "CFCA_AUSign_2HASH_FILE", "a", "b", "c", "d", "none.sig", "none.txt").Output);
    }

    [Theory]
    [InlineData("123456789-x-1234", "12/31/2039", "1", "插入的证书非本业务证书，请检验后重新签名。")]
    [InlineData("123456789-s-1234", "01/01/2021", "1", "与当前系统时间相比，证书有效期已经到期了，请到银行办理证书展期。")]
    [InlineData("123456789-s-1234", "12/31/2039", "x", "选择证书失败")]
    [InlineData(null, null, "1", "证书库为空")]
    public void AUSign_refuses_a_certificate_that_fails_a_check(string subject, string notAfter, string choice, string message)
    {
        // A null subject stands for an empty store: its folder is created so the store has no
        // certificates.
        if (subject == null)
        {
            Directory.CreateDirectory(runner.InHome(".mono/certs/My"));
        }
        else
        {
            runner.AddCertificate(subject, notAfter: notAfter);
        }
        File.WriteAllText(runner.InHome("data.txt"), "data");

        var (output, error) = runner.Run(choice + "\n", "CFCA_AUSign_2HASH_FILE", "a", "b", "c", "d", "data.sig", "data.txt");

        // Nothing reaches standard output; the refusal appears only as the last errorMsg line on
        // standard error.
        Assert.Equal("", output);
        Assert.EndsWith("errorMsg: " + message + "\n", error);
    }
}
