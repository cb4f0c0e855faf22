/*
 * Scrambles and restores bytes by position. Byte i is combined with key character i modulo the key
 * length: XOR then subtract on encoding, add then XOR on decoding, so decoding with the same key
 * restores the input. GetKeyList builds random keys from lower-case letters, upper-case letters
 * and digits using the cryptographic generator. The array and string overloads differ only in how
 * the key is passed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RoboSimUpdate
{
    internal class EncryptAndDecode
    {
        public static char[] GetKeyList(int length = 0)
        {
            // Table order is indices 0-25 a-z, 26-51 A-Z and 52-61 0-9, each filled by offset from
            // the first letter or digit of its group.
            var keyList = new char[62];
            for (var i = 0; i < 26; i++)
            {
                if (i == 0)
                {
                    keyList[i] = 'a';
                    keyList[i + 26] = 'A';
                }
                else
                {
                    keyList[i] = (char) (keyList[0] + i);
                    keyList[i + 26] = (char) (keyList[26] + i);
                }
            }

            for (var i = 52; i < 62; i++)
            {
                if (i == 52)
                    keyList[i] = '0';
                else
                    keyList[i] = (char) (keyList[52] + i - 52);
            }

            // A length of 0 picks a random length from 10 to 19.
            if (length == 0)
            {
                length = 10 + NextRandom(10);
            }

            var result = new char[length];
            for (var i = 0; i < length; i++)
            {
                result[i] = keyList[NextRandom(61)];
            }

            return result;
        }

        /// <summary>
        /// Draws four fresh random bytes per call, reads them as an unsigned int and reduces modulo
        /// maxExclusive, giving 0 to maxExclusive-1; a maxExclusive of 0 throws
        /// DivideByZeroException.
        /// </summary>
        private static int NextRandom(int maxExclusive)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return (int) (BitConverter.ToUInt32(bytes, 0) % (uint) maxExclusive);
        }


        public static byte[] SetEncryptorBytes(byte[] bs, char[] KeyList)
        {
            var encodeData = new byte[bs.Length];
            for (var i = 0; i < bs.Length; i++)
            {
                encodeData[i] = SetEncryptorByte(i, bs[i], KeyList);
            }

            return encodeData;
        }

        public static byte[] SetEncryptorBytes2(byte[] bs, string KeyStr)
        {
            var list = KeyStr.ToCharArray();
            var encodeData = new byte[bs.Length];
            for (var i = 0; i < bs.Length; i++)
            {
                encodeData[i] = SetEncryptorByte(i, bs[i], list);
            }

            return encodeData;
        }


        public static byte[] GetDecryptionBytes(byte[] bs, char[] KeyList)
        {
            var resultBytes = new byte[bs.Length];
            for (var i = 0; i < bs.Length; i++)
            {
                resultBytes[i] = GetDecryptionByte(i, bs[i], KeyList);
            }

            return resultBytes;
        }

        public static byte[] GetDecryptionBytes2(byte[] bs, string KeyStr)
        {
            var list = KeyStr.ToCharArray();
            var encodeData = new byte[bs.Length];
            for (var i = 0; i < bs.Length; i++)
            {
                encodeData[i] = GetDecryptionByte(i, bs[i], list);
            }

            return encodeData;
        }

        public static byte[] GetDecryptionBytes(byte[] bs, string keyString)
        {
            var resultBytes = new byte[bs.Length];
            for (var i = 0; i < bs.Length; i++)
            {
                resultBytes[i] = GetDecryptionByte(i, bs[i], keyString);
            }

            return resultBytes;
        }

        /// <summary>
        /// Example with key char 'a' (97) and data 65: 65 XOR 97 = 32, then 32 - 97 = -65,
        /// truncated to 191. An empty key throws DivideByZeroException from the modulo.
        /// </summary>
        public static byte SetEncryptorByte(int offest, byte data, char[] KeyList)
        {
            return (byte)((data ^ KeyList[offest % KeyList.Length]) - KeyList[offest % KeyList.Length]);
        }

        /// <summary>
        /// Inverse of SetEncryptorByte: 191 + 97 = 288, then 288 XOR 97 = 321, truncated to 65.
        /// After the cast only the low byte of each key char matters, so any key char round-trips.
        /// </summary>
        public static byte GetDecryptionByte(int offest, byte data, char[] KeyList)
        {
            return (byte)((data + KeyList[offest % KeyList.Length]) ^ KeyList[offest % KeyList.Length]);
        }

        /// <summary>
        /// Same arithmetic as the char[] overload, indexing the string directly.
        /// </summary>
        public static byte GetDecryptionByte(int offest, byte data, string KeyList)
        {
            return (byte)((data + KeyList[offest % KeyList.Length]) ^ KeyList[offest % KeyList.Length]);
        }
    }
}
