/*
 * Computes a file's MD5 as a lowercase hex string; the hot update compares it with manifest
 * entries.
 */
using UnityEngine;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class Helper
{
    public static string md5file(string file)
    {
        try
        {
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] fileMd5 = md5.ComputeHash(fs);
            fs.Close();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fileMd5.Length; i++)
            {
                // x2 pads each of the 16 bytes to two digits, so 0x0a becomes 0a and the result
                // has 32 characters.
                sb.Append(fileMd5[i].ToString("x2"));
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing file, surfaces as a plain Exception with the original
            // message.
            throw new Exception("md5file() fail, error:" + ex.Message);
        }
    }

    public static void CopyLua()
    {
    } 
}
