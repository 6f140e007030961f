/*
 * SoftHsm creates a throwaway SoftHSM2 token in its own temporary folder. It points the
 * process-wide SOFTHSM2_CONF variable at that folder and initialises the token with softhsm2-util.
 * It then writes the PFX's private key to a PKCS#8 PEM file and imports it with a fixed label and
 * id. Afterwards it logs in through Pkcs11Interop and stores the certificate under that same label
 * and id, so the key and certificate on the token pair up. Because the variable is shared by the
 * whole process, it follows the last instance constructed. Dispose deletes the folder and the
 * token with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Xunit;

namespace Torbenix.Tests.DigitalSigning
{
    /// <summary>
    /// A SoftHSM2 token (Debian softhsm2) in a temporary folder, holding one RSA key and its certificate
    /// (label "signer", id 01), imported from a PFX.
    /// </summary>
    public sealed class SoftHsm : IDisposable
    {
        public const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        public const string Label = "Torbenix", Pin = "5678", KeyLabel = "signer", KeyId = "01";
        /// <summary>
        /// A new GUID per instance keeps each token in its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N"));

        public SoftHsm(byte[] pfx, string password)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "tokens"));
            var config = Path.Combine(_folder, "softhsm2.conf");
            File.WriteAllText(config, $"directories.tokendir = {_folder}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", config);
            // "--free" initialises the first free slot. The SO PIN is fixed at 1234.
            Util($"--init-token --free --label {Label} --so-pin 1234 --pin {Pin}");

            Pkcs12Store store;
            using (var stream = new MemoryStream(pfx))
                store = new Pkcs12Store(stream, password.ToCharArray());
            string alias = null;
            // When several entries hold a key, the last one found wins.
            foreach (string a in store.Aliases)
                if (store.IsKeyEntry(a)) alias = a;
            var key = Path.Combine(_folder, "key.pem");
            // The key is written to disk as unencrypted PEM so that softhsm2-util can import it.
            using (var writer = new StreamWriter(key))
                new PemWriter(writer).WriteObject(new Pkcs8Generator(store.GetKey(alias).Key));
            Util($"--import {key} --token {Label} --label {KeyLabel} --id {KeyId} --pin {Pin}");

            X509Certificate certificate = store.GetCertificate(alias).Certificate;
            var factories = new Pkcs11InteropFactories();
            // The library is loaded only after the token exists, and the first slot reporting a
            // token is used.
            using (var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.MultiThreaded))
            using (var session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadWrite))
            {
                session.Login(CKU.CKU_USER, Pin);
                var attribute = factories.ObjectAttributeFactory;
                session.CreateObject(new List<IObjectAttribute>
                {
                    attribute.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), attribute.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                    attribute.Create(CKA.CKA_TOKEN, true), attribute.Create(CKA.CKA_LABEL, KeyLabel),
                    attribute.Create(CKA.CKA_ID, ConvertUtils.HexStringToBytes(KeyId)),
                    attribute.Create(CKA.CKA_SUBJECT, certificate.SubjectDN.GetDerEncoded()), attribute.Create(CKA.CKA_VALUE, certificate.GetEncoded())
                });
                session.Logout();
            }
        }

        private static void Util(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("softhsm2-util", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Stdout is read asynchronously while stderr is read to the end. Neither pipe can
                // then fill up and stall the child process.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                // The helper waits at most 30 seconds. On failure, the exit code message includes
                // both output streams.
                Assert.True(process.WaitForExit(30000), "softhsm2-util " + arguments);
                Assert.True(process.ExitCode == 0, "softhsm2-util " + arguments + ": " + output.Result + error);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
