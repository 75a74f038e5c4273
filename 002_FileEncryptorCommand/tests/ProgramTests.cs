/*
 * Runs the FileEncryptorCommand program's entry point in-process against files in a per-test
 * temporary directory and checks its console output and the files it writes. Tests cover a round
 * trip, a tampered encrypted file, and a missing input or missing arguments. Success is shown by
 * empty output; failure by the fixed error message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace FileEncryptor_Command.Tests
{
    public class ProgramTests
    {
        const string Error = "Error, please check file and path";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own fresh
        /// directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        // Runs the encryptor's Main as the command line does and returns what it printed.
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // The argument array is wrapped as the single parameter of the static Main, hence
                // the null target.
                Assembly.Load("FileEncryptorCommand").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so a throwing Main does not leave Console redirected for
                // later tests.
                Console.SetOut(previous);
            }
            // Trim drops the trailing newline, letting a silent success compare equal to "".
            return output.ToString().Trim();
        }

        string PathOf(string name) => Path.Combine(dir, name);

        [Fact]
        public void EncryptThenDecryptGivesThePaddedOriginal()
        {
            byte[] plain = Encoding.ASCII.GetBytes("first line\r\nsecond line\r\n");
            File.WriteAllBytes(PathOf("in.txt"), plain);

            Assert.Equal("", Run("ENCRYPT", PathOf("in.txt"), PathOf("enc.txt")));
            Assert.Equal("", Run("decrypt", PathOf("enc.txt"), PathOf("out.txt")));

            string encrypted = File.ReadAllText(PathOf("enc.txt"));
            Assert.Matches("^[0-9A-F]+$", encrypted);
            Assert.DoesNotContain("second line", encrypted);
            Assert.DoesNotContain(Convert.ToHexString(Encoding.ASCII.GetBytes("second line")), encrypted);
            // The 25 input bytes (12 plus 13) gain 7 spaces to reach 32.
            byte[] expected = plain.Concat(Enumerable.Repeat((byte)0x20, 32 - plain.Length)).ToArray();
            Assert.Equal(expected, File.ReadAllBytes(PathOf("out.txt")));
        }

        [Fact]
        public void AChangedHexDigitIsRefused()
        {
            File.WriteAllText(PathOf("in.txt"), "0123456789");
            Run("encrypt", PathOf("in.txt"), PathOf("enc.txt"));
            char[] text = File.ReadAllText(PathOf("enc.txt")).ToCharArray();
            // Either replacement is still a hex digit, so the text stays valid hex.
            text[10] = text[10] == '0' ? '1' : '0';
            File.WriteAllText(PathOf("enc.txt"), new string(text));

            Assert.Equal(Error, Run("decrypt", PathOf("enc.txt"), PathOf("out.txt")));
        }

        [Fact]
        public void AMissingFileOrNoArgumentsPrintTheError()
        {
            Assert.Equal(Error, Run("encrypt", PathOf("missing.txt"), PathOf("enc.txt")));
            Assert.Equal(Error, Run());
        }
    }
}
