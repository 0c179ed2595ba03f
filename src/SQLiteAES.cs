/*
 * Encrypts or decrypts, in place, every .db file under a folder tree with a Rijndael cipher, using
 * one fixed key and IV for all files. A file counts as plain when its bytes contain the SQLite 2.1
 * header text; dbEncrypt rewrites only plain files and dbDecrypt rewrites only the others. Each
 * file is read whole into memory and overwritten with the transformed bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DatabaseAdapter
{
	public class SQLiteAES
	{
		/// <summary>
		/// Encrypt
		/// </summary>
		/// <param name="UserDataRootPath"></param>
		public static void dbEncrypt(string UserDataRootPath)
		{
			DirectoryInfo pDi = new DirectoryInfo(UserDataRootPath);
			if (pDi.Exists)
			{
				//総当たりで起点以下のディレクトリを再帰的に探索します
				FileInfo[] files = pDi.GetFiles();
				// Subfolders are handled before this folder's files, and an exception from any
				// file ends the whole walk because nothing is caught.
				DirectoryInfo[] nextDirectory = pDi.GetDirectories();

				foreach (DirectoryInfo next in nextDirectory)
				{
					dbEncrypt(next.FullName);
				}

				foreach (FileInfo fi in files)
				{
					// The comparison is exact, so files ending in ".DB" or ".db3" are skipped.
					if (fi.Extension != ".db")
						continue;

					var _buf = System.IO.File.ReadAllBytes(fi.FullName);
					if( isDecrypted(_buf))
						System.IO.File.WriteAllBytes(fi.FullName, encrypt(_buf));
				}

			}
		}//dbEncrypt

		/// <summary>
		/// Decrypt
		/// </summary>
		/// <param name="UserDataRootPath"></param>
		public static void dbDecrypt(string UserDataRootPath)
		{
			DirectoryInfo pDi = new DirectoryInfo(UserDataRootPath);
			if (pDi.Exists)
			{
				//総当たりで起点以下のディレクトリを再帰的に探索します
				FileInfo[] files = pDi.GetFiles();
				DirectoryInfo[] nextDirectory = pDi.GetDirectories();

				foreach (DirectoryInfo next in nextDirectory)
				{
					dbDecrypt(next.FullName);
				}

				foreach (FileInfo fi in files)
				{
					if (fi.Extension != ".db")
						continue;

					var _buf = System.IO.File.ReadAllBytes(fi.FullName);
					// Any .db file lacking the header, whether encrypted or not, is handed to
					// decrypt.
					if (!isDecrypted(_buf))
						System.IO.File.WriteAllBytes(fi.FullName, decrypt(_buf));
				}

			}
		}//dbDecrypt


		/// <summary>
		/// 暗号化
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private static byte[] encrypt(byte[] data)
		{
			// RijndaelManaged defaults to CBC mode, PKCS7 padding and 16-byte blocks, so the
			// output grows to the next multiple of 16 bytes; Encoding.Unicode gives two bytes per
			// key and IV character.
			RijndaelManaged rm = new RijndaelManaged();
			ICryptoTransform ct =
				rm.CreateEncryptor(Encoding.Unicode.GetBytes(key),
				Encoding.Unicode.GetBytes(iv));
			return ct.TransformFinalBlock(data, 0, data.Length);
		}


		/// <summary>
		/// DB復号
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private static byte[] decrypt(byte[] data)
		{
			RijndaelManaged rm = new RijndaelManaged();
			ICryptoTransform ct =
				rm.CreateDecryptor(Encoding.Unicode.GetBytes(key),
				Encoding.Unicode.GetBytes(iv));
			// Padding is checked on the final block, so data not produced by encrypt with this key
			// and IV can raise a CryptographicException.
			return ct.TransformFinalBlock(data, 0, data.Length);
		}

		/// <summary>
		/// DBの暗号化有無を確認
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private static bool isDecrypted(byte[] data)
		{

			// Decodes the whole file as text only to search it; the header is plain ASCII, so the
			// match does not depend on the code page.
			return Encoding.Default.GetString(data).Contains(SQLite2FileDescription);
		}

		// 暗号化済みか否かを判別
		const string SQLite2FileDescription = "** This file contains an SQLite 2.1 database **";

		private static string key = "YOUR_KEY";
		private static string iv = "YOUR__IV";
	}//class
}//namespace
