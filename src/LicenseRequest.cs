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
        internal enum InfoParts : byte
        { 
            NetworkAdapterInfo = 1,
            OSSignature = 2,
            OSProductID = 3,
            OSSignatureVista = 4,
            OSCryptoID = 5,
            BiosRawTable = 6,
        }

        [DllImport("kernel32.dll")]
        static extern UInt32 GetSystemFirmwareTable(UInt32 FirmwareTableProviderSignature, UInt32 FirmwareTableID, [Out] IntPtr pFirmwareTableBuffer, UInt32 BufferSize);

        LicenseRequest()
        {
        }

        List<byte> Builder = new List<byte>();

        public override string ToString()
        {
            const int DataSectionLength = 64;

            var rsa = new RSACryptoServiceProvider();
            rsa.PersistKeyInCsp = false;
            var Exponent = new byte[] { 0x1, 0, 0x1 };
            
            // Placeholder: the licensing server's 1024-bit public key modulus goes here.
            byte[]  Modulus = new byte[128];

            var keyInfo = new RSAParameters();
            keyInfo.Modulus = Modulus;
            keyInfo.Exponent = Exponent;
            rsa.ImportParameters(
                keyInfo
                );
            var all = Builder.ToArray();               
            var builder = new StringBuilder();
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

        public static LicenseRequest NewRequest()
        {
            bool isDebugEnabled = false;
            if (isDebugEnabled)
            {
                Console.WriteLine("Creating new request...");
                Console.WriteLine();
            }
            var result = new LicenseRequest();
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
                maxSize = LicenseRequest.GetSystemFirmwareTable(
                                1381190978u, //ACPI RSPD
                                0u,
                                IntPtr.Zero,
                                0u
                                );
                if (maxSize != 0)
                {
                    var buffer = Marshal.AllocHGlobal((int)maxSize);
                    LicenseRequest.GetSystemFirmwareTable(
                               1381190978u, //ACPI RSPD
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
                    firmwareTableBuffer = new byte[maxSize];
                    for (int i = 0; i < firmwareTableBuffer.Length; i++)
                        firmwareTableBuffer[i] = Marshal.ReadByte(buffer, i);
                    result.Builder.Add((byte)LicenseRequest.InfoParts.BiosRawTable);
                    result.Builder.Add((byte)(maxSize >> 8));
                    result.Builder.Add((byte)(maxSize & 0xff));
                    result.Builder.AddRange(firmwareTableBuffer);
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }


            if (isDebugEnabled)
            {
                Console.WriteLine(" " + maxSize);
                Console.WriteLine();
                Console.Write("\t Step 2");
            }

            var netItfs = NetworkInterface.GetAllNetworkInterfaces();

            if (isDebugEnabled)
            {
                Console.WriteLine();
                Console.Write("\t Step 3");
            }

            var regHardware = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            try
            {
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
                                    var productId = ASCIIEncoding.UTF8.GetBytes((string)regSign.GetValue("ProductID", ""));
                                    var productKey = (byte[])regSign.GetValue("DigitalProductID", new byte[0]);
                                    if (productId.Length > 0 || productKey.Length > 0)
                                    {
                                        result.Builder.Add((byte)LicenseRequest.InfoParts.OSProductID);
                                        result.Builder.Add((byte)productId.Length);
                                        result.Builder.AddRange(productId);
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
            return result;
        }

    }
}
