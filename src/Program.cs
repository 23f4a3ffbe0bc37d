/*
 * Command-line client that requests or renews a license file over HTTP. Main parses options, reads
 * the request id and expiry stamp from an existing license file, builds a hardware request through
 * LicenseRequest.NewRequest (or streams an ini file instead), and POSTs it to a server URL with
 * query parameters for renewal or for a new customer. A 200 response body is written as the new
 * license file; with no URL the encrypted request is printed to the console instead. The integer
 * return value is the process exit code.
 */
using System;
using System.Text;
using System.Net;
using Microsoft.JScript;
using System.IO;
using System.Xml;
using System.Threading;

namespace License
{
    class Program
    {
        /// <summary>
        /// Exit codes: 0 for a written license, a printed request or a too-early renewal; 1 for an
        /// unexpected error; 8 for an HTTP error; 9 when the response was not 200 or the file could
        /// not be written; 11 when no request could be built; 99 when the user refuses an
        /// overwrite.
        /// </summary>
        static int Main(string[] args)
        {
            bool reset = false;
            string URL = null;
            string content = null;
            string server = "licensing.belnolia.net";
            string outputFile = null;
            string libelle = "";
            bool autoconfirm = false;
            string multiLicFirstIni = null;
            int renew = -1;
            DateTime licStamp = DateTime.MinValue;
            string distributor = "";
            int dist = -1;
            // Stops the client from sending an Expect: 100-continue header, so the POST body is
            // sent without waiting for an interim reply.
            ServicePointManager.Expect100Continue = false;
            // Options start with '-' or '/' and are matched by their first letter
            // case-insensitively, so "-renew" and "/R" both act as -r; any other argument is
            // appended to the customer name.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Length > 0 && (args[i][0] == '-' || args[i][0] == '/'))
                {
                    // Clears server, URL and output file, so unless a later -f or -h supplies one,
                    // no URL exists and the request is printed instead of sent.
                    if (args[i].Substring(1).StartsWith("r", StringComparison.OrdinalIgnoreCase))
                    {
                        reset = true;
                        server = null;
                        URL = null;
                        outputFile = null;
                    }
                    // The -r and -n checks are separate from the chain below, so these letters
                    // also reach its final branch, where parsing "r" fails and resets renew to -1.
                    if (args[i].Substring(1).StartsWith("n", StringComparison.OrdinalIgnoreCase))
                    {
                        reset = true;
                    }

                    if (args[i].Substring(1).StartsWith("y", StringComparison.OrdinalIgnoreCase))
                    {
                        autoconfirm = true;
                    }
                    else if (args[i].Substring(1).StartsWith("f", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the next argument as the URL unless it is missing or looks like an
                        // option; then the default URL is used and i is stepped back so that
                        // option is parsed on the next pass.
                        if (++i < args.Length && args[i][0] != '-' && args[i][0] != '/')
                        {
                            URL = args[i];
                        }
                        else
                        {
                            URL = "http://licensing.belnolia.net/Request.ashx";
                            i--;
                        }
                    }
                    else if (args[i].Substring(1).StartsWith("h", StringComparison.OrdinalIgnoreCase))
                    {
                        if (++i < args.Length && args[i][0] != '-' && args[i][0] != '/')
                        {
                            server = args[i];
                        }
                        else
                        {
                            server = "";
                            i--;
                        }
                    }
                    else if (args[i].Substring(1).StartsWith("t", StringComparison.OrdinalIgnoreCase))
                    {
                        if (++i < args.Length)
                        {
                            outputFile = args[i];
                        }
                    }
                    else if (args[i].Substring(1).StartsWith("d", StringComparison.OrdinalIgnoreCase))
                    {
                        if (++i < args.Length)
                        {
                            distributor = args[i];
                        }
                    }
                    else if (args[i].Substring(1).StartsWith("-", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each "--name=value" argument adds to the query string: the first gives
                        // "?name=value", later ones append "&name=value".
                        if (content != null)
                            content += '&';
                        else
                            content = "?";
                        content += args[i].Substring(2);
                    }
                    else if (args[i].Substring(1).StartsWith("i", StringComparison.OrdinalIgnoreCase))
                    {
                        if (++i < args.Length && args[i][0] != '-' && args[i][0] != '/')
                        {
                            multiLicFirstIni = args[i];
                        }
                    }
                    else
                    {
                        // Any unmatched option is read as a renewal window in days: "-30" sets
                        // renew to 30, while a non-number sets -1, which turns the renewal check
                        // off.
                        int val;
                        if (!int.TryParse(args[i].Substring(1), out val))
                            val = -1;
                        renew = val;
                    }
                }
                else
                {
                    // Every plain argument is prefixed with a space, so arguments "A" and "B" give
                    // " A B".
                    libelle = libelle + " " + args[i];
                }

            }
            // Stays 9 unless the license file is written, so a non-200 response or ten failed
            // writes return 9.
            int result = 9;
            // The URL is built from the server only when -f gave none and -r has not nulled the
            // server.
            if (URL == null && server != null)
                URL = "http://" + server + "/Request.ashx";

            string oldReg = null;
            // An output path is chosen only when a URL exists: the ini file's base name plus
            // ".lic", or the fixed file name otherwise.
            if (outputFile == null && URL != null)
            {
                if (multiLicFirstIni != null)
                {
                    outputFile = Path.GetFileNameWithoutExtension(multiLicFirstIni) + ".lic";
                }
                else
                {
                    outputFile = @"CrAppServer.exe.lic";
                }
            }
            try
            {
                // File.Exists returns false for a null path, so a missing or unset output file
                // forces reset and a new-license request.
                if (File.Exists(outputFile))
                {
                    // Up to 100 attempts 10 ms apart, because any exception (file locked, bad XML,
                    // missing ReqId node) lands in the catch below and retries; on success the
                    // loop ends at the break.
                    for (int tryCount = 0; tryCount < 100; tryCount++)
                    {
                        try
                        {
                            using (var f = File.Open(outputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                var doc = new XmlDocument();
                                doc.Load(f);
                                // The stored request id marks this run as a renewal unless reset
                                // later clears it.
                                oldReg = doc.SelectSingleNode("//ReqId").InnerText;
                                try
                                {
                                    var ac = doc.SelectSingleNode("//authorizationCode").Attributes["source"].Value;
                                    // The source attribute encodes a date in hex: the first three
                                    // characters are the year, the fourth the month, and the rest
                                    // the day.
                                    licStamp = new DateTime(
                                        System.Convert.ToInt32(ac.Substring(0, 3), 16),
                                        System.Convert.ToInt32(ac.Substring(3, 1), 16),
                                        System.Convert.ToInt32(ac.Substring(4), 16)
                                    );
                                    // With renew 30, the run exits when the stamp is more than 30
                                    // days in the future, unless reset was requested; a failed
                                    // parse of the stamp is swallowed, so renewal proceeds.
                                    if (!reset && renew >= 0 && DateTime.Now.AddDays(renew) < licStamp)
                                    {
                                        Console.WriteLine("Too early to renew");
                                        return 0;
                                    }
                                }
                                catch { }
                                // Leaves the retry loop after one successful read, even when the
                                // stamp could not be parsed.
                                break;
                            }
                        }
                        catch
                        {
                            Thread.Sleep(10);
                        }

                    }
                }
                else
                {
                    reset = true;
                }

            }
            catch
            {
            }
            LicenseRequest req = null;
            if (multiLicFirstIni == null)
            {
                // NewRequest lets registry exceptions escape, so it is retried up to 50 times 100
                // ms apart before giving up with code 11.
                for (int tryCount = 0; tryCount < 50; tryCount++)
                {
                    try
                    {
                        req = LicenseRequest.NewRequest();
                    }
                    catch
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    break;
                }
                if (req == null)
                {
                    Console.WriteLine("Unable to access configuration store");
                    return 11;
                }
            }
            // Reset with an existing id asks before replacing it; -y answers yes automatically,
            // and any reply other than "Y" aborts with 99.
            if (reset)
            {
                if (!string.IsNullOrEmpty(oldReg))
                {
                    Console.Write("Found existing license id {0}, confirm overwrite (Y)? ", oldReg);
                    if (autoconfirm)
                    {
                        Console.WriteLine("Y");
                    }
                    else
                    {
                        if (!"Y".Equals(Console.ReadLine(), StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("Request aborted by user");
                            return 99;
                        }
                    }
                    // Clearing the id makes the send below a new-license request instead of a
                    // renewal.
                    oldReg = null;
                }
            }
            if (!string.IsNullOrEmpty(URL))
            {
                try
                {

                    // The "?" or "&" joiner depends on whether any -- options already started a
                    // query string.
                    var fullURL = URL + (content ?? "");
                    if (!string.IsNullOrEmpty(oldReg))
                    {
                        // A renewal sends only the old id as __reqid and skips the customer and
                        // distributor prompts.
                        fullURL = fullURL + (string.IsNullOrEmpty(content) ? "?" : "&") + "__reqid=" + oldReg;
                        Console.WriteLine("Requesting renewal for license id {0}", oldReg);
                    }
                    else
                    {
                        while (string.IsNullOrEmpty(libelle))
                        {
                            Console.Write("Please enter the name of the customer: ");
                            libelle = Console.ReadLine();
                        }
                        while (dist < 0)
                        {
                            // A distributor code is accepted when positive and its last digit
                            // equals the rest of the number modulo 7: 125 gives 12 % 7 = 5,
                            // matching 5, so it passes, while 123 fails.
                            if (!string.IsNullOrEmpty(distributor) && int.TryParse(distributor, out dist) && dist > 0)
                            {
                                var v1 = dist / 10;
                                var v2 = dist % 10;
                                // Reformatting from the parsed number drops leading zeros, so
                                // "0125" is sent as "125".
                                if ((v1 % 7) == v2)
                                {
                                    distributor = dist.ToString();
                                }
                                else
                                {
                                    dist = -1;
                                }
                            }
                            else
                            {
                                distributor = "";
                                dist = -1;
                            }
                            if (dist < 0)
                            {
                                Console.Write("Please enter the distributor code or press ENTER: ");
                                distributor = Console.ReadLine();
                                // An empty reply leaves the loop with an empty distributor, so the
                                // request goes out without one.
                                if (distributor == "") break;
                            }
                        }
                        // The customer name is percent-encoded with the JScript escape function;
                        // the distributor string is appended as it stands.
                        fullURL = fullURL + (string.IsNullOrEmpty(content) ? "?" : "&") + "distri=" + distributor + "&description=" + GlobalObject.escape(libelle);
                        Console.WriteLine("Requesting new license id");
                    }
                    var request = WebRequest.Create(fullURL) as HttpWebRequest;
                    // The body is written before GetResponse, so the request is only sent once the
                    // stream below is closed.
                    request.Method = "POST";
                    using (var reqStream = request.GetRequestStream())
                    {
                        // Without an ini file the body is the Base64 lines from
                        // LicenseRequest.ToString; with one, the file's raw bytes are streamed in
                        // 1 KB blocks instead.
                        if (multiLicFirstIni == null)
                        {
                            var sendData = ASCIIEncoding.UTF8.GetBytes(req.ToString());
                            reqStream.Write(sendData, 0, sendData.Length);
                        }
                        else
                        {

                            var buffer = new byte[1024];
                            var readCount = 0;
                            using (var iniStream = File.Open(multiLicFirstIni, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                while ((readCount = iniStream.Read(buffer, 0, buffer.Length)) > 0)
                                    reqStream.Write(buffer, 0, readCount);
                            } 
                        }
                    }
                    try
                    {

                        using (var response = request.GetResponse() as HttpWebResponse)
                        {

                            // Any other success status writes nothing and leaves the result at 9.
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                using (var respStream = response.GetResponseStream())
                                {
                                    for (int tryCount = 0; tryCount < 10; tryCount++)
                                    {
                                        try
                                        {

                                            // FileMode.Create replaces any existing license; up to
                                            // 10 attempts 100 ms apart, and the break after the
                                            // copy ends the loop on the first successful write.
                                            using (var f = File.Open(outputFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                            {
                                                var buffer = new byte[1000];
                                                int count;
                                                while ((count = respStream.Read(buffer, 0, buffer.Length)) > 0) f.Write(buffer, 0, count);
                                                Console.WriteLine("License updated.");
                                                result = 0;
                                                break;
                                            }
                                        }
                                        catch
                                        {
                                            Thread.Sleep(100);
                                        }
                                    }

                                }
                            }

                        }

                    }
                    catch (WebException ex)
                    {
                        // Error responses make GetResponse throw; the server's X-LicMessage header
                        // is shown when present, otherwise the exception message, and the exit
                        // code is 8.
                        if (ex.Response != null && ex.Response.Headers["X-LicMessage"] != null)
                        {
                            Console.WriteLine(ex.Response.Headers["X-LicMessage"]);
                        }
                        else
                        {
                            Console.WriteLine(ex.Message);
                        }
                        return 8;
                    }



                }
                catch ( Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return 1;
                }
            }
            else
            {
                // Without a URL, the encrypted request text is printed so it can be sent some
                // other way.
                result = 0;
                Console.WriteLine(req.ToString());
            }
            return result;
        }
    }
}
