/*
 * Converts between bytes and chars one to one. Each byte becomes the char with the same code from
 * 0 to 255, and each char is cut to its low 8 bits, so text outside that range does not
 * round-trip.
 */
using System;
using System.Windows.Forms;

namespace Pixel.Server.Utils
{
    public sealed class Conv
    {
        public static char[] ByteArrayToCharArray(byte[] data)
        {
            char[] outArr = new char[data.Length];
            Array.Copy(data, outArr, data.Length);
            return outArr;
        }

        public static string ByteArrayToString(byte[] data)
        {
            return new string(ByteArrayToCharArray(data));
        }

        public static byte[] CharArrayToByteArray(char[] data)
        {
            byte[] b = new byte[data.Length];
            for (int k = 0; k < data.Length; k++)
                b[k] = (byte)data[k];
            return b;
        }

        public static byte[] StringToByteArray(string data)
        {
            return CharArrayToByteArray(data.ToCharArray());
        }
    }
}
