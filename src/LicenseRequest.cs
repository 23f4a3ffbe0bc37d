/*
 * Builds a machine fingerprint and turns it into an encrypted, text-safe license request.
 * NewRequest fills the private byte list with a leading byte and then tagged records: the raw
 * SMBIOS table, the registry MachineGuid, product-activation values found under SYSTEM\WPA, and
 * one record per physical-style network adapter. ToString later encrypts that list in 64-byte
 * chunks under a fixed RSA public key and emits one Base64 line per chunk. Only the SMBIOS step
 * catches its own exceptions; registry failures propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace License
{
    class LicenseRequest
    {
        /// <summary>
        /// Tag byte written first in each record so the reader can tell which layout follows; the
        /// values are cast to byte and appended directly to the list.
        /// </summary>
        internal enum InfoParts : byte
        { 
            NetworkAdapterInfo = 1,
            OSSignature = 2,
            OSProductID = 3,
            OSSignatureVista = 4,
            OSCryptoID = 5,
            BiosRawTable = 6,
        }

        /// <summary>
        /// Win32 firmware-table query: called once with a null buffer and zero size it returns the
        /// byte count needed, and called again with a buffer of that size it fills it.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern UInt32 GetSystemFirmwareTable(UInt32 FirmwareTableProviderSignature, UInt32 FirmwareTableID, [Out] IntPtr pFirmwareTableBuffer, UInt32 BufferSize);

        /// <summary>
        /// Private, so instances come only from NewRequest, which guarantees the list starts with
        /// its leading byte.
        /// </summary>
        LicenseRequest()
        {
        }

        /// <summary>
        /// Accumulates the plain request bytes in record order; only NewRequest appends to it and
        /// only ToString reads it.
        /// </summary>
        List<byte> Builder = new List<byte>();

        /// <summary>
        /// Encrypts the collected bytes and returns them as newline-separated Base64 lines, one per
        /// chunk; calling it twice gives different text for the same data because PKCS#1 v1.5
        /// padding is random.
        /// </summary>
        public override string ToString()
        {
            // A 128-byte modulus with PKCS#1 v1.5 padding can encrypt at most 117 bytes per call,
            // so 64-byte chunks always fit.
            const int DataSectionLength = 64;

            var rsa = new RSACryptoServiceProvider();
            // Keeps the imported public key out of the machine's key container so nothing is left
            // behind after the call.
            rsa.PersistKeyInCsp = false;
            // Big-endian bytes of the public exponent 65537.
            var Exponent = new byte[] { 0x1, 0, 0x1 };
            
            // Stand-in server key (see README): the licensing server's own 1024-bit public key modulus goes here.
            byte[]  Modulus = new byte[]
            {
                0xbb, 0x97, 0x44, 0x95, 0xa7, 0xdf, 0xfd, 0x18, 0x6d, 0xf5, 0xb7, 0xb0, 0x64, 0x34, 0xb2, 0x38,
                0x1c, 0x64, 0x5c, 0xb6, 0x3f, 0xca, 0xfc, 0x2a, 0x67, 0x7b, 0x52, 0xea, 0xd7, 0x40, 0xfc, 0x5b,
                0x71, 0xd6, 0xad, 0x77, 0x21, 0xe6, 0x8c, 0xd3, 0x5f, 0xd8, 0xe2, 0xc1, 0xbb, 0xad, 0x1f, 0xa2,
                0x23, 0x67, 0x45, 0xcc, 0x07, 0x90, 0xf9, 0x52, 0xc8, 0xf9, 0x6e, 0xf6, 0x73, 0xd9, 0x41, 0x84,
                0x03, 0x1d, 0xf3, 0xb1, 0x3e, 0xaa, 0x16, 0x1c, 0x38, 0x67, 0xf5, 0x91, 0xc2, 0x5e, 0xba, 0x74,
                0xca, 0x08, 0x46, 0x21, 0x34, 0xcd, 0x97, 0xc9, 0xb9, 0xe7, 0xff, 0x30, 0xdb, 0x4d, 0x10, 0x84,
                0xf2, 0xcf, 0x12, 0x35, 0x8a, 0x6b, 0x61, 0x67, 0x60, 0xae, 0x8c, 0x86, 0x9b, 0x1a, 0x89, 0x91,
                0xb8, 0x67, 0x96, 0xd1, 0x70, 0xd6, 0x5a, 0x1f, 0x5e, 0xf6, 0x93, 0x1f, 0xa7, 0x80, 0xf0, 0x35
            };

            var keyInfo = new RSAParameters();
            keyInfo.Modulus = Modulus;
            keyInfo.Exponent = Exponent;
            // Only the public half is imported, so this object can encrypt but never decrypt the
            // request.
            rsa.ImportParameters(
                keyInfo
                );
            var all = Builder.ToArray();               
            var builder = new StringBuilder();
            // With 150 collected bytes the loop runs for offsets 0, 64 and 128, giving chunk sizes
            // 64, 64 and 22 and three Base64 lines of 172 characters each, since every ciphertext
            // is 128 bytes; an empty list yields an empty string.
            for (int Block = 0; Block < all.Length; Block += DataSectionLength)
            {
                int size = all.Length - Block;
                if (size > DataSectionLength)
                    size = DataSectionLength;
                var data = new byte[size];
                Buffer.BlockCopy(all, Block, data, 0, size);
                builder.AppendLine(Convert.ToBase64String(rsa.Encrypt(data, false)));

            }
            return builder.ToString();
        }

        /// <summary>
        /// Collects the fingerprint in a fixed order (SMBIOS, MachineGuid, WPA subkeys in registry
        /// enumeration order, then network adapters) and returns the filled request; the adapter
        /// list is read early but appended last.
        /// </summary>
        public static LicenseRequest NewRequest()
        {
            // Local constant, so the console tracing below only runs if this line is edited.
            bool isDebugEnabled = false;
            if (isDebugEnabled)
            {
                Console.WriteLine("Creating new request...");
                Console.WriteLine();
            }
            var result = new LicenseRequest();
            // Leading byte that precedes every record in every request.
            result.Builder.Add((byte)1);
            if (isDebugEnabled)
            {
                Console.WriteLine();
                Console.Write("\t Step 1");
            }

            byte[] firmwareTableBuffer = null;
            uint maxSize = 0;

            try
            {
                // Sizing call; a return of zero means no table is available, and then no BIOS
                // record is written at all.
                maxSize = LicenseRequest.GetSystemFirmwareTable(
                                1381190978u, //'RSMB': raw SMBIOS data
                                0u,
                                IntPtr.Zero,
                                0u
                                );
                if (maxSize != 0)
                {
                    // Unmanaged buffer sized from the first call; it is freed only after its bytes
                    // are copied into the managed array below.
                    var buffer = Marshal.AllocHGlobal((int)maxSize);
                    LicenseRequest.GetSystemFirmwareTable(
                               1381190978u, //'RSMB': raw SMBIOS data
                               0u,
                               buffer,
                               maxSize
                               );
                    if (isDebugEnabled)
                    {
                        Console.Write(" " + Marshal.ReadByte(buffer, 1).ToString());
                        Console.Write(" " + Marshal.ReadByte(buffer, 2).ToString());
                        Console.Write(" " + Marshal.ReadByte(buffer, 3).ToString());
                        Console.Write(" " + Marshal.ReadInt32(buffer, 4).ToString());
                    }
                    // Copies byte by byte from unmanaged memory so the record can be added to the
                    // managed list.
                    firmwareTableBuffer = new byte[maxSize];
                    for (int i = 0; i < firmwareTableBuffer.Length; i++)
                        firmwareTableBuffer[i] = Marshal.ReadByte(buffer, i);
                    result.Builder.Add((byte)LicenseRequest.InfoParts.BiosRawTable);
                    // Length is written as two bytes, high byte first: a size of 0x0A3C is written
                    // as 0x0A then 0x3C, followed by the table bytes.
                    result.Builder.Add((byte)(maxSize >> 8));
                    result.Builder.Add((byte)(maxSize & 0xff));
                    result.Builder.AddRange(firmwareTableBuffer);
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
                // Any failure while reading firmware only prints and leaves the request without a
                // BIOS record; later steps still run.
                Console.WriteLine(e.ToString());
            }


            if (isDebugEnabled)
            {
                Console.WriteLine(" " + maxSize);
                Console.WriteLine();
                Console.Write("\t Step 2");
            }

            // Snapshot of adapters taken here, though its records are appended only after the
            // registry records.
            var netItfs = NetworkInterface.GetAllNetworkInterfaces();

            if (isDebugEnabled)
            {
                Console.WriteLine();
                Console.Write("\t Step 3");
            }

            // Opened read-only; disposed in the finally block whether or not a record was written.
            var regHardware = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            try
            {
                // The empty-string default plus the length check means a missing or empty value
                // adds no record; a present value becomes tag, one length byte, then the UTF-8
                // bytes.
                var winid = regHardware.GetValue(@"MachineGuid", "") as string;
                if (winid != null && winid.Length > 0)
                {
                    var winIdData = ASCIIEncoding.UTF8.GetBytes(winid);
                    result.Builder.Add((byte)LicenseRequest.InfoParts.OSCryptoID);
                    result.Builder.Add((byte)winIdData.Length);
                    result.Builder.AddRange(winIdData);
                }

            }
            finally
            {
                if (regHardware != null)
                    regHardware.Dispose();
            }

            if (isDebugEnabled)
            {
                Console.WriteLine();
                Console.Write("\t Step 4");
            }

            // Each subkey of SYSTEM\WPA is checked by name prefix, case-insensitively, and can
            // contribute at most one record of the matching type.
            var regWPA = Registry.LocalMachine.OpenSubKey(@"SYSTEM\WPA", false);
            try
            {
                var keys = regWPA.GetSubKeyNames();
                foreach (var key in keys)
                {
                    if (isDebugEnabled)
                    {
                        Console.Write('.');
                    }
                    if (key.StartsWith("SigningHash", StringComparison.OrdinalIgnoreCase))
                    {
                        RegistryKey regSign = regWPA.OpenSubKey(key);
                        try
                        {
                            // A missing value returns the empty array, so the length check skips
                            // it; a present value becomes tag, one length byte and the raw bytes.
                            var sign = (byte[])regSign.GetValue("SigningHashData", new byte[0]);
                            if (sign != null && sign.Length > 0)
                            {
                                result.Builder.Add((byte)LicenseRequest.InfoParts.OSSignature);
                                result.Builder.Add((byte)sign.Length);
                                result.Builder.AddRange(sign);
                            }
                        }
                        finally
                        {
                            if (regSign != null)
                                regSign.Dispose();
                        }
                    }
                    else
                    {
                        if (key.StartsWith("8DEC0AF1-0341-4b93-85CD-72606C2DF94C", StringComparison.OrdinalIgnoreCase))
                        {
                            RegistryKey regSign = regWPA.OpenSubKey(key);
                            try
                            {
                                // Passing null reads the subkey's default (unnamed) value, handled
                                // the same way as the signing hash above.
                                var sign = (byte[])regSign.GetValue(null, new byte[0]);
                                if (sign != null && sign.Length > 0)
                                {
                                    result.Builder.Add((byte)LicenseRequest.InfoParts.OSSignatureVista);
                                    result.Builder.Add((byte)sign.Length);
                                    result.Builder.AddRange(sign);
                                }
                            }
                            finally
                            {
                                if (regSign != null)
                                    regSign.Dispose();
                            }
                        }
                        else
                        {
                            if (key.StartsWith("Key-", StringComparison.OrdinalIgnoreCase))
                            {
                                RegistryKey regSign = regWPA.OpenSubKey(key);
                                try
                                {
                                    // Missing ProductID and DigitalProductID default to empty, and
                                    // the record is written when at least one of them has data, so
                                    // either part may be zero-length.
                                    var productId = ASCIIEncoding.UTF8.GetBytes((string)regSign.GetValue("ProductID", ""));
                                    var productKey = (byte[])regSign.GetValue("DigitalProductID", new byte[0]);
                                    if (productId.Length > 0 || productKey.Length > 0)
                                    {
                                        result.Builder.Add((byte)LicenseRequest.InfoParts.OSProductID);
                                        result.Builder.Add((byte)productId.Length);
                                        result.Builder.AddRange(productId);
                                        // Unlike the one-byte ProductID length, the binary key
                                        // length uses two bytes, high byte first.
                                        result.Builder.Add((byte)(productKey.Length >> 8));
                                        result.Builder.Add((byte)(productKey.Length & 0xff));
                                        result.Builder.AddRange(productKey);
                                    }
                                }
                                finally
                                {
                                    if (regSign != null)
                                        regSign.Dispose();
                                }
                            }
                        }
                    }
                }

            }
            finally
            {
                if (regWPA != null)
                    regWPA.Dispose();
            }

            if (isDebugEnabled)
            {
                Console.WriteLine();
                Console.Write("\t Step 5");
            }
                      
            foreach (var itf in netItfs)
            {
                if (isDebugEnabled)
                {
                    Console.Write('.');
                }
                // Only these adapter types are included; loopback, tunnel and other types add
                // nothing.
                if (
                    (itf.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                    (itf.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx) ||
                    (itf.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) ||
                    (itf.NetworkInterfaceType == NetworkInterfaceType.Fddi) ||
                    (itf.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) ||
                    (itf.NetworkInterfaceType == NetworkInterfaceType.TokenRing) ||
                    (itf.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                   )
                {
                    var mac = itf.GetPhysicalAddress().GetAddressBytes();
                    if (mac != null)
                    {
                        var id = ASCIIEncoding.UTF8.GetBytes(itf.Id);
                        var name = ASCIIEncoding.UTF8.GetBytes(itf.Name);
                        result.Builder.Add((byte)LicenseRequest.InfoParts.NetworkAdapterInfo);
                        // The interface-type enum value is stored in one byte after the tag,
                        // followed by three length-prefixed fields: MAC address, adapter Id and
                        // display name.
                        result.Builder.Add((byte)((int)itf.NetworkInterfaceType & 0xff));
                        result.Builder.Add((byte)(mac.Length));
                        result.Builder.AddRange(mac);
                        result.Builder.Add((byte)(id.Length));
                        result.Builder.AddRange(id);
                        result.Builder.Add((byte)(name.Length));
                        result.Builder.AddRange(name);
                    }
                }
            }
            // The request holds only plain bytes at this point; encryption happens when ToString
            // is called.
            return result;
        }

    }
}
