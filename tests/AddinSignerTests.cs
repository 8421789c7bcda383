/*
 * Tests the key and signing tool end to end by starting the built program as a separate dotnet
 * process inside a fresh temporary folder. Each test checks what the tool prints and the files it
 * writes there. Key generation has to run before signing, because signing reads the private key
 * file that generation writes. Signatures are then checked with the matching public key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace RentaZo.Addins.Signer.Tests
{
    public class AddinSignerTests
    {
        /// <summary>
        /// The tool's own assembly, which the signing test also copies in as the file to sign.
        /// </summary>
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "RentaZo.AddinSigner.dll");

        /// <summary>
        /// Each test gets its own empty folder, since xUnit creates a new class instance for every
        /// test.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        // Starts the built program as a user does, in the test's own folder, with its input redirected:
        // Console.ReadKey() then throws after the message is printed instead of waiting for a key.
        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Program);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using Process process = Process.Start(start);
            process.StandardInput.Close();
            // Standard output is read to its end before WaitForExit, so the call returns
            // everything the tool printed.
            string output = process.StandardOutput.ReadToEnd();
            // Standard error is drained and discarded, because only standard output is checked.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private string Read(string fileName) => File.ReadAllText(Path.Combine(folder, fileName));

        /// <summary>
        /// Returns null when the element is absent, which is how the public key is shown to lack D.
        /// </summary>
        private static string Element(string keyXml, string name) => XElement.Parse(keyXml).Element(name)?.Value;

        [Fact]
        public void GenerateWritesPublicKeyAndPrivateKeyOfOnePair()
        {
            Run("-g", "Prefix");

            string publicKey = Read("PrefixPublicKey.xml");
            string privateKey = Read("PrefixPrivatePublicKey.xml");
            Assert.Null(Element(publicKey, "D"));
            Assert.NotNull(Element(privateKey, "D"));
            Assert.Equal(Element(privateKey, "Modulus"), Element(publicKey, "Modulus"));
            // A 256-byte modulus means a 2048-bit key.
            Assert.Equal(256, Convert.FromBase64String(Element(publicKey, "Modulus")).Length);
        }

        /// <summary>
        /// -s must write only Addin.kgsign and -t only Addin.skgsign, so each case also checks that
        /// the other file is absent.
        /// </summary>
        [Theory]
        [InlineData("-s", "Addin.kgsign", "Addin.skgsign")]
        [InlineData("-t", "Addin.skgsign", "Addin.kgsign")]
        public void SignWritesSignatureThatThePublicKeyVerifies(string option, string signatureFile, string otherFile)
        {
            Run("-g", "Prefix");
            byte[] assembly = File.ReadAllBytes(Program);
            File.WriteAllBytes(Path.Combine(folder, "Addin.dll"), assembly);

            Assert.Contains("The file was signed successfully.", Run(option, "Addin.dll", "PrefixPrivatePublicKey.xml"));

            using RSA rsa = RSA.Create();
            rsa.FromXmlString(Read("PrefixPublicKey.xml"));
            byte[] signature = Convert.FromBase64String(Read(signatureFile));
            // The signature must verify over the raw assembly bytes with SHA-1 and PKCS#1 v1.5
            // padding.
            Assert.True(rsa.VerifyData(assembly, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            Assert.False(File.Exists(Path.Combine(folder, otherFile)));
        }

        [Fact]
        public void SignReportsMissingArgumentsAndFilesAndWritesNoSignature()
        {
            // Both files exist, so each later call fails only on the one missing argument or file.
            File.WriteAllText(Path.Combine(folder, "Addin.dll"), "assembly");
            File.WriteAllText(Path.Combine(folder, "Key.xml"), "key");

            Assert.Contains("path of the private key file should be provided as the third argument", Run("-s", "Addin.dll"));
            Assert.Contains("The given assembly does not exist.", Run("-s", "Missing.dll", "Key.xml"));
            Assert.Contains("The key file does not exist.", Run("-s", "Addin.dll", "Missing.xml"));
            Assert.Empty(Directory.GetFiles(folder, "*.kgsign"));
        }

        [Theory]
        [InlineData("This tool is for generating private and public keys for signing assemblies.")]
        [InlineData("The second input argument, the nameprefix of the key files is required for key generation.", "-g")]
        [InlineData("Unexpected input argument.", "-x")]
        public void PrintsItsMessageBeforeWaitingForAKey(string message, params string[] args)
        {
            Assert.Contains(message, Run(args));
        }
    }
}
