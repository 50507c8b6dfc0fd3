/*
 * Encrypts and decrypts strings with Rijndael using the class's static key and vector. Text is
 * UTF-8 encoded, run through a CryptoStream and returned as Base64, and decryption reverses these
 * steps.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace ZentaRel.RenmeTo.Utilities
{
    class Encryption
    {  
        private static byte[] key = new byte[32];
	    private static byte[] vector = new byte[16];

	    private ICryptoTransform encryptor, decryptor;

	    private UTF8Encoding encoder;

        public Encryption()
	    {
		    // RijndaelManaged defaults to CBC mode with PKCS7 padding and 16-byte blocks, so 5
		    // input bytes give 16 and 16 give 32.
		    RijndaelManaged rm = new RijndaelManaged();

            encryptor = rm.CreateEncryptor(key, vector);
            decryptor = rm.CreateDecryptor(key, vector);

    	    encoder = new UTF8Encoding();
	    }

        public static string EncryptString(string unencrypted)
        {
            Encryption encryption = new Encryption();
            return encryption.Encrypt(unencrypted);
        }

        public static string DecryptString(string encrypted)
        {
            Encryption encryption = new Encryption();
            return encryption.Decrypt(encrypted);
        }

	    public string Encrypt(string unencrypted)
	    {
		    return Convert.ToBase64String(Encrypt(encoder.GetBytes(unencrypted)));
	    }

	    public string Decrypt(string encrypted)
	    {
		    // Invalid Base64 throws FormatException; bad ciphertext or padding throws
		    // CryptographicException.
		    return encoder.GetString(Decrypt(Convert.FromBase64String(encrypted)));
	    }

	    public byte[] Encrypt(byte[] buffer)
	    {
		    return Transform(buffer, encryptor);
	    }

	    public byte[] Decrypt(byte[] buffer)
	    {
		    return Transform(buffer, decryptor);
	    }

	    protected byte[] Transform(byte[] buffer, ICryptoTransform transform)
	    {
		    MemoryStream stream = new MemoryStream();
                // Disposing the CryptoStream writes the final padded block, so the array is read
                // only after the using block; MemoryStream.ToArray still works once the stream is
                // closed.
                using (CryptoStream cs = new CryptoStream(stream,  transform, CryptoStreamMode.Write)){
			    cs.Write(buffer, 0, buffer.Length);
		    }
		    return stream.ToArray();
	    }
    }
}
