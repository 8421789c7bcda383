/*
 * A console tool that makes RSA key pairs and signs assembly files with them. The first argument
 * picks the mode: "-g" writes a 2048-bit key pair as two XML files, while "-s" and "-t" both go
 * through DoSign and differ only in the extension of the signature file. DoSign reads the whole
 * assembly, hashes it with SHA1, signs the hash with the key from the XML file, and checks that
 * signature again before writing it. The signature is written as Base64 text next to the assembly.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RentaZo.Addins.Signer
{
    internal class AddinSigner
    {
        /// <summary>
        /// args[0] is the mode switch already consumed by Main, so the assembly path is args[1] and
        /// the key file path is args[2]; serverAddin picks the ".skgsign" extension over ".kgsign".
        /// </summary>
        internal static void DoSign(string[] args, bool serverAddin)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Path of the assembly to be signed should be provided as the second input argument, and path of the private key file should be provided as the third argument.");
                return;
            }

            string assemblyPath = args[1];
            if (!File.Exists(assemblyPath))
            {
                Console.WriteLine("The given assembly does not exist.");
                return;
            }

            // Holds the unsigned file contents, read once and hashed by both the signing and the
            // checking step below.
            byte[] signedBytes = null;
            try
            {
                signedBytes = File.ReadAllBytes(assemblyPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Some error occured while reading the assembly.");
                Console.WriteLine("------------------");
                Console.WriteLine(ex.Message);
                Console.WriteLine("------------------");
                Console.WriteLine(ex.StackTrace);
                return;
            }

            string keyFilePath = args[2];
            if (!File.Exists(keyFilePath))
            {
                Console.WriteLine("The key file does not exist.");
                return;
            }

            byte[] hash = null;
            byte[] signedHashValue = null;
            string keyXML = null;
            using (RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider())
            {
                using (StreamReader keyFileReader = new StreamReader(keyFilePath))
                {
                    keyXML = keyFileReader.ReadToEnd();
                }
                // SignHash needs the private parameters, so the key file must be a
                // "PrivatePublicKey.xml" written by -g, not the public-only file.
                rsaCryptoServiceProvider.FromXmlString(keyXML);

                SHA1 sha1 = SHA1.Create();

                hash = sha1.ComputeHash(signedBytes);

#pragma warning disable SYSLIB0027
                signedHashValue = rsaCryptoServiceProvider.SignHash(hash,
                CryptoConfig.MapNameToOID("SHA1"));
#pragma warning restore SYSLIB0027
            }

            byte[] StoredHashValue = null;
            // A second provider loaded from the same XML hashes the bytes again and verifies the
            // new signature; if that fails, DoSign returns and no signature file is written.
            using (RSACryptoServiceProvider testCryptoServiceProvider = new RSACryptoServiceProvider())
            {
                testCryptoServiceProvider.FromXmlString(keyXML);

                SHA1 sha1 = SHA1.Create();
                StoredHashValue = sha1.ComputeHash(signedBytes);

#pragma warning disable SYSLIB0027
                bool checkValue = testCryptoServiceProvider.VerifyHash(StoredHashValue, CryptoConfig.MapNameToOID("SHA1"), signedHashValue);
#pragma warning restore SYSLIB0027
                if (!checkValue)
                {
                    Console.WriteLine("The check of the signiture failed.");
                    return;
                }
            }

            // Base64 turns every 3 bytes, rounded up, into 4 chars. For example, with a 2048-bit
            // key from -g the signature is 256 bytes, giving ceil(85.33) = 86 groups and 344 chars
            // with padding, so the array exactly fits the output.
            char[] base64Signature = new char[(int)(Math.Ceiling(signedHashValue.Length / 3.0) * 4)];
            Convert.ToBase64CharArray(signedHashValue, 0, signedHashValue.Length, base64Signature, 0);

            try
            {
                // The signature path is the assembly's directory plus its name without extension.
                // For example, "bin/MyAddin.dll" becomes the full path of "bin/MyAddin" with the
                // suffix added below. A bare file name has an empty directory and resolves against
                // the current directory.
                string fullPathOfSignatureFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assemblyPath), Path.GetFileNameWithoutExtension(assemblyPath)));
                if (!serverAddin)
                {
                    fullPathOfSignatureFile += ".kgsign";
                }
                else
                {
                    fullPathOfSignatureFile += ".skgsign";
                }

                using (StreamWriter outputFile = new StreamWriter(fullPathOfSignatureFile))
                {
                    outputFile.Write(base64Signature);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Some error occurred while writing the signature file.");
                Console.WriteLine("------------------");
                Console.WriteLine(ex.Message);
                Console.WriteLine("------------------");
                Console.WriteLine(ex.StackTrace);
                return;
            }

            Console.WriteLine("The file was signed successfully.");
        }

        internal static void Main(string[] args)
        {
            // With no arguments, the help text is printed and ReadKey waits for a key press before
            // exiting.
            if (args.Length == 0)
            {
                Console.WriteLine("This tool is for generating private and public keys for signing assemblies.");
                Console.WriteLine();
                Console.WriteLine("Arguments:");
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("-g FileNamePrefix");
                Console.WriteLine();
                Console.WriteLine("Generates two xml files. <FileNamePrefix>PublicKey.xml contains the public RSA key.    <FileNamePrefix>PrivatePublicKey.xml contains the public and private RSA keys.\r\n\r\nSample usage: RentaZo.AddinSigner.exe  -g MyCompany.RentaZoAddin");
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("-s AssemblyPath PrivateKeyFilePath");
                Console.WriteLine();
                Console.WriteLine("Generates a signature file (<AssemblyName>.kgsign) aside the the assembly found at <AssemblyPath> using the private RSA key stored in the file at <PrivateKeyFilePath>. The filepaths can be absolute or relative.\r\n\r\nSample usage: RentaZo.AddinSigner.exe  -s MyCompany.RentaZoAddin.dll MyCompany.RentaZoAddinPrivatePublicKey.xml");

                Console.ReadKey();
                return;
            }

            switch (args[0])
            {
                // "-g" only checks its prefix argument and then breaks out of the switch to reach
                // key generation below; every other case returns inside the switch.
                case "-g":
                    if (args.Length < 2)
                    {
                        Console.WriteLine("The second input argument, the nameprefix of the key files is required for key generation.");
                        Console.ReadKey();
                        return;
                    }
                    break;
                case "-s":
                    DoSign(args, false);
                    return;
                case "-t":
                    DoSign(args, true);
                    return;
                default:
                    Console.WriteLine("Unexpected input argument.");
                    Console.ReadKey();
                    return;
            }

            StreamWriter sw;
            try
            {
                // Both files come from one provider, so the public key and the private key always
                // belong to the same pair.
                using (RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(2048))
                {
                    string publicKeyXML = rsaCryptoServiceProvider.ToXmlString(false);
                    // The prefix is joined to the name with no separator. For example,
                    // "MyCompany.Addin" gives "MyCompany.AddinPublicKey.xml".
                    sw = new StreamWriter(args[1] + "PublicKey.xml");
                    sw.Write(publicKeyXML);
                    sw.Close();
                    // Passing true includes the private parameters, so this file is the one that
                    // DoSign needs as its key file.
                    string publicPrivateKeyXML = rsaCryptoServiceProvider.ToXmlString(true);
                    sw = new StreamWriter(args[1] + "PrivatePublicKey.xml");
                    sw.Write(publicPrivateKeyXML);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // A failure while writing either file lands here. The public file may already
                // exist at that point, because it is closed before the second file is opened.
                Console.WriteLine("Some error occured while generating the key files.");
                Console.WriteLine("------------------");
                Console.WriteLine(ex.Message);
                Console.WriteLine("------------------");
                Console.WriteLine(ex.StackTrace);
                Console.ReadKey();
            }
        }
    }
}
