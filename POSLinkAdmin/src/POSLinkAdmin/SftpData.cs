/*
 * Decrypts a hex string into SFTP connection fields. Unpack calls TdesDecrypt, which turns hex
 * into bytes, decrypts them with Triple DES in CBC mode, trims trailing zero bytes and decodes the
 * result as ISO-8859-1. Unpack then splits the text on character 0x1E and assigns six fields in
 * order. It returns 0 on success and -1 if any step throws.
 */
using System.Security.Cryptography;
using POSLinkCommon;
using System.Text;
using System;

namespace POSLinkAdmin
{
	internal class SftpData
	{
		internal SftpData()
		{
			Url = "";
			Port = "";
			Path = "";
			UserName = "";
			Password = "";
			Sn = "";
		}

		internal int Unpack(string data)
		{
			string[] decrypted;
			try
			{
				// The decrypted text is split on 0x1E, and the parts map by position to Url, Port,
				// Path, UserName, Password and Sn.
				decrypted = TdesDecrypt(data, HexStrToBytes("<TDES_KEY_HEX>"), HexStrToBytes("0000000000000000")).Split((char)(0x1E));
				decrypted = Common.FillStringArray(decrypted, 6);
				Url = decrypted[0];
				Port = decrypted[1];
				Path = decrypted[2];
				UserName = decrypted[3];
				Password = decrypted[4];
				Sn = decrypted[5];
			}
			catch (Exception)
			{
				// Fields assigned before the failing step keep their new values, so a -1 result
				// can leave the object partly updated.
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// Decrypt a string by TDES.
		/// </summary>
		/// <param name="strString">string to be decrypted</param>
		/// <param name="strKey">key</param>
		/// <param name="iv">initial vector</param>
		/// <returns>decrypted string</returns>
		internal string TdesDecrypt(string strString, byte[] strKey, byte[] iv)
		{
			TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
			ICryptoTransform ct;
			byte[] inputByteArray;
			byte[] result = new byte[0];

			// Initialize an encryption object.
			des.Key = strKey;
			des.Mode = CipherMode.CBC;
			des.KeySize = 128;
			des.Padding = PaddingMode.Zeros;
			// The key and IV are passed to CreateDecryptor directly, so the decryptor uses strKey.
			ct = des.CreateDecryptor(strKey, iv);

			// Decrypt
			try
			{
				inputByteArray = HexStrToBytes(strString);
				result = ct.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);
				result = RemoveUnuseZeros(result);
			}
			catch (Exception)
			{
				// A decryption failure yields an empty string rather than an exception.
				return "";
			}

			return System.Text.Encoding.GetEncoding("iso-8859-1").GetString(result);
		}

		internal byte[] HexStrToBytes(string hexStr)
		{
			int n;
			byte[] rBytes;
			int i;
			int c;

			// An odd-length string drops its last character; for example, "ABC" gives one byte,
			// 0xAB. A non-hex pair makes Convert.ToInt32 throw.
			n = hexStr.Length / 2;
			rBytes = new byte[n];

			for (i = 0; i < n; i++)
			{
				c = Convert.ToInt32(hexStr.Substring(i * 2, 2), 16);
				rBytes[i] = (byte)c;
			}

			return rBytes;
		}

		internal byte[] RemoveUnuseZeros(byte[] msg)
		{
			int length;
			int index;
			byte[] rMsg;
			int i;

			length = msg.Length;
			// If the first byte is zero, an empty array is returned. Otherwise trailing zeros are
			// cut, so {0x41,0x42,0,0} becomes {0x41,0x42}.
			if (length == 0 || msg[0] == 0)
			{
				return new byte[0];
			}

			index = 0;
			for (i = length - 1; i >= 0; i--)
			{
				if (msg[i] != 0)
				{
					index = i + 1;
					break;
				}
			}

			rMsg = new byte[index];
			for (i = 0; i < index; i++)
			{
				rMsg[i] = msg[i];
			}

			return rMsg;
		}

		internal string Url { get; set; }
		internal string Port { get; set; }
		internal string Path { get; set; }
		internal string UserName { get; set; }
		internal string Password { get; set; }
		internal string Sn { get; set; }
	}
}
