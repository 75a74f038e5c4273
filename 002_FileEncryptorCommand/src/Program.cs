/*
 * Runs encrypt or decrypt from the path in args[1] to the path in args[2], depending on args[0].
 */
using System;

namespace FileEncryptor_Command
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Any other first word does nothing. Missing arguments throw and are reported
                // below.
                if (args[0].ToLower() == "encrypt")
                {
                    EncryptUtil.EncryptFile(args[1],args[2]);
                }
                else if (args[0].ToLower() == "decrypt")
                {
                    EncryptUtil.DecryptFile(args[1], args[2]);
                }
            }
            catch
            {
                Console.WriteLine("Error, please check file and path");
                Environment.ExitCode = 1;
            }
            
        }
    }
}
