/*
 * Hands the first argument as the PaDok executable and the second as the command file to
 * CallPadok's asynchronous call, then prints the returned error code and text.
 */
using System;
using FENMETRO.CallPadokNET;

namespace FENMETRO.CallPadokExample
{
    class Program
    {
        // mono CallPadokExample.exe <padok exe> <command file>
        static void Main(string[] args)
        {
            ExecCmdRetAsync rc = new CallPadok().ExecuteCommandFileAsync(args[0], args[1], false);
            Console.WriteLine("ErrorCode: {0}", rc.ErrorCode);
            Console.WriteLine("ErrorText: {0}", rc.ErrorText);
        }
    }
}
