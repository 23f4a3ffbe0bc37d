// Stand-in for Microsoft.JScript's GlobalObject: only escape, the one member the program calls.
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        const string Unescaped = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789@*_+-./";

        public static string escape(string str)
        {
            var builder = new StringBuilder();
            foreach (var c in str)
            {
                if (Unescaped.IndexOf(c) >= 0)
                    builder.Append(c);
                else if (c < 256)
                    builder.AppendFormat("%{0:X2}", (int)c);
                else
                    builder.AppendFormat("%u{0:X4}", (int)c);
            }
            return builder.ToString();
        }
    }
}
