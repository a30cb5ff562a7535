/*
 * Static helpers with no shared state. They format the calling thread's last Win32 error for
 * logging and pack device I/O control codes. They also check for another running copy.
 * EncryptString and DecryptString are a pair: both derive the same 32-byte key from a pass phrase
 * and share one fixed initialization vector, so a string encrypted by one decrypts only through
 * the other with the same pass phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace FWLogBeta
{
    public sealed class FWUtil
    {
        public const short FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        private const string initVector = @"pemgail9uzpgzl88"; 
        // This constant is used to determine the keysize of the encryption algorithm
        private const int keysize = 256;

        /// <summary>
        /// Call it straight after the failing native call, before other calls overwrite the last
        /// error. The buffer holds 129 characters but only 128 are offered to FormatMessage.
        /// Example: "CreateFile" yields "FWUtil::ResultOfAPICall CreateFile : Result = " followed
        /// by the system text.
        /// </summary>
        public static string ResultOfAPICall(string functionName)
        {
            int error = 0;
            int messageLength = 0;
            string message = "";
            long num = 0;

            message = new string(Convert.ToChar(0), 129);
            error = Marshal.GetLastWin32Error();
            messageLength = Win32.FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, ref num, error, 0, message, 128, 0);

            // System messages end in a two-character line break, which is cut off here; a length
            // of 2 or less leaves the text as returned.
            if (messageLength > 2)
            {
                message = message.Remove(messageLength - 2, 2);
            }

            message = "FWUtil::ResultOfAPICall " + functionName + " : Result = " + message;
            return message;
        }

        public static void TraceHeader()
        {
        }

        /// <summary>
        /// Shifts device type to bit 16, access to bit 14 and function to bit 2, then ORs in the
        /// method. Example: type 0x22, function 0x800, method 0, access 0 gives 0x220000 | 0x2000 =
        /// 0x222000.
        /// </summary>
        public static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }

        public static string EncryptString(string plainText, string passPhrase)
        {
            try
            {
                byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
                // 256 / 8 = 32 key bytes; with no salt the same pass phrase always gives the same
                // key, which DecryptString relies on.
                byte[] keyBytes = password.GetBytes(keysize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;
                ICryptoTransform Encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);
                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                cryptoStream.FlushFinalBlock();
                byte[] cipherTextBytes = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                return Convert.ToBase64String(cipherTextBytes); 
            }

                catch (Exception)
                {
                    // Any failure returns this literal text instead of throwing.
                    return "Error...";
                }            
        }
        
        public static string DecryptString(string cipherText, string passPhrase)
        {
            try
            {
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector); 
                byte[] cipherTextBytes = Convert.FromBase64String(cipherText); 

                PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null); 
                byte[] keyBytes = password.GetBytes(keysize / 8); 

                RijndaelManaged symmetricKey = new RijndaelManaged(); 
                symmetricKey.Mode = CipherMode.CBC; 

                ICryptoTransform Decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes); 
                MemoryStream memoryStream = new MemoryStream(cipherTextBytes); 
                CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);

                // Padded CBC output is never shorter than the plain text, so this buffer fits the
                // whole result; the loop reads until the stream returns 0 bytes.
                byte[] plainTextBytes = new byte[cipherTextBytes.Length]; 

                int decryptedByteCount = 0;
                int iBytesRead;
                while ((iBytesRead = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                {
                    decryptedByteCount += iBytesRead;
                }
                memoryStream.Close(); 
                cryptoStream.Close(); 

                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount); 
            }
                catch (Exception)
                {
                    return "Error...";
                }

        }

        /// <summary>
        /// Returns true when another process has this process's name, after restoring and bringing
        /// to the front the main window of the first such process found.
        /// </summary>
        public static bool AlreadyRunning()
        {            
            Process currentProc = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(currentProc.ProcessName);

            if (procs.Length > 1)
            {
                for (int i = 0; i < procs.Length; i++)
                {
					if (procs[i].Id != currentProc.Id)
                    {
                        IntPtr WinHandle = procs[i].MainWindowHandle;

						// If the window is minimized - restore it
                        if (Win32.IsIconic(WinHandle))
                        {
                            Win32.ShowWindowAsync(WinHandle, Win32.SW_RESTORE);
                        }

						//if not - bring it to front and set it as active
                        Win32.ShowWindow(WinHandle, Win32.ShowWindowCommands.Restore);
                        Win32.SetForegroundWindow(WinHandle);
                        break;
                    }
                }
                 return true ;
            }

            return false;
        }          
    }
}
