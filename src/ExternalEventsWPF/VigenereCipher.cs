/*
 * Shifts each character of a text along a fixed character set by the position of the matching key
 * character: Encrypt adds that offset and Decrypt subtracts it. Both first stretch the key to the
 * text's length with RepeatKey, and copy characters outside the set through unchanged.
 */
using System;
using System.Net.Http;
using ShowTaskDialog = Autodesk.Revit.UI.TaskDialog;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExternalEventsWPF;

namespace ExternalEventsWPF
{
    public class VigenereCipher
    {
        /// <summary>
        /// Each character's position in this string is its shift value, so 'A' is 0, and the
        /// string's length is the wrap-around point.
        /// </summary>
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,;:'\"!?-_";

        /// <summary>
        /// Appends whole copies of the key until it reaches textLength, then cuts it to that
        /// length; for example, key "AB" with length 5 gives "ABABA".
        /// </summary>
        private string RepeatKey(string key, int textLength)
        {
            string repeated = "";
            while (repeated.Length < textLength)
                repeated += key;
            return repeated.Substring(0, textLength);
        }

        public string Encrypt(string text, string key)
        {
            string repeatedKey = RepeatKey(key, text.Length);
            string result = "";
            for (int i = 0; i < text.Length; i++)
            {
                int textIndex = Alphabet.IndexOf(text[i]);
                int keyIndex = Alphabet.IndexOf(repeatedKey[i]);
                if (textIndex < 0)
                {
                    result += text[i].ToString();
                    continue;
                }
                // Wraps past the end of the set, so 'A' (0) with key 'B' (1) gives 'B'.
                result += Alphabet[(textIndex + keyIndex) % Alphabet.Length];
            }
            return result;
        }

        public string Decrypt(string text, string key)
        {
            string repeatedKey = RepeatKey(key, text.Length);
            string result = "";
            for (int i = 0; i < text.Length; i++)
            {
                int textIndex = Alphabet.IndexOf(text[i]);
                int keyIndex = Alphabet.IndexOf(repeatedKey[i]);
                if (textIndex < 0)
                {
                    result += text[i].ToString();
                    continue;
                }
                // The C# remainder keeps the sign of the dividend, so 'A' with key 'B' gives -1
                // here, and the next step turns that into the last index of the set.
                int decryptedIndex = (textIndex - keyIndex) % Alphabet.Length;
                if (decryptedIndex < 0)
                    decryptedIndex += Alphabet.Length;
                result += Alphabet[decryptedIndex];
            }
            return result;
        }

        public void changeID(Document doc, ElementId id)
        {
        }
        public void changeSelMnum(Document doc, int count)
        {
        }
        public void fixedchangeSelMnum(Document doc, int count)
        {
        }
    }

}
