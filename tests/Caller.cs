using System;
using Stockpile.Common.Generate;

/// <summary>
/// A short caller of the program's public helpers, run by the tests as an exe of its own, since
/// those helpers read the running exe's config and folder.
/// </summary>
static class Caller
{
    static void Main(string[] args)
    {
        switch (args[0])
        {
            case "RegService":
                RegService.RegSgn( );
                RegService.RegZip( );
                break;
            case "IsDevelopping":
                Console.WriteLine(AppEnvironment.IsDevelopping);
                break;
            case "AppSerialNumber":
                Console.WriteLine(AppEnvironment.AppSerialNumber);
                break;
            default:
                Console.WriteLine(AppEnvironment.GetSendID(args[0]));
                Console.WriteLine(AppEnvironment.GetSendID(args[0], true));
                Console.WriteLine(AppEnvironment.GetSaveSendID(args[0]));
                Console.WriteLine(AppEnvironment.GetDepositSendID(args[0]));
                Console.WriteLine(AppEnvironment.GetPensionSendID(args[0]));
                Console.WriteLine(AppEnvironment.GetPersonalWalletSendID(args[0]));
                break;
        }
    }
}
