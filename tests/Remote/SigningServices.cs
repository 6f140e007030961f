using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Xunit;

namespace Torbenix.Tests.Remote
{
    /// <summary>
    /// Runs stubs/SigningServices (built with the solution) for the named services on free loopback ports;
    /// Where is its where.json: addresses, files and passwords.
    /// </summary>
    public sealed class SigningServices : IDisposable
    {
        private readonly Process _process;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "signing-services-" + Guid.NewGuid().ToString("N"));
        public readonly JObject Where;

        public SigningServices(params string[] services)
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Torbenix.slnx")))
                root = root.Parent;
            var server = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "SigningServices", "bin"), "SigningServices.dll", SearchOption.AllDirectories)
                .OrderBy(File.GetLastWriteTimeUtc).Last();
            var ports = services.ToDictionary(s => s, s => TestSocketClient.FreePort());
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" \"{_folder}\" " + string.Join(" ", ports.Select(p => p.Key + "=" + p.Value)))
                { UseShellExecute = false });
            foreach (var port in ports.Values)
                TestSocketClient.WaitForListener(port, 60000);
            Where = JObject.Parse(File.ReadAllText(Path.Combine(_folder, "where.json")));
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit(5000);
            Directory.Delete(_folder, true);
        }

        /// <summary>A one-page PDF without content.</summary>
        public static byte[] MinimalPdf()
        {
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >>" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>Checks the last signature of the PDF against the bytes its ByteRange covers; returns the signer.</summary>
        public static X509Certificate AssertSigned(byte[] pdf)
        {
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            var range = Regex.Matches(text, @"/ByteRange\s*\[\s*0\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Cast<Match>().Last().Groups;
            int b = int.Parse(range[1].Value), c = int.Parse(range[2].Value), d = int.Parse(range[3].Value);
            var cms = new CmsSignedData(new CmsProcessableByteArray(pdf.Take(b).Concat(pdf.Skip(c).Take(d)).ToArray()), Hex.Decode(text.Substring(b + 1, c - b - 2)));
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            var certificate = cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<X509Certificate>().Single();
            Assert.True(signer.Verify(certificate));
            Assert.Equal(pdf.Length, c + d);
            return certificate;
        }
    }
}
