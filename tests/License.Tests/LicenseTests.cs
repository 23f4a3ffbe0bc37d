/*
 * Integration tests that run License.exe under mono as a child process in a fresh temporary
 * directory and check its exit code and console output. A class fixture starts the licensing
 * server once for the test class. Each online test points License.exe at that server with -h. The
 * server refuses every request and reports the query and body length, so the tests read what was
 * sent from the "Refused:" text in License.exe's output. The offline test instead decrypts the
 * printed lines with the RSA key in ServerKey.xml and splits the plaintext into tagged parts with
 * Parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace License.Tests
{
    // Starts the licensing server stand-in on a free loopback port for the tests of the online jobs.
    public class ServerFixture : IDisposable
    {
        readonly Process server;

        public ServerFixture()
        {
            // Binding port 0 lets the system pick a free loopback port. The listener is stopped
            // right away so the server process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Host = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("mono", "\"" + LicenseTests.InBin("LicensingServer.exe") + "\" http://" + Host + "/")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            server = Process.Start(info);
            // Reading the first line blocks until the server has started listening, so no test
            // connects too early.
            Assert.StartsWith("Listening on", server.StandardOutput.ReadLine());
        }

        public string Host { get; }

        public void Dispose()
        {
            // The server loops forever and never exits on its own, so it has to be killed.
            server.Kill();
            server.Dispose();
        }
    }

    public class LicenseTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly string host;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random directory,
        /// and Dispose deletes it with all its contents.
        /// </summary>
        readonly string workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LicenseTests(ServerFixture fixture)
        {
            host = fixture.Host;
            Directory.CreateDirectory(workDir);
        }

        public void Dispose()
        {
            Directory.Delete(workDir, true);
        }

        internal static string InBin(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        // Runs License.exe under mono as a user does, with the registry and kernel32 stand-ins.
        (int Code, string Output) Run(string args, string input = "", string registry = null, string smbios = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + InBin("License.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workDir,
            };
            // By default this points at the bin folder's registry.
            // EmptyRegistryStoreEndsTheProgram passes the empty workDir instead.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry ?? InBin("registry");
            info.EnvironmentVariables["LD_PRELOAD"] = InBin("kernel32.so");
            info.EnvironmentVariables["SMBIOS_TABLE"] = smbios ?? "";
            using (var process = Process.Start(info))
            {
                // Closing stdin after the given text means License.exe reaches end of input
                // instead of waiting on the pipe for more.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Output is read asynchronously before waiting, so a full pipe buffer cannot stall
                // the child while WaitForExit blocks.
                var output = process.StandardOutput.ReadToEndAsync();
                // Mono's shutdown now and then waits for a parked thread pool worker, up to a minute.
                if (!process.WaitForExit(90000))
                {
                    process.Kill();
                    Assert.Fail("License.exe did not end; it printed: " + output.Result);
                }
                return (process.ExitCode, output.Result);
            }
        }

        void WriteLicense(string source)
        {
            // The tests expect ABC123 to be sent as the license id. The source attribute is either
            // empty or a hex-encoded expiry date.
            File.WriteAllText(Path.Combine(workDir, "CrAppServer.exe.lic"),
                "<License><ReqId>ABC123</ReqId><authorizationCode source=\"" + source + "\" /></License>");
        }

        // Splits the decrypted request into its parts: tag, then the fields the tag holds.
        static Dictionary<byte, byte[][]> Parts(byte[] all)
        {
            var parts = new Dictionary<byte, byte[][]>();
            // Starts at 1 and so skips the first byte, which the test checks separately.
            var at = 1;
            Func<int, byte[]> take = length =>
            {
                var bytes = all.Skip(at).Take(length).ToArray();
                at += length;
                return bytes;
            };
            while (at < all.Length)
            {
                var tag = all[at++];
                switch (tag)
                {
                    // Tag 1 skips one byte, then holds three fields, each with a one-byte length.
                    // A repeated tag replaces the earlier entry.
                    case 1:
                        at++;
                        parts[tag] = new[] { take(all[at++]), take(all[at++]), take(all[at++]) };
                        break;
                    case 3:
                        // Array elements are evaluated left to right, so each length is read right
                        // where the previous field ended. A two-byte length is big-endian: bytes
                        // 0x01 0x02 give 258.
                        parts[tag] = new[] { take(all[at++]), take((all[at++] << 8) | all[at++]) };
                        break;
                    case 6:
                        parts[tag] = new[] { take((all[at++] << 8) | all[at++]) };
                        break;
                    default:
                        parts[tag] = new[] { take(all[at++]) };
                        break;
                }
            }
            return parts;
        }

        [Fact]
        public void RequestIsPrintedEncryptedWithTheServerKey()
        {
            var table = new byte[] { 127, 4, 0xff, 0xfe, 0, 0 };
            var tableFile = Path.Combine(workDir, "smbios.bin");
            File.WriteAllBytes(tableFile, table);

            var result = Run("-r", smbios: tableFile);

            Assert.Equal(0, result.Code);
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(InBin("ServerKey.xml")));
            // Each non-empty line is one base64 RSA block, decrypted with PKCS#1 v1.5 padding
            // (false means no OAEP). The decrypted blocks are joined in order.
            var all = result.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(line => rsa.Decrypt(Convert.FromBase64String(line), false)).ToArray();
            Assert.Equal(1, all[0]);
            var parts = Parts(all);
            // After four skipped bytes, the tag-6 field must hold the table length as BitConverter
            // gives it (four bytes in machine byte order) followed by the table bytes.
            Assert.Equal(BitConverter.GetBytes(table.Length).Concat(table), parts[6][0].Skip(4));
            Assert.Equal("3f2a9c61-7d4e-4b8a-9e05-c1d2b7a46f10", Encoding.UTF8.GetString(parts[5][0]));
            Assert.Equal("SigningHashData stand-in", Encoding.UTF8.GetString(parts[2][0]));
            Assert.Equal("Vista signature stand-in", Encoding.UTF8.GetString(parts[4][0]));
            Assert.Equal("00330-80000-00000-AA123", Encoding.UTF8.GetString(parts[3][0]));
            Assert.Equal("DigitalProductID stand-in", Encoding.UTF8.GetString(parts[3][1]));
            // Only the presence of tag 1 is checked, not its contents.
            Assert.True(parts.ContainsKey(1), "no network adapter in the request");
        }

        [Fact]
        public void EmptyRegistryStoreEndsTheProgram()
        {
            var result = Run("-r", registry: workDir);

            Assert.Equal(11, result.Code);
            Assert.EndsWith("Unable to access configuration store\n", result.Output);
        }

        [Fact]
        public void NewLicenseAsksAgainForAnEmptyNameAndAnUnreadableDistributor()
        {
            // Input lines in order: an empty name (asked again), Acme, abc (asked again), then 92.
            // So each prompt appears exactly twice.
            var result = Run("-h " + host, "\nAcme\nabc\n92\n");

            Assert.Equal(8, result.Code);
            Assert.Equal(2, result.Output.Split(new[] { "Please enter the name of the customer: " }, StringSplitOptions.None).Length - 1);
            Assert.Equal(2, result.Output.Split(new[] { "Please enter the distributor code or press ENTER: " }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Requesting new license id\nRefused: distri=92; description=Acme; body ", result.Output);
        }

        [Fact]
        public void DistributorCodeFailingItsCheckIsAskedForAgain()
        {
            // The code 24 is rejected, and the empty answer to the re-prompt leaves distri empty.
            // The name words are joined with a leading space, giving " Acme Corp".
            var failing = Run("-h " + host + " -d 24 Acme Corp", "\n");
            var passing = Run("-h " + host + " -d 92 Acme Corp");

            Assert.Contains("Please enter the distributor code or press ENTER: ", failing.Output);
            Assert.Contains("Refused: distri=; description= Acme Corp;", failing.Output);
            Assert.DoesNotContain("Please enter", passing.Output);
            Assert.Contains("Refused: distri=92; description= Acme Corp;", passing.Output);
        }

        [Fact]
        public void RenewalSendsTheLicenseId()
        {
            WriteLicense("");

            var result = Run("-h " + host);

            Assert.Equal(8, result.Code);
            Assert.Contains("Requesting renewal for license id ABC123\nRefused: __reqid=ABC123; body ", result.Output);
        }

        [Fact]
        public void RenewalWaitsUntilTheLicenseIsDue()
        {
            var expiry = DateTime.Now.AddDays(10);
            // Year as three hex digits, month as one (12 gives C), day as unpadded hex.
            WriteLicense(expiry.Year.ToString("X3") + expiry.Month.ToString("X1") + expiry.Day.ToString("X"));

            // The license runs out in ten days. The test expects -5 to report "Too early to renew"
            // and -20 to go on to the renewal request.
            var early = Run("-h " + host + " -5");
            var due = Run("-h " + host + " -20");

            Assert.Equal((0, "Too early to renew\n"), early);
            Assert.Equal(8, due.Code);
            Assert.Contains("Refused: __reqid=ABC123;", due.Output);
        }

        [Fact]
        public void OverwriteAsksForConfirmation()
        {
            WriteLicense("");

            // Answering N ends with code 99. With -y no input is read, and the output shows Y as
            // the answer.
            var refused = Run("-h " + host + " -n", "N\n");
            var confirmed = Run("-h " + host + " -n -y -d 92 Acme");

            Assert.Equal((99, "Found existing license id ABC123, confirm overwrite (Y)? Request aborted by user\n"), refused);
            Assert.Equal(8, confirmed.Code);
            Assert.Contains("confirm overwrite (Y)? Y\nRequesting new license id\nRefused: distri=92; description= Acme; body ", confirmed.Output);
        }

        [Fact]
        public void MultiLicensePostsTheIniFile()
        {
            File.WriteAllText(Path.Combine(workDir, "site.ini"), "[License]\nCount=3\n");

            var result = Run("-h " + host + " -i site.ini -d 92 Acme");

            Assert.Equal(8, result.Code);
            // The body is the ini file's bytes: "[License]\n" is 10 and "Count=3\n" is 8, giving
            // 18.
            Assert.Contains("Refused: distri=92; description= Acme; body 18 bytes", result.Output);
        }

        [Fact]
        public void NameValueArgumentsJoinTheQuery()
        {
            WriteLicense("");

            var result = Run("-h " + host + " --site=north --seats=4");

            // The name=value pairs reach the query in the order given, ahead of __reqid.
            Assert.Contains("Refused: site=north; seats=4; __reqid=ABC123;", result.Output);
        }
    }
}
