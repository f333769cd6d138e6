/*
 * Encrypts .bytes files in place with Rijndael (ECB, PKCS7) plus Base64, and decrypts such text
 * back. Both directions use the same key literal, so LuaDecrypt reverses LuaEncrypt only while the
 * two keys stay identical.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class LuaCrypt : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
    }

    /// <summary>
    /// Recurses through every subfolder of path and replaces each .bytes file's text with its
    /// Base64 ciphertext, so running it twice encrypts already encrypted text again.
    /// </summary>
    public static void CrypyLua(string path)
    {
        string[] filePaths = Directory.GetFiles(path, "*.bytes", SearchOption.AllDirectories);
        for (int i = 0; i < filePaths.Length; i++)
        {
            string assetPath = filePaths[i].Substring(filePaths[i].IndexOf("Assets", System.StringComparison.Ordinal));
            string text = File.ReadAllText(filePaths[i]);
            string encrypted = LuaEncrypt(text);
            FileStream fileStream = new FileStream(filePaths[i], FileMode.Open);
            byte[] bytes = new UTF8Encoding().GetBytes(encrypted);
            fileStream.Write(bytes, 0, bytes.Length);
            fileStream.Close();
        }
    }

    private static string LuaEncrypt(string data)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
        RijndaelManaged rijndaelManaged = new RijndaelManaged();
        rijndaelManaged.Key = System.Text.Encoding.UTF8.GetBytes("LUA_ENCRYPTION_KEY_PLACEHOLDER00");
        rijndaelManaged.Mode = CipherMode.ECB;
        rijndaelManaged.Padding = PaddingMode.PKCS7;
        // Base64 turns the ciphertext into ASCII text, which CrypyLua then writes back as UTF-8
        // bytes.
        return System.Convert.ToBase64String(rijndaelManaged.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
    }

    public static string LuaDecrypt(string data)
    {
        // Reverses LuaEncrypt step by step: non-Base64 input throws FormatException, and a wrong
        // key usually throws CryptographicException when the padding is removed.
        byte[] bytes = System.Convert.FromBase64String(data);
        RijndaelManaged rijndaelManaged = new RijndaelManaged();
        rijndaelManaged.Key = System.Text.Encoding.UTF8.GetBytes("LUA_ENCRYPTION_KEY_PLACEHOLDER00");
        rijndaelManaged.Mode = CipherMode.ECB;
        rijndaelManaged.Padding = PaddingMode.PKCS7;
        return System.Text.Encoding.UTF8.GetString(rijndaelManaged.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
    }
}
